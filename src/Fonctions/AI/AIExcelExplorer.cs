/*
 * Reads the active Excel workbook through COM interop and shapes the results for an AI assistant.
 * It covers a workbook overview with column profiles and sheet objects, text search, precedent and
 * dependent tracing, range reads with optional formats, and per-column statistics. The named-sheet
 * entry points find their sheet with the case-insensitive ResolveWorksheet. They read cells in
 * bulk as 2D arrays and return JSON objects, except CaptureOverview, which fills a
 * WorkbookOverview model. COM proxies held in variables are released in finally blocks through
 * ReleaseCom, so a proxy must not be used after its release. Limits on cells, matches and areas
 * are reported through truncated or sampled flags, and the code only reads, never writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using FenlaLor.Services;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Lectures Excel en lecture seule pour les outils de l'assistant IA.
    /// Aucune ecriture ici.
    /// </summary>
    internal static class AIExcelExplorer
    {
        public const int MaxCellsPerRead = 5000;
        public const int MaxProfileCells = 500000;
        /// <summary>
        /// Cap on matches for a whole SearchWorkbook call. It is shared across sheets through the
        /// one JArray, and reaching it sets truncated.
        /// </summary>
        public const int MaxSearchResults = 100;
        /// <summary>
        /// Cap on the number of areas TraceDependencies lists; areas beyond it set truncated
        /// instead of being added.
        /// </summary>
        public const int MaxTraceAreas = 50;

        #region Sheet list

        /// <summary>
        /// Builds a snapshot of the active workbook: its name, the active sheet, and the active
        /// cell and selection as absolute A1 addresses. It then adds one SheetOverview per
        /// worksheet with used-range size, a column profile (or plain headers when profiling gives
        /// null) and the sheet's tables, pivots and charts. A null app or no active workbook yields
        /// an empty overview. A failure on one sheet is logged and that sheet is left out while the
        /// loop continues.
        /// </summary>
        public static WorkbookOverview CaptureOverview(Excel.Application app)
        {
            WorkbookOverview overview = new WorkbookOverview();
            if (app == null)
            {
                return overview;
            }
            Excel.Workbook wb = null;
            Excel.Worksheet activeWs = null;
            Excel.Range activeCell = null;
            Excel.Range selection = null;
            Excel.Sheets sheets = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    return overview;
                }
                overview.WorkbookName = wb.Name;

                // ActiveSheet can be a chart sheet; the cast then gives null and ActiveSheet stays
                // unset.
                activeWs = app.ActiveSheet as Excel.Worksheet;
                if (activeWs != null)
                {
                    overview.ActiveSheet = activeWs.Name;
                }

                // ActiveCell and Selection each sit in their own try block, so an error reading
                // either one only leaves that field empty.
                try
                {
                    activeCell = app.ActiveCell;
                    if (activeCell != null)
                    {
                        overview.ActiveCell = activeCell.get_Address(true, true, Excel.XlReferenceStyle.xlA1);
                    }
                }
                catch
                {
                }

                try
                {
                    // Selection is not always a Range, for example when a shape is selected; the
                    // cast then gives null and the field stays empty.
                    selection = app.Selection as Excel.Range;
                    if (selection != null)
                    {
                        overview.Selection = selection.get_Address(true, true, Excel.XlReferenceStyle.xlA1);
                    }
                }
                catch
                {
                }

                sheets = wb.Worksheets;
                int count = sheets.Count;
                // COM collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    Excel.Worksheet ws = null;
                    Excel.Range used = null;

                    try
                    {
                        ws = sheets[i] as Excel.Worksheet;
                        if (ws == null)
                        {
                            continue;
                        }
                        SheetOverview entry = new SheetOverview();
                        entry.Name = ws.Name;
                        // Hidden and very hidden sheets both give IsVisible false but are still
                        // listed.
                        entry.IsVisible = ws.Visible == Excel.XlSheetVisibility.xlSheetVisible;

                        // A failure reading the used range leaves Rows, Cols and the column info
                        // at their defaults but keeps the entry, because objects are captured
                        // after this block.
                        try
                        {
                            used = ws.UsedRange;
                            if (used != null)
                            {
                                entry.Rows = used.Rows.Count;
                                entry.Cols = used.Columns.Count;
                                // Relative A1 address of the used range, e.g. "B2:F120"; it need
                                // not start at A1.
                                entry.UsedAddress = used.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                                // Profiles up to 40 columns and 5 data rows. ProfileColumns gives
                                // null when the used range has under 2 rows (an empty sheet's used
                                // range is the single cell A1) or on error. Only then are plain
                                // header strings read.
                                entry.Columns = ProfileColumns(used, 40, 5);
                                if (entry.Columns == null)
                                {
                                    entry.Headers = ReadHeaderRow(used, 40);
                                }
                            }
                        }
                        catch
                        {
                        }

                        entry.Objects = CaptureSheetObjects(ws);

                        overview.Sheets.Add(entry);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("CaptureOverview (sheet) : " + ex.Message);
                    }
                    finally
                    {
                        // Released on every iteration so per-sheet proxies do not pile up over the
                        // loop.
                        ReleaseCom(used);
                        ReleaseCom(ws);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("CaptureOverview : " + ex.Message);
            }
            finally
            {
                ReleaseCom(sheets);
                ReleaseCom(selection);
                ReleaseCom(activeCell);
                ReleaseCom(activeWs);
                ReleaseCom(wb);
            }
            return overview;
        }

        /// <summary>
        /// Returns the first row of the used range as strings with trailing blank cells trimmed. It
        /// returns null when that row is all blank or the read fails. Rows[1] is relative to the
        /// used range, so the header is the first used row, not necessarily row 1.
        /// </summary>
        private static List<string> ReadHeaderRow(Excel.Range used, int maxCols)
        {
            Excel.Range headerRange = null;
            try
            {
                headerRange = used.Rows[1] as Excel.Range;
                return RowToStrings(headerRange != null ? headerRange.Value2 : null, maxCols);
            }
            catch (Exception ex)
            {
                Logger.Warn("ReadHeaderRow : " + ex.Message);
                return null;
            }
            finally
            {
                ReleaseCom(headerRange);
            }
        }

        /// <summary>
        /// Reads the header plus up to maxDataRows rows and maxCols columns in a single get_Value
        /// call, then infers a type per column from its data rows. get_Value, unlike Value2,
        /// returns dates as DateTime and currency cells as decimal, which the type tests below rely
        /// on. Example: a 300 x 12 used range with maxCols 40 and maxDataRows 5 reads a 6 x 12
        /// block. It returns null when there is no data row or on any error.
        /// </summary>
        private static List<ColumnProfile> ProfileColumns(Excel.Range used, int maxCols, int maxDataRows)
        {
            Excel.Range block = null;
            try
            {
                int usedRows = used.Rows.Count;
                int usedCols = used.Columns.Count;
                if (usedRows < 2 || usedCols < 1)
                {
                    return null;
                }
                int nCols = Math.Min(usedCols, maxCols);
                // The +1 keeps the header row, so maxDataRows 5 reads 6 rows.
                int nRows = Math.Min(usedRows, maxDataRows + 1);
                // get_Resize anchors at the used range's top-left cell, so the block is its first
                // rows and columns.
                block = used.get_Resize(nRows, nCols);

                // With at least 2 rows the bulk read is a 1-based object[,] rather than a scalar.
                object[,] values = block.get_Value(Type.Missing) as object[,];
                if (values == null)
                {
                    return null;
                }

                List<ColumnProfile> profiles = new List<ColumnProfile>();
                for (int c = 1; c <= nCols; c++)
                {
                    string header = values[1, c] != null ? values[1, c].ToString() : "";

                    int nText = 0, nNum = 0, nDate = 0, nBool = 0;
                    List<string> samples = new List<string>();
                    for (int r = 2; r <= nRows; r++)
                    {
                        object v = values[r, c];
                        // Nulls and empty strings are skipped, so they neither count toward a type
                        // nor give a sample.
                        if (v == null) continue;
                        string s = v as string;
                        if (s != null && s.Length == 0) continue;

                        if (v is DateTime) nDate++;
                        else if (v is bool) nBool++;
                        else if (v is double || v is int || v is long || v is decimal) nNum++;
                        else nText++;

                        // Keeps up to three distinct sample strings in row order; a duplicate is
                        // skipped without taking a slot. Dates use yyyy-MM-dd, and other values
                        // use their default ToString, which for numbers follows the current
                        // culture.
                        if (samples.Count < 3)
                        {
                            string sample = v is DateTime
                                ? ((DateTime)v).ToString("yyyy-MM-dd")
                                : v.ToString();
                            if (!samples.Contains(sample))
                                samples.Add(sample);
                        }
                    }

                    string type = DominantType(nText, nNum, nDate, nBool);

                    // A date column reports the number format of its first data cell, row 2 of the
                    // block. That cell may be blank or formatted unlike the rest, and a non-string
                    // NumberFormat gives null.
                    string dateFormat = null;
                    if (type == "date")
                    {
                        Excel.Range firstData = null;
                        try
                        {
                            firstData = block.Cells[2, c] as Excel.Range;
                            dateFormat = firstData != null ? firstData.NumberFormat as string : null;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            ReleaseCom(firstData);
                        }
                    }

                    profiles.Add(new ColumnProfile
                    {
                        Header = header,
                        Type = type,
                        Samples = samples.Count > 0 ? samples : null,
                        DateFormat = dateFormat
                    });
                }

                return profiles.Count == 0 ? null : profiles;
            }
            catch (Exception ex)
            {
                Logger.Warn("ProfileColumns : " + ex.Message);
                return null;
            }
            finally
            {
                ReleaseCom(block);
            }
        }

        /// <summary>
        /// Classifies counts of non-empty values. No values gives "empty". With at least two
        /// values, the largest type holding under 80% gives "mixed". Otherwise the largest type
        /// wins, checked in the order date, number, bool, text. Example: 4 numbers and 1 text give
        /// 4/5 = 0.80, not below the threshold, so "number"; 3 numbers and 1 text give 0.75, so
        /// "mixed". A single value never yields "mixed".
        /// </summary>
        private static string DominantType(int nText, int nNum, int nDate, int nBool)
        {
            int nonEmptyTotal = nText + nNum + nDate + nBool;
            if (nonEmptyTotal == 0) return "empty";

            int maxCount = Math.Max(Math.Max(nText, nNum), Math.Max(nDate, nBool));
            if (nonEmptyTotal >= 2 && (double)maxCount / nonEmptyTotal < 0.80)
                return "mixed";

            if (maxCount == nDate) return "date";
            if (maxCount == nNum) return "number";
            if (maxCount == nBool) return "bool";
            return "text";
        }

        /// <summary>
        /// Converts a row's Value2 to strings. A multi-cell row arrives as a 1-based object[1, n]
        /// array and is read up to maxCols columns, with nulls as empty strings. A single cell
        /// arrives as a scalar and gives one entry. Value2 returns dates as serial numbers, so date
        /// headers come out as numbers.
        /// </summary>
        private static List<string> RowToStrings(object value2, int maxCols)
        {
            List<string> results = new List<string>();
            object[,] arr = value2 as object[,];
            if (arr != null)
            {
                int n = Math.Min(arr.GetLength(1), maxCols);
                for (int i = 1; i <= n; i++)
                {
                    results.Add(arr[1, i] != null ? arr[1, i].ToString() : "");
                }
            }
            else if (value2 != null)
            {
                results.Add(value2.ToString());
            }
            // Rogne les cellules vides de fin de ligne.
            while (results.Count > 0 && string.IsNullOrWhiteSpace(results[results.Count - 1]))
            {
                results.RemoveAt(results.Count - 1);
            }
            // Returns null rather than an empty list, so an all-blank header row is omitted from
            // the output.
            return results.Count > 0 ? results : null;
        }

        /// <summary>
        /// Lists a sheet's structured tables, pivot tables and charts, in that order, as
        /// SheetObject entries. Each kind and each item has its own try block, so a failure is
        /// logged and skipped without losing the rest. Returns null when the sheet has none of
        /// them.
        /// </summary>
        private static List<SheetObject> CaptureSheetObjects(Excel.Worksheet ws)
        {
            List<SheetObject> objects = new List<SheetObject>();

            // Tableaux structures (Insertion > Tableau)
            Excel.ListObjects listObjects = null;
            try
            {
                listObjects = ws.ListObjects;
                int count = listObjects != null ? listObjects.Count : 0;
                for (int i = 1; i <= count; i++)
                {
                    Excel.ListObject lo = null;
                    Excel.Range loRange = null;
                    Excel.Range headerRow = null;
                    try
                    {
                        lo = listObjects[i];
                        if (lo == null) continue;
                        loRange = lo.Range;
                        // HeaderRowRange is read in its own try; when it is unavailable the table
                        // is still listed, with null headers.
                        try { headerRow = lo.HeaderRowRange; } catch { }
                        objects.Add(new SheetObject
                        {
                            Kind = "table",
                            Name = lo.Name,
                            Address = loRange != null ? loRange.get_Address(false, false, Excel.XlReferenceStyle.xlA1) : null,
                            Headers = RowToStrings(headerRow != null ? headerRow.Value2 : null, 40)
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("CaptureSheetObjects (table) : " + ex.Message);
                    }
                    finally
                    {
                        ReleaseCom(headerRow);
                        ReleaseCom(loRange);
                        ReleaseCom(lo);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("CaptureSheetObjects (tables) : " + ex.Message);
            }
            finally
            {
                ReleaseCom(listObjects);
            }

            // Tableaux croises dynamiques
            Excel.PivotTables pivots = null;
            try
            {
                // PivotTables and ChartObjects are methods on the _Worksheet interface; passing
                // Type.Missing returns the whole collection instead of one item.
                pivots = ((Excel._Worksheet)ws).PivotTables(Type.Missing) as Excel.PivotTables;
                int count = pivots != null ? pivots.Count : 0;
                for (int i = 1; i <= count; i++)
                {
                    Excel.PivotTable pt = null;
                    Excel.Range tableRange = null;
                    try
                    {
                        pt = pivots.Item(i);
                        if (pt == null) continue;
                        // TableRange1 is the pivot body without its page-field area; a failure
                        // leaves Address null.
                        try { tableRange = pt.TableRange1; } catch { }
                        objects.Add(new SheetObject
                        {
                            Kind = "pivot",
                            Name = pt.Name,
                            Address = tableRange != null ? tableRange.get_Address(false, false, Excel.XlReferenceStyle.xlA1) : null
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("CaptureSheetObjects (pivot) : " + ex.Message);
                    }
                    finally
                    {
                        ReleaseCom(tableRange);
                        ReleaseCom(pt);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("CaptureSheetObjects (pivots) : " + ex.Message);
            }
            finally
            {
                ReleaseCom(pivots);
            }

            // Graphiques
            Excel.ChartObjects charts = null;
            try
            {
                charts = ((Excel._Worksheet)ws).ChartObjects(Type.Missing) as Excel.ChartObjects;
                int count = charts != null ? charts.Count : 0;
                for (int i = 1; i <= count; i++)
                {
                    Excel.ChartObject co = null;
                    try
                    {
                        co = charts.Item(i) as Excel.ChartObject;
                        if (co == null) continue;
                        // Charts are listed by name only, with no address.
                        objects.Add(new SheetObject
                        {
                            Kind = "chart",
                            Name = co.Name
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("CaptureSheetObjects (chart) : " + ex.Message);
                    }
                    finally
                    {
                        ReleaseCom(co);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("CaptureSheetObjects (charts) : " + ex.Message);
            }
            finally
            {
                ReleaseCom(charts);
            }

            return objects.Count > 0 ? objects : null;
        }

        #endregion

        #region Search

        /// <summary>
        /// Searches the named sheet, or every visible worksheet when sheetName is blank, for cells
        /// containing query as a substring. It looks in values, or in formulas when lookIn is
        /// "formulas" in any letter case. Returns the query, up to MaxSearchResults
        /// sheet/address/value matches and a truncated flag. A missing app, query, active workbook
        /// or named sheet throws InvalidOperationException. A sheet named explicitly is searched
        /// even when it is hidden.
        /// </summary>
        public static JObject SearchWorkbook(Excel.Application app, string query, string sheetName, bool matchCase, string lookIn)
        {
            if (app == null)
            {
                throw new InvalidOperationException("Application Excel non disponible.");
            }
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new InvalidOperationException("Paramètre 'query' manquant.");
            }
            Excel.XlFindLookIn findLookIn = string.Equals(lookIn, "formulas", StringComparison.OrdinalIgnoreCase)
                ? Excel.XlFindLookIn.xlFormulas
                : Excel.XlFindLookIn.xlValues;

            Excel.Workbook wb = null;
            Excel.Sheets sheets = null;
            JArray matches = new JArray();
            bool truncated = false;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    throw new InvalidOperationException("Aucun classeur actif.");
                }

                List<Excel.Worksheet> targets = new List<Excel.Worksheet>();
                if (!string.IsNullOrWhiteSpace(sheetName))
                {
                    Excel.Worksheet only = ResolveWorksheet(wb, sheetName);
                    if (only == null)
                    {
                        throw new InvalidOperationException("Feuille introuvable : " + sheetName);
                    }
                    targets.Add(only);
                }
                else
                {
                    sheets = wb.Worksheets;
                    // Hidden worksheets are released at once; visible ones are kept in targets and
                    // released after the search.
                    foreach (Excel.Worksheet ws in sheets)
                    {
                        if (ws.Visible == Excel.XlSheetVisibility.xlSheetVisible)
                        {
                            targets.Add(ws);
                        }
                        else
                        {
                            ReleaseCom(ws);
                        }
                    }
                }

                foreach (Excel.Worksheet ws in targets)
                {
                    // truncated is set here as soon as the cap is reached with sheets left, even
                    // if those sheets would hold no match.
                    if (matches.Count >= MaxSearchResults)
                    {
                        truncated = true;
                        break;
                    }
                    // matches and truncated are shared with SearchSheet, so the cap counts matches
                    // over all sheets, not per sheet.
                    SearchSheet(ws, query, findLookIn, matchCase, matches, ref truncated);
                }

                foreach (Excel.Worksheet ws in targets)
                {
                    ReleaseCom(ws);
                }

                return new JObject
                {
                    ["query"] = query,
                    ["matches"] = matches,
                    ["truncated"] = truncated
                };
            }
            finally
            {
                ReleaseCom(sheets);
                ReleaseCom(wb);
            }
        }

        /// <summary>
        /// Walks every match in the sheet's used range. Find gives the first match, and FindNext
        /// repeats with the same settings and wraps around. The loop stops when the address comes
        /// back to the first match, when FindNext gives null, or when matches reaches
        /// MaxSearchResults, which sets truncated. Errors are logged with the sheet name and end
        /// this sheet's search, keeping matches already added.
        /// </summary>
        private static void SearchSheet(Excel.Worksheet ws, string query, Excel.XlFindLookIn lookIn, bool matchCase, JArray matches, ref bool truncated)
        {
            Excel.Range used = null;
            Excel.Range first = null;
            Excel.Range current = null;
            try
            {
                used = ws.UsedRange;
                if (used == null) return;

                // With After omitted the search starts after the range's top-left cell, so a match
                // in that cell is found last.
                first = used.Find(
                    What: query,
                    After: Type.Missing,
                    LookIn: lookIn,
                    LookAt: Excel.XlLookAt.xlPart,
                    SearchOrder: Excel.XlSearchOrder.xlByRows,
                    SearchDirection: Excel.XlSearchDirection.xlNext,
                    MatchCase: matchCase,
                    MatchByte: Type.Missing,
                    SearchFormat: Type.Missing);
                if (first == null) return;

                current = first;
                // The first match's address is the stop mark; comparing addresses detects the
                // wrap-around whatever proxy object FindNext returns.
                string firstAddress = first.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                do
                {
                    if (matches.Count >= MaxSearchResults)
                    {
                        truncated = true;
                        return;
                    }
                    string cellValue;
                    try
                    {
                        // Converting with the invariant culture gives numbers a dot decimal
                        // separator, e.g. "1.5"; a failing read stores null.
                        cellValue = Convert.ToString(current.Value2, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        cellValue = null;
                    }
                    matches.Add(new JObject
                    {
                        ["sheet"] = ws.Name,
                        ["address"] = current.get_Address(false, false, Excel.XlReferenceStyle.xlA1),
                        ["value"] = TextSanitizer.CleanTruncate(cellValue, 120)
                    });

                    // next is fetched before current is released because FindNext takes current as
                    // its starting cell. first is never released inside the loop, since the
                    // finally block releases it.
                    Excel.Range next = used.FindNext(current);
                    if (!ReferenceEquals(current, first))
                    {
                        ReleaseCom(current);
                    }
                    current = next;
                } while (current != null && !string.Equals(
                    current.get_Address(false, false, Excel.XlReferenceStyle.xlA1),
                    firstAddress,
                    StringComparison.Ordinal));
            }
            catch (Exception ex)
            {
                Logger.Warn("SearchSheet '" + ws.Name + "' : " + ex.Message);
            }
            finally
            {
                // current can be the same object as first, so it is released only when it differs,
                // avoiding a second release of first.
                if (current != null && !ReferenceEquals(current, first))
                {
                    ReleaseCom(current);
                }
                ReleaseCom(first);
                ReleaseCom(used);
            }
        }

        #endregion

        #region Dependents (calculation trace)

        /// <summary>
        /// Lists the cells the given cell's formula draws on.
        /// </summary>
        public static JObject GetPrecedents(Excel.Application app, string sheetName, string cellA1)
        {
            return TraceDependencies(app, sheetName, cellA1, precedents: true);
        }

        /// <summary>
        /// Lists the cells whose formulas draw on the given cell.
        /// </summary>
        public static JObject GetDependents(Excel.Application app, string sheetName, string cellA1)
        {
            return TraceDependencies(app, sheetName, cellA1, precedents: false);
        }

        /// <summary>
        /// Resolves the sheet and cell, keeps only the top-left cell of the given range, and reads
        /// its Precedents or Dependents. These cover indirect as well as direct links. The result
        /// lists the areas of that union range as relative A1 addresses, up to MaxTraceAreas, and
        /// adds the cell's formula when it has one. Missing parameters, workbook or sheet throw
        /// InvalidOperationException.
        /// </summary>
        private static JObject TraceDependencies(Excel.Application app, string sheetName, string cellA1, bool precedents)
        {
            if (app == null)
            {
                throw new InvalidOperationException("Application Excel non disponible.");
            }
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            }
            if (string.IsNullOrWhiteSpace(cellA1))
            {
                throw new InvalidOperationException("Paramètre 'cell' manquant.");
            }

            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range start = null;
            Excel.Range cell = null;
            Excel.Range summary = null;
            Excel.Areas areas = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    throw new InvalidOperationException("Aucun classeur actif.");
                }
                ws = ResolveWorksheet(wb, sheetName);
                if (ws == null)
                {
                    throw new InvalidOperationException("Feuille introuvable : " + sheetName);
                }

                // An address Excel cannot parse makes this COM call throw, and the exception
                // reaches the caller.
                start = ws.Range[cellA1] as Excel.Range;
                if (start == null)
                {
                    throw new InvalidOperationException("Cellule invalide : " + cellA1);
                }

                // On ne travaille que sur la premiere cellule de la plage demandee.
                cell = start.Cells[1, 1] as Excel.Range;

                string formula = null;
                try
                {
                    // HasFormula is read as object and tested with is bool, so anything but a real
                    // true leaves formula null. The formula is then read in A1 notation.
                    object hasFormula = cell.HasFormula;
                    if (hasFormula is bool && (bool)hasFormula)
                    {
                        formula = cell.Formula as string;
                    }
                }
                catch
                {
                }

                JArray addresses = new JArray();
                bool truncated = false;
                try
                {
                    // "Precedents" : cellules dont depend la cellule (sources du calcul).
                    summary = precedents ? cell.Precedents : cell.Dependents;
                    // The traced range can be non-contiguous, so each area becomes one address;
                    // e.g. A1:A3 plus C5 gives two entries.
                    areas = summary.Areas;
                    int areaCount = areas.Count;
                    for (int i = 1; i <= areaCount; i++)
                    {
                        if (addresses.Count >= MaxTraceAreas)
                        {
                            truncated = true;
                            break;
                        }
                        Excel.Range area = null;
                        try
                        {
                            area = areas[i] as Excel.Range;
                            addresses.Add(area.get_Address(false, false, Excel.XlReferenceStyle.xlA1));
                        }
                        finally
                        {
                            ReleaseCom(area);
                        }
                    }
                }
                catch (COMException)
                {
                    // Cellule sans precedent/dependant (constante ou plage vide) : liste vide.
                }

                JObject result = new JObject
                {
                    ["sheet"] = ws.Name,
                    ["cell"] = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1)
                };
                // The list's key follows the direction, "precedents" or "dependents".
                string label = precedents ? "precedents" : "dependents";
                result[label] = addresses;
                result["truncated"] = truncated;
                result["note"] = "Limite Excel : seules les dépendances de la même feuille sont visibles.";
                if (formula != null)
                {
                    result["formula"] = formula;
                }
                return result;
            }
            finally
            {
                ReleaseCom(areas);
                ReleaseCom(summary);
                ReleaseCom(cell);
                ReleaseCom(start);
                ReleaseCom(ws);
                ReleaseCom(wb);
            }
        }

        #endregion

        #region Data read

        /// <summary>
        /// Reads the values and formulas of a range on a named sheet as 0-based row arrays. The
        /// range is cut to at most maxCells cells taken from its top-left, and a sparse grid of
        /// notable formats is added on request. Values come from Value2, so dates are serial
        /// numbers. Formulas keep only real formulas and hold null elsewhere. The returned address
        /// is the block actually read, which differs from a1 when truncated is true.
        /// </summary>
        public static JObject ReadRange(Excel.Application app, string sheetName, string a1, int maxCells, bool includeFormat = false)
        {
            if (app == null)
            {
                throw new InvalidOperationException("Application Excel non disponible.");
            }
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            }
            if (string.IsNullOrWhiteSpace(a1))
            {
                throw new InvalidOperationException("Paramètre 'range' manquant.");
            }

            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range range = null;
            Excel.Range target = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    throw new InvalidOperationException("Aucun classeur actif.");
                }

                ws = ResolveWorksheet(wb, sheetName);
                if (ws == null)
                {
                    throw new InvalidOperationException("Feuille introuvable : " + sheetName);
                }

                range = ws.Range[a1] as Excel.Range;
                if (range == null)
                {
                    throw new InvalidOperationException("Plage invalide : " + a1);
                }

                int rows = range.Rows.Count;
                int cols = range.Columns.Count;
                bool truncated = false;

                int readRows = rows;
                int readCols = cols;
                // The product is computed in long so a huge range such as a whole sheet (1048576 x
                // 16384) cannot overflow int before the comparison.
                if ((long)rows * cols > maxCells)
                {
                    truncated = true;
                    // On garde la largeur si possible, sinon on coupe en hauteur
                    if (cols >= rows)
                    {
                        // Wide or square ranges keep up to maxCells columns and fit the rows to
                        // the rest. E.g. 100 x 100 with maxCells 5000 reads 50 rows of 100
                        // columns, and 1 x 8000 reads 1 row of 5000. Both Max(1, ...) guards keep
                        // at least one row and one column.
                        readCols = Math.Max(1, Math.Min(cols, maxCells));
                        readRows = Math.Max(1, maxCells / readCols);
                    }
                    else
                    {
                        // A tall range keeps its columns and loses rows: 10000 x 3 with maxCells
                        // 5000 reads 1666 rows of 3 columns.
                        readCols = Math.Max(1, Math.Min(cols, maxCells));
                        readRows = Math.Max(1, maxCells / readCols);
                    }
                    target = range.get_Resize(readRows, readCols);
                }
                else
                {
                    target = range;
                }

                // Reads the same block twice, Value2 for results and Formula for text, both
                // normalized to 0-based arrays of one shape. The scalar out value is discarded
                // because single cells are already wrapped.
                object[,] values = ReadBlock(target, useFormula: false, out _);
                object[,] formulas = ReadBlock(target, useFormula: true, out _);

                int nRows = values.GetLength(0);
                int nCols = values.GetLength(1);

                // On garde les formules uniquement la ou il y en a reellement.
                for (int r = 0; r < nRows; r++)
                {
                    for (int c = 0; c < nCols; c++)
                    {
                        // Formula returns a cell's constant as text when it holds no formula, so
                        // only strings starting with "=" stay. E.g. a cell holding 42 gives "42"
                        // and becomes null, an empty cell gives "" and becomes null, while "=A1*2"
                        // stays.
                        string f = formulas[r, c] as string;
                        if (f != null && !f.StartsWith("=", StringComparison.Ordinal))
                        {
                            formulas[r, c] = null;
                        }
                    }
                }

                JObject result = new JObject
                {
                    ["sheet"] = ws.Name,
                    ["address"] = target.get_Address(false, false, Excel.XlReferenceStyle.xlA1),
                    ["rows"] = nRows,
                    ["cols"] = nCols,
                    ["truncated"] = truncated,
                    ["values"] = MatrixToJArray(values),
                    ["formulas"] = MatrixToJArray(formulas)
                };
                // Formats are read cell by cell with one COM call per property, so they are
                // fetched only when asked for.
                if (includeFormat)
                {
                    result["formats"] = ReadFormatsSparse(target, values);
                }
                return result;
            }
            finally
            {
                // target is the range object itself when nothing was cut; releasing it only when
                // it differs avoids releasing range twice.
                if (target != null && !ReferenceEquals(target, range))
                {
                    ReleaseCom(target);
                }
                ReleaseCom(range);
                ReleaseCom(ws);
                ReleaseCom(wb);
            }
        }

        /// <summary>
        /// Reads Value2 or Formula and copies the 1-based array Excel returns into a new 0-based
        /// one of the same size, e.g. [1,1] goes to [0,0]. A single-cell range returns a scalar
        /// instead; it is wrapped in a 1 x 1 array and also passed back through scalar.
        /// </summary>
        private static object[,] ReadBlock(Excel.Range range, bool useFormula, out object scalar)
        {
            scalar = null;
            object raw = useFormula ? range.Formula : range.Value2;

            object[,] block = raw as object[,];
            if (block != null)
            {
                int rows = block.GetLength(0);
                int cols = block.GetLength(1);
                object[,] normalized = new object[rows, cols];
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        normalized[r - 1, c - 1] = block[r, c];
                    }
                }
                return normalized;
            }

            // Plage d'une seule cellule : valeur scalaire
            scalar = raw;
            return new object[,] { { raw } };
        }

        /// <summary>
        /// Converts a 0-based matrix into an array of row arrays. Null cells become JSON null and
        /// others go through JToken.FromObject, so doubles, strings and booleans keep their JSON
        /// types.
        /// </summary>
        private static JArray MatrixToJArray(object[,] mat)
        {
            int rows = mat.GetLength(0);
            int cols = mat.GetLength(1);
            JArray results = new JArray();
            for (int r = 0; r < rows; r++)
            {
                JArray row = new JArray();
                for (int c = 0; c < cols; c++)
                {
                    object v = mat[r, c];
                    row.Add(v == null ? JValue.CreateNull() : JToken.FromObject(v));
                }
                results.Add(row);
            }
            return results;
        }

        // Grille sparse : null pour les cellules sans format notable
        private static JArray ReadFormatsSparse(Excel.Range range, object[,] values)
        {
            // Builds a grid shaped like values. Blank cells get null without any call to Excel.
            // Other cells get an object holding numberFormat (when not General), bold, italic,
            // fontHex (when not black) and fillHex (when a fill is set), or null when none apply.
            // Each property has its own try, so one failing property does not drop the others.
            int rows = values.GetLength(0);
            int cols = values.GetLength(1);
            JArray results = new JArray();
            for (int r = 0; r < rows; r++)
            {
                JArray row = new JArray();
                for (int c = 0; c < cols; c++)
                {
                    object v = values[r, c];
                    if (v == null || (v is string && ((string)v).Length == 0))
                    {
                        row.Add(JValue.CreateNull());
                        continue;
                    }

                    Excel.Range cell = null;
                    Excel.Font font = null;
                    Excel.Interior interior = null;
                    try
                    {
                        // values is 0-based while Cells is 1-based and relative to range, hence
                        // the +1 on both indexes.
                        cell = range.Cells[r + 1, c + 1] as Excel.Range;
                        if (cell == null)
                        {
                            row.Add(JValue.CreateNull());
                            continue;
                        }
                        font = cell.Font;
                        interior = cell.Interior;

                        JObject f = new JObject();
                        bool hasFormat = false;

                        try
                        {
                            string numberFormat = cell.NumberFormat as string;
                            // General is Excel's default number format, so it is left out and only
                            // chosen formats appear.
                            if (!string.IsNullOrEmpty(numberFormat) && numberFormat != "General")
                            {
                                f["numberFormat"] = numberFormat;
                                hasFormat = true;
                            }
                        }
                        catch { }

                        try
                        {
                            // Bold and Italic come back as object; any non-bool result is ignored,
                            // so only a definite true is reported.
                            object bold = font.Bold;
                            if (bold is bool && (bool)bold)
                            {
                                f["bold"] = true;
                                hasFormat = true;
                            }
                        }
                        catch { }

                        try
                        {
                            object italic = font.Italic;
                            if (italic is bool && (bool)italic)
                            {
                                f["italic"] = true;
                                hasFormat = true;
                            }
                        }
                        catch { }

                        try
                        {
                            object fc = font.Color;
                            if (fc != null)
                            {
                                long oleColor = Convert.ToInt64(fc);
                                // Colour 0 is black, the default font colour, and is left out.
                                if (oleColor != 0)
                                {
                                    f["fontHex"] = OleToHex(oleColor);
                                    hasFormat = true;
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            object idx = interior.ColorIndex;
                            // Fill is reported only when ColorIndex is not xlColorIndexNone,
                            // because Interior.Color still gives a colour for cells with no fill.
                            int idxVal = idx != null ? Convert.ToInt32(idx) : (int)Excel.XlColorIndex.xlColorIndexNone;
                            if (idxVal != (int)Excel.XlColorIndex.xlColorIndexNone)
                            {
                                object ic = interior.Color;
                                if (ic != null)
                                {
                                    long oleColor = Convert.ToInt64(ic);
                                    f["fillHex"] = OleToHex(oleColor);
                                    hasFormat = true;
                                }
                            }
                        }
                        catch { }

                        row.Add(hasFormat ? (JToken)f : JValue.CreateNull());
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("ReadFormatsSparse (cell) : " + ex.Message);
                        row.Add(JValue.CreateNull());
                    }
                    finally
                    {
                        ReleaseCom(interior);
                        ReleaseCom(font);
                        ReleaseCom(cell);
                    }
                }
                results.Add(row);
            }
            return results;
        }

        // Excel VBA Color est un OLE BGR : on convertit en hex RRGGBB
        private static string OleToHex(long oleColor)
        {
            // Red is in the low byte and blue in the third byte. E.g. 255 gives "#FF0000" and
            // 16711680 (0xFF0000) gives "#0000FF"; bits above the third byte are dropped by the
            // masks.
            int r = (int)(oleColor & 0xFF);
            int g = (int)((oleColor >> 8) & 0xFF);
            int b = (int)((oleColor >> 16) & 0xFF);
            return string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        #endregion

        #region Data profiling

        /// <summary>
        /// Profil statistique par colonne (type, effectif, min/max, moyenne,
        /// mediane, classement frequences).
        /// </summary>
        public static JObject ProfileData(
            Excel.Application app,
            string sheetName,
            string a1,
            List<string> onlyColumns,
            int maxCells)
        {
            // Profiles the columns of a range, or of the sheet's used range when a1 is blank,
            // taking the first row as headers. It reads at most 60 columns and about maxCells
            // cells in one get_Value call, so dates arrive as DateTime and currency as decimal.
            // Each column, optionally filtered by name, is passed to ProfileOneColumn. Missing
            // parameters, workbook, sheet or data throw InvalidOperationException.
            if (app == null)
            {
                throw new InvalidOperationException("Application Excel non disponible.");
            }
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            }

            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range range = null;
            Excel.Range target = null;
            try
            {
                wb = app.ActiveWorkbook ?? throw new InvalidOperationException("Aucun classeur actif.");
                ws = ResolveWorksheet(wb, sheetName) ?? throw new InvalidOperationException("Feuille introuvable : " + sheetName);

                // Si on ne passe pas de plage, on prend l'UsedRange de la feuille.
                // The header is the first row of the range, so with UsedRange it is the first used
                // row, which need not be row 1.
                if (string.IsNullOrWhiteSpace(a1))
                {
                    range = ws.UsedRange;
                }
                else
                {
                    range = ws.Range[a1] as Excel.Range
                        ?? throw new InvalidOperationException("Plage invalide : " + a1);
                }
                // Reached only when UsedRange gives null, since the explicit-range branch already
                // throws on null.
                if (range == null)
                {
                    throw new InvalidOperationException("Aucune donnée à analyser.");
                }

                int rows = range.Rows.Count;
                int cols = range.Columns.Count;

                // Besides rejecting a header-only range, requiring two rows ensures get_Value
                // below returns an array, not a scalar.
                if (rows < 2)
                {
                    throw new InvalidOperationException("Plage sans données (en-tête seul).");
                }

                // Limite : au plus maxCells cellules lues (60 colonnes max, ligne 1 = en-tete).
                int nCols = Math.Min(cols, 60);
                // The row budget includes the header. With maxCells 500000 and 60 columns, 8333
                // rows are read, which is 8332 data rows. The floor of 2 keeps one data row even
                // when maxCells is below the column count or zero.
                int maxRows = Math.Max(2, maxCells / Math.Max(1, nCols));
                bool sampled = rows > maxRows;
                int readRows = sampled ? maxRows : rows;

                // Resizes only when rows or columns are cut; otherwise target is range itself,
                // which the finally block checks before releasing.
                target = readRows != rows || nCols != cols
                    ? range.get_Resize(readRows, nCols)
                    : range;

                object[,] values = target.get_Value(Type.Missing) as object[,];
                if (values == null)
                {
                    throw new InvalidOperationException("Plage trop petite pour une analyse.");
                }
                // Upper bounds of the 1-based array: lastRow equals the rows read, and row 1 is
                // the header.
                int lastRow = values.GetUpperBound(0);
                int lastCol = values.GetUpperBound(1);

                JArray columns = new JArray();
                for (int c = 1; c <= lastCol; c++)
                {
                    // A null header cell gives "Col" plus the column number, e.g. "Col3"; an
                    // empty-string header stays empty.
                    string header = values[1, c]?.ToString() ?? $"Col{c}";

                    // Si l'utilisateur a demande certaines colonnes, on n'analyse que celles-la.
                    if (onlyColumns != null && onlyColumns.Count > 0)
                    {
                        // Requested names match headers ignoring case. A name that matches no
                        // header yields no column and no error, and duplicate headers that match
                        // are all profiled.
                        bool match = false;
                        foreach (string name in onlyColumns)
                        {
                            if (string.Equals(name, header, StringComparison.OrdinalIgnoreCase))
                            {
                                match = true;
                                break;
                            }
                        }
                        if (!match) continue;
                    }

                    columns.Add(ProfileOneColumn(header, values, c, lastRow));
                }

                // dataRows counts the data rows actually read, fewer than in the range when
                // sampled is true; address is the block read.
                return new JObject
                {
                    ["sheet"] = ws.Name,
                    ["address"] = target.get_Address(false, false, Excel.XlReferenceStyle.xlA1),
                    ["dataRows"] = lastRow - 1,
                    ["sampled"] = sampled,
                    ["columns"] = columns
                };
            }
            finally
            {
                if (target != null && !ReferenceEquals(target, range))
                {
                    ReleaseCom(target);
                }
                ReleaseCom(range);
                ReleaseCom(ws);
                ReleaseCom(wb);
            }
        }

        /// <summary>
        /// Counts blanks and each value type over rows 2..lastRow of column c, collecting numbers,
        /// the date range, distinct values and frequencies keyed by a normalized string. Returns
        /// name, type and counts. It then adds numeric stats, date bounds and the top five values
        /// when the type and counts allow them.
        /// </summary>
        private static JObject ProfileOneColumn(string header, object[,] arr, int c, int lastRow)
        {
            // arr index : 1 = en-tete, 2..lastRow = donnees
            int dataRowCount = lastRow - 1;
            int nBlanks = 0;
            int nNum = 0;
            int nDate = 0;
            int nText = 0;
            int nBool = 0;

            List<double> numbers = new List<double>();
            DateTime? minDate = null;
            DateTime? maxDate = null;

            HashSet<string> distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // frequences des valeurs (cap a 10 000 entrees pour la memoire)
            Dictionary<string, int> freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int r = 2; r <= lastRow; r++)
            {
                object v = arr[r, c];
                // Null and empty strings count as blanks; whitespace-only text counts as a value.
                if (v == null || (v is string && ((string)v).Length == 0))
                {
                    nBlanks++;
                    continue;
                }

                double dv;
                DateTime dt;
                string s;
                // Each value becomes a string key for distinct and freq. Dates use yyyy-MM-dd with
                // the time of day dropped, booleans use TRUE or FALSE, numbers use the invariant
                // culture, and text is kept as is. Keys compare ignoring case, so "Paris" and
                // "PARIS" count as one value.
                if (v is DateTime)
                {
                    dt = (DateTime)v;
                    nDate++;
                    if (minDate == null || dt < minDate) minDate = dt;
                    if (maxDate == null || dt > maxDate) maxDate = dt;
                    s = dt.ToString("yyyy-MM-dd");
                }
                else if (v is bool)
                {
                    nBool++;
                    bool b = (bool)v;
                    s = b ? "TRUE" : "FALSE";
                }
                else if (v is double)
                {
                    nNum++;
                    dv = (double)v;
                    numbers.Add(dv);
                    s = dv.ToString(CultureInfo.InvariantCulture);
                }
                else if (v is int)
                {
                    nNum++;
                    dv = (int)v;
                    numbers.Add(dv);
                    s = ((int)v).ToString(CultureInfo.InvariantCulture);
                }
                else if (v is long)
                {
                    nNum++;
                    dv = (long)v;
                    numbers.Add(dv);
                    s = ((long)v).ToString(CultureInfo.InvariantCulture);
                }
                else if (v is decimal)
                {
                    // Decimal values arrive from currency-formatted cells through get_Value and
                    // are converted to double for the stats.
                    nNum++;
                    dv = (double)(decimal)v;
                    numbers.Add(dv);
                    s = ((decimal)v).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    nText++;
                    s = v.ToString();
                }

                distinct.Add(s);

                // Once 10000 keys exist the dictionary is no longer updated at all, not even for
                // existing keys. Top values are emitted only when distinct is at most 50, and
                // distinct uses the same key comparison, so in that case the cap is never reached.
                if (freq.Count < 10000)
                {
                    int cnt;
                    freq.TryGetValue(s, out cnt);
                    freq[s] = cnt + 1;
                }
            }

            // nonEmpty equals the sum of the four type counts, since every non-blank value lands
            // in exactly one of them.
            int nonEmpty = dataRowCount - nBlanks;
            string type = DominantType(nText, nNum, nDate, nBool);

            JObject result = new JObject
            {
                ["name"] = header,
                ["type"] = type,
                ["count"] = nonEmpty,
                ["blanks"] = nBlanks,
                ["distinct"] = distinct.Count
            };

            // Stats numeriques
            if (nNum > 0 && type != "text" && type != "date")
            {
                // Numeric stats run for "number", "mixed" or "bool" columns holding at least one
                // number and cover only the numeric values. E.g. 3 numbers and 1 text give "mixed"
                // with stats over the 3 numbers. Sorting lets min, max and Median index the list
                // directly.
                numbers.Sort();
                double sum = 0;
                foreach (var n in numbers) sum += n;
                double mean = numbers.Count > 0 ? sum / numbers.Count : 0;
                int neg = 0;
                foreach (var n in numbers) if (n < 0) neg++;

                // min and max are reported as read; sum, mean, median and stddev are rounded to 2
                // places.
                result["min"] = numbers[0];
                result["max"] = numbers[numbers.Count - 1];
                result["sum"] = Round2(sum);
                result["mean"] = Round2(mean);
                result["median"] = Round2(Median(numbers));
                result["stddev"] = Round2(StdDev(numbers, mean));
                if (neg > 0) result["negatives"] = neg;
            }

            // Stats dates
            if (nDate > 0 && minDate != null)
            {
                // Date bounds appear for any column holding a date, whatever its dominant type;
                // maxDate is set whenever minDate is.
                result["minDate"] = minDate.Value.ToString("yyyy-MM-dd");
                result["maxDate"] = maxDate.Value.ToString("yyyy-MM-dd");
            }

            // Top frequences (texte / date / bool)
            if (distinct.Count > 0 && distinct.Count <= 50 && type != "number")
            {
                // Top values appear for any non-number column with 1 to 50 distinct keys. E.g. a
                // column with Open, Closed, Open gives Open 2, then Closed 1.
                result["top"] = TopValues(freq, 5);
            }

            return result;
        }

        /// <summary>
        /// Expects an ascending list. An odd count takes the middle element and an even count
        /// averages the two middle ones, e.g. [1,2,3,4] gives (2+3)/2 = 2.5; an empty list gives 0.
        /// </summary>
        private static double Median(List<double> sorted)
        {
            int n = sorted.Count;
            if (n == 0) return 0;
            if (n % 2 == 1) return sorted[n / 2];
            return (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
        }

        /// <summary>
        /// Sample standard deviation with n - 1 as divisor; fewer than two values give 0. Example:
        /// 2, 4, 6 with mean 4 give squares 4+0+4 = 8, then 8/2 = 4, and the root is 2.
        /// </summary>
        private static double StdDev(List<double> vals, double mean)
        {
            int n = vals.Count;
            if (n < 2) return 0;
            double sumSq = 0;
            foreach (var v in vals)
            {
                double d = v - mean;
                sumSq += d * d;
            }
            return Math.Sqrt(sumSq / (n - 1));
        }

        /// <summary>
        /// Rounds halves away from zero, e.g. 0.125 gives 0.13 and -0.125 gives -0.13, where
        /// Math.Round's default half-to-even rounding would give 0.12.
        /// </summary>
        private static double Round2(double v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Copies the frequency map, sorts it by count descending and returns the first n as
        /// value/count pairs. List.Sort is not stable, so the order among equal counts is not
        /// defined.
        /// </summary>
        private static JArray TopValues(Dictionary<string, int> freq, int n)
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(freq);
            list.Sort((a, b) => b.Value.CompareTo(a.Value));
            JArray results = new JArray();
            for (int i = 0; i < list.Count && i < n; i++)
            {
                results.Add(new JObject
                {
                    ["value"] = list[i].Key,
                    ["count"] = list[i].Value
                });
            }
            return results;
        }

        #endregion

        #region Sheet lookup

        /// <summary>
        /// Finds a worksheet by name, ignoring case, and returns its proxy, which the caller owns
        /// and must pass to ReleaseCom. Non-matching sheets are released during the scan. Returns
        /// null when nothing matches; chart sheets are not in Worksheets and never match.
        /// </summary>
        internal static Excel.Worksheet ResolveWorksheet(Excel.Workbook wb, string sheetName)
        {
            Excel.Sheets sheets = null;
            try
            {
                sheets = wb.Worksheets;
                for (int i = 1; i <= sheets.Count; i++)
                {
                    Excel.Worksheet ws = sheets[i] as Excel.Worksheet;
                    if (ws != null)
                    {
                        if (string.Equals(ws.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                        {
                            return ws;
                        }
                        ReleaseCom(ws);
                    }
                }
                return null;
            }
            finally
            {
                ReleaseCom(sheets);
            }
        }

        /// <summary>
        /// Drops the runtime callable wrapper with FinalReleaseComObject, which ends it for every
        /// .NET reference to that proxy, so other variables holding the same proxy become unusable.
        /// Null and non-COM objects are ignored and release errors are swallowed, so finally blocks
        /// can call it on any variable.
        /// </summary>
        internal static void ReleaseCom(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try
                {
                    Marshal.FinalReleaseComObject(o);
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
