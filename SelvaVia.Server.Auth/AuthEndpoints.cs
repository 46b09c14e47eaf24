/*
 * Exposes account registration and login over HTTP. Each POST body binds to AuthRequest and is
 * checked for a non-blank username and a non-empty password, then passed to the AccountStore. On
 * success the client gets a token from TokenService, valid for tokenTtl, along with the player id.
 * Failures map to 400, 409 or 401, each with a small JSON error object.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SelvaVia.Server.Auth
{
    /// <summary>
    /// HTTP auth endpoints. The client calls
    /// POST /register or POST /login with JSON { username, password }. On success the server
    /// returns a signed token + the player id.
    /// Passwords are never logged or returned.
    /// </summary>
    public static class AuthEndpoints
    {
        public sealed class AuthRequest
        {
            /// <summary>
            /// Lower-case property names match the JSON keys the client sends.
            /// </summary>
            public string? username { get; set; }
            public string? password { get; set; }
        }

        public sealed class AuthResponse
        {
            public string? token { get; set; }
            public int pid { get; set; }
        }

        public static void Map(IEndpointRouteBuilder app, AccountStore store, TokenService tokens, TimeSpan tokenTtl)
        {
            app.MapPost("/register", (AuthRequest req) =>
            {
                // These are the same checks CreateAccount makes, so bad input gets a 400 before
                // any hashing is done.
                if (req == null || string.IsNullOrWhiteSpace(req.username) || string.IsNullOrEmpty(req.password))
                    return Results.BadRequest(new { error = "invalid_input" });
                int pid;
                try
                {
                    pid = store.CreateAccount(req.username, req.password);
                }
                catch (DuplicateUsernameException)
                {
                    return Results.Conflict(new { error = "username_taken" });
                }
                catch (ArgumentException)
                {
                    // Backs up the checks above if CreateAccount rejects input they let through.
                    return Results.BadRequest(new { error = "invalid_input" });
                }
                return Results.Ok(new AuthResponse { token = tokens.Issue(pid, tokenTtl), pid = pid });
            });

            app.MapPost("/login", (AuthRequest req) =>
            {
                if (req == null || string.IsNullOrWhiteSpace(req.username) || string.IsNullOrEmpty(req.password))
                    return Results.BadRequest(new { error = "invalid_input" });
                int? pid = store.VerifyCredentials(req.username, req.password);
                // Results.Json lets the 401 carry an error body. A wrong password and an unknown
                // username give the same response.
                if (pid == null) return Results.Json(new { error = "invalid_credentials" }, statusCode: 401);
                return Results.Ok(new AuthResponse { token = tokens.Issue(pid.Value, tokenTtl), pid = pid.Value });
            });
        }
    }
}
