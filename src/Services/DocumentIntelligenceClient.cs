/*
 * Posts a PDF with a bearer token to the server's analyze-document endpoint and wraps the reply in
 * an OcrResult. One HttpClient serves every call; it is built on first use with TLS 1.2 enabled
 * and a base address from the FENLALOR_SERVER_URL variable. AnalyzeAsync returns at once on empty
 * input, a missing token, success or any 4xx reply. It retries once after a 5xx reply or an
 * exception, and the last status seen decides the final error code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using FenlaLor.Fonctions.Pdf;

namespace FenlaLor.Services
{
    /// <summary>
    /// Client de l'analyse de documents PDF par la Function (/api/v1/analyze-document).
    /// </summary>
    internal static class DocumentIntelligenceClient
    {
        /// <summary>
        /// Counts every attempt, the first included, so 2 allows a single retry.
        /// </summary>
        const int MaxAttempts = 2;

        /// <summary>
        /// Built once when the class is first used and shared by every AnalyzeAsync call, so
        /// connections are reused rather than opened per request.
        /// </summary>
        static readonly HttpClient _http = CreateClient();

        static HttpClient CreateClient()
        {
            try
            {
                // The |= adds TLS 1.2 to the protocols already enabled for the whole process. If
                // the assignment throws, the client is still created with the existing setting.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
                // Transport non réglable dans ce bac à sable.
            }

            // The two-minute timeout applies to each attempt separately. Two timed-out attempts
            // plus the one-second pause can take about four minutes.
            return new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("FENLALOR_SERVER_URL") ?? "https://licensing-functions.example"),
                Timeout = TimeSpan.FromMinutes(2)
            };
        }

        /// <summary>Analyse un PDF (2 tentatives sur erreur réseau/5xx).</summary>
        public static async Task<OcrResult> AnalyzeAsync(byte[] pdfBytes, string pdfId, string token)
        {
            if (pdfBytes == null || pdfBytes.Length == 0)
                return new OcrResult { Success = false, ErrorCode = "empty", ErrorMessage = "PDF vide." };
            if (string.IsNullOrEmpty(token))
                return new OcrResult { Success = false, ErrorCode = "no_session", ErrorMessage = "Session non authentifiée." };

            // pdfId is URL-escaped before it goes into the query string, and a null id is sent as
            // an empty pdfId value.
            string route = "/api/v1/analyze-document?pdfId=" + Uri.EscapeDataString(pdfId ?? string.Empty);
            Exception lastError = null;
            int lastStatus = 0;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    // Content and request are rebuilt on each attempt because an
                    // HttpRequestMessage cannot be sent a second time.
                    using (var content = new ByteArrayContent(pdfBytes))
                    {
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                        using (var request = new HttpRequestMessage(HttpMethod.Post, route))
                        {
                            request.Content = content;
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            using (var response = await _http.SendAsync(request).ConfigureAwait(false))
                            {
                                lastStatus = (int)response.StatusCode;
                                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                if (response.IsSuccessStatusCode)
                                {
                                    return new OcrResult
                                    {
                                        Success = true,
                                        Document = JsonConvert.DeserializeObject<OcrDocument>(json),
                                        HttpStatus = lastStatus
                                    };
                                }
                                // 429 is tested before the general 4xx range so that a quota
                                // refusal gets its own code. Like every 4xx, it returns without a
                                // retry.
                                if (lastStatus == 429)
                                {
                                    return new OcrResult
                                    {
                                        Success = false,
                                        ErrorCode = "quota_exceeded",
                                        ErrorMessage = "Vous avez atteint la limite d'utilisation de l'OCR pour ce mois. Veuillez contacter le support pour relever votre limite.",
                                        HttpStatus = lastStatus
                                    };
                                }
                                if (lastStatus >= 400 && lastStatus < 500)
                                {
                                    return new OcrResult
                                    {
                                        Success = false,
                                        ErrorCode = "http_" + lastStatus,
                                        ErrorMessage = "Serveur : HTTP " + lastStatus,
                                        HttpStatus = lastStatus
                                    };
                                }
                                // Only statuses outside 2xx and 4xx reach this point, mainly 5xx.
                                // They are recorded, and the loop tries again.
                                lastError = new HttpRequestException("HTTP " + lastStatus);
                            }
                        }
                    }
                }
                catch (Exception ex) { lastError = ex; }
                // Waits 1000 × attempt milliseconds, which is 1 s after the first attempt. No wait
                // follows the last attempt.
                if (attempt < MaxAttempts)
                    await Task.Delay(1000 * attempt).ConfigureAwait(false);
            }

            // The code depends on the last status seen. Two 503 replies give server_error with the
            // message "HTTP 503". A 503 followed by a thrown exception still gives server_error,
            // with the exception's message. No status at all gives network_error.
            return new OcrResult
            {
                Success = false,
                ErrorCode = lastStatus >= 500 ? "server_error" : "network_error",
                ErrorMessage = lastError?.Message ?? "Erreur inconnue",
                HttpStatus = lastStatus
            };
        }
    }
}
