using System.Collections.Generic;

namespace FenlaLor.Fonctions.Pdf
{
    /// <summary>
    /// Grille rectangulaire issue d'un résultat OCR.
    /// </summary>
    internal sealed class OcrTableResult
    {
        /// <summary>
        /// Cells is sized Rows × Cols.
        /// </summary>
        public string[,] Cells;
        public int Rows;
        public int Cols;

        /// <summary>
        /// Positions <b>X</b> des séparateurs de colonnes.
        /// </summary>
        public List<float> ColSeparators = new List<float>();

        /// <summary>
        /// Positions <b>Y</b> des séparateurs de lignes.
        /// </summary>
        public List<float> RowSeparators = new List<float>();
    }
}
