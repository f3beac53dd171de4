/*
 * Turns the OCR words that fall inside a rectangular clip of one page into a grid of cell strings.
 * Extract picks the page, keeps the words whose boxes overlap the clip enough, and rescales each
 * one into clip-relative 0..1 coordinates as a Hit. Row and column separators come from the clip
 * when it supplies them. Otherwise rows are found by clustering words into text lines, and columns
 * by finding vertical whitespace gutters shared by most lines; auto-detected rows are then split
 * further wherever a single cell holds several lines. Each Hit goes into the cell that contains
 * its center, and each cell's words are joined in reading order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FenlaLor.Fonctions.Pdf
{
    internal static class OcrTableMatcher
    {
        /// <summary>
        /// Minimum share of a word's own box area that must lie inside the clip for the word to
        /// count; a word half outside the clip still passes at 0.5.
        /// </summary>
        private const double MinOverlapRatio = 0.15;
        /// <summary>
        /// Width of one column-detection bin in points, so a clip 306 pt wide gets 306 bins.
        /// </summary>
        private const double BIN_SIZE_PT = 1.0;
        /// <summary>
        /// Shortest gutter run, in bins, that is kept as a column separator unless the adaptive
        /// split raises it; it is also the minimum number of bins.
        /// </summary>
        private const int MIN_GUTTER_BINS = 4;

        /// <summary>
        /// Returns null when the document, clip, page or page size is unusable, and an empty 0x0
        /// result when the clip has no area or no word overlaps it.
        /// </summary>
        public static OcrTableResult Extract(OcrDocument doc, PdfClip clip)
        {
            if (doc?.Pages == null || clip == null)
                return null;

            // Looks the page up by its Index first; PageIndex is read as a 1-based position in
            // Pages only when no Index matches.
            OcrPage page =
                doc.Pages.FirstOrDefault(p => p.Index == clip.PageIndex)
                ?? (clip.PageIndex >= 1 && clip.PageIndex <= doc.Pages.Count
                    ? doc.Pages[clip.PageIndex - 1]
                    : null);
            if (page == null || page.Width <= 0 || page.Height <= 0 || page.Words == null)
                return null;

            // Clip bounds are page fractions, the same scale the word boxes are divided into
            // below.
            double rx = clip.XPct, ry = clip.YPct;
            double rRight = clip.XPct + clip.WPct, rBottom = clip.YPct + clip.HPct;
            double rWidth = clip.WPct, rHeight = clip.HPct;
            if (rWidth <= 0 || rHeight <= 0) return Empty();

            var hits = new List<Hit>();
            foreach (OcrWord w in page.Words)
            {
                if (string.IsNullOrEmpty(w?.Text) || w.Polygon == null || w.Polygon.Length < 8)
                    continue;

                // Reduces the first four x,y points of the polygon to an axis-aligned bounding
                // box, whatever order the points are in.
                double xMin = w.Polygon[0], xMax = w.Polygon[0], yMin = w.Polygon[1], yMax = w.Polygon[1];
                for (int k = 2; k < 8; k += 2)
                {
                    xMin = Math.Min(xMin, w.Polygon[k]);   xMax = Math.Max(xMax, w.Polygon[k]);
                    yMin = Math.Min(yMin, w.Polygon[k + 1]); yMax = Math.Max(yMax, w.Polygon[k + 1]);
                }

                double nxMin = xMin / page.Width,  nxMax = xMax / page.Width;
                double nyMin = yMin / page.Height, nyMax = yMax / page.Height;

                // Intersection width and height of the word box and the clip; a non-positive value
                // means they do not overlap.
                double iw = Math.Min(rRight, nxMax) - Math.Max(rx, nxMin);
                double ih = Math.Min(rBottom, nyMax) - Math.Max(ry, nyMin);
                if (iw <= 0 || ih <= 0) continue;
                double area = (nxMax - nxMin) * (nyMax - nyMin);
                if (area <= 0) continue;
                // The ratio is intersection over the word's area, not the clip's, so a word fully
                // inside always passes and a large word mostly outside is dropped.
                if ((iw * ih) / area < MinOverlapRatio) continue;

                // Coordinates are re-expressed relative to the clip and clamped, so a word
                // sticking out is cut at the clip edge; e.g. with the clip spanning x 0.2..0.6, a
                // word whose left edge is at 0.3 gets Rx (0.3-0.2)/0.4 = 0.25.
                hits.Add(new Hit
                {
                    Text = w.Text,
                    Rx   = Clamp01((nxMin - rx) / rWidth),
                    Ry   = Clamp01((nyMin - ry) / rHeight),
                    Rxr  = Clamp01((nxMax - rx) / rWidth),
                    Ryb  = Clamp01((nyMax - ry) / rHeight),
                });
            }
            if (hits.Count == 0) return Empty();

            // A null separator list triggers auto-detection, but a supplied empty list, or one
            // with no values strictly inside 0..1, yields a single row.
            float[] rowSeps = NormalizeSeps(clip.RowSeparators);
            List<float> autoRow = null;
            if (rowSeps == null)
            {
                autoRow = AutoDetectRowSeparators(page, rx, ry, rWidth, rHeight, hits);
                rowSeps = autoRow.ToArray();
            }

            float[] colSeps = NormalizeSeps(clip.ColSeparators);
            List<float> autoCols = null;
            if (colSeps == null)
            {
                // Passes the clip width in points so that one bin is one point wide; e.g. a clip
                // 0.5 wide on a page 8.5 inches wide is 4.25 * 72 = 306 pt.
                autoCols = AutoDetectColSeparators(hits, rWidth * page.Width * PointsPerUnit(page));
                colSeps = autoCols.ToArray();
            }

            // Column edges must exist before rows are refined, because refinement looks for extra
            // lines inside each row-by-column cell.
            double[] colEdges = MakeEdges(colSeps);
            // Only auto-detected rows are refined; separators supplied on the clip are kept as
            // given.
            if (autoRow != null)
            {
                var refined = RefineRowSeparatorsPerBand(autoRow, hits, colEdges);
                // Refinement only adds cuts, so an unchanged count means nothing was added.
                if (refined.Count != autoRow.Count)
                {
                    autoRow = refined;
                    rowSeps = autoRow.ToArray();
                }
            }
            double[] rowEdges = MakeEdges(rowSeps);
            // n separators give n+2 edges and n+1 bands.
            int r = rowEdges.Length - 1, c = colEdges.Length - 1;

            var buckets = new List<Hit>[r, c];
            foreach (Hit h in hits)
            {
                // Each word goes to one cell by its center, so a word that crosses a separator
                // lands on the side that holds its middle.
                double cx = (h.Rx + h.Rxr) / 2, cy = (h.Ry + h.Ryb) / 2;
                int rri = BandOf(cy, rowEdges);
                int cci = BandOf(cx, colEdges);
                if (rri < 0 || cci < 0) continue;
                if (buckets[rri, cci] == null) buckets[rri, cci] = new List<Hit>();
                buckets[rri, cci].Add(h);
            }

            var cells = new string[r, c];
            for (int ri = 0; ri < r; ri++)
                for (int ci = 0; ci < c; ci++)
                    cells[ri, ci] = JoinHitsInCell(buckets[ri, ci]);

            // The reported separators are the auto-detected lists when detection ran, and
            // otherwise copies of the normalized clip values.
            return new OcrTableResult
            {
                Cells          = cells,
                Rows           = r,
                Cols           = c,
                ColSeparators  = autoCols ?? new List<float>(colSeps),
                RowSeparators  = autoRow  ?? new List<float>(rowSeps),
            };
        }

        /// <summary>
        /// Places a row separator halfway between the bottom of each text line and the top of the
        /// next; e.g. a bottom at 0.30 and a next top at 0.40 give 0.35. N lines give N-1
        /// separators.
        /// </summary>
        private static List<float> AutoDetectRowSeparators(
            OcrPage page, double rx, double ry, double rw, double rh, List<Hit> hits)
        {
            if (hits == null || hits.Count == 0) return new List<float>();

            List<double> tops, bots;
            ClusterRowsByLineGap(hits, out tops, out bots);
            var seps = new List<float>();
            for (int i = 0; i < tops.Count - 1; i++)
            {
                double midAbs = (bots[i] + tops[i + 1]) / 2.0;
                seps.Add((float)Clamp01(midAbs));
            }
            return seps;
        }

        /// <summary>
        /// Groups hits into text lines by their vertical extent and outputs each line's top and
        /// bottom in matching order.
        /// </summary>
        private static void ClusterRowsByLineGap(List<Hit> hits, out List<double> rowTops, out List<double> rowBots)
        {
            rowTops = new List<double>();
            rowBots = new List<double>();
            if (hits == null || hits.Count == 0) return;
            // The tolerance is 20% of the median word height, with a floor so that zero-height
            // words still give a positive value.
            double rowTol = Math.Max(Median(hits.Select(h => h.Ryb - h.Ry).ToList()) * 0.2, 1e-5);
            var sorted = hits.OrderBy(h => h.Ry).ToList();
            double cur = sorted[0].Ry, curEnd = sorted[0].Ryb;
            for (int i = 1; i < sorted.Count; i++)
            {
                // Words are taken top-down, and a word starts a new line when its top lies below
                // the current bottom minus the tolerance. E.g. a median height of 0.05 gives a
                // tolerance of 0.01; with a line spanning 0.10-0.15, a top at 0.145 starts a new
                // line, while a top at 0.13 joins the line and may extend its bottom.
                if (sorted[i].Ry > curEnd - rowTol)
                {
                    rowTops.Add(cur);
                    rowBots.Add(curEnd);
                    cur = sorted[i].Ry;
                    curEnd = sorted[i].Ryb;
                }
                else
                {
                    cur = Math.Min(cur, sorted[i].Ry);
                    curEnd = Math.Max(curEnd, sorted[i].Ryb);
                }
            }
            rowTops.Add(cur);
            rowBots.Add(curEnd);
        }

        /// <summary>
        /// Adds separators wherever one cell of a row band holds words on several lines, which
        /// splits that band across every column. A cut within 1e-4 of an existing one is skipped,
        /// no cut is removed, and the result is sorted.
        /// </summary>
        private static List<float> RefineRowSeparatorsPerBand(
            List<float> rowSeps, List<Hit> hits, double[] colEdges)
        {
            double[] rowEdges = MakeEdges(rowSeps?.ToArray() ?? new float[0]);
            int r = rowEdges.Length - 1;
            int c = colEdges.Length - 1;
            if (r <= 0 || c <= 0 || hits == null || hits.Count == 0)
                return rowSeps ?? new List<float>();

            var buckets = new List<Hit>[r, c];
            foreach (Hit h in hits)
            {
                double cx = (h.Rx + h.Rxr) / 2, cy = (h.Ry + h.Ryb) / 2;
                int rri = BandOf(cy, rowEdges);
                int cci = BandOf(cx, colEdges);
                if (rri < 0 || cci < 0) continue;
                if (buckets[rri, cci] == null) buckets[rri, cci] = new List<Hit>();
                buckets[rri, cci].Add(h);
            }

            var refined = new List<float>(rowSeps ?? new List<float>());
            for (int ri = 0; ri < r; ri++)
            {
                var local = new List<float>();
                for (int ci = 0; ci < c; ci++)
                {
                    var bucket = buckets[ri, ci];
                    // A bucket with a single word cannot hold two lines.
                    if (bucket == null || bucket.Count < 2) continue;
                    List<double> tops, bots;
                    ClusterRowsByLineGap(bucket, out tops, out bots);
                    if (tops.Count <= 1) continue;
                    for (int k = 0; k < tops.Count - 1; k++)
                    {
                        float cut = (float)Clamp01((bots[k] + tops[k + 1]) / 2.0);
                        if (!local.Any(v => Math.Abs(v - cut) < 1e-4f))
                            local.Add(cut);
                    }
                }
                foreach (float cut in local)
                    if (!refined.Any(v => Math.Abs(v - cut) < 1e-4f))
                        refined.Add(cut);
            }
            refined.Sort();
            return refined;
        }

        /// <summary>
        /// Finds column gutters, which are vertical strips of point-wide bins left empty in most
        /// text lines, and returns a separator at the middle of each interior strip that is wide
        /// enough.
        /// </summary>
        private static List<float> AutoDetectColSeparators(List<Hit> hits, double rectWidthPt)
        {
            if (hits == null || hits.Count == 0) return new List<float>();

            List<double> rowTops, rowBots;
            ClusterRowsByLineGap(hits, out rowTops, out rowBots);
            int nRows = rowTops.Count;
            if (nRows == 0) return new List<float>();

            // Uses at least MIN_GUTTER_BINS bins, even for very narrow clips.
            int binsN = Math.Max(MIN_GUTTER_BINS, (int)Math.Ceiling(rectWidthPt / BIN_SIZE_PT));

            var occupied = new bool[nRows, binsN];
            foreach (Hit h in hits)
            {
                double yMid = (h.Ry + h.Ryb) / 2.0;
                int rowIdx = -1;
                // A hit belongs to the first line whose span contains its vertical center; hits
                // whose centers fall between lines are ignored.
                for (int i = 0; i < nRows; i++)
                    if (yMid >= rowTops[i] && yMid <= rowBots[i]) { rowIdx = i; break; }
                if (rowIdx < 0) continue;
                // Marks every bin the word touches, from floor(left*bins) to floor(right*bins),
                // clamped to the grid.
                int bStart = Math.Max(0,        (int)Math.Floor(h.Rx  * binsN));
                int bEnd   = Math.Min(binsN - 1, (int)Math.Floor(h.Rxr * binsN));
                for (int b = bStart; b <= bEnd; b++) occupied[rowIdx, b] = true;
            }

            var gutter = new bool[binsN];
            for (int b = 0; b < binsN; b++)
            {
                int occ = 0;
                for (int rix = 0; rix < nRows; rix++) if (occupied[rix, b]) occ++;
                // A bin counts as gutter when fewer than half the lines use it; with 5 lines the
                // threshold is 2.5, so a bin used by 2 lines is still gutter, and a single word
                // crossing a gap does not close it.
                gutter[b] = occ < nRows / 2.0;
            }

            var runStarts = new List<int>();
            var runEnds   = new List<int>();
            int bin = 0;
            while (bin < binsN && gutter[bin]) bin++;
            // Collects gutter runs as [start, end) bin ranges; a run that reaches the right edge
            // is the right margin, and the break drops it.
            while (bin < binsN)
            {
                while (bin < binsN && !gutter[bin]) bin++;
                if (bin >= binsN) break;
                int runStart = bin;
                while (bin < binsN && gutter[bin]) bin++;
                if (bin >= binsN) break;
                runStarts.Add(runStart);
                runEnds.Add(bin);
            }

            int jenksMinPt = -1;
            int effMinBins = MIN_GUTTER_BINS;
            // When run lengths fall into a short group and a long group, the cut-off is raised to
            // a value between them. The largest jump between sorted lengths must be at least 2
            // bins, more than half the longest run, and must start from a length of at most
            // MIN_GUTTER_BINS. E.g. for lengths 1,2,3,12,15 the biggest jump is 9, after 3; since
            // 18 > 15 and 3 <= 4, the cut-off becomes (3+12+1)/2 = 8, so only the runs of 12 and
            // 15 are kept.
            if (runStarts.Count >= 2)
            {
                var lens = new List<int>(runStarts.Count);
                for (int i = 0; i < runStarts.Count; i++) lens.Add(runEnds[i] - runStarts[i]);
                var sortedLens = new List<int>(lens);
                sortedLens.Sort();

                int gap = 0, splitAfter = -1;
                for (int t = 0; t < sortedLens.Count - 1; t++)
                {
                    int d = sortedLens[t + 1] - sortedLens[t];
                    if (d > gap) { gap = d; splitAfter = t; }
                }
                int topLen = sortedLens[sortedLens.Count - 1];
                if (gap >= 2 && gap * 2 > topLen && sortedLens[splitAfter] <= MIN_GUTTER_BINS)
                {
                    int cand = (sortedLens[splitAfter] + sortedLens[splitAfter + 1] + 1) / 2;
                    jenksMinPt = cand;
                    if (cand > effMinBins) effMinBins = cand;
                }
            }

            var seps = new List<float>();
            var dbgRuns = new List<string>();
            var ci = CultureInfo.InvariantCulture;
            for (int run = 0; run < runStarts.Count; run++)
            {
                int s = runStarts[run];
                int e = runEnds[run];
                // Runs shorter than the effective cut-off produce no separator but are still
                // logged.
                bool kept = e - s >= effMinBins;
                if (kept)
                {
                    // The separator sits at the middle of the run in clip fractions; e.g. bins
                    // 100..110 of 306 give 105/306 ≈ 0.343.
                    double midBin = (s + e) / 2.0;
                    seps.Add((float)Clamp01(midBin / binsN));
                }
                // Bins are one point wide, so bin indices times BIN_SIZE_PT read as points in the
                // log.
                double pStart = s * BIN_SIZE_PT;
                double pEnd   = e * BIN_SIZE_PT;
                dbgRuns.Add(string.Format(ci,
                    "[{0:0}->{1:0} len={2:0}pt {3}]",
                    pStart, pEnd, pEnd - pStart, kept ? "OK" : "SKIP"));
            }

            // Records the leftmost and rightmost occupied bin of each line, for the log only.
            var dbgRowExtents = new List<string>();
            for (int rix = 0; rix < nRows; rix++)
            {
                int firstOcc = -1, lastOcc = -1;
                for (int b = 0; b < binsN; b++)
                {
                    if (occupied[rix, b])
                    {
                        if (firstOcc < 0) firstOcc = b;
                        lastOcc = b;
                    }
                }
                dbgRowExtents.Add(firstOcc < 0
                    ? string.Format(ci, "r{0}=empty", rix)
                    : string.Format(ci, "r{0}=[{1:0}->{2:0}pt]", rix, firstOcc * BIN_SIZE_PT, (lastOcc + 1) * BIN_SIZE_PT));
            }

            string jenksLabel = jenksMinPt < 0
                ? "n/a"
                : (jenksMinPt * BIN_SIZE_PT).ToString("0", CultureInfo.InvariantCulture) + "pt";
            // A single Info log line sums up the width, bin count, threshold choices, line extents
            // and every run; the strings built above are used only here.
            Services.Logger.Info(string.Format(
                ci,
                "TableClip auto-col: widthPt={0:0.0}, BINS={1}, rows={2} (majTh={3:0.0}), floorPt={4:0}, jenksPt={5}, effMinPt={6:0}, rowExtents=[{7}], gutterRuns=[{8}] -> kept={9}",
                rectWidthPt, binsN, nRows, nRows / 2.0,
                MIN_GUTTER_BINS * BIN_SIZE_PT, jenksLabel,
                effMinBins * BIN_SIZE_PT,
                string.Join(", ", dbgRowExtents),
                string.Join(", ", dbgRuns),
                seps.Count));

            return seps;
        }

        /// <summary>
        /// Joins a cell's words into one string. It groups them into visual lines top-down, orders
        /// each line left to right, and separates both words and lines with single spaces; an empty
        /// cell returns an empty string.
        /// </summary>
        private static string JoinHitsInCell(List<Hit> bucket)
        {
            if (bucket == null || bucket.Count == 0) return string.Empty;
            // This is looser than the 20% row tolerance: 60% of the median height keeps slightly
            // misaligned words on the same line.
            double lineTol = Math.Max(Median(bucket.Select(h => h.Ryb - h.Ry).ToList()) * 0.6, 1e-4);
            var ordered = bucket.OrderBy(h => (h.Ry + h.Ryb) / 2.0).ToList();
            var lines = new List<List<Hit>>();
            var cur = new List<Hit> { ordered[0] };
            double curY = (ordered[0].Ry + ordered[0].Ryb) / 2.0;
            for (int i = 1; i < ordered.Count; i++)
            {
                double y = (ordered[i].Ry + ordered[i].Ryb) / 2.0;
                // Compares against the previous word's center rather than the first word of the
                // line, so a gently sloping line still chains together.
                if (y - curY > lineTol)
                {
                    lines.Add(cur);
                    cur = new List<Hit>();
                }
                cur.Add(ordered[i]);
                curY = y;
            }
            lines.Add(cur);
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(string.Join(" ", line.OrderBy(h => h.Rx).Select(h => h.Text)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Used when nothing can be placed; the separator lists stay null.
        /// </summary>
        private static OcrTableResult Empty()
            => new OcrTableResult { Cells = new string[0, 0], Rows = 0, Cols = 0 };

        /// <summary>
        /// Drops values at or outside 0 and 1, sorts the rest and removes exact duplicates; a null
        /// input stays null, which signals auto-detection.
        /// </summary>
        private static float[] NormalizeSeps(List<float> src)
        {
            if (src == null) return null;
            return src.Where(v => v > 0f && v < 1f).OrderBy(v => v).Distinct().ToArray();
        }

        /// <summary>
        /// Frames the separators with 0 and 1; the separators must already be sorted.
        /// </summary>
        private static double[] MakeEdges(float[] seps)
        {
            var edges = new double[seps.Length + 2];
            edges[0] = 0;
            for (int i = 0; i < seps.Length; i++) edges[i + 1] = seps[i];
            edges[edges.Length - 1] = 1;
            return edges;
        }

        /// <summary>
        /// Bands are half-open [edge, next edge), except that the value 1 falls through to the last
        /// band; values outside 0..1 give -1.
        /// </summary>
        private static int BandOf(double v, double[] edges)
        {
            if (v < 0 || v > 1) return -1;
            for (int i = 0; i < edges.Length - 1; i++)
                if (v >= edges[i] && v < edges[i + 1]) return i;
            return edges.Length - 2;
        }

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>
        /// Scale factor from the page's unit to points; a missing or unrecognized unit is treated
        /// as inches.
        /// </summary>
        private static double PointsPerUnit(OcrPage page)
        {
            if (page == null || string.IsNullOrEmpty(page.Unit)) return 72.0;
            switch (page.Unit.Trim().ToLowerInvariant())
            {
                case "inch":   return 72.0;
                case "pixel":  return 0.48;
                default:       return 72.0;
            }
        }

        /// <summary>
        /// Sorts the list in place, and the callers pass fresh lists; an empty input returns 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0;
            values.Sort();
            int n = values.Count / 2;
            return (values.Count % 2 == 1) ? values[n] : (values[n - 1] + values[n]) / 2.0;
        }

        /// <summary>
        /// A word box in clip-relative fractions: Rx is the left edge, Ry the top, Rxr the right
        /// and Ryb the bottom.
        /// </summary>
        private struct Hit
        {
            public string Text;
            public double Rx, Ry, Rxr, Ryb;
        }
    }
}
