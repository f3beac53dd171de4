namespace FenlaLor.Fonctions.Invoice
{
    /// <summary>Result of one invoice write into the active sheet.</summary>
    internal sealed class InvoiceWriteResult
    {
        /// <summary>
        /// Filled in by the writer after one invoice write into the active sheet; the counts start
        /// at zero.
        /// </summary>
        public string SheetName { get; set; }
        public int EmbeddedPdfCount { get; set; }
        public int ClipCount { get; set; }
    }
}
