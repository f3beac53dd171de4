// Stand-in of one Excel cell's state: value or formula text, number format, colours, font and borders.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Office.Interop.Excel
{
    internal class Cell
    {
        internal static readonly Cell Blank = new Cell();
        public object Value;
        public string Formula;
        public string NumberFormat = "General";
        public int? InteriorColor;
        public int? FontColor;
        public bool Bold, Italic;
        public double FontSize = 11;
        public string FontName = "Calibri";
        public ValidationState Validation;
        public int HAlign = 1, VAlign = -4107;
        public bool Wrap;
        public Dictionary<XlBordersIndex, BorderState> Borders = new Dictionary<XlBordersIndex, BorderState>();

        /// <summary>As a typed entry: "=..." is a formula, a number string under a non-text format becomes a number, a leading apostrophe keeps the rest as text.</summary>
        public void SetInput(object v)
        {
            Formula = null;
            if (v is string s)
            {
                if (s.Length > 0 && s[0] == '\'') { Value = s.Substring(1); return; }
                if (s.Length > 1 && s[0] == '=') { Formula = s; Value = null; return; }
                if (s.Length == 0) { Value = null; return; }
                // Only plain number strings become numbers here; Excel also reads typed entries
                // such as "TRUE" or "10%" as a boolean or a number.
                if (NumberFormat != "@" && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { Value = d; return; }
                Value = s; return;
            }
            if (v is int || v is long || v is float || v is decimal || v is short) { Value = Convert.ToDouble(v, CultureInfo.InvariantCulture); return; }
            if (v is DateTime dt) { Value = dt.ToOADate(); return; }
            Value = v is System.Reflection.Missing ? null : v;
        }

        public string FormulaText => Formula ?? (Value is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "");
        public string Text => Value is double d ? d.ToString(CultureInfo.CurrentCulture) : Convert.ToString(Value, CultureInfo.CurrentCulture) ?? "";

        public void ResetFormats() { NumberFormat = "General"; InteriorColor = null; FontColor = null; Bold = Italic = false; Borders.Clear(); }
    }
}
