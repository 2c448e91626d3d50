using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace App
{
    /// <summary>
    /// Posts JSON to the licensing service, trying each API root in turn.
    /// </summary>
    internal static class ApiClient
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// A refusal from the service throws CodedException at once; a root that can't be reached
        /// or gives no refusal falls back to the next, and the last failure is thrown.
        /// </summary>
        internal static async Task<string> SendWithFallbackAsync(string endpoint, object body, string session, CancellationToken cancellation, string role)
        {
            // LANVAVEL_API_ROOTS (comma-separated full URLs) replaces the built-in roots, so the
            // program can be pointed at this machine.
            string configured = Environment.GetEnvironmentVariable("LANVAVEL_API_ROOTS");
            string[] roots = string.IsNullOrWhiteSpace(configured) ? AppInfo.ApiRoots.Select(root => "https://" + root).ToArray()
                : configured.Split(',').Select(root => root.Trim()).Where(root => root.Length > 0).ToArray();
            string json = JsonHelper.SerializeJson(body);
            Exception last = null;
            foreach (string root in roots)
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, root.TrimEnd('/') + "/" + endpoint.TrimStart('/')))
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        if (session != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session);
                        if (role != null) request.Headers.TryAddWithoutValidation("X-LanvaVel-Role", role);
                        using (HttpResponseMessage response = await Http.SendAsync(request, cancellation))
                        {
                            string text = await response.Content.ReadAsStringAsync();
                            if (response.IsSuccessStatusCode) return text;
                            // A refusal is a JSON object with a code, a message and whether it
                            // is temporary. Any other failed answer counts as an unreachable root.
                            var refusal = text.TrimStart().StartsWith("{") ? JsonHelper.DeserializeJson(text) : null;
                            if (refusal == null || !refusal.ContainsKey("code")) throw new HttpRequestException("The licensing service answered " + (int)response.StatusCode + ".");
                            throw new CodedException(JsonHelper.GetString(refusal, "code"), JsonHelper.GetString(refusal, "message"), JsonHelper.GetBool(refusal, "temporary"));
                        }
                    }
                }
                catch (Exception ex) when (!(ex is CodedException) && !cancellation.IsCancellationRequested)
                {
                    last = ex;
                }
            }
            throw last ?? new InvalidOperationException("No licensing service is configured.");
        }
    }
}
