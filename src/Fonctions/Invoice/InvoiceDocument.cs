/*
 * Holds one normalized invoice as bound from extraction results by Newtonsoft.Json: vendor and
 * customer fields, header, totals, tax lines, items and per-field bounding regions map to their
 * JSON keys. Properties marked JsonIgnore, such as the source file, error text, embedding ids and
 * OCR data, are skipped by the serializer and must be set by other code. Success is derived from
 * Error alone. Dates stay as raw strings and are parsed on each read into nullable DateTime
 * values, and an unparseable date gives null instead of throwing. InvoiceRunResult bundles the
 * documents of one run with its counts and error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using FenlaLor.Fonctions.Pdf;

namespace FenlaLor.Fonctions.Invoice
{
    /// <summary>
    /// Canonical normalized invoice model. The JSON keys (vendorName, invoiceTotal...)
    /// are the ones the extraction results carry, so a result binds 1:1.
    /// Money / numeric values are nullable doubles.
    /// </summary>
    public sealed class InvoiceDocument
    {
        // ----- provenance / outcome ---------------------------------------
        [JsonIgnore] public string SourceFileName { get; set; }
        /// <summary>
        /// Error is the outcome flag: any non-empty text marks the document as failed, and both
        /// null and "" count as success.
        /// </summary>
        [JsonIgnore] public string Error { get; set; }
        [JsonIgnore] public bool Success => string.IsNullOrEmpty(Error);

        // Per-document confidence (0..1), when the result carries one.
        [JsonProperty("confidence")] public float? Confidence { get; set; }

        // ----- vendor / supplier ------------------------------------------
        [JsonProperty("vendorName")] public string VendorName { get; set; }
        [JsonProperty("vendorTaxId")] public string VendorTaxId { get; set; }
        [JsonProperty("vendorAddress")] public string VendorAddress { get; set; }

        // ----- customer / billed-to ---------------------------------------
        [JsonProperty("customerName")] public string CustomerName { get; set; }
        [JsonProperty("customerTaxId")] public string CustomerTaxId { get; set; }

        // ----- invoice header ---------------------------------------------
        [JsonProperty("invoiceId")] public string InvoiceId { get; set; }
        /// <summary>
        /// Kept as the raw extracted text. InvoiceDateValue parses it, so an unparseable value
        /// stays visible here while the typed accessor returns null.
        /// </summary>
        [JsonProperty("invoiceDate")] public string InvoiceDate { get; set; }
        [JsonProperty("dueDate")] public string DueDate { get; set; }
        [JsonProperty("currency")] public string Currency { get; set; }

        // ----- totals -----------------------------------------------------
        [JsonProperty("subTotal")] public double? SubTotal { get; set; }
        [JsonProperty("totalTax")] public double? TotalTax { get; set; }
        [JsonProperty("invoiceTotal")] public double? InvoiceTotal { get; set; }

        // ----- source file / embedding ------------------------------------
        [JsonIgnore] public string SourceFilePath { get; set; }
        [JsonIgnore] public string SourceEmbeddedPdfId { get; set; }
        [JsonIgnore] public string EmbeddedPdfId { get; set; }
        [JsonIgnore] internal OcrDocument Ocr { get; set; }

        /// <summary>
        /// Collections start empty so a new document can be iterated without null checks. A JSON
        /// null can still replace them, which is why RegionFor also checks Regions for null.
        /// </summary>
        [JsonProperty("taxDetails")] public List<InvoiceTaxLine> TaxDetails { get; set; } = new List<InvoiceTaxLine>();

        // ----- line items -------------------------------------------------
        [JsonProperty("items")] public List<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();

        // ----- provenance regions -----------------------------------------
        /// <summary>
        /// Bounding box per extracted field, keyed by the InvoiceField.RegionKey
        /// (e.g. "VendorName", "InvoiceId", "SubTotal").
        /// </summary>
        [JsonProperty("regions")] public Dictionary<string, InvoiceFieldRegion> Regions { get; set; }
            = new Dictionary<string, InvoiceFieldRegion>();

        /// <summary>Region on record for <paramref name="regionKey"/>, or null when
        /// the document carries none.</summary>
        public InvoiceFieldRegion RegionFor(string regionKey)
            => string.IsNullOrEmpty(regionKey) || Regions == null
                ? null
                : (Regions.TryGetValue(regionKey, out var r) ? r : null);

        // ----- normalized accessors ---------------------------------------
        [JsonIgnore] public DateTime? InvoiceDateValue => ParseIso(InvoiceDate);
        /// <summary>
        /// Both accessors parse again on every read, and nothing is cached.
        /// </summary>
        [JsonIgnore] public DateTime? DueDateValue => ParseIso(DueDate);

        /// <summary>
        /// Uses DateTime.TryParse with the invariant culture, so any form that culture accepts
        /// parses, not only ISO 8601. A month/day/year string parses, while a day/month string
        /// whose day is above 12 fails and yields null.
        /// </summary>
        private static DateTime? ParseIso(string s)
        {
            // Null, empty and whitespace-only input returns null before any parsing is tried.
            if (string.IsNullOrWhiteSpace(s)) return null;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }
    }

    /// <summary>
    /// Bounding box of one extracted field on one page. The page width and height are stored next
    /// to it in the same Unit.
    /// </summary>
    public sealed class InvoiceFieldRegion
    {
        [JsonProperty("page")] public int Page { get; set; }
        [JsonProperty("pageWidth")] public float PageWidth { get; set; }
        [JsonProperty("pageHeight")] public float PageHeight { get; set; }
        [JsonProperty("x")] public float X { get; set; }              // left
        [JsonProperty("y")] public float Y { get; set; }              // top
        [JsonProperty("w")] public float W { get; set; }              // width
        [JsonProperty("h")] public float H { get; set; }              // height
        /// <summary>
        /// The default applies only when the JSON has no "unit" key. An explicit null overwrites
        /// it.
        /// </summary>
        [JsonProperty("unit")] public string Unit { get; set; } = "inch";
        [JsonProperty("confidence")] public float? Confidence { get; set; }
    }

    /// <summary>
    /// One tax bracket. Every member is nullable, so a missing rate or amount stays null instead of
    /// becoming 0.
    /// </summary>
    public sealed class InvoiceTaxLine
    {
        [JsonProperty("rate")] public double? Rate { get; set; }
        [JsonProperty("amount")] public double? Amount { get; set; }
        [JsonProperty("netAmount")] public double? NetAmount { get; set; }
    }

    /// <summary>
    /// One line item. Missing numeric parts stay null rather than 0.
    /// </summary>
    public sealed class InvoiceItem
    {
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("quantity")] public double? Quantity { get; set; }
        [JsonProperty("unitPrice")] public double? UnitPrice { get; set; }
        [JsonProperty("amount")] public double? Amount { get; set; }
        [JsonProperty("productCode")] public string ProductCode { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
    }

    /// <summary>Result of one parse-run: N documents + failures.</summary>
    public sealed class InvoiceRunResult
    {
        /// <summary>
        /// OkCount and FailedCount are plain settable counters. Nothing here ties them to the
        /// Invoices list or to each document's Success.
        /// </summary>
        public List<InvoiceDocument> Invoices { get; set; } = new List<InvoiceDocument>();
        public int OkCount { get; set; }
        public int FailedCount { get; set; }
        public string Errors { get; set; }
    }
}
