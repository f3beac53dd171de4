namespace FenlaLor.Fonctions.Matching
{
    // Compte rendu d'ecriture des preuves dans le classeur pays.
    internal sealed class MatchWriteResult
    {
        /// <summary>
        /// Name of the sheet receiving the evidence; the other fields count embedded PDFs, links
        /// and annotated rows.
        /// </summary>
        public string SheetName { get; set; }
        public int EmbeddedPdfCount { get; set; }
        public int LinkCount { get; set; }
        public int AnnotatedRowCount { get; set; }
        public string Error { get; set; }
    }
}
