using FenlaLor.Fonctions.Pdf;

namespace FenlaLor.Services
{
    /// <summary>Résultat de l'analyse de document renvoyé par la Function.</summary>
    internal sealed class OcrResult
    {
        /// <summary>
        /// When Success is true, Document holds the parsed reply and the error fields stay unset.
        /// </summary>
        public bool Success { get; set; }
        public OcrDocument Document { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Stays 0 when no HTTP reply was received.
        /// </summary>
        public int HttpStatus { get; set; }
    }
}
