using System;

namespace FenlaLor.Fonctions.Undo
{
    /// <summary>Cell properties captured in an undo snapshot.</summary>
    [Flags]
    public enum SnapshotScope
    {
        None = 0,
        Formula = 1,
        NumberFormat = 2,
        Value = 4,
        InteriorColor = 8,
        FontColor = 16,
        Border = 32,
        /// <summary>
        /// Default covers only formula and number format; values, colours and borders are captured
        /// only when their flags are added.
        /// </summary>
        Default = Formula | NumberFormat
    }
}
