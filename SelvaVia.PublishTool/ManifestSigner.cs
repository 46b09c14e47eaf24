/*
 * Signs and checks a string's UTF-8 bytes with RSA, SHA-256 and PKCS#1 v1.5 padding, loading the
 * key from PEM text on each call.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelvaVia.PublishTool;

public static class ManifestSigner
{
    public static byte[] Sign(string content, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        return rsa.SignData(Encoding.UTF8.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static bool Verify(string content, byte[] signature, string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // Verify succeeds only for the same string that was signed, such as a manifest's Digest
        // text.
        return rsa.VerifyData(Encoding.UTF8.GetBytes(content), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
