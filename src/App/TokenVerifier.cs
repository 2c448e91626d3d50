/*
 * Checks a signed lease and returns its fields. The RSA SHA-256 signature over the payload bytes
 * is verified against SigningKeys.License before the JSON is parsed. The lease must then name this
 * device and expire after now, in Unix seconds. Each failed check throws
 * InvalidOperationException, and bad base64 throws from Convert.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace App
{
    /// <summary>
    /// Reads a lease: base64url(payload JSON) "." base64url(RSA SHA-256 PKCS#1 v1.5 signature over
    /// the payload bytes), signed by the licensing service's key.
    /// </summary>
    internal static class TokenVerifier
    {
        internal static Dictionary<string, object> ParseSignedToken(string token, string deviceId, DateTimeOffset now)
        {
            // A null token becomes empty, which splits into one part and fails the length check.
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 2) throw new InvalidOperationException("The license lease is malformed.");
            byte[] payload = FromBase64Url(parts[0]), signature = FromBase64Url(parts[1]);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(SigningKeys.License);
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidOperationException("The license lease signature is invalid.");
            }
            // The fields are read only after the signature holds.
            Dictionary<string, object> lease = JsonHelper.DeserializeJson(Encoding.UTF8.GetString(payload));
            // The comparison is exact and case-sensitive.
            if (JsonHelper.GetString(lease, "device") != deviceId) throw new InvalidOperationException("The license lease belongs to another device.");
            // An expiry equal to now counts as expired: expires 1000 with now at 1000 seconds
            // throws.
            if (JsonHelper.GetLong(lease, "expires") <= now.ToUnixTimeSeconds()) throw new InvalidOperationException("The license lease has expired.");
            return lease;
        }

        private static byte[] FromBase64Url(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 22-character part gets (4 - 2) % 4 = 2 '=' signs, and
            // a 24-character part gets none.
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }
    }
}
