using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Fonctions.Invoice;

namespace FenlaLor.Services
{
    /// <summary>
    /// Outcome of an invoice extraction: the extracted invoices on success,
    /// otherwise an error code and message, plus the HTTP status.
    /// </summary>
    internal sealed class InvoiceExtractionResult
    {
        /// <summary>
        /// Invoices is meaningful only when Success is true; ErrorCode and ErrorMessage are set
        /// otherwise.
        /// </summary>
        public bool Success { get; set; }
        public List<InvoiceDocument> Invoices { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Holds the last HTTP status received, or 0 when no response came back.
        /// </summary>
        public int HttpStatus { get; set; }
    }
}
