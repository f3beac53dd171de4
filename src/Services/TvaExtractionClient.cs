/*
 * Posts a PDF to a TVA extraction endpoint through one shared HttpClient and turns the flat JSON
 * reply into a TvaDeclaration wrapped in a TvaExtractionResult. ExtractAsync checks its inputs,
 * sends the request, and on a 2xx reply hands the body to ParseDeclaration, which reads each
 * amount through AsDecimal and the period text through ParsePeriode. Server errors and thrown
 * exceptions get one retry after a delay, and every failure comes back as an error code in the
 * result. Cancellation through the caller's token is the exception that escapes to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using FenlaLor.Fonctions.Tva;

namespace FenlaLor.Services
{
    /// <summary>
    /// Holds no mutable state of its own; the client, month map and regex are read-only statics
    /// shared by every call.
    /// </summary>
    internal static class TvaExtractionClient
    {
        /// <summary>
        /// Counts total tries, so 2 means the first request plus one retry.
        /// </summary>
        private const int MaxAttempts = 2;

        /// <summary>
        /// Changes process-wide ServicePointManager settings, so every other HTTP user in the
        /// process sees them too; any failure while setting them is swallowed.
        /// </summary>
        private static System.Net.Http.HttpClient CreateClient()
        {
            // OR-ing adds TLS 1.2 without removing protocols that are already enabled.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
            catch { }
            // Only raises the limit, so a value already above 32 is kept.
            try { if (System.Net.ServicePointManager.DefaultConnectionLimit < 32)
                      System.Net.ServicePointManager.DefaultConnectionLimit = 32; }
            catch { }

            // The request path starts with a slash, so it replaces any path in the base URL and
            // keeps only its scheme and host. When the two-minute timeout fires, the cancellation
            // does not come from the caller's token, so it is retried like a network error.
            return new System.Net.Http.HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("FENLALOR_SERVER_URL") ?? "https://functions.example"),
                Timeout = TimeSpan.FromMinutes(2)
            };
        }

        /// <summary>
        /// Sends the PDF as a raw body (Content-Type: application/pdf) with a
        /// bearer token, parses the flat JSON response, and maps it onto the
        /// TvaDeclaration shape.
        /// 429 → quota_exceeded; 4xx → immediate fail; 5xx / network → 2 attempts.
        /// </summary>
        public static async Task<TvaExtractionResult> ExtractAsync(
            byte[] pdfBytes, string fileName, string token, CancellationToken ct)
        {
            // The PDF is checked first, so an empty PDF with no token reports "empty".
            if (pdfBytes == null || pdfBytes.Length == 0)
                return new TvaExtractionResult { Success = false, ErrorCode = "empty", ErrorMessage = "PDF vide." };
            if (string.IsNullOrEmpty(token))
                return new TvaExtractionResult { Success = false, ErrorCode = "no_session", ErrorMessage = "Session non authentifiée." };

            // These carry the last outcome out of the loop; lastStatus stays 0 if no response ever
            // arrived.
            Exception lastError = null;
            int lastStatus = 0;
            // Two attempts at most; only a 5xx reply or a thrown exception other than the
            // caller's cancellation (the client timeout included) reaches the delay and loops,
            // every other outcome returns inside the first pass.
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    // The content and request are rebuilt on each pass because both are disposed
                    // at the end of it, and a request message can't be sent twice.
                    using (var content = new ByteArrayContent(pdfBytes))
                    {
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                        using (var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/ai-tva-extract")
                        {
                            Content = content,
                        })
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                            using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                            {
                                lastStatus = (int)response.StatusCode;
                                // The body is read for every status, though only the success
                                // branch uses it.
                                string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                if (response.IsSuccessStatusCode)
                                {
                                    string parseError;
                                    // Only blank or unparsable JSON yields null; a valid object
                                    // with missing keys still gives a declaration whose amounts
                                    // are all 0.
                                    var decl = ParseDeclaration(raw, fileName, out parseError);
                                    if (decl == null)
                                    {
                                        return new TvaExtractionResult
                                        {
                                            Success = false,
                                            ErrorCode = "bad_response",
                                            ErrorMessage = parseError ?? "Réponse modèle illisible.",
                                            HttpStatus = lastStatus,
                                        };
                                    }
                                    return new TvaExtractionResult
                                    {
                                        Success = true,
                                        Declaration = decl,
                                        HttpStatus = lastStatus,
                                    };
                                }

                                // 429 must be tested before the general 4xx branch, since it falls
                                // inside 400–499.
                                if (lastStatus == 429)
                                {
                                    return new TvaExtractionResult
                                    {
                                        Success = false,
                                        ErrorCode = "quota_exceeded",
                                        ErrorMessage = "Vous avez atteint la limite d'utilisation de l'extraction TVA pour ce mois. Veuillez contacter le support pour relever votre limite.",
                                        HttpStatus = lastStatus,
                                    };
                                }

                                if (lastStatus >= 400 && lastStatus < 500)
                                {
                                    return new TvaExtractionResult
                                    {
                                        Success = false,
                                        ErrorCode = "http_" + lastStatus,
                                        ErrorMessage = "Serveur : HTTP " + lastStatus,
                                        HttpStatus = lastStatus,
                                    };
                                }

                                // Reached for any status outside 200–499; this records it as the
                                // error and lets the loop retry.
                                lastError = new HttpRequestException("HTTP " + lastStatus);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { lastError = ex; }

                // The wait is 1000 × attempt ms, so 1 s after the first try and none after the
                // last. The delay honours ct, so cancelling during the wait throws.
                if (attempt < MaxAttempts)
                    await Task.Delay(1000 * attempt, ct).ConfigureAwait(false);
            }

            // Example: 503 and then an exception leaves lastStatus at 503, giving "server_error"
            // with the exception's message. Two exceptions leave it at 0, giving "network_error".
            return new TvaExtractionResult
            {
                Success = false,
                ErrorCode = lastStatus >= 500 ? "server_error" : "network_error",
                ErrorMessage = lastError?.Message ?? "Erreur inconnue",
                HttpStatus = lastStatus,
            };
        }

        /// <summary>
        /// Sets error only when it returns null, for empty or unparsable JSON.
        /// </summary>
        private static TvaDeclaration ParseDeclaration(string json, string fileName, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "JSON vide.";
                return null;
            }

            JObject root;
            try { root = JObject.Parse(json); }
            catch (Newtonsoft.Json.JsonException ex)
            {
                error = "JSON invalide : " + ex.Message;
                return null;
            }

            // A missing key casts to null and becomes empty. PeriodeRaw keeps the text as received
            // even when Periode can't be parsed.
            string raw = (string)root["periode"] ?? string.Empty;

            // Any missing key gives 0 through AsDecimal, so an absent field and a real zero look
            // the same.
            return new TvaDeclaration
            {
                SourceFileName = fileName,
                PeriodeRaw = raw,
                Periode = ParsePeriode(raw),
                Tva0Export = AsDecimal(root["tva_0_export"]),
                Tva0 = AsDecimal(root["tva_0"]),
                Tva20 = AsDecimal(root["tva_20"]),
                Tva55 = AsDecimal(root["tva_5_5"]),
                Tva10 = AsDecimal(root["tva_10"]),
                Tva21 = AsDecimal(root["tva_2_1"]),
                TvaAnterieur = AsDecimal(root["tva_anterieur"]),
                TvaADed = AsDecimal(root["tva_a_ded"]),
                TvaSImmobilisations = AsDecimal(root["tva_s_immobilisations"]),
                TvaSAutresBiensEtServices = AsDecimal(root["tva_s_autres_biens_et_services"]),
                CreditTvaAnterieur = AsDecimal(root["credit_tva_anterieur"]),
                TvaVideo = AsDecimal(root["tva_video"]),
                TvaPub = AsDecimal(root["tva_pub"]),
                TvaTvs = AsDecimal(root["tva_tvs"]),
                Intracom = AsDecimal(root["intracom"]),
                SoldeTva = AsDecimal(root["solde_tva"]),
            };
        }

        /// <summary>
        /// Lenient decimal reader. Accepts JSON numbers and digit-only strings
        /// with optional spaces or commas ("2 500,00"). Anything weirder
        /// returns 0 so one mis-formatted field can't sink the whole row.
        /// </summary>
        private static decimal AsDecimal(JToken tok)
        {
            // Handles absent keys. An explicit JSON null has type Null and falls to the default
            // branch.
            if (tok == null) return 0m;
            switch (tok.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    // A float too large for decimal throws OverflowException on the cast, and this
                    // returns 0.
                    try { return (decimal)tok; } catch { return 0m; }
                // Example: "1 234,5" loses its space and has the comma turned into a point, giving
                // "1234.5" and then 1234.5. With "1.234,56" the result is "1.234.56", which fails
                // to parse and gives 0.
                case JTokenType.String:
                    // Strip the most common space variants the model emits.
                    string s = ((string)tok ?? string.Empty)
                        .Trim()
                        .Replace(" ", string.Empty)
                        .Replace("\u00A0", string.Empty)
                        .Replace("\u202F", string.Empty)
                        .Replace(",", ".");
                    // A string made only of spaces ends up empty here.
                    if (string.IsNullOrEmpty(s)) return 0m;
                    decimal parsed;
                    return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)
                        ? parsed : 0m;
                default:
                    return 0m;
            }
        }

        /// <summary>
        /// Keys are English three-letter abbreviations compared without regard to case, so "mar"
        /// and "MAR" both give 3.
        /// </summary>
        private static readonly Dictionary<string, int> MonthMap =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "Jan", 1 }, { "Feb", 2 }, { "Mar", 3 }, { "Apr", 4 },
                { "May", 5 }, { "Jun", 6 }, { "Jul", 7 }, { "Aug", 8 },
                { "Sep", 9 }, { "Oct", 10 }, { "Nov", 11 }, { "Dec", 12 },
            };
        /// <summary>
        /// Matches three letters, at most one space, hyphen or slash, then 2–4 digits, anywhere in
        /// the text. "Mar-2024" gives Mar and 2024, and "jan 24" gives jan and 24.
        /// </summary>
        private static readonly Regex PeriodeRx = new Regex(
            @"([A-Za-z]{3})[\s\-/]?(\d{2,4})",
            RegexOptions.Compiled);

        /// <summary>
        /// Created once when the class is first used and reused by every ExtractAsync call.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = CreateClient();

        private static DateTime? ParsePeriode(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Only the first match is checked. If its letters are not in MonthMap, the method
            // returns null without trying later matches.
            var m = PeriodeRx.Match(s);
            if (!m.Success) return null;
            if (!MonthMap.TryGetValue(m.Groups[1].Value, out int month)) return null;
            if (!int.TryParse(m.Groups[2].Value, out int year)) return null;
            // Two-digit years are read as 20xx, so "24" becomes 2024. A three-digit year such as
            // 123 stays as it is and fails the range check.
            if (year < 100) year += 2000;
            if (year < 2000 || year > 2100) return null;
            // The result is always the first day of the parsed month.
            try { return new DateTime(year, month, 1); } catch { return null; }
        }
    }
}
