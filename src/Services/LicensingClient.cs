using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using FenlaLor.Models;

namespace FenlaLor.Services
{
    /// <summary>
    /// Client HTTP de l'API publique de licensing LANBEVAN.
    /// - Route publique : /api/v1/login.
    /// - Backoff exponentiel sur erreur réseau ou 5xx.
    /// - Pas de retry automatique sur 4xx (échec terminal côté utilisateur).
    /// </summary>
    public static class LicensingClient
    {
        /// <summary>
        /// Relative paths passed to PostAsync resolve against this base; a path starting with "/"
        /// replaces any path segment the base might carry.
        /// </summary>
        public static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("FENLALOR_SERVER_URL") ??
            "https://licensing-api.example";

        // 3 tentatives avec backoff : 1000ms puis 2000ms entre les essais.
        private const int MaxAttempts = 3;

        /// <summary>
        /// One shared client for the whole process, so the TLS setting in CreateClient is applied
        /// once, before the first request.
        /// </summary>
        private static readonly HttpClient _http = CreateClient();

        private static HttpClient CreateClient()
        {
            // Force TLS 1.2 explicitement : sur des postes Office anciens,
            // le défaut peut rester sur TLS 1.0 → handshake échoue avec
            // System.Net.WebException "erreur pendant l'établissement d'un canal sécurisé".
            try
            {
                // OR-ing in Tls12 keeps whatever protocols are already enabled instead of
                // replacing them.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
            return new HttpClient
            {
                BaseAddress = new Uri(ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(30),
                DefaultRequestHeaders =
                {
                    // Pas d'en-tête Content-Type ici : il est posé sur le StringContent dans LoginAsync.
                    Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") }
                }
            };
        }

        /// <summary>
        /// POST /api/v1/login avec retry exponentiel.
        /// Retourne un LoginResult. Ne lève pas d'exception (sauf cas pathologiques
        /// non liés au réseau tels que OutOfMemoryException).
        /// </summary>
        public static async Task<LoginResult> LoginAsync(string enterpriseCode, string fingerprint)
        {
            // The request body is serialized once and reused for every attempt.
            var data = new LoginRequest
            {
                EnterpriseCode = enterpriseCode,
                MachineFingerprint = fingerprint
            };
            string json = JsonConvert.SerializeObject(data);

            // Keeps the outcome of the last attempt for the final result once all attempts have
            // failed.
            Exception lastError = null;
            // Stays 0 when no attempt got an HTTP response, which makes the final error code
            // "network_error".
            int lastStatus = 0;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    // Nouveau HttpContent à chaque tentative : un HttpContent ne peut être envoyé qu'une fois.
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var resp = await _http.PostAsync("/api/v1/login", content)
                                                   .ConfigureAwait(false))
                    {
                        // Recorded before the body is read, so a failure while reading still
                        // leaves the status for the final error code.
                        lastStatus = (int)resp.StatusCode;
                        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (resp.IsSuccessStatusCode)
                        {
                            // A 2xx response with an empty body can deserialize to null, so
                            // callers must not assume Response is set when Success is true.
                            var ok = JsonConvert.DeserializeObject<LoginResponse>(body);
                            return new LoginResult
                            {
                                Success = true,
                                Response = ok,
                                HttpStatus = lastStatus
                            };
                        }

                        // 4xx : pas de retry. Le serveur a tranché (auth invalide, abonnement inactif,
                        // tenant bloqué, rate limiting, input invalide).
                        if (lastStatus >= 400 && lastStatus < 500)
                        {
                            // A 4xx body may not be JSON; a parse failure falls back to
                            // "http_<status>" codes instead of throwing.
                            ApiErrorResponse err = null;
                            try { err = JsonConvert.DeserializeObject<ApiErrorResponse>(body); }
                            catch { }
                            return new LoginResult
                            {
                                Success = false,
                                ErrorCode = err?.Code ?? ("http_" + lastStatus),
                                ErrorMessage = err?.Message ?? ("Server returned HTTP " + lastStatus),
                                HttpStatus = lastStatus
                            };
                        }

                        // 5xx : on retentera avec backoff.
                        lastError = new HttpRequestException("HTTP " + lastStatus);
                    }
                }
                catch (Exception ex)
                {
                    // Réseau : on retentera.
                    lastError = ex;
                }

                // No delay after the last attempt; the total wait is at most 1000 + 2000 = 3000
                // ms.
                if (attempt < MaxAttempts)
                {
                    // Backoff : 2^1*500ms = 1000ms, 2^2*500ms = 2000ms.
                    int delayMs = (int)Math.Pow(2, attempt) * 500;
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
            }

            // A 5xx on the last attempt gives "server_error"; an exception with no prior status
            // gives "network_error". A network failure after an earlier 5xx still reports
            // "server_error", because lastStatus keeps the older value.
            return new LoginResult
            {
                Success = false,
                ErrorCode = lastStatus >= 500 ? "server_error" : "network_error",
                ErrorMessage = lastError?.Message ?? "Unknown error",
                HttpStatus = lastStatus
            };
        }
    }
}
