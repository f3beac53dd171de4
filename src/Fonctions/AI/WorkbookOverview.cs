/*
 * Plain property holders for a snapshot of an Excel workbook. The workbook level carries its name,
 * active sheet, active cell and selection, plus one SheetOverview per sheet. Each sheet carries
 * its used range, size, visibility, headers, ColumnProfile entries and SheetObject entries.
 */
using System.Collections.Generic;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Vue d'ensemble d'un classeur Excel : feuilles, en-têtes, profils de colonnes.
    /// </summary>
    internal sealed class WorkbookOverview
    {
        public string               WorkbookName { get; set; }
        public string               ActiveSheet  { get; set; }
        public string               ActiveCell   { get; set; }
        public string               Selection    { get; set; }
        /// <summary>
        /// Only this list is initialised; Headers, Columns, Objects and Samples stay null until
        /// assigned.
        /// </summary>
        public List<SheetOverview>  Sheets       { get; set; } = new List<SheetOverview>();
    }

    internal sealed class SheetOverview
    {
        public string                 Name         { get; set; }
        public string                 UsedAddress  { get; set; }
        public int                    Rows         { get; set; }
        public int                    Cols         { get; set; }
        public bool                   IsVisible    { get; set; }
        public List<string>           Headers      { get; set; }
        public List<ColumnProfile>    Columns      { get; set; }
        public List<SheetObject>      Objects      { get; set; }
    }

    internal sealed class ColumnProfile
    {
        public string       Header      { get; set; }
        public string       Type        { get; set; }
        public List<string> Samples     { get; set; }
        public string       DateFormat  { get; set; }
    }
}
