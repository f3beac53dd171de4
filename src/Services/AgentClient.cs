/*
 * Serializes one agent turn request and posts it with a bearer token through a single shared
 * HttpClient. Every outcome becomes an AgentLegResult rather than an exception, except when the
 * caller cancels. SendLegAsync owns the retry loop. A 2xx body goes to Parse, which keeps the raw
 * content blocks and extracts the tool calls from them. A 4xx body goes to ApiErrorMessage for the
 * server's own code and message, and only 5xx replies and exceptions are tried again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Fonctions.AI;

namespace FenlaLor.Services
{
    /// <summary>
    /// Client d'une jambe de tour de l'assistant : POST /api/v1/ai-agent-turn avec le jeton de
    /// session. 429 = quota, autre 4xx = échec définitif, 5xx et réseau = nouvel essai.
    /// Réponse : { stopReason, content: [blocs "text" / "tool_use" {id, name, input}], usage }.
    /// </summary>
    internal static class AgentClient
    {
        /// <summary>
        /// Total tries per leg, the first included: a failing leg is sent at most twice, with one
        /// wait of 1000 * 1 = 1000 ms between the tries.
        /// </summary>
        const int MaxAttempts = 2;

        static readonly HttpClient _http = CreateClient();

        static HttpClient CreateClient()
        {
            try
            {
                // Adds TLS 1.2 to the protocols already enabled rather than replacing them; where
                // the setting cannot be changed, the client is still created.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
                // Transport non réglable dans ce bac à sable.
            }

            // Une jambe attend la réponse du modèle : délai large.
            return new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("FENLALOR_SERVER_URL") ?? "https://licensing-functions.example"),
                Timeout = TimeSpan.FromSeconds(120)
            };
        }

        public static async Task<AgentLegResult> SendLegAsync(AgentTurnRequest request, string token, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(token))
                return new AgentLegResult { Success = false, ErrorCode = "no_session", ErrorMessage = "Session non authentifiée." };

            // Serialized once and reused by each attempt; the content and request message are
            // rebuilt per attempt because an HttpRequestMessage cannot be sent twice.
            string json = JsonConvert.SerializeObject(request);
            Exception lastError = null;
            int lastStatus = 0;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Cancellation by the caller is rethrown, while any other
                // OperationCanceledException, such as the 120-second client timeout, is caught as
                // an ordinary error and tried again.
                try
                {
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var message = new HttpRequestMessage(HttpMethod.Post, "/api/v1/ai-agent-turn") { Content = content })
                    {
                        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        using (var response = await _http.SendAsync(message, ct).ConfigureAwait(false))
                        {
                            lastStatus = (int)response.StatusCode;
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                            if (response.IsSuccessStatusCode) return Parse(body, lastStatus);
                            // 429 and every other 4xx return at once, so a quota or client refusal
                            // is never sent a second time.
                            if (lastStatus == 429)
                                return new AgentLegResult { Success = false, ErrorCode = "quota_exceeded", ErrorMessage = "Limite d'utilisation atteinte. Contactez le support pour la relever.", HttpStatus = lastStatus };
                            if (lastStatus >= 400 && lastStatus < 500)
                            {
                                // A body that is not a JSON object leaves code and message null,
                                // giving for example "http_404" and "Serveur : HTTP 404".
                                ApiErrorMessage(body, out string code, out string msg);
                                return new AgentLegResult { Success = false, ErrorCode = code ?? "http_" + lastStatus, ErrorMessage = msg ?? "Serveur : HTTP " + lastStatus, HttpStatus = lastStatus };
                            }
                            lastError = new HttpRequestException("HTTP " + lastStatus);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { lastError = ex; }

                // No wait follows the last attempt; the wait honours ct, so cancelling during it
                // throws.
                if (attempt < MaxAttempts)
                    await Task.Delay(1000 * attempt, ct).ConfigureAwait(false);
            }

            // lastStatus keeps the last HTTP status seen across attempts: a 503 followed by a
            // network exception still reports server_error, while exceptions alone leave it at 0
            // and report network_error.
            return new AgentLegResult
            {
                Success = false,
                ErrorCode = lastStatus >= 500 ? "server_error" : "network_error",
                ErrorMessage = lastError?.Message ?? "Erreur inconnue",
                HttpStatus = lastStatus
            };
        }

        private static void ApiErrorMessage(string body, out string code, out string message)
        {
            code = null; message = null;
            try { var o = JObject.Parse(body); code = (string)o["code"]; message = (string)o["message"]; }
            catch { /* corps non JSON : code générique */ }
        }

        private static AgentLegResult Parse(string body, int status)
        {
            try
            {
                var o = JObject.Parse(body);
                // A reply without a content array gives empty blocks and no calls instead of a
                // failure.
                var blocks = o["content"] as JArray ?? new JArray();
                // AssistantContent keeps every block as received, text and tool_use alike, while
                // Calls holds only the tool_use ones; an input that is not an object becomes an
                // empty JObject, and missing usage becomes an empty TurnUsage.
                return new AgentLegResult
                {
                    Success = true,
                    StopReason = (string)o["stopReason"],
                    AssistantContent = blocks,
                    Calls = blocks.OfType<JObject>()
                        .Where(b => (string)b["type"] == "tool_use")
                        .Select(b => new ToolCall { Id = (string)b["id"], Tool = (string)b["name"], Args = b["input"] as JObject ?? new JObject() })
                        .ToList(),
                    TurnUsage = o["usage"]?.ToObject<TurnUsage>() ?? new TurnUsage(),
                    HttpStatus = status
                };
            }
            catch (Exception ex)
            {
                // Any parse or conversion failure, including a non-JSON 2xx body, becomes
                // bad_response with the HTTP status kept.
                return new AgentLegResult { Success = false, ErrorCode = "bad_response", ErrorMessage = "Réponse serveur illisible : " + ex.Message, HttpStatus = status };
            }
        }
    }
}
