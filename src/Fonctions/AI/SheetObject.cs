using System.Collections.Generic;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Description d'un objet structuré d'une feuille.
    /// </summary>
    internal sealed class SheetObject
    {
        public string         Kind    { get; set; }
        public string         Name    { get; set; }
        public string         Address { get; set; }
        /// <summary>
        /// Column headers of the object; left null when not assigned.
        /// </summary>
        public List<string>   Headers { get; set; }
    }
}
