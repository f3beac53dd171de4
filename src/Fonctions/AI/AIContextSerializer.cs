/*
 * Builds a size-capped plain-text map of the active workbook for the LLM's system context.
 * Serialize takes descriptors from AIExcelExplorer.CaptureOverview and writes workbook, sheet,
 * cell and selection lines, then the named ranges. It then writes one block per sheet through
 * AppendSheet. For visible sheets with at least two rows, AppendSheet also reads sample value rows
 * and repeated formula columns directly from the worksheet's UsedRange. All text goes into one
 * StringBuilder, capped per sheet, checked before each sheet and cut at the end. COM objects
 * fetched here are released in finally blocks, and failures are logged so they give partial text
 * or null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Sérialise automatiquement le classeur actif en TEXTE pour le LLM. Le LLM reçoit cette « carte » en
    /// contexte système.
    ///
    ///  - Feuilles / tableaux ListObject / TCD / graphiques + colonnes typées (circuit existant)
    ///  - Plages nommées du classeur (nom → cible)
    ///  - Squelette : premières/dernières lignes + formules UNIFORMES par colonne
    ///  - Budget ~24 Ko de caractères, scan de formules borné (feuilles > 500 k cellules → pas d'échantillon
    ///    de formules, le LLM lira à la demande via read_range)
    ///
    /// Pas de cache périmé : recalculée dans chaque contexte renvoyé au LLM.
    /// </summary>
    internal static class AIContextSerializer
    {
        /// <summary>
        /// The total cap is checked only before each sheet, so the text can go past it by up to one
        /// sheet block; the final Substring in Serialize enforces it.
        /// </summary>
        private const int MaxContextChars = 24000;
        /// <summary>
        /// Measured from where the sheet's block starts in the shared builder, so earlier sheets do
        /// not count against it.
        /// </summary>
        private const int MaxCharsPerSheet = 4000;
        /// <summary>
        /// Limits only the sampled value columns; the formula scan still covers every used column.
        /// </summary>
        private const int MaxSampleCols = 15;
        /// <summary>
        /// Counted as used rows × all used columns. For example, 10 000 rows × 60 columns = 600 000
        /// cells, which exceeds this limit, so that sheet gets no formula section.
        /// </summary>
        private const long MaxFormulaScanCells = 500000;
        /// <summary>
        /// Counts only names that are kept; skipped hidden or built-in names do not use up the
        /// limit.
        /// </summary>
        private const int MaxNamedRanges = 50;
        private const int MaxCellSample = 40;

        /// <summary>
        /// Contexte complet (texte) du classeur actif. Borné ; null si rien d'exploitable.
        /// </summary>
        public static string Serialize(Excel.Application app)
        {
            if (app == null) return null;
            try
            {
                // Shared by every Append* helper, which each write whole lines into it.
                var sb = new StringBuilder(4096);

                var overview = AIExcelExplorer.CaptureOverview(app);
                // The overview is the only source of sheet descriptors, so without it there is
                // nothing to serialize.
                if (overview == null) return null;

                if (!string.IsNullOrEmpty(overview.WorkbookName))
                    sb.AppendLine("- Classeur : " + overview.WorkbookName);
                if (!string.IsNullOrEmpty(overview.ActiveSheet))
                    sb.AppendLine("- Feuille active : " + overview.ActiveSheet);
                if (!string.IsNullOrEmpty(overview.ActiveCell))
                    sb.AppendLine("- Cellule active : " + overview.ActiveCell);
                if (!string.IsNullOrEmpty(overview.Selection))
                    sb.AppendLine("- Sélection : " + overview.Selection);

                // Named ranges come before the sheets, so the per-sheet loop never drops them;
                // only the final cut can.
                AppendNamedRanges(app, sb);

                if (overview.Sheets != null && overview.Sheets.Count > 0)
                {
                    sb.AppendLine("- Feuilles :");
                    foreach (var s in overview.Sheets)
                    {
                        if (s == null || string.IsNullOrEmpty(s.Name)) continue;
                        // If the builder is at 23 999 characters, the next sheet is still written
                        // in full (up to about 4 000 characters more). The overflow is left to the
                        // cut below.
                        if (sb.Length > MaxContextChars)
                        {
                            sb.AppendLine("  [contexte tronqué — demande read_range pour le détail]");
                            break;
                        }
                        AppendSheet(app, sb, s);
                    }
                }

                // Cleaning happens before the length check, so the cut is measured on the cleaned
                // text.
                var result = TextSanitizer.Clean(sb.ToString());
                if (result.Length > MaxContextChars)
                    result = result.Substring(0, MaxContextChars) + "\n[contexte tronqué]";
                return result;
            }
            catch (Exception ex)
            {
                // Any failure gives the same null as an unusable overview.
                Services.Logger.Warn("AIContextSerializer.Serialize : " + ex.Message);
                return null;
            }
        }

        private static void AppendNamedRanges(Excel.Application app, StringBuilder sb)
        {
            Excel.Workbook wb = null;
            Excel.Names names = null;
            try
            {
                // Workbook and Names are released in finally even when the method returns early.
                wb = app.ActiveWorkbook;
                if (wb == null) return;
                names = wb.Names;
                int count = names.Count;
                if (count == 0) return;

                var lines = new List<string>();
                // The Names collection is indexed from 1.
                for (int i = 1; i <= count && lines.Count < MaxNamedRanges; i++)
                {
                    Excel.Name nm = null;
                    try
                    {
                        nm = names.Item(i, System.Type.Missing, System.Type.Missing);
                        var name = nm.Name ?? "";
                        // Names with the _xlnm. prefix are Excel built-ins such as print areas,
                        // and are not listed.
                        if (name.StartsWith("_xlnm.", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!nm.Visible) continue;
                        string refersTo = null;
                        // The locale form is preferred so that separators and function names match
                        // what the user sees. If reading it fails, nothing is written and the name
                        // is skipped below.
                        try { refersTo = nm.RefersToLocal as string ?? nm.RefersTo as string; }
                        catch { }
                        if (string.IsNullOrEmpty(refersTo)) continue;
                        // The leading '=' is stripped, for example "=Feuil1!$A$1:$B$10" becomes
                        // "Feuil1!$A$1:$B$10".
                        lines.Add("  • " + name + " = " + refersTo.TrimStart('='));
                    }
                    catch { }
                    finally { AIExcelExplorer.ReleaseCom(nm); }
                }

                if (lines.Count > 0)
                {
                    sb.AppendLine("- Plages nommées :");
                    foreach (var l in lines) sb.AppendLine(l);
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Warn("AppendNamedRanges : " + ex.Message);
            }
            finally
            {
                AIExcelExplorer.ReleaseCom(names);
                AIExcelExplorer.ReleaseCom(wb);
            }
        }

        /// <summary>
        /// Only this method writes the sheet's block, and it truncates that block if it grows too
        /// long.
        /// </summary>
        private static void AppendSheet(Excel.Application app, StringBuilder sb, SheetOverview s)
        {
            // Start of this sheet's text, used to measure and cut it against MaxCharsPerSheet.
            int start = sb.Length;
            string used = !string.IsNullOrEmpty(s.UsedAddress)
                ? s.UsedAddress + " (" + s.Rows + "×" + s.Cols + ")" : "vide";
            string vis = s.IsVisible ? "" : " [masquée]";
            sb.AppendLine("  • « " + s.Name + " » : " + used + vis);

            // Tableaux : on passe les colonnes d'entêtes. TCD/graphiques : nom + position.
            bool wroteTables = false;
            if (s.Objects != null)
            {
                foreach (var o in s.Objects)
                {
                    if (o == null) continue;
                    // Only the kinds table, pivot and chart are written; other object kinds are
                    // skipped.
                    if (string.Equals(o.Kind, "table", StringComparison.OrdinalIgnoreCase))
                    {
                        wroteTables = true;
                        string hdr = (o.Headers != null && o.Headers.Count > 0)
                            ? " — colonnes : " + string.Join(" | ", o.Headers) : "";
                        sb.AppendLine("      Tableau « " + o.Name + " » (" + o.Address + ")" + hdr);
                    }
                    else if (string.Equals(o.Kind, "pivot", StringComparison.OrdinalIgnoreCase))
                    {
                        string a = string.IsNullOrEmpty(o.Address) ? "" : " (" + o.Address + ")";
                        sb.AppendLine("      TCD « " + o.Name + " »" + a);
                    }
                    else if (string.Equals(o.Kind, "chart", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.AppendLine("      Graphique « " + o.Name + " »");
                    }
                }
            }

            // Colonnes typées (profil) si l'overview n'en a pas donné via tableau.
            if (!wroteTables)
            {
                if (s.Columns != null && s.Columns.Count > 0)
                {
                    sb.AppendLine("      colonnes :");
                    foreach (var c in s.Columns)
                    {
                        if (c == null || string.IsNullOrEmpty(c.Header)) continue;
                        var parts = new List<string> { c.Type ?? "?" };
                        if (c.Samples != null && c.Samples.Count > 0)
                            parts.Add("ex: " + string.Join(", ", c.Samples));
                        if (!string.IsNullOrEmpty(c.DateFormat))
                            parts.Add("fmt " + c.DateFormat);
                        sb.AppendLine("        - " + c.Header + " (" + string.Join(" ; ", parts) + ")");
                    }
                }
                else if (s.Headers != null && s.Headers.Count > 0)
                {
                    sb.AppendLine("      en-têtes : " + string.Join(" | ", s.Headers));
                }
            }

            // Squelette + formules uniformes pour les feuilles visibles non vides.
            if (s.IsVisible && !string.IsNullOrEmpty(s.UsedAddress) && s.Rows >= 2)
            {
                AppendSkeletonAndFormulas(app, sb, s);
            }

            if (sb.Length - start > MaxCharsPerSheet)
            {
                // Setting Length can cut in the middle of a line. For example, a 5 200-character
                // block is cut to 4 000 characters and then gets the ellipsis and the marker.
                sb.Length = start + MaxCharsPerSheet;
                sb.AppendLine("…");
                sb.AppendLine("      [feuille tronquée — demande read_range pour le détail]");
            }
        }

        /// <summary>
        /// The sheet is looked up again by name in the active workbook, because the overview holds
        /// only descriptors and not live ranges.
        /// </summary>
        private static void AppendSkeletonAndFormulas(Excel.Application app, StringBuilder sb, SheetOverview s)
        {
            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range used = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null) return;
                ws = AIExcelExplorer.ResolveWorksheet(wb, s.Name);
                if (ws == null) return;
                used = ws.UsedRange;
                if (used == null) return;

                // Absolute row and column of the top-left cell of the used range; the labels and
                // formula addresses below are offset from these.
                int usedRow0 = used.Row;
                int usedCol0 = used.Column;
                long rows = used.Rows.Count;
                int cols = Math.Min(used.Columns.Count, MaxSampleCols);
                bool colsTruncated = used.Columns.Count > MaxSampleCols;

                // Valeurs : jusqu'à 5 premières lignes après l'en-tête, puis jusqu'à 3 dernières.
                int headRowsToRead = (int)Math.Min(5, rows - 1);
                if (headRowsToRead > 0)
                {
                    var head = ReadValuesBlock(used, 2, headRowsToRead, cols);
                    if (head != null)
                    {
                        // Row k of the range is absolute row usedRow0 + k − 1, so range rows 2–6
                        // are labelled usedRow0+1 to usedRow0+5.
                        sb.AppendLine("      lignes " + (usedRow0 + 1) + "-" + (usedRow0 + headRowsToRead) + " :");
                        AppendRows(sb, head, colsTruncated);
                    }
                    // The tail would start 3 rows before the end, but never before the row after
                    // the head block, so the two blocks never overlap. With rows=100 the tail is
                    // rows 98–100; with rows=8 it is 7–8; with rows=6 the head already covers
                    // every row and the tail is skipped.
                    int tailBegin = (int)Math.Max(rows - 2, headRowsToRead + 2);
                    if (rows - 1 > headRowsToRead && tailBegin <= rows)
                    {
                        int tailCount = (int)(rows - tailBegin + 1);
                        var tail = ReadValuesBlock(used, tailBegin, tailCount, cols);
                        if (tail != null)
                        {
                            sb.AppendLine("      lignes " + (usedRow0 + tailBegin - 1) + "-"
                                         + (usedRow0 + rows - 1) + " :");
                            AppendRows(sb, tail, colsTruncated);
                        }
                    }
                }

                // Formules uniformes : scan borné (jamais Formula cellule par cellule).
                if (rows * used.Columns.Count <= MaxFormulaScanCells)
                {
                    // The formula scan reads FormulaR1C1 for the whole used range at once, which
                    // is why the cell count is checked first.
                    AppendUniformFormulas(sb, ws, used, usedRow0, usedCol0, (int)rows, used.Columns.Count);
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Warn("AppendSkeletonAndFormulas '" + s.Name + "' : " + ex.Message);
            }
            finally
            {
                AIExcelExplorer.ReleaseCom(used);
                AIExcelExplorer.ReleaseCom(ws);
                AIExcelExplorer.ReleaseCom(wb);
            }
        }

        /// <summary>
        /// Lit un bloc de valeurs (1 aller-retour, via range.Value2) sur la plage des colonnes utilisées.
        /// Retourne null si le bloc ne peut pas être lu (plage vide/corrompue).
        /// </summary>
        private static object[,] ReadValuesBlock(Excel.Range usedRange, int startRowInRange, int rowCount, int colCount)
        {
            Excel.Range block = null;
            Excel.Range target = null;
            try
            {
                // Cells indexes are relative to the used range and start at 1. The block is
                // anchored at column 1 of the range, not column A of the sheet.
                target = usedRange.Cells[startRowInRange, 1];
                block = target.get_Resize(rowCount, colCount);
                // One Value2 read per block. Value2 returns dates as serial numbers rather than
                // DateTime.
                var raw = block.Value2;
                if (raw is object[,] arr) return arr;
                // A single cell returns a scalar rather than an array. It is wrapped as a 1×1
                // array that starts at index 0, whereas Excel's arrays start at 1.
                return new object[,] { { raw } };
            }
            catch { return null; }
            finally
            {
                AIExcelExplorer.ReleaseCom(block);
                AIExcelExplorer.ReleaseCom(target);
            }
        }

        private static void AppendRows(StringBuilder sb, object[,] data, bool colsTruncated)
        {
            // The lower bounds are read from the array because Excel arrays start at 1 while the
            // wrapped single-cell array starts at 0.
            int lb0 = data.GetLowerBound(0), lb1 = data.GetLowerBound(1);
            int r = data.GetLength(0), c = data.GetLength(1);
            for (int i = 0; i < r; i++)
            {
                var cells = new List<string>(c);
                for (int j = 0; j < c; j++)
                    cells.Add(CellSample(data[lb0 + i, lb1 + j]));
                sb.AppendLine("        " + string.Join(" | ", cells) + (colsTruncated ? " | …" : ""));
            }
        }

        private static string CellSample(object v)
        {
            if (v == null) return "";
            if (v is double d)
            {
                // Sans notation scientifique pour les entiers / amounts usuels.
                if (d == Math.Truncate(d) && Math.Abs(d) < 1e15)
                    return d.ToString("0", CultureInfo.InvariantCulture);
                return d.ToString("0.##", CultureInfo.InvariantCulture);
            }
            if (v is bool b) return b ? "TRUE" : "FALSE";
            var text = v.ToString();
            // Text is truncated before line breaks are replaced. For example, a 50-character
            // string becomes its first 40 characters plus "…".
            if (text.Length > MaxCellSample) text = text.Substring(0, MaxCellSample) + "…";
            return text.Replace('\n', ' ').Replace('\r', ' ');
        }

        /// <summary>
        /// Scanne FormulaR1C1 sur la plage utilisée ; une colonne est un « motif » dès qu'elle
        /// contient ≥ 3 formules IDENTIQUES. On capture la formule en A1 (en préférant
        /// Range.Formula pour l'affichage) et la plage. 1 seule lecture de propriété, bornée.
        /// </summary>
        private static void AppendUniformFormulas(StringBuilder sb, Excel.Worksheet ws, Excel.Range usedRange,
                                                  int firstRow, int firstCol, int rows, int cols)
        {
            object r1c1;
            // R1C1 text is used because a copied formula reads the same in every row. For example,
            // =B2*2 in C2 and =B3*2 in C3 are both =RC[-1]*2.
            try { r1c1 = usedRange.FormulaR1C1; }
            catch { return; }
            // A single-cell range returns a string rather than an array.
            if (!(r1c1 is object[,] arr)) return; // plage mono-cellule : on saute

            int lb0 = arr.GetLowerBound(0), lb1 = arr.GetLowerBound(1);
            var lines = new List<string>();
            // Stops after 20 formula lines; the columns are scanned from left to right.
            for (int j = 0; j < cols && lines.Count < 20; j++)
            {
                string uniform = null;
                int count = 0, firstUnifIdx = -1;
                bool split = false;
                for (int i = 1; i < rows; i++) // i=0 : en-tête supposée
                {
                    var f = arr[lb0 + i, lb1 + j] as string;
                    // Constants and blanks are ignored, so a column that mixes values with one
                    // repeated formula still qualifies.
                    if (string.IsNullOrEmpty(f) || f[0] != '=') continue;
                    if (uniform == null)
                    {
                        uniform = f;
                        firstUnifIdx = i;
                    }
                    else if (!string.Equals(uniform, f, StringComparison.Ordinal))
                    {
                        // A second, different formula disqualifies the column.
                        split = true;
                        break;
                    }
                    count++;
                }
                // Needs at least 3 matching formulas and no other formula in the column.
                if (split || uniform == null || count < 3) continue;

                // Affichage : Range.Formula (A1, avec noms de classeur/feuille locaux possibles).
                var display = uniform;
                Excel.Range cell = null;
                try
                {
                    // The A1 text is taken from the first cell that holds the repeated formula. If
                    // reading it fails, the R1C1 text is kept as the display.
                    cell = ws.Cells[firstRow + firstUnifIdx, firstCol + j];
                    var f1 = cell.Formula as string;
                    if (!string.IsNullOrEmpty(f1) && f1.StartsWith("=", StringComparison.Ordinal))
                        display = f1;
                }
                catch { }
                finally { AIExcelExplorer.ReleaseCom(cell); }

                var letter = ColNumToLetter(firstCol + j);
                int from = firstRow + firstUnifIdx;
                // The address runs to the last used row even if the final rows hold constants. For
                // example, with firstRow=1, firstUnifIdx=1 and rows=100 it reads C2:C100, while
                // the count gives the real number of formulas.
                int to = firstRow + rows - 1;
                lines.Add("        " + letter + from + ":" + letter + to + " = "
                          + TextSanitizer.CleanTruncate(display, 120) + " (uniforme ×" + count + ")");
            }

            if (lines.Count > 0)
            {
                sb.AppendLine("      formules :");
                foreach (var l in lines) sb.AppendLine(l);
            }
        }

        private static string ColNumToLetter(int num)
        {
            // Returns "" for 0 or negative input.
            string s = "";
            while (num > 0)
            {
                // Each step subtracts 1 so that A to Z map to 1 to 26 with no zero digit. For 28:
                // m=27%26=1 gives "B" and num becomes 1; then m=0 gives "A", so the result is
                // "AB".
                int m = (num - 1) % 26;
                s = (char)('A' + m) + s;
                num = (num - 1) / 26;
            }
            return s;
        }
    }
}
