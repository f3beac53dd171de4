using System;
using System.Collections.Generic;

namespace FenlaLor.Fonctions.Undo
{
    /// <summary>
    /// Captures one range's formulas, number formats, values and colours so an undo can put them
    /// back; one array per area of the range, each keeping its area's shape.
    /// </summary>
    public sealed class UndoSnapshot
    {
        public string   Label        { get; set; }
        public DateTime CreatedAt    { get; set; } = DateTime.Now;
        public string   WorkbookName { get; set; }
        public string   SheetName    { get; set; }
        public string   Address      { get; set; }
        public SnapshotScope Scope   { get; set; }
        public List<object[,]> Formula     { get; set; }
        public List<object[,]> NumberFormat{ get; set; }
        public List<object[,]> Value2      { get; set; }
        /// <summary>
        /// One entry per cell; the three border arrays hold one slot per border edge, in the same
        /// order.
        /// </summary>
        public List<CellColorState> Colors { get; set; }
        public bool     WasProtected { get; set; }
        // Hook facultatif exécuté après la restauration.
        public Action   PostRestore  { get; set; }
    }

    public sealed class CellColorState
    {
        public string Address           { get; set; }
        public int    InteriorColor     { get; set; }
        public int    InteriorColorIndex{ get; set; }
        public int    FontColor         { get; set; }
        public int    FontColorIndex    { get; set; }
        public int[]  BorderLineStyle   { get; set; }
        public int[]  BorderWeight      { get; set; }
        public int[]  BorderColor       { get; set; }
    }
}
