using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FenlaLor.Fonctions.Pdf
{
    // Extrait le texte d'une zone (clip) d'un PDF en filtrant les mots d'un résultat OCR
    // existant selon leur recouvrement avec la zone.
    internal static class OcrClipMatcher
    {
        // Part minimale de la surface d'un mot qui doit tomber dans la zone pour qu'il
        // soit retenu.
        private const double MinOverlapRatio = 0.15;

        // Un écart horizontal entre deux mots supérieur à ColumnGapRatio × hauteur médiane
        // des mots de la ligne est traité comme un changement de colonne.
        private const double ColumnGapRatio = 0.75;

        /// <summary>
        /// Clip values are page fractions (0 to 1), while word polygons are in page units, so they
        /// are divided by page width and height.
        /// </summary>
        public static string ExtractText(OcrDocument doc, PdfClip clip)
        {
            // Returns null when the page cannot be found or used, and an empty string when it is
            // found but no word is kept.
            if (doc?.Pages == null || clip == null) return null;
            // Page par Index, sinon repli positionnel (PageIndex 1-based).
            var page = doc.Pages.FirstOrDefault(p => p.Index == clip.PageIndex)
                       ?? (clip.PageIndex >= 1 && clip.PageIndex <= doc.Pages.Count
                           ? doc.Pages[clip.PageIndex - 1]
                           : null);
            if (page == null || page.Width <= 0 || page.Height <= 0 || page.Words == null) return null;

            double x0 = clip.XPct, y0 = clip.YPct;
            double x1 = x0 + clip.WPct, y1 = y0 + clip.HPct;

            var hits = new List<Hit>();
            foreach (var w in page.Words)
            {
                // A polygon needs at least 8 numbers: x,y for four corners; the bounding box of
                // these corners is used.
                if (w?.Polygon == null || w.Polygon.Length < 8) continue;
                // Enveloppe des 4 sommets du polygone.
                double wx0 = w.Polygon[0], wx1 = w.Polygon[0];
                double wy0 = w.Polygon[1], wy1 = w.Polygon[1];
                for (int k = 2; k < 8; k += 2)
                {
                    wx0 = Math.Min(wx0, w.Polygon[k]); wx1 = Math.Max(wx1, w.Polygon[k]);
                    wy0 = Math.Min(wy0, w.Polygon[k + 1]); wy1 = Math.Max(wy1, w.Polygon[k + 1]);
                }
                double mx0 = wx0 / page.Width, mx1 = wx1 / page.Width;
                double my0 = wy0 / page.Height, my1 = wy1 / page.Height;
                double iw = Math.Min(x1, mx1) - Math.Max(x0, mx0);
                double ih = Math.Min(y1, my1) - Math.Max(y0, my0);
                if (iw <= 0 || ih <= 0) continue;
                double wordArea = (mx1 - mx0) * (my1 - my0);
                // Keeps a word if at least 15% of its box lies in the clip, e.g. a word half
                // inside by width and fully by height counts at 50%.
                if (wordArea <= 0 || (iw * ih) / wordArea < MinOverlapRatio) continue;
                hits.Add(new Hit
                {
                    Text = w.Text ?? string.Empty,
                    XMin = mx0,
                    YCenter = (my0 + my1) / 2.0,
                    Height = my1 - my0,
                    XMinRaw = wx0,
                    XMaxRaw = wx1,
                    HeightRaw = wy1 - wy0,
                });
            }
            if (hits.Count == 0) return string.Empty;

            // Words are on one line if their centres are within 60% of the median word height of
            // the line start; the floor keeps the tolerance above zero.
            double lineTol = Math.Max(Median(hits.Select(h => h.Height).ToList()) * 0.6, 1e-4);
            var sorted = hits.OrderBy(h => h.YCenter).ToList();
            var sb = new StringBuilder();
            var line = new List<Hit>();
            double lineY = sorted[0].YCenter;
            foreach (var h in sorted)
            {
                // Distance is measured from the first word of the current line, not from the
                // previous word, so a slanting line does not drift.
                if (h.YCenter - lineY > lineTol && line.Count > 0)
                {
                    AppendLine(sb, line);
                    line.Clear();
                }
                if (line.Count == 0) lineY = h.YCenter;
                line.Add(h);
            }
            if (line.Count > 0) AppendLine(sb, line);
            return sb.ToString();
        }

        private static void AppendLine(StringBuilder sb, List<Hit> line)
        {
            // Lines are separated by '\n'; the first line gets no leading break.
            if (sb.Length > 0) sb.Append('\n');
            // Écarts mesurés en unités brutes : le seuil suit la hauteur médiane des mots.
            var ordered = line.OrderBy(h => h.XMin).ToList();
            // Gaps are in raw units, so the threshold uses raw heights: with median height 20,
            // gaps above 15 split columns.
            double gapTol = Median(ordered.Select(h => h.HeightRaw).ToList()) * ColumnGapRatio;
            for (int i = 0; i < ordered.Count; i++)
            {
                if (i > 0)
                {
                    double gap = ordered[i].XMinRaw - ordered[i - 1].XMaxRaw;
                    // Un grand écart sépare deux colonnes : passage à la ligne.
                    sb.Append(gapTol > 0 && gap > gapTol ? '\n' : ' ');
                }
                sb.Append(ordered[i].Text);
            }
        }

        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            // Sorts the caller's list in place; callers pass throwaway lists.
            values.Sort();
            int mid = values.Count / 2;
            // Even counts average the two middle values, e.g. [1,2,3,4] gives 2.5.
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2.0;
        }

        private struct Hit
        {
            public string Text;        // mot tel que reconnu
            public double XMin;        // extrémité gauche du mot, fraction de page
            public double YCenter;     // centre vertical, fraction de page
            public double Height;      // hauteur du mot, fraction de page
            public double XMinRaw;     // extrémité gauche du mot, unités de la page
            public double XMaxRaw;     // extrémité droite, unités de la page
            public double HeightRaw;   // hauteur du mot, unités de la page
        }
    }
}
