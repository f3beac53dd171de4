/*
 * Uploads an invoice PDF or image to the server's invoice-extraction endpoint and turns the JSON
 * reply into InvoiceDocument objects. ContentTypeFor maps a file extension to a MIME type of the
 * kind ExtractAsync takes as contentType. ExtractAsync posts the bytes with a bearer token over
 * one shared HttpClient. It stops at once on 4xx replies, parse failures or caller cancellation,
 * and retries once after 5xx replies or other exceptions. On a 2xx reply, ParseInvoices accepts a
 * bare array, an invoices/ocr envelope or a single object, then labels each invoice and fills in
 * null collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Fonctions.Invoice;
using FenlaLor.Fonctions.Pdf;

namespace FenlaLor.Services
{
    /// <summary>
    /// Client de l'extraction IA de factures : envoie un PDF ou une image (PNG,
    /// JPEG, TIFF, BMP) au serveur Function (/api/v1/ai-invoice-extract) et
    /// renvoie les factures extraites, avec le texte OCR éventuel.
    /// </summary>
    internal static class InvoiceExtractionClient
    {
        /// <summary>
        /// Two attempts in total, so there is one retry after a 5xx reply or an exception.
        /// </summary>
        const int MaxAttempts = 2;

        static readonly HttpClient _http = CreateClient();

        static HttpClient CreateClient()
        {
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set. A failure is ignored, and the
                // client is still built.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
                // Transport non réglable dans ce bac à sable.
            }

            try
            {
                // Raises the process-wide limit of concurrent connections per server to 32 but
                // never lowers a higher value already set. Errors here are ignored too.
                if (System.Net.ServicePointManager.DefaultConnectionLimit < 32)
                    System.Net.ServicePointManager.DefaultConnectionLimit = 32;
            }
            catch
            {
            }

            // The 90-second timeout is per attempt. Two timeouts plus the 1 s pause can hold a
            // call for about three minutes.
            return new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("FENLALOR_SERVER_URL") ?? "https://licensing-functions.example"),
                Timeout = TimeSpan.FromSeconds(90)
            };
        }

        /// <summary>
        /// Content-Type attendu par la Function d'après l'extension du fichier
        /// (PDF ou image — l'extracteur accepte les deux formes).
        /// </summary>
        public static string ContentTypeFor(string path)
        {
            // GetExtension returns null for a null path, hence the fallback to empty. Lowercasing
            // makes the match case-insensitive, so "SCAN.JPG" gives image/jpeg. Any unlisted or
            // missing extension gives application/octet-stream.
            switch ((System.IO.Path.GetExtension(path) ?? string.Empty).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".tif":
                case ".tiff": return "image/tiff";
                case ".bmp": return "image/bmp";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Extrait une ou plusieurs factures d'un PDF ou d'une image (2 tentatives).</summary>
        public static async Task<InvoiceExtractionResult> ExtractAsync(
            byte[] fileBytes, string contentType, string fileName, string token, CancellationToken ct)
        {
            if (fileBytes == null || fileBytes.Length == 0)
                return new InvoiceExtractionResult { Success = false, ErrorCode = "empty", ErrorMessage = "Fichier vide." };
            if (string.IsNullOrEmpty(token))
                return new InvoiceExtractionResult { Success = false, ErrorCode = "no_session", ErrorMessage = "Session non authentifiée." };

            Exception lastError = null;
            int lastStatus = 0;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    using (var content = new ByteArrayContent(fileBytes))
                    {
                        // A null or empty contentType falls back to the same generic type that
                        // ContentTypeFor uses for unknown extensions.
                        content.Headers.ContentType = new MediaTypeHeaderValue(
                            string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);

                        using (var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/ai-invoice-extract"))
                        {
                            request.Content = content;
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                            // Passing ct lets the caller abort the send itself, not only the pause
                            // between attempts.
                            using (var response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                            {
                                lastStatus = (int)response.StatusCode;
                                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                if (response.IsSuccessStatusCode)
                                {
                                    // A 2xx reply that cannot be parsed ends the call as
                                    // bad_response and is not retried.
                                    var invoices = ParseInvoices(json, fileName, out var parseError);
                                    if (invoices == null)
                                    {
                                        return new InvoiceExtractionResult
                                        {
                                            Success = false,
                                            ErrorCode = "bad_response",
                                            ErrorMessage = parseError ?? "Réponse serveur illisible.",
                                            HttpStatus = lastStatus
                                        };
                                    }
                                    return new InvoiceExtractionResult
                                    {
                                        Success = true,
                                        Invoices = invoices,
                                        HttpStatus = lastStatus
                                    };
                                }
                                // The quota refusal is checked before the 4xx range so it keeps
                                // its own code. Neither case is retried.
                                if (lastStatus == 429)
                                {
                                    return new InvoiceExtractionResult
                                    {
                                        Success = false,
                                        ErrorCode = "quota_exceeded",
                                        ErrorMessage = "Limite d'utilisation atteinte. Contactez le support pour la relever.",
                                        HttpStatus = lastStatus
                                    };
                                }
                                if (lastStatus >= 400 && lastStatus < 500)
                                {
                                    return new InvoiceExtractionResult
                                    {
                                        Success = false,
                                        ErrorCode = "http_" + lastStatus,
                                        ErrorMessage = "Serveur : HTTP " + lastStatus,
                                        HttpStatus = lastStatus
                                    };
                                }
                                lastError = new HttpRequestException("HTTP " + lastStatus);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { lastError = ex; }

                // The pause sits outside the try, so cancelling ct during it throws straight out
                // of ExtractAsync.
                if (attempt < MaxAttempts)
                    await Task.Delay(1000 * attempt, ct).ConfigureAwait(false);
            }

            // A last status of 500 or more gives server_error, and anything else gives
            // network_error. For example, timeouts on both attempts leave lastStatus at 0 and
            // yield network_error with the timeout's message.
            return new InvoiceExtractionResult
            {
                Success = false,
                ErrorCode = lastStatus >= 500 ? "server_error" : "network_error",
                ErrorMessage = lastError?.Message ?? "Erreur inconnue",
                HttpStatus = lastStatus
            };
        }

        /// <summary>
        /// Interprète la réponse : soit le tableau des factures, soit l'enveloppe
        /// <c>{ invoices, ocr }</c> — le texte OCR est rattaché à chaque facture.
        /// Accepte aussi un seul document sans enveloppe. Rattache un libellé de
        /// source à chaque facture pour les messages.
        /// </summary>
        static List<InvoiceDocument> ParseInvoices(string json, string fileName, out string error)
        {
            error = null;
            // A blank body is reported as an error rather than as an empty list, so ExtractAsync
            // returns bad_response.
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "Réponse vide.";
                return null;
            }

            try
            {
                List<InvoiceDocument> invoices;
                OcrDocument ocr = null;
                // Malformed JSON makes JToken.Parse throw a JsonReaderException, which the
                // JsonException catch below turns into an error message.
                var token = JToken.Parse(json);
                if (token.Type == JTokenType.Array)
                {
                    invoices = token.ToObject<List<InvoiceDocument>>() ?? new List<InvoiceDocument>();
                }
                else if (token.Type == JTokenType.Object)
                {
                    var obj = (JObject)token;
                    // A key present with a JSON null value is not C# null here. Its ToObject gives
                    // null, and the ?? turns that into an empty list.
                    if (obj["invoices"] != null)
                    {
                        invoices = obj["invoices"].ToObject<List<InvoiceDocument>>() ?? new List<InvoiceDocument>();
                        // OCR text is read only from the envelope form, and a missing ocr key
                        // leaves it null.
                        ocr = obj["ocr"]?.ToObject<OcrDocument>();
                    }
                    else
                    {
                        // An object without an invoices key is taken as one bare invoice.
                        var single = obj.ToObject<InvoiceDocument>();
                        invoices = single != null ? new List<InvoiceDocument> { single } : new List<InvoiceDocument>();
                    }
                }
                else
                {
                    error = "Forme JSON inattendue.";
                    return null;
                }

                // total counts null entries too, so labels keep their original positions, and the
                // nulls are dropped only at the return. For example, three entries with a null
                // second one give "name (1/3)" and "name (3/3)", and two invoices are returned.
                int total = invoices.Count;
                for (int i = 0; i < total; i++)
                {
                    var inv = invoices[i];
                    if (inv == null) continue;
                    inv.SourceFileName = total > 1 ? $"{fileName} ({i + 1}/{total})" : fileName;
                    // Every invoice from one reply receives the same OcrDocument reference.
                    inv.Ocr = ocr;
                    // Null collections are replaced by empty ones so callers can enumerate
                    // TaxDetails, Items and Regions without null checks.
                    if (inv.TaxDetails == null) inv.TaxDetails = new List<InvoiceTaxLine>();
                    if (inv.Items == null) inv.Items = new List<InvoiceItem>();
                    if (inv.Regions == null) inv.Regions = new Dictionary<string, InvoiceFieldRegion>();
                }

                return invoices.Where(x => x != null).ToList();
            }
            catch (JsonException ex)
            {
                error = "JSON invalide : " + ex.Message;
                return null;
            }
        }
    }
}
