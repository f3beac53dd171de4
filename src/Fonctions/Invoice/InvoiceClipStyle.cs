/*
 * Turns the stored Facturation clip color text into a light fill and a darker border, then paints
 * them onto an Excel cell. Resolve reads SettingsState.Current, parses its hex text with a
 * fallback, and derives both colors with Blend. Apply then writes the fill and four thin edge
 * borders, releasing each COM object it obtains.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using FenlaLor.Services;

namespace FenlaLor.Fonctions.Invoice
{
    /// <summary>
    /// Couleur de la zone de clip d'une facture (tableau des montants), dérivée
    /// de la couleur de clip personnalisée Facturation stockée dans le settings.
    /// </summary>
    internal sealed class InvoiceClipStyle
    {
        public Color Fill { get; private set; }
        public Color Border { get; private set; }

        /// <summary>Construit le style depuis les settings (couleur personnalisée
        /// Facturation avec repli sur l'accent Lanbevan).</summary>
        public static InvoiceClipStyle Resolve()
        {
            // A null Current or text that ParseHex rejects both give the fixed fallback accent.
            Color accent = ParseHex(
                SettingsState.Current != null ? SettingsState.Current.ClipColorText : null,
                Color.FromArgb(0x18, 0x78, 0xD4));

            // Worked example for a red channel of 0x18 (24): the fill becomes 24 + (255 − 24) ×
            // 0.80 = 208.8, which the byte cast truncates to 208.
            return new InvoiceClipStyle
            {
                // Teinte très claire pour le fond, plus marquée pour le cadre
                Fill = Blend(accent, Color.White, 0.80),
                Border = Blend(accent, Color.Black, 0.15)
            };
        }

        /// <summary>Applique fond + bordure fine à une cellule Excel.</summary>
        public static void Apply(Excel.Range cell, InvoiceClipStyle style)
        {
            // Null arguments make Apply do nothing rather than throw.
            if (cell == null || style == null)
            {
                return;
            }

            Excel.Interior interior = null;
            Excel.Borders borders = null;
            try
            {
                interior = cell.Interior;
                // ColorTranslator.ToOle gives the BGR-ordered integer that Excel expects for
                // Interior.Color.
                interior.Color = System.Drawing.ColorTranslator.ToOle(style.Fill);

                int oleBorder = System.Drawing.ColorTranslator.ToOle(style.Border);
                borders = cell.Borders;
                // Only the four outer edges are styled, so the inner lines of a multi-cell range
                // keep their existing formatting.
                foreach (Excel.XlBordersIndex idx in new[]
                {
                    Excel.XlBordersIndex.xlEdgeLeft, Excel.XlBordersIndex.xlEdgeTop,
                    Excel.XlBordersIndex.xlEdgeBottom, Excel.XlBordersIndex.xlEdgeRight
                })
                {
                    Excel.Border b = null;
                    try
                    {
                        b = borders[idx];
                        b.LineStyle = Excel.XlLineStyle.xlContinuous;
                        b.Weight = Excel.XlBorderWeight.xlThin;
                        b.Color = oleBorder;
                    }
                    finally
                    {
                        // Each Border is released inside its own iteration, so the reference is
                        // dropped even when setting one of its properties throws.
                        if (b != null && Marshal.IsComObject(b))
                        {
                            Marshal.FinalReleaseComObject(b);
                        }
                    }
                }
            }
            finally
            {
                if (interior != null && Marshal.IsComObject(interior))
                {
                    Marshal.FinalReleaseComObject(interior);
                }
                if (borders != null && Marshal.IsComObject(borders))
                {
                    Marshal.FinalReleaseComObject(borders);
                }
            }
        }

        private static Color ParseHex(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return fallback;
            }
            // Whitespace and any leading '#' characters are stripped, so ' #1A2B3C ' parses, while
            // eight digits such as '1A2B3C80' fail the length check.
            string h = hex.Trim().TrimStart('#');
            if (h.Length != 6)
            {
                return fallback;
            }
            // Non-hex characters, as in 'ZZ0000', make Convert.ToInt32 throw; the catch maps that
            // to the fallback.
            try
            {
                int r = Convert.ToInt32(h.Substring(0, 2), 16);
                int g = Convert.ToInt32(h.Substring(2, 2), 16);
                int b = Convert.ToInt32(h.Substring(4, 2), 16);
                return Color.FromArgb(r, g, b);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>ratio=0 → couleur a inchangée, ratio=1 → couleur b.</summary>
        private static Color Blend(Color a, Color b, double ratio)
        {
            // Ratio is clamped to [0, 1] so each channel stays within 0–255 before the byte cast,
            // which truncates instead of rounding.
            ratio = Math.Max(0, Math.Min(1, ratio));
            return Color.FromArgb(
                (byte)(a.R + (b.R - a.R) * ratio),
                (byte)(a.G + (b.G - a.G) * ratio),
                (byte)(a.B + (b.B - a.B) * ratio));
        }
    }
}
