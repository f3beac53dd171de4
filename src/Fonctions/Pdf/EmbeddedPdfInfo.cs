using System;

namespace FenlaLor.Fonctions.Pdf
{
    internal sealed class EmbeddedPdfInfo
    {
        public string   Id         { get; set; }
        public string   FileName   { get; set; }
        public long     SizeBytes  { get; set; }
        public DateTime AddedUtc   { get; set; }
        public string   Sha256     { get; set; }
        // Chemin logique dans la bibliothèque ; vide = racine.
        public string   FolderPath { get; set; }
        // True si une extraction existe pour ce PDF.
        public bool     HasExtraction { get; set; }

        /// <summary>
        /// Source du résultat OCR stocké. Null = inconnu.
        /// </summary>
        public string     OcrSource  { get; set; }

        // "Dossier > Sous-dossier > Fichier" — libellé hiérarchique.
        public string HierarchyDisplay
            => string.IsNullOrEmpty(FolderPath)
                ? FileName
                : FolderPath.Replace("/", " > ") + " > " + FileName;

        /// <summary>
        /// Thresholds are powers of 1024, e.g. 1,572,864 bytes shows "1.5 Mo" (the decimal mark
        /// follows the current culture).
        /// </summary>
        public string SizeDisplay
        {
            get
            {
                // Formula and suffix stay in French units (Mo, Ko, o).
                if (SizeBytes >= 1024L * 1024) return (SizeBytes / 1024.0 / 1024.0).ToString("0.0") + " Mo";
                if (SizeBytes >= 1024)         return (SizeBytes / 1024.0).ToString("0.0") + " Ko";
                return SizeBytes.ToString() + " o";
            }
        }
    }
}
