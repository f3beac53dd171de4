namespace FenlaLor.Interfaces
{
    /// <summary>Bilan d'un import (ou d'une ré-analyse) de PDF dans la bibliothèque du classeur.</summary>
    public sealed class ImportResult
    {
        /// <summary>Fichiers embarqués dans le classeur.</summary>
        public int Ok { get; set; }
        public int OcrOk { get; set; }
        public int OcrFailed { get; set; }
        /// <summary>Une ligne par fichier en échec ("nom : raison"), vide sinon.</summary>
        public string Errors { get; set; } = string.Empty;
    }

    /// <summary>Avancement d'un import : phase, fichier en cours et rang.</summary>
    public sealed class ImportProgress
    {
        public OcrPhase Phase { get; set; }
        public string FileName { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
    }
}
