// SKELETON (issue 3) - replace with real files.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace App
{
    internal static class ApiClient { internal static Task<string> SendWithFallbackAsync(string endpoint, object body, string session, CancellationToken cancellation, string role) => throw new NotImplementedException(); }
    internal static class TokenVerifier { internal static Dictionary<string, object> ParseSignedToken(string token, string deviceId, DateTimeOffset now) => throw new NotImplementedException(); }
}
namespace LanvaVel.Contracts
{
    internal static class CloudPreferences
    {
        internal static void Initialize(Dictionary<string, string> documents) => throw new NotImplementedException();
        internal static void Write(string scope, string document) => throw new NotImplementedException();
        internal static string Read(string scope) => throw new NotImplementedException();
        internal static IEnumerable<KeyValuePair<string, string>> Pending() => throw new NotImplementedException();
        internal static void Acknowledge(string scope, string document) => throw new NotImplementedException();
    }
}
