/*
 * Searches OCR text for a query and returns a page-fraction rectangle around each occurrence. Find
 * normalizes the query and every word in the same two steps, rebuilds the text lines of each page
 * from word positions, and passes each line to MatchLine. MatchLine joins the line's words left to
 * right, records where each word sits in that string, and turns every match into the union box of
 * the words it touches. The hits are then ordered by page, then top, then left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace FenlaLor.Fonctions.Pdf
{
    /// <summary>
    /// A match rectangle, with coordinates as fractions of the page in 0..1.
    /// </summary>
    internal sealed class SearchHit
    {
        [JsonProperty("pageIndex")]
        public int PageIndex { get; set; }

        [JsonProperty("xPct")]
        public double XPct { get; set; }

        [JsonProperty("yPct")]
        public double YPct { get; set; }

        [JsonProperty("wPct")]
        public double WPct { get; set; }

        [JsonProperty("hPct")]
        public double HPct { get; set; }
    }

    internal static class OcrTextSearch
    {
        /// <summary>
        /// Case and diacritic-insensitive search. Whitespace runs collapse to a single
        /// space, and spaces between digits are dropped on both sides (OCR invariance).
        /// </summary>
        public static List<SearchHit> Find(OcrDocument doc, string query)
        {
            var result = new List<SearchHit>();
            if (doc?.Pages == null) return result;
            // The query and the words go through identical normalization; a blank or
            // whitespace-only query becomes empty and returns no hits.
            string nq = StripDigitGroupSpaces(Normalize(query));
            if (string.IsNullOrEmpty(nq)) return result;

            for (int pi = 0; pi < doc.Pages.Count; pi++)
            {
                OcrPage page = doc.Pages[pi];
                if (page?.Words == null || page.Width <= 0 || page.Height <= 0) continue;
                // Uses the page's own Index when it is positive, and otherwise its 1-based
                // position in the list.
                int pageIndex = page.Index > 0 ? page.Index : pi + 1;

                var nw = new List<NWord>();
                foreach (OcrWord w in page.Words)
                {
                    if (string.IsNullOrEmpty(w?.Text) || w.Polygon == null || w.Polygon.Length < 8) continue;
                    double xMin = w.Polygon[0], xMax = w.Polygon[0], yMin = w.Polygon[1], yMax = w.Polygon[1];
                    for (int k = 2; k < 8; k += 2)
                    {
                        xMin = Math.Min(xMin, w.Polygon[k]);   xMax = Math.Max(xMax, w.Polygon[k]);
                        yMin = Math.Min(yMin, w.Polygon[k + 1]); yMax = Math.Max(yMax, w.Polygon[k + 1]);
                    }
                    nw.Add(new NWord
                    {
                        Norm    = StripDigitGroupSpaces(Normalize(w.Text)),
                        NxMin   = xMin / page.Width,  NxMax = xMax / page.Width,
                        NyMin   = yMin / page.Height, NyMax = yMax / page.Height,
                    });
                }
                if (nw.Count == 0) continue;

                // The line tolerance is 60% of the median word height on this page, with a floor
                // for zero-height words.
                double lineTol = Math.Max(
                    Median(nw.Select(x => x.NyMax - x.NyMin).ToList()) * 0.6, 1e-4);

                var lines = new List<List<NWord>>();
                var sorted = nw.OrderBy(x => (x.NyMin + x.NyMax) / 2.0).ToList();
                var curLine = new List<NWord> { sorted[0] };
                double curY = (sorted[0].NyMin + sorted[0].NyMax) / 2.0;
                for (int i = 1; i < sorted.Count; i++)
                {
                    double ly = (sorted[i].NyMin + sorted[i].NyMax) / 2.0;
                    // curY stays at the center of the line's first word and is not moved per word,
                    // so a line cannot drift downward word by word.
                    if (ly - curY > lineTol)
                    {
                        if (curLine.Count > 0) lines.Add(curLine);
                        curLine = new List<NWord>();
                        curY = ly;
                    }
                    curLine.Add(sorted[i]);
                }
                if (curLine.Count > 0) lines.Add(curLine);

                foreach (var line in lines) MatchLine(line, nq, pageIndex, result);
            }
            return result.OrderBy(h => h.PageIndex).ThenBy(h => h.YPct).ThenBy(h => h.XPct).ToList();
        }

        private static void MatchLine(List<NWord> line, string nq, int pageIndex, List<SearchHit> result)
        {
            var sorted = line.OrderBy(w => w.NxMin).ToList();
            var concat = new StringBuilder();
            var tokenStart = new int[sorted.Count];
            var tokenEnd   = new int[sorted.Count];

            for (int i = 0; i < sorted.Count; i++)
            {
                // Words are joined without a space when the left one ends with a digit and the
                // right one starts with a digit, matching StripDigitGroupSpaces on the query; e.g.
                // the words 12 and 345 form 12345, which matches a query of 12 345.
                if (i > 0)
                {
                    bool prevDigit = EndsWithDigit(sorted[i - 1].Norm);
                    bool nextDigit = StartsWithDigit(sorted[i].Norm);
                    if (!(prevDigit && nextDigit))
                        concat.Append(' ');
                }
                // The character span of each word in the line string, used to map a match back to
                // its words.
                tokenStart[i] = concat.Length;
                concat.Append(sorted[i].Norm);
                tokenEnd[i] = concat.Length;
            }

            string lineText = concat.ToString();
            if (lineText.Length == 0) return;

            int scanFrom = 0;
            // The loop stops once fewer characters remain than the query holds.
            while (scanFrom <= lineText.Length - nq.Length)
            {
                int start = lineText.IndexOf(nq, scanFrom, StringComparison.Ordinal);
                if (start < 0) break;
                int end = start + nq.Length;

                double mnX = double.MaxValue, mnY = double.MaxValue;
                double mxX = double.MinValue, mxY = double.MinValue;
                bool any = false;
                for (int i = 0; i < sorted.Count; i++)
                {
                    // A word counts when its span overlaps the match [start, end), so a match on
                    // only part of a word still boxes the whole word.
                    if (tokenEnd[i] <= start || tokenStart[i] >= end) continue;
                    mnX = Math.Min(mnX, sorted[i].NxMin);
                    mnY = Math.Min(mnY, sorted[i].NyMin);
                    mxX = Math.Max(mxX, sorted[i].NxMax);
                    mxY = Math.Max(mxY, sorted[i].NyMax);
                    any = true;
                }

                if (any)
                {
                    result.Add(new SearchHit
                    {
                        PageIndex = pageIndex,
                        XPct      = Clamp01(mnX),
                        YPct      = Clamp01(mnY),
                        WPct      = Clamp01(mxX - mnX),
                        HPct      = Clamp01(mxY - mnY),
                    });
                }
                // Scanning resumes after the whole match, so matches never overlap: aa is found
                // once in aaa.
                scanFrom = start + Math.Max(1, nq.Length);
            }
        }

        /// <summary>
        /// Decomposes to FormD, drops combining marks, recomposes and lowercases, so É becomes e.
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            string formD = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(formD.Length);
            foreach (char c in formD)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }

        /// <summary>
        /// Collapses each whitespace run to one space, removes the space entirely between two
        /// digits, and drops leading and trailing spaces; e.g. '  1 000  €' becomes '1000 €'.
        /// </summary>
        private static string StripDigitGroupSpaces(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb  = new StringBuilder(s.Length);
            int len = s.Length;
            for (int i = 0; i < len; i++)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    int j = i;
                    while (j < len && char.IsWhiteSpace(s[j])) j++;
                    bool lDigit = sb.Length > 0 && char.IsDigit(sb[sb.Length - 1]);
                    bool rDigit = j < len && char.IsDigit(s[j]);
                    if (!(lDigit && rDigit) && sb.Length > 0)
                        sb.Append(' ');
                    // Skips the rest of the whitespace run, and the loop's increment lands on the
                    // next non-space character.
                    i = j - 1;
                }
                else sb.Append(c);
            }
            while (sb.Length > 0 && sb[sb.Length - 1] == ' ')
                sb.Length--;
            return sb.ToString();
        }

        private static bool EndsWithDigit(string s) => !string.IsNullOrEmpty(s) && char.IsDigit(s[s.Length - 1]);
        private static bool StartsWithDigit(string s) => !string.IsNullOrEmpty(s) && char.IsDigit(s[0]);
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>
        /// Sorts the list in place; the caller passes a fresh list.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            values.Sort();
            int n = values.Count / 2;
            return (values.Count % 2 == 1) ? values[n] : (values[n - 1] + values[n]) / 2.0;
        }

        /// <summary>
        /// A normalized word with its box in page fractions.
        /// </summary>
        private struct NWord
        {
            public string Norm;
            public double NxMin, NxMax, NyMin, NyMax;
        }
    }
}
