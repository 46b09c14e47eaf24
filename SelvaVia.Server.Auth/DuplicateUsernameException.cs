/*
 * Signals that registration hit a username already in use; the message names that username.
 */
using System;

namespace SelvaVia.Server.Auth
{
    public sealed class DuplicateUsernameException : Exception
    {
        public DuplicateUsernameException(string username) : base("username already taken: " + username) { }
    }
}
