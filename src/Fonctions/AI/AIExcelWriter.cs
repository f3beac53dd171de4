/*
 * Exposes Excel write operations as static entry points. Each takes the running Excel Application
 * and a JSON argument object, and returns a JSON result describing what changed. Required
 * arguments and any supplied formulas or values are checked before the workbook is touched. The
 * work then runs inside Frozen, which takes the active workbook, turns off screen updating and
 * events, switches calculation to manual, and restores all three afterwards even when the body
 * throws. Inside the body, sheets are looked up through AIExcelExplorer, COM references obtained
 * along the way are released in finally blocks, and problems surface as InvalidOperationException.
 * Shared helpers convert JSON tokens to cell values, column letters to numbers and back, hex
 * colours to OLE integers, and argument strings to Interop enumerations.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FenlaLor.Fonctions.AI;
using FenlaLor.Services;

// Outils d'ÉCRITURE Excel pour la couche AI.
//
// Doctrine :
//   - Toutes les écritures passent par l'Interop natif (Worksheet/Range/...).
//   - Les écritures de CONTENU sont "gelées" (Frozen) : écran figé, événements
//     désactivés, calcul manuel — pour éviter qu'un recalcul intermédiaire
//     (#REF!/#NAME?) ne s'écrive dans le classeur.
//   - Valeurs et formules de paramètres passent d'abord par FormulaGuard.

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Stateless: every member is static and each request carries its own Application and
    /// arguments, so nothing persists between calls.
    /// </summary>
    internal static class AIExcelWriter
    {
        // ============================================================
        // CONTENU / MISE EN FORME
        // ============================================================

        // set_values — écrit un rectangle de cellules.
        // `values` : matrice 2D (tableau de lignes) OU scalaire.
        // Retourne aussi les erreurs Excel (#N/A, #VALUE!, ...) introduites dans la plage.
        public static JObject SetValues(Application app, JObject args)
        {
            // Arguments are read before Frozen, so a missing or invalid value fails without
            // changing any application setting; absent keys read as null, and asFormula defaults
            // to false.
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            bool asFormula = (bool?)args["asFormula"] ?? false;
            JToken valuesTok = args["values"];

            // Both checks and the FormulaGuard scan run before Frozen, so a rejected request
            // leaves Excel's settings and the workbook untouched.
            RequireSheetRange(sheet, a1);
            if (valuesTok == null) throw new InvalidOperationException("Paramètre 'values' manquant.");
            // Scan anti-injection des valeurs.
            FormulaGuard.ValidateValuesToken(valuesTok);

            // The delegate runs with calculation manual; ws and rng are released in the finally
            // block whichever way the body exits.
            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    rng = ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    // rows and cols come from the target range, not from the JSON; they drive both
                    // the dimension check and the reported counts.
                    int rows = rng.Rows.Count;
                    int cols = rng.Columns.Count;

                    if (valuesTok.Type == JTokenType.Array)
                    {
                        // ToMatrix pads short rows with null up to the widest row and turns a flat
                        // array into one row. So [1,2,3] fits A1:C1 but is rejected for A1:A3 (1×3
                        // against 3×1), and an empty array becomes 1×0, which never matches.
                        object[,] mat = ToMatrix((JArray)valuesTok);
                        int srcR = mat.GetLength(0), srcC = mat.GetLength(1);

                        if (srcR != rows || srcC != cols)
                            throw new InvalidOperationException(string.Format("Dimensions incompatibles : valeurs {0}×{1}, plage {2}×{3} ({4}).", srcR, srcC, rows, cols, a1));

                        // Formula and Value2 both take the whole array, so the range is written in
                        // a single assignment in either mode.
                        if (asFormula) rng.Formula = mat;
                        else rng.Value2 = mat;
                    }
                    else
                    {
                        // A non-array token is one scalar assigned to the whole range, so a value
                        // of 0 given for B2:D4 fills all nine cells.
                        object scalar = JTokenToObject(valuesTok);
                        if (asFormula)
                        {
                            string f = scalar as string;
                            // In scalar formula mode only a string starting with "=" is accepted,
                            // so asFormula=true with a number or plain text throws instead of
                            // writing anything.
                            if (f == null || !f.StartsWith("=", StringComparison.Ordinal))
                                throw new InvalidOperationException("asFormula=true mais 'values' n'est pas une formule (commençant par '=').");
                            rng.Formula = f;
                        }
                        else
                        {
                            rng.Value2 = scalar;
                        }
                    }

                    // cellsWritten is rows×cols of the range, so for a scalar it counts every cell
                    // the single value was copied into.
                    JObject r = new JObject
                    {
                        ["ok"] = true,
                        ["sheet"] = ws.Name,
                        ["address"] = rng.Address[false, false],
                        ["rows"] = rows,
                        ["cols"] = cols,
                        ["cellsWritten"] = rows * cols,
                        ["asFormula"] = asFormula
                    };
                    // The scan runs after the write, inside the same frozen call; the key is added
                    // only when ScanErrors finds at least one error value.
                    JObject errs = ScanErrors(rng, rows, cols);
                    if (errs != null) r["errorsIntroduced"] = errs;
                    return r;
                }
                finally { Rel(rng); Rel(ws); }
            });
        }

        // Scan des cellules après écriture : compte les valeurs d'erreur Excel (#N/A,
        // #REF!, #DIV/0!...) introduites dans la plage. Le scan ne bloque rien, il
        // INFORME (la formule reste écrite) pour que l'agent corrige au tour suivant.
        // Borné à MaxErrorScanCells cellules.
        private const int MaxErrorScanCells = 100000;
        private static JObject ScanErrors(Range range, int rows, int cols)
        {
            try
            {
                // The long cast keeps rows×cols from overflowing int on huge ranges. For example,
                // 400×300 = 120000 exceeds the cap, so no scan is made, and null then means "not
                // checked" rather than "no errors".
                if ((long)rows * cols > MaxErrorScanCells) return null;
                // Frozen has set calculation to manual, so the range is recalculated explicitly;
                // otherwise freshly written formulas would not show their results here.
                range.Calculate();
                object raw = range.Value2;
                Dictionary<string, int> counts = new Dictionary<string, int>();
                // Only int values are counted, because Value2 returns error values as int while
                // numbers come back as double; ints that CvErrName does not know are ignored.
                void Tally(object v)
                {
                    if (!(v is int)) return;
                    string name = CvErrName((int)v);
                    if (name == null) return;
                    int c = 0;
                    counts.TryGetValue(name, out c);
                    counts[name] = c + 1;
                }
                // A multi-cell Value2 is a 1-based object[,], hence the loops run from 1 to the
                // length inclusive.
                object[,] grid = raw as object[,];
                if (grid != null)
                {
                    int gr = grid.GetLength(0), gc = grid.GetLength(1);
                    for (int i = 1; i <= gr; i++)
                        for (int j = 1; j <= gc; j++)
                            Tally(grid[i, j]);
                }
                else Tally(raw);   // plage 1x1 : scalaire (int = code d'erreur)
                // Returning null rather than an empty object lets SetValues leave errorsIntroduced
                // out entirely when nothing was found.
                if (counts.Count == 0) return null;
                JObject o = new JObject();
                foreach (KeyValuePair<string, int> kv in counts) o[kv.Key] = kv.Value;
                return o;
            }
            catch (Exception ex)
            {
                // Any failure while scanning is logged and reported as null, so the write already
                // made stays and the caller still gets its success result.
                Logger.Warn("ScanErrors : " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Maps the integer error values seen in Value2 to the error texts listed; any other
        /// integer yields null and is not counted.
        /// </summary>
        private static string CvErrName(int code)
        {
            switch (code)
            {
                case -2146826288: return "#NULL!";
                case -2146826281: return "#DIV/0!";
                case -2146826273: return "#VALUE!";
                case -2146826265: return "#REF!";
                case -2146826259: return "#NAME?";
                case -2146826252: return "#NUM!";
                case -2146826246: return "#N/A";
                default: return null;
            }
        }

        // clear_range — purge contenu/mise en forme d'une plage.
        public static JObject ClearRange(Application app, JObject args)
        {
            // what defaults to "contents" and is lower-cased, so "Formats" and "formats" behave
            // the same.
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            string what = ((string)args["what"] ?? "contents").ToLowerInvariant();

            RequireSheetRange(sheet, a1);

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    rng = ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    // formats drops only formatting, and all drops values and formatting. Any
                    // other word, typos included, falls back to clearing contents, and the result
                    // then reports "contents" so the caller sees what was actually done.
                    switch (what)
                    {
                        case "formats": rng.ClearFormats(); break;
                        case "all": rng.Clear(); break;
                        default: rng.ClearContents(); what = "contents"; break;
                    }
                    return new JObject
                    {
                        ["ok"] = true,
                        ["sheet"] = ws.Name,
                        ["address"] = rng.Address[false, false],
                        ["what"] = what
                    };
                }
                finally { Rel(rng); Rel(ws); }
            });
        }

        // ============================================================
        // LIGNES / COLONNES
        // ============================================================

        public static JObject InsertRows(Application app, JObject args)
        {
            // at is required; count defaults to 1 and is raised to at least 1, so count 0 or -4
            // still inserts one row. With at=5 and count=3 the spec becomes "5:7".
            string sheet = (string)args["sheet"];
            int at = ((int?)args["at"]) ?? throw new InvalidOperationException("Paramètre 'at' (n° de ligne) manquant.");
            int count = Math.Max(1, ((int?)args["count"]) ?? 1);
            return RowColOp(app, sheet, string.Format("{0}:{1}", at, at + count - 1), true, true, count);
        }
        /// <summary>
        /// Builds the same spec as InsertRows, e.g. at=10 and count=2 give "10:11", but those rows
        /// are deleted and the rows below move up.
        /// </summary>
        public static JObject DeleteRows(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            int at = ((int?)args["at"]) ?? throw new InvalidOperationException("Paramètre 'at' (n° de ligne) manquant.");
            int count = Math.Max(1, ((int?)args["count"]) ?? 1);
            return RowColOp(app, sheet, string.Format("{0}:{1}", at, at + count - 1), false, true, count);
        }
        /// <summary>
        /// The letter is converted to a number and back so the end letter can be computed: "C" with
        /// count 2 gives columns 3 and 4, hence "C:D", and "Z" with count 2 gives "Z:AA". Invalid
        /// letters throw from ColLetterToNum.
        /// </summary>
        public static JObject InsertColumns(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            string atStr = (string)args["at"];
            if (atStr == null) throw new InvalidOperationException("Paramètre 'at' (lettre de colonne) manquant.");
            int count = Math.Max(1, ((int?)args["count"]) ?? 1);
            int at = ColLetterToNum(atStr);
            string spec = ColNumToLetter(at) + ":" + ColNumToLetter(at + count - 1);
            return RowColOp(app, sheet, spec, true, false, count);
        }
        /// <summary>
        /// Builds the spec as InsertColumns does, e.g. "b" with count 3 becomes "B:D"; columns to
        /// the right then shift left.
        /// </summary>
        public static JObject DeleteColumns(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            string atStr = (string)args["at"];
            if (atStr == null) throw new InvalidOperationException("Paramètre 'at' (lettre de colonne) manquant.");
            int count = Math.Max(1, ((int?)args["count"]) ?? 1);
            int at = ColLetterToNum(atStr);
            string spec = ColNumToLetter(at) + ":" + ColNumToLetter(at + count - 1);
            return RowColOp(app, sheet, spec, false, false, count);
        }

        /// <summary>
        /// Shared by the four row and column operations. spec is a whole-row "5:7" or whole-column
        /// "C:D" reference, and count is only echoed back in the result.
        /// </summary>
        private static JObject RowColOp(Application app, string sheet, string spec, bool insert, bool isRow, int count)
        {
            if (string.IsNullOrWhiteSpace(sheet)) throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    // Rows[...] and Columns[...] return object, so the result is cast, and
                    // anything that is not a Range is reported as an invalid spec.
                    object o = isRow ? ws.Rows[spec] : ws.Columns[spec];
                    rng = o as Range;
                    if (rng == null) throw new InvalidOperationException("Plage de " + (isRow ? "lignes" : "colonnes") + " invalide : " + spec);
                    if (insert)
                    {
                        // Inserting shifts the existing rows down or columns right, so whatever
                        // stood at the spec ends up just past the inserted block.
                        rng.Insert(isRow ? XlInsertShiftDirection.xlShiftDown : XlInsertShiftDirection.xlShiftToRight);
                    }
                    else
                    {
                        rng.Delete(isRow ? XlDeleteShiftDirection.xlShiftUp : XlDeleteShiftDirection.xlShiftToLeft);
                    }
                    return new JObject
                    {
                        ["ok"] = true,
                        ["sheet"] = ws.Name,
                        ["action"] = (insert ? "insert_" : "delete_") + (isRow ? "rows" : "columns"),
                        ["spec"] = spec,
                        ["count"] = count
                    };
                }
                finally { Rel(rng); Rel(ws); }
            });
        }

        // ============================================================
        // MISE EN FORME
        // ============================================================

        // set_format — police/couleurs/alignement/bordures/largeur/fusion sur une plage.
        public static JObject SetFormat(Application app, JObject args)
        {
            // Every formatting key is optional. Only keys present in args are applied and listed
            // in applied, in the fixed order of the checks below rather than the order of the
            // JSON.
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            RequireSheetRange(sheet, a1);

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                Font font = null;
                Interior interior = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    rng = ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    // Font and Interior are separate COM objects taken once from the range and
                    // released in the finally block.
                    font = rng.Font;
                    interior = rng.Interior;

                    JArray applied = new JArray();

                    // Each value is cast from its JSON token, so a value that cannot be converted
                    // throws and stops the remaining settings, while those already applied stay in
                    // place.
                    if (args["bold"] != null) { font.Bold = (bool)args["bold"]; applied.Add("bold"); }
                    if (args["italic"] != null) { font.Italic = (bool)args["italic"]; applied.Add("italic"); }
                    if (args["fontSize"] != null) { font.Size = (double)args["fontSize"]; applied.Add("fontSize"); }
                    // HexToOle turns "#FF0000" into 255, the byte order the Color property
                    // expects; a malformed colour throws.
                    if (args["fontHex"] != null) { font.Color = HexToOle((string)args["fontHex"]); applied.Add("fontHex"); }
                    if (args["fillHex"] != null) { interior.Color = HexToOle((string)args["fillHex"]); applied.Add("fillHex"); }
                    if (args["numberFormat"] != null) { rng.NumberFormat = (string)args["numberFormat"]; applied.Add("numberFormat"); }
                    if (args["hAlign"] != null) { rng.HorizontalAlignment = MapHAlign((string)args["hAlign"]); applied.Add("hAlign"); }
                    if (args["vAlign"] != null) { rng.VerticalAlignment = MapVAlign((string)args["vAlign"]); applied.Add("vAlign"); }
                    if (args["wrapText"] != null) { rng.WrapText = (bool)args["wrapText"]; applied.Add("wrapText"); }
                    // true merges the whole range into one cell and false unmerges it; both are
                    // reported under the same "merge" key.
                    if (args["merge"] != null)
                    {
                        if ((bool)args["merge"]) rng.Merge();
                        else rng.UnMerge();
                        applied.Add("merge");
                    }
                    // On a multi-cell range, ColumnWidth and RowHeight apply to each of its
                    // columns or rows.
                    if (args["columnWidth"] != null) { rng.ColumnWidth = (double)args["columnWidth"]; applied.Add("columnWidth"); }
                    if (args["rowHeight"] != null) { rng.RowHeight = (double)args["rowHeight"]; applied.Add("rowHeight"); }
                    // borderColor is read only together with borderStyle; without a style it is
                    // ignored.
                    if (args["borderStyle"] != null)
                    {
                        ApplyBorders(rng, (string)args["borderStyle"], (string)args["borderColor"]);
                        applied.Add("borders");
                    }

                    return new JObject
                    {
                        ["ok"] = true,
                        ["sheet"] = ws.Name,
                        ["address"] = rng.Address[false, false],
                        ["applied"] = applied
                    };
                }
                finally { Rel(interior); Rel(font); Rel(rng); Rel(ws); }
            });
        }

        // ============================================================
        // FEUILLES
        // ============================================================

        public static JObject AddSheet(Application app, JObject args)
        {
            // Both arguments are optional: without after, the sheet goes to Excel's default
            // position, and without name it keeps the name Excel generates.
            string name = (string)args["name"];
            string after = (string)args["after"];
            return Frozen(app, delegate (Workbook wb)
            {
                Sheets sheets = null;
                Worksheet afterWs = null;
                Worksheet created = null;
                try
                {
                    sheets = wb.Worksheets;
                    // An after value that does not resolve leaves afterWs null, so the sheet is
                    // added at the default position instead of failing.
                    if (!string.IsNullOrEmpty(after)) afterWs = AIExcelExplorer.ResolveWorksheet(wb, after);
                    if (afterWs == null)
                    {
                        // Sheets.Add takes Before, After, Count and Type in that order; with both
                        // positions missing, Excel inserts before the active sheet, and passing
                        // afterWs second places the sheet right after it.
                        created = (Worksheet)sheets.Add(Type.Missing, Type.Missing, 1, XlSheetType.xlWorksheet);
                    }
                    else
                    {
                        // afterWs = feuille après laquelle insérer.
                        created = (Worksheet)sheets.Add(Type.Missing, afterWs, 1, XlSheetType.xlWorksheet);
                    }
                    // A name Excel rejects makes this assignment throw after the sheet already
                    // exists, so the new sheet stays under its default name while the call reports
                    // failure.
                    if (!string.IsNullOrWhiteSpace(name)) created.Name = name;
                    // added reads ws.Name back, so it shows the name as Excel stored it.
                    return new JObject { ["ok"] = true, ["added"] = created.Name };
                }
                finally { Rel(created); Rel(afterWs); Rel(sheets); }
            });
        }

        /// <summary>
        /// Both names are required and the new one is assigned directly, so a name Excel refuses
        /// surfaces as the exception from the assignment.
        /// </summary>
        public static JObject RenameSheet(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            string newName = (string)args["newName"];
            if (string.IsNullOrWhiteSpace(sheet) || string.IsNullOrWhiteSpace(newName))
                throw new InvalidOperationException("Paramètres 'sheet' et 'newName' requis.");
            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    string old = ws.Name;
                    ws.Name = newName;
                    // to reads ws.Name back rather than echoing newName.
                    return new JObject { ["ok"] = true, ["from"] = old, ["to"] = ws.Name };
                }
                finally { Rel(ws); }
            });
        }

        /// <summary>
        /// The name is checked before Frozen, and a sheet that cannot be found throws from
        /// ResolveOrThrow.
        /// </summary>
        public static JObject DeleteSheet(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            if (string.IsNullOrWhiteSpace(sheet)) throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                // The user's setting is captured before the try so the finally block can always
                // put it back.
                bool oldAlerts = app.DisplayAlerts;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    string name = ws.Name;
                    // With alerts off, Excel deletes the sheet without its confirmation dialog,
                    // which would otherwise wait for a user answer.
                    app.DisplayAlerts = false;
                    ws.Delete();
                    return new JObject { ["ok"] = true, ["deleted"] = name };
                }
                finally
                {
                    // Restoring sits in its own try, so a failure here cannot replace the result
                    // or exception coming from the body.
                    try { app.DisplayAlerts = oldAlerts; } catch { }
                    Rel(ws);
                }
            });
        }

        // ============================================================
        // GRAPHIQUES / TCD
        // ============================================================

        // create_chart — chart embarqué sur la feuille, source = plage directe.
        public static JObject CreateChart(Application app, JObject args)
        {
            // sheet and dataRange are required; chartType, title and anchorCell are optional, and
            // a missing or unknown chartType becomes a clustered column chart in MapChartType.
            string sheet = (string)args["sheet"];
            string dataRange = (string)args["dataRange"];
            string chartTypeStr = (string)args["chartType"];
            string title = (string)args["title"];
            string anchor = (string)args["anchorCell"];

            if (string.IsNullOrWhiteSpace(sheet) || string.IsNullOrWhiteSpace(dataRange))
                throw new InvalidOperationException("Paramètres 'sheet' et 'dataRange' requis.");

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range src = null;
                Range anchorCell = null;
                ChartObjects chartObjects = null;
                ChartObject chartObj = null;
                Chart chart = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    src = ws.Range[dataRange] ?? throw new InvalidOperationException("dataRange invalide : " + dataRange);

                    // Position par défaut, sinon celle de la cellule d'ancrage.
                    double left = 300;
                    // The defaults are points from the sheet's top-left corner; with anchor "H2",
                    // the chart's corner is placed at that cell's Left and Top instead.
                    double top = 30;
                    if (!string.IsNullOrEmpty(anchor))
                    {
                        anchorCell = ws.Range[anchor];
                        if (anchorCell != null)
                        {
                            left = (double)anchorCell.Left;
                            top = (double)anchorCell.Top;
                        }
                    }

                    // ChartObjects() returns the sheet's embedded chart collection; Add takes
                    // left, top, width and height, so every chart starts at 360×220 points.
                    chartObjects = (ChartObjects)ws.ChartObjects();
                    chartObj = chartObjects.Add(left, top, 360, 220);
                    chart = chartObj.Chart;
                    chart.SetSourceData(src);
                    chart.ChartType = MapChartType(chartTypeStr);
                    // The title is set only when non-blank; HasTitle is switched on first so that
                    // ChartTitle exists before its text is set.
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        chart.HasTitle = true;
                        chart.ChartTitle.Text = title;
                    }

                    return new JObject
                    {
                        ["ok"] = true,
                        ["created"] = "chart",
                        ["sheet"] = ws.Name,
                        ["name"] = chartObj.Name,
                        ["dataRange"] = src.Address[false, false]
                    };
                }
                finally { Rel(chart); Rel(chartObj); Rel(chartObjects); Rel(anchorCell); Rel(src); Rel(ws); }
            });
        }

        // create_pivot_table — TCD sur la feuille cible, ancré en cellule cible.
        public static JObject CreatePivotTable(Application app, JObject args)
        {
            // sourceSheet and sourceRange are required; targetCell defaults to A1, and targetSheet
            // may be omitted.
            string sourceSheet = (string)args["sourceSheet"];
            string sourceRange = (string)args["sourceRange"];
            string targetSheet = (string)args["targetSheet"];
            string targetCell = (string)args["targetCell"] ?? "A1";

            if (string.IsNullOrWhiteSpace(sourceSheet) || string.IsNullOrWhiteSpace(sourceRange))
                throw new InvalidOperationException("Paramètres 'sourceSheet' et 'sourceRange' requis.");

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet srcWs = null, tgtWs = null;
                Range srcRange = null, tgtRange = null;
                Sheets sheets = null;
                PivotCaches pivotCaches = null;
                PivotCache pivotCache = null;
                PivotTable pivotTable = null;
                bool createdSheet = false;
                try
                {
                    srcWs = ResolveOrThrow(wb, sourceSheet);
                    srcRange = srcWs.Range[sourceRange] ?? throw new InvalidOperationException("sourceRange invalide : " + sourceRange);

                    // Feuille cible : créée si absente OU si non spécifiée.
                    if (!string.IsNullOrEmpty(targetSheet)) tgtWs = AIExcelExplorer.ResolveWorksheet(wb, targetSheet);
                    // When targetSheet is missing or names no existing sheet, a new sheet is added
                    // at the default position, and createdSheet tells the caller the table went to
                    // a fresh sheet.
                    if (tgtWs == null)
                    {
                        sheets = wb.Worksheets;
                        tgtWs = (Worksheet)sheets.Add(Type.Missing, Type.Missing, 1, XlSheetType.xlWorksheet);
                        if (!string.IsNullOrWhiteSpace(targetSheet))
                        {
                            // A refused name is swallowed and the sheet keeps its generated name;
                            // the result's sheet field carries the real name.
                            try { tgtWs.Name = targetSheet; } catch { /* nom déjà pris → fallback défaut */ }
                        }
                        createdSheet = true;
                    }

                    // targetCell is resolved on the target sheet, whether it already existed or
                    // was just created.
                    tgtRange = tgtWs.Range[targetCell] ?? throw new InvalidOperationException("targetCell invalide : " + targetCell);

                    // Source : Range direct.
                    pivotCaches = wb.PivotCaches();
                    // The cache is built from the source range as a worksheet data source, and the
                    // pivot table is then created from that cache at tgtRange.
                    pivotCache = pivotCaches.Create(XlPivotTableSourceType.xlDatabase, srcRange, Type.Missing);
                    pivotTable = pivotCache.CreatePivotTable(tgtRange, Type.Missing, Type.Missing, Type.Missing);

                    // Nombre de champs retenus par zone du TCD.
                    var filteredLayout = new JObject();
                    // Each area is filled separately and reports how many fields were actually
                    // placed; failed names are only logged, so a count lower than requested means
                    // fields were skipped.
                    filteredLayout["rows"] = ApplyPivotFields(pivotTable, args["rows"] as JArray, XlPivotFieldOrientation.xlRowField);
                    filteredLayout["columns"] = ApplyPivotFields(pivotTable, args["columns"] as JArray, XlPivotFieldOrientation.xlColumnField);
                    filteredLayout["filters"] = ApplyPivotFields(pivotTable, args["filters"] as JArray, XlPivotFieldOrientation.xlPageField);
                    filteredLayout["values"] = ApplyPivotValues(pivotTable, args["values"] as JArray);

                    return new JObject
                    {
                        ["ok"] = true,
                        ["created"] = "pivot_table",
                        ["name"] = pivotTable.Name,
                        ["sheet"] = tgtWs.Name,
                        ["createdSheet"] = createdSheet,
                        ["fields"] = filteredLayout
                    };
                }
                finally
                {
                    // References are released from the pivot objects back to the sheets, the
                    // reverse of the order they were obtained.
                    Rel(pivotTable); Rel(pivotCache); Rel(pivotCaches);
                    Rel(tgtRange); Rel(srcRange);
                    Rel(sheets); Rel(tgtWs); Rel(srcWs);
                }
            });
        }

        // Ajoute des champs source au TCD dans l'orientation demandée. Les noms
        // absents de la source sont IGNORÉS (loggés, pas de plantage).
        // Retourne le nombre de champs retenus.
        private static int ApplyPivotFields(PivotTable pt, JArray names, XlPivotFieldOrientation orientation)
        {
            // A missing argument, or one that is not an array, yields zero fields.
            if (names == null) return 0;
            int n = 0;
            foreach (JToken tk in names)
            {
                // Blank names are skipped silently; a non-blank name that PivotFields cannot find
                // throws inside the try and is logged with its orientation.
                string fieldName = (string)tk;
                if (string.IsNullOrWhiteSpace(fieldName)) continue;
                try
                {
                    PivotField f = (PivotField)pt.PivotFields(fieldName);
                    // Setting Orientation moves the field into the row, column or page area;
                    // fields are placed in the order of the array.
                    f.Orientation = orientation;
                    n++;
                    // Rel is reached only on success, and n counts only fields whose orientation
                    // was set.
                    Rel(f);
                }
                catch (Exception e) { Logger.Warn("Pivot field '" + fieldName + "' (" + orientation.ToString() + ") : " + e.Message); }
            }
            return n;
        }

        // Ajoute les champs de VALEUR au TCD (avec fonction d'agrégation).
        // args['values'] = ["Montant", "Quantité"] OU [{field: "Montant", function: "sum"}].
        private static int ApplyPivotValues(PivotTable pt, JArray values)
        {
            // A null array means no value fields, so 0 is returned.
            if (values == null) return 0;
            int n = 0;
            foreach (JToken tk in values)
            {
                string fieldName;
                string fn = "sum";
                JObject o = tk as JObject;
                // An object entry reads field and function, with function defaulting to sum; a
                // plain string is a field to sum. {field:"Montant",function:"average"} gives an
                // average, and "Quantité" alone gives a sum.
                if (o != null)
                {
                    fieldName = (string)o["field"];
                    fn = (string)o["function"] ?? "sum";
                }
                else
                {
                    fieldName = (string)tk;
                }
                if (string.IsNullOrWhiteSpace(fieldName)) continue;
                try
                {
                    PivotField f = (PivotField)pt.PivotFields(fieldName);
                    // MapConsolidation turns unknown function names into sum, so a misspelled
                    // function still adds the field instead of failing.
                    pt.AddDataField(f, Type.Missing, MapConsolidation(fn));
                    n++;
                    Rel(f);
                }
                catch (Exception e) { Logger.Warn("Pivot value '" + fieldName + "' (" + fn + ") : " + e.Message); }
            }
            return n;
        }

        // ============================================================
        // VALIDATION / MISE EN FORME CONDITIONNELLE / TABLEAU / TRI / PLAGE NOMMÉE
        // ============================================================

        public static JObject SetDataValidation(Application app, JObject args)
        {
            // type defaults to list and is lower-cased; any type other than list and custom goes
            // through MapDvType, which falls back to whole number.
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            string type = ((string)args["type"] ?? "list").ToLowerInvariant();
            RequireSheetRange(sheet, a1);
            // formula1/2 passent le guard anti-injection, et sourceRange aussi : elle devient la
            // formule de la liste (un "=" de plus devant un "=" ne change rien au contrôle).
            FormulaGuard.Validate((string)args["formula1"]);
            FormulaGuard.Validate((string)args["formula2"]);
            FormulaGuard.Validate("=" + (string)args["sourceRange"]);

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                Validation v = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    rng = ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    v = rng.Validation;
                    // Any existing rule is removed first so Add starts from an empty validation;
                    // errors from Delete, such as when there is none, are ignored.
                    try { v.Delete(); } catch { }

                    // allowBlank defaults to true and is applied to IgnoreBlank once the rule
                    // exists.
                    bool allowBlank = (bool?)args["allowBlank"] ?? true;
                    // Every rule uses the stop style, which refuses an invalid entry rather than
                    // only warning.
                    XlDVAlertStyle alert = XlDVAlertStyle.xlValidAlertStop;

                    if (type == "list")
                    {
                        string formula1;
                        // sourceRange wins when both are given: "Listes!A1:A5" becomes
                        // "=Listes!A1:A5", and a value already starting with "=" is used as is.
                        if (args["sourceRange"] != null)
                        {
                            string sr = (string)args["sourceRange"];
                            formula1 = sr.StartsWith("=", StringComparison.Ordinal) ? sr : "=" + sr;
                        }
                        else
                        {
                            JArray list = args["sourceList"] as JArray;
                            if (list != null && list.Count > 0)
                            {
                                List<string> parts = new List<string>();
                                // Items are converted with the invariant culture and joined with
                                // commas, so ["Oui","Non",2.5] becomes "Oui,Non,2.5".
                                foreach (JToken tk in list) parts.Add(Convert.ToString(JTokenToObject(tk), CultureInfo.InvariantCulture));
                                formula1 = string.Join(",", parts);
                            }
                            else throw new InvalidOperationException("Validation 'list' : fournir 'sourceList' ou 'sourceRange'.");
                        }
                        v.Add(XlDVType.xlValidateList, alert, Type.Missing, formula1, Type.Missing);
                        // The in-cell dropdown is on unless inCellDropdown is explicitly false.
                        v.InCellDropdown = (bool?)args["inCellDropdown"] ?? true;
                    }
                    else if (type == "custom")
                    {
                        // custom requires formula1, a formula that must evaluate to true for an
                        // entry to be accepted.
                        string f = (string)args["formula1"] ?? throw new InvalidOperationException("Validation 'custom' : 'formula1' requise.");
                        v.Add(XlDVType.xlValidateCustom, alert, Type.Missing, f, Type.Missing);
                    }
                    else
                    {
                        XlDVType t = MapDvType(type);
                        // operator defaults to between in MapCondOperator, and formula1 is
                        // required for every type handled here.
                        XlFormatConditionOperator op = MapCondOperator((string)args["operator"]);
                        string f1 = (string)args["formula1"] ?? throw new InvalidOperationException("Cette validation requiert 'formula1'.");
                        string f2 = (string)args["formula2"]; // peut être null
                        // formula2 is passed only when present, so single-bound operators get the
                        // four-argument Add.
                        if (f2 != null) v.Add(t, alert, op, f1, f2);
                        else v.Add(t, alert, op, f1);
                    }

                    v.IgnoreBlank = allowBlank;
                    // Message de saisie (infobulle) facultatif.
                    string inTitle = (string)args["inputTitle"];
                    string inMsg = (string)args["inputMessage"];
                    // The input tip is switched on only when a title or a message is given, and
                    // each text is set only when it was supplied.
                    if (!string.IsNullOrEmpty(inTitle) || !string.IsNullOrEmpty(inMsg))
                    {
                        v.ShowInput = true;
                        if (inTitle != null) v.InputTitle = inTitle;
                        if (inMsg != null) v.InputMessage = inMsg;
                    }
                    string errTitle = (string)args["errorTitle"];
                    string errMsg = (string)args["errorMessage"];
                    // The error alert follows the same rule: ShowError and its texts change only
                    // when a title or message is given.
                    if (!string.IsNullOrEmpty(errTitle) || !string.IsNullOrEmpty(errMsg))
                    {
                        v.ShowError = true;
                        if (errTitle != null) v.ErrorTitle = errTitle;
                        if (errMsg != null) v.ErrorMessage = errMsg;
                    }

                    return new JObject { ["ok"] = true, ["sheet"] = ws.Name, ["address"] = rng.Address[false, false], ["validation"] = type };
                }
                finally { Rel(v); Rel(rng); Rel(ws); }
            });
        }

        /// <summary>
        /// type defaults to cell_value; formula1 and formula2 are checked before Frozen, while the
        /// colour-based types take no formula.
        /// </summary>
        public static JObject AddConditionalFormat(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            string type = ((string)args["type"] ?? "cell_value").ToLowerInvariant();
            RequireSheetRange(sheet, a1);
            // formula1/2 (formule d'une mise en forme "formula") passent le guard.
            FormulaGuard.Validate((string)args["formula1"]);
            FormulaGuard.Validate((string)args["formula2"]);

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                FormatConditions fcs = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    rng = ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    // Each call adds a new rule to the range's collection and keeps the existing
                    // ones, so repeating a call stacks rules.
                    fcs = rng.FormatConditions;

                    switch (type)
                    {
                        case "cell_value":
                        {
                            // operator defaults to between; formula2 is passed as Type.Missing
                            // when absent, which single-value operators such as greater need.
                            XlFormatConditionOperator op = MapCondOperator((string)args["operator"]);
                            string f1 = (string)args["formula1"] ?? throw new InvalidOperationException("cell_value : 'formula1' requise.");
                            object f2 = (string)args["formula2"] ?? Type.Missing;
                            FormatCondition fc = (FormatCondition)fcs.Add(XlFormatConditionType.xlCellValue, op, f1, f2);
                            ApplyFcFormat(fc.Interior, fc.Font, args);
                            break;
                        }
                        case "formula":
                        {
                            string f = (string)args["formula1"] ?? throw new InvalidOperationException("formula : 'formula1' requise (ex. \"=$A1>100\").");
                            // The expression is evaluated for each cell relative to the range's
                            // top-left cell, so in "=$A1>100" the row follows each cell while the
                            // column stays on A.
                            FormatCondition fc = (FormatCondition)fcs.Add(XlFormatConditionType.xlExpression, Type.Missing, f);
                            ApplyFcFormat(fc.Interior, fc.Font, args);
                            break;
                        }
                        case "color_scale":
                        {
                            JArray cols = args["scaleColors"] as JArray;
                            // Exactly two colours give a two-colour scale; none, one, or three or
                            // more give a three-colour scale. Extra colours are ignored, so four
                            // colours set only the first three points, and one colour sets only
                            // the first.
                            int crit = (cols != null && cols.Count == 2) ? 2 : 3;
                            ColorScale cs = (ColorScale)fcs.AddColorScale(crit);
                            if (cols != null)
                            {
                                for (int i = 0; i < cols.Count; i++)
                                {
                                    if (i >= crit) break;
                                    // Criteria are 1-based, hence i + 1; a bad colour is logged
                                    // and that point keeps Excel's default colour.
                                    try { cs.ColorScaleCriteria[i + 1].FormatColor.Color = HexToOle((string)cols[i]); }
                                    catch (Exception ex) { Logger.Warn("color_scale couleur " + i + " : " + ex.Message); }
                                }
                            }
                            break;
                        }
                        case "data_bar":
                        {
                            Databar db = (Databar)fcs.AddDatabar();
                            if (args["barColor"] != null)
                            {
                                // BarColor is typed as object in Interop and is cast to
                                // FormatColor to set the colour; a failure is logged and the bar
                                // keeps its default.
                                try { ((FormatColor)db.BarColor).Color = HexToOle((string)args["barColor"]); }
                                catch (Exception ex) { Logger.Warn("data_bar couleur : " + ex.Message); }
                            }
                            break;
                        }
                        case "top_bottom":
                        {
                            Top10 t10 = (Top10)fcs.AddTop10();
                            // bottom picks the lowest values; rank defaults to 10 and percent to
                            // false, so without options the rule marks the ten highest values,
                            // while rank 5 with percent true marks the top 5 percent.
                            t10.TopBottom = ((bool?)args["bottom"] ?? false) ? XlTopBottom.xlTop10Bottom : XlTopBottom.xlTop10Top;
                            t10.Rank = (int?)args["rank"] ?? 10;
                            t10.Percent = (bool?)args["percent"] ?? false;
                            ApplyFcFormat(t10.Interior, t10.Font, args);
                            break;
                        }
                        default:
                            // An unknown type throws before any rule is added, since every Add
                            // call sits inside a matching case.
                            throw new InvalidOperationException("Type de mise en forme conditionnelle inconnu : " + type);
                    }

                    return new JObject { ["ok"] = true, ["sheet"] = ws.Name, ["address"] = rng.Address[false, false], ["conditional"] = type };
                }
                finally { Rel(fcs); Rel(rng); Rel(ws); }
            });
        }

        // Applique fill/font communs aux mises en forme conditionnelles (fillHex/fontHex/bold/italic).
        private static void ApplyFcFormat(Interior interior, Font font, JObject args)
        {
            // Each property has its own try and failures are dropped silently, so a bad colour
            // leaves the rule in place with the other formats applied.
            try { if (args["fillHex"] != null) interior.Color = HexToOle((string)args["fillHex"]); } catch { }
            try { if (args["fontHex"]  != null) font.Color = HexToOle((string)args["fontHex"]); } catch { }
            try { if (args["bold"]     != null) font.Bold = (bool)args["bold"]; } catch { }
            try { if (args["italic"]   != null) font.Italic = (bool)args["italic"]; } catch { }
        }

        /// <summary>
        /// hasHeaders defaults to true, which tells Excel the first row of the range holds column
        /// names.
        /// </summary>
        public static JObject CreateTable(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            string name = (string)args["name"];
            string style = (string)args["style"];
            bool hasHeaders = (bool?)args["hasHeaders"] ?? true;
            RequireSheetRange(sheet, a1);

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                ListObjects los = null;
                ListObject lo = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    rng = ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    los = ws.ListObjects;
                    // Only the source range and the header flag are supplied to Add; the link and
                    // destination arguments are left missing.
                    lo = los.Add(XlListObjectSourceType.xlSrcRange, rng, Type.Missing,
                                 hasHeaders ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo, Type.Missing);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // A refused name or unknown style is logged and the table keeps Excel's
                        // default; the result reads lo.Name, so it shows the name actually in
                        // force.
                        try { lo.Name = name; }
                        catch (Exception ex) { Logger.Warn("create_table name : " + ex.Message); }
                    }
                    if (!string.IsNullOrWhiteSpace(style))
                    {
                        try { lo.TableStyle = style; }
                        catch (Exception ex) { Logger.Warn("create_table style : " + ex.Message); }
                    }
                    return new JObject
                    {
                        ["ok"] = true, ["created"] = "table",
                        ["sheet"] = ws.Name, ["name"] = lo.Name, ["address"] = rng.Address[false, false]
                    };
                }
                finally { Rel(lo); Rel(los); Rel(rng); Rel(ws); }
            });
        }

        /// <summary>
        /// Range.Sort accepts three keys, hence the limit; keys are checked before Frozen so an
        /// invalid request touches nothing.
        /// </summary>
        public static JObject SortRange(Application app, JObject args)
        {
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            bool hasHeaders = (bool?)args["hasHeaders"] ?? true;
            JArray keys = args["keys"] as JArray;
            if (string.IsNullOrWhiteSpace(sheet)) throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            if (keys == null || keys.Count == 0) throw new InvalidOperationException("Paramètre 'keys' manquant (au moins une clé de tri).");
            if (keys.Count > 3) throw new InvalidOperationException("3 clés de tri maximum.");

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                List<Range> keyCellRanges = new List<Range>();
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    // Without range the sheet's UsedRange is sorted; a single-row range has
                    // nothing to sort and throws.
                    rng = string.IsNullOrWhiteSpace(a1) ? ws.UsedRange : ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    if (rng == null || rng.Rows.Count < 2) throw new InvalidOperationException("Aucune donnée à trier.");

                    List<XlSortOrder> orders = new List<XlSortOrder>();
                    JArray sortedBy = new JArray();
                    foreach (JToken tk in keys)
                    {
                        JObject o = tk as JObject;
                        if (o == null) throw new InvalidOperationException("Chaque clé doit être un objet {column, order?}.");
                        string col = (string)o["column"] ?? throw new InvalidOperationException("Clé de tri sans 'column'.");
                        // Only "desc", in any case, sorts descending; any other order, or none,
                        // sorts ascending.
                        bool desc = string.Equals((string)o["order"], "desc", StringComparison.OrdinalIgnoreCase);
                        int colIdx = ResolveSortColumn(rng, col, hasHeaders);
                        // Each key is given as a cell in the first row of the range at the
                        // resolved column; Sort uses only its column.
                        Range keyCell = (Range)rng.Cells[1, colIdx];
                        keyCellRanges.Add(keyCell);
                        orders.Add(desc ? XlSortOrder.xlDescending : XlSortOrder.xlAscending);
                        sortedBy.Add(col + (desc ? " (desc)" : " (asc)"));
                    }
                    XlYesNoGuess header = hasHeaders ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo;
                    // Unused second and third keys are passed as Type.Missing, and their order
                    // arguments then have no effect. The header flag keeps row one out of the
                    // sort, and xlSortColumns sorts rows top to bottom.
                    rng.Sort(keyCellRanges[0], orders[0],
                             keyCellRanges.Count > 1 ? keyCellRanges[1] : Type.Missing,
                             Type.Missing, keyCellRanges.Count > 1 ? orders[1] : XlSortOrder.xlAscending,
                             keyCellRanges.Count > 2 ? keyCellRanges[2] : Type.Missing,
                             keyCellRanges.Count > 2 ? orders[2] : XlSortOrder.xlAscending,
                             header, Type.Missing, Type.Missing, XlSortOrientation.xlSortColumns,
                             XlSortMethod.xlPinYin, XlSortDataOption.xlSortNormal, XlSortDataOption.xlSortNormal, XlSortDataOption.xlSortNormal);
                    // rows counts the data rows sorted, leaving out the header row when hasHeaders
                    // is set.
                    return new JObject { ["ok"] = true, ["sheet"] = ws.Name, ["address"] = rng.Address[false, false], ["sortedBy"] = sortedBy, ["rows"] = rng.Rows.Count - (hasHeaders ? 1 : 0) };
                }
                finally
                {
                    // Key cells are collected in a list so each reference can be released here
                    // even if a later key fails to resolve.
                    foreach (Range kc in keyCellRanges) Rel(kc);
                    Rel(rng);
                    Rel(ws);
                }
            });
        }

        // Clé de tri → index de colonne (1-based, relatif à la plage) : par en-tête
        // (1re ligne de la plage) si hasHeaders, sinon par LETTRE de colonne.
        private static int ResolveSortColumn(Range range, string column, bool hasHeaders)
        {
            // Header names come first: with hasHeaders, a header matching the key wins even when
            // the key also looks like a column letter.
            int colCount = range.Columns.Count;
            if (hasHeaders)
            {
                Range headerRow = null;
                try
                {
                    headerRow = range.Rows[1] as Range;
                    object v = headerRow?.Value2;
                    // A multi-cell header row gives a 1-based object[,]; a one-column range gives
                    // a single value, which can only match as column 1.
                    if (v is object[,] hm)
                    {
                        int n = hm.GetLength(1);
                        for (int i = 1; i <= n; i++)
                            if (string.Equals(hm[1, i]?.ToString(), column, StringComparison.OrdinalIgnoreCase)) return i;
                    }
                    else if (v != null && string.Equals(v.ToString(), column, StringComparison.OrdinalIgnoreCase))
                    {
                        return 1;
                    }
                }
                catch (Exception ex) { Logger.Warn("ResolveSortColumn headers : " + ex.Message); }
                finally { Rel(headerRow); }
            }
            // A failed header read is logged and falls through to here. Letters name absolute
            // sheet columns, converted to a position inside the range: for C1:F20, "E" gives 5 − 3
            // + 1 = 3, while "A" falls outside and throws.
            if (Regex.IsMatch(column.Trim(), @"^[A-Za-z]{1,3}$")) // lettre(s)
            {
                int rangeCol = ColLetterToNum(column) - range.Column + 1;
                if (rangeCol >= 1 && rangeCol <= colCount) return rangeCol;
            }
            throw new InvalidOperationException("Colonne de tri introuvable : « " + column + " » (ni en-tête, ni lettre valide dans la plage).");
        }

        /// <summary>
        /// sheet and range are required, and name is trimmed before the pattern checks.
        /// </summary>
        public static JObject CreateNamedRange(Application app, JObject args)
        {
            string name = (string)args["name"];
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            RequireSheetRange(sheet, a1);
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Paramètre 'name' manquant.");
            name = name.Trim();
            // The first character must be a letter, an underscore, or a character from À to ſ, and
            // the whole name is capped at 255 characters; spaces and other punctuation are
            // refused.
            if (!Regex.IsMatch(name, @"^[A-Za-z_À-ſ][A-Za-z0-9_.À-ſ]{0,254}$"))
                throw new InvalidOperationException("Nom de plage invalide : « " + name + " » (lettres/chiffres/underscore/point, sans espace).");
            // One to three letters followed by digits reads as a cell address, so "ABC12" or
            // "TVA1" is refused, while "TVA_1" passes.
            if (Regex.IsMatch(name, @"^[A-Za-z]{1,3}\d+$")) // collision référence cellule (A1, XFD1048576)
                throw new InvalidOperationException("Nom de plage invalide : « " + name + " » ressemble à une référence de cellule.");

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                Microsoft.Office.Interop.Excel.Names names = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    rng = ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    names = wb.Names;
                    // Remplace un nom existant de scope workbook.
                    try
                    {
                        // Item throws when the name does not exist, and the empty catch treats
                        // that as nothing to replace; an existing workbook-level name is deleted
                        // so Add can reuse it.
                        Microsoft.Office.Interop.Excel.Name existing = names.Item(name, Type.Missing, Type.Missing);
                        existing.Delete();
                        Rel(existing);
                    }
                    catch { }
                    // The sheet name is quoted with inner apostrophes doubled, and the address is
                    // absolute, so sheet "L'an 2" with B2:C5 gives "='L''an 2'!$B$2:$C$5".
                    string refersTo = "='" + ws.Name.Replace("'", "''") + "'!" + rng.Address[true, true, XlReferenceStyle.xlA1];
                    // Only the name and RefersTo are supplied among Add's eleven arguments, which
                    // leaves the name scoped to the workbook.
                    names.Add(name, refersTo, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    return new JObject { ["ok"] = true, ["created"] = "named_range", ["name"] = name, ["sheet"] = ws.Name, ["address"] = rng.Address[false, false] };
                }
                finally { Rel(names); Rel(rng); Rel(ws); }
            });
        }

        // ============================================================
        // NETTOYAGE / SUPPRESSION
        // ============================================================

        // Supprime les lignes où une colonne-masque de formule retourne TRUE.
        // Stratégie : écrit la formule dans une colonne scratch (une colonne à droite
        // du UsedRange), fill-down sur les N−1 lignes, lit en bloc, purge la scratch,
        // supprime les lignes qui matchent, bottom-up.
        public static JObject DeleteRowsWhere(Application app, JObject args)
        {
            // condition must be a formula starting with "=" that passes FormulaGuard before
            // anything is written; the first row of the range counts as a header and is never
            // deleted.
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            string condition = (string)args["condition"];
            if (string.IsNullOrWhiteSpace(sheet)) throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            if (string.IsNullOrWhiteSpace(condition)) throw new InvalidOperationException("Paramètre 'condition' manquant.");
            if (!condition.TrimStart().StartsWith("=", StringComparison.Ordinal))
                throw new InvalidOperationException("'condition' doit être une formule Excel commençant par '='.");
            FormulaGuard.Validate(condition);

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                Range usedRange = null;
                Range scratchRng = null;
                Range fillRng = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    // Without range the sheet's UsedRange is used, so its first row is the header.
                    rng = string.IsNullOrWhiteSpace(a1) ? ws.UsedRange : ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    if (rng == null) throw new InvalidOperationException("Aucune donnée à traiter.");

                    int firstRow = rng.Row;
                    int rowCount = rng.Rows.Count;
                    // Fewer than two rows means no data row, so nothing is written and zero counts
                    // are returned.
                    if (rowCount < 2) return new JObject { ["ok"] = true, ["sheet"] = ws.Name, ["deleted"] = 0, ["scanned"] = 0 };

                    int dataStartRow = firstRow + 1;
                    int lastRow = firstRow + rowCount - 1;

                    usedRange = ws.UsedRange;
                    // The scratch column sits just past the used area so it cannot overwrite data:
                    // for a UsedRange of B1:F20 it is 2 + 5 = 7, column G.
                    int scratchCol = usedRange.Column + usedRange.Columns.Count; // 1 colonne à droite de l'UsedRange
                    scratchRng = ws.Range[string.Format("{0}{1}", ColNumToLetter(scratchCol), dataStartRow)];
                    // The condition is written for the first data row, and AutoFill copies it down
                    // with relative references shifted per row, so "=A2>100" becomes "=A3>100" one
                    // row lower; for a range of A1:D10 the mask spans G2:G10.
                    scratchRng.Formula = condition;
                    fillRng = ws.Range[string.Format("{0}{1}:{2}{3}", ColNumToLetter(scratchCol), dataStartRow, ColNumToLetter(scratchCol), lastRow)];
                    // With a single data row, the fill range is the one cell already holding the
                    // formula, so AutoFill is skipped.
                    if (lastRow > dataStartRow) scratchRng.AutoFill(fillRng, XlAutoFillType.xlFillDefault);

                    // Lecture en bloc du masque.
                    fillRng.Calculate();
                    List<int> toDelete = new List<int>();
                    // The mask has just been recalculated because calculation is manual; a single
                    // cell gives a scalar Value2, handled by the else branch.
                    object raw = fillRng.Value2;
                    if (raw is object[,] arr)
                    {
                        int n = arr.GetLength(0);
                        // Mask index i maps back to sheet row dataStartRow + i − 1, so i = 3 is
                        // row 4 when data starts at row 2.
                        for (int i = 1; i <= n; i++) if (IsTrue(arr[i, 1])) toDelete.Add(dataStartRow + (i - 1));
                    }
                    else if (IsTrue(raw)) toDelete.Add(dataStartRow);

                    // Purger la scratch avant de supprimer des lignes.
                    fillRng.ClearContents();

                    // Deletion comes after the scratch is cleared, so the rows that remain keep no
                    // mask formula. deleted counts removed rows, and scanned excludes the header.
                    int deleted = DeleteRowsBottomUp(ws, toDelete);
                    return new JObject { ["ok"] = true, ["sheet"] = ws.Name, ["deleted"] = deleted, ["scanned"] = rowCount - 1 };
                }
                finally { Rel(fillRng); Rel(scratchRng); Rel(usedRange); Rel(rng); Rel(ws); }
            });
        }

        // Valeur de cellule vraie : bool, ou texte "TRUE"/"VRAI".
        private static bool IsTrue(object v)
        {
            // Numbers and error values come back as other types and count as false, so a condition
            // that errors never deletes its row.
            if (v is bool b) return b;
            string s = v as string;
            return s != null && (string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(s, "VRAI", StringComparison.OrdinalIgnoreCase));
        }

        // Supprime les lignes (1-based, pas forcément contiguës) en partant du bas,
        // par blocs de lignes contiguës.
        private static int DeleteRowsBottomUp(Worksheet ws, List<int> rows)
        {
            // Rows are sorted, then walked from the end, with each run of consecutive numbers
            // removed in one Delete. Going bottom-up keeps the numbers still to be processed
            // valid: [3,4,7,8,9] deletes "7:9", then "3:4", and returns 5. Rows passed by
            // DeleteRowsWhere are distinct.
            if (rows == null || rows.Count == 0) return 0;
            rows.Sort();
            int deleted = 0;
            int i = rows.Count - 1;
            while (i >= 0)
            {
                int lastInRun = rows[i];
                // The run extends leftward while the previous number is exactly one less, so it
                // stops at the first gap.
                int firstInRun = i;
                while (firstInRun - 1 >= 0 && rows[firstInRun - 1] == rows[firstInRun] - 1) firstInRun--;
                int first = rows[firstInRun];
                Range kill = null;
                try
                {
                    kill = ws.Rows[string.Format("{0}:{1}", first, lastInRun)] as Range;
                    kill.Delete(XlDeleteShiftDirection.xlShiftUp);
                    deleted += (lastInRun - first + 1);
                }
                finally { Rel(kill); }
                // The next run ends just before the one that was deleted.
                i = firstInRun - 1;
            }
            return deleted;
        }

        // Dédoublonnage en place sur un ensemble de colonnes-clés.
        public static JObject RemoveDuplicates(Application app, JObject args)
        {
            // keyColumns is optional; without it, or when none of its entries resolve, every
            // column of the range is compared.
            string sheet = (string)args["sheet"];
            string a1 = (string)args["range"];
            bool hasHeaders = (bool?)args["hasHeaders"] ?? true;
            JArray keys = args["keyColumns"] as JArray;
            if (string.IsNullOrWhiteSpace(sheet)) throw new InvalidOperationException("Paramètre 'sheet' manquant.");

            return Frozen(app, delegate (Workbook wb)
            {
                Worksheet ws = null;
                Range rng = null;
                try
                {
                    ws = ResolveOrThrow(wb, sheet);
                    // Without range the sheet's UsedRange is deduplicated.
                    rng = string.IsNullOrWhiteSpace(a1) ? ws.UsedRange : ws.Range[a1] ?? throw new InvalidOperationException("Plage invalide : " + a1);
                    if (rng == null) throw new InvalidOperationException("Aucune donnée à traiter.");

                    int colCount = rng.Columns.Count;
                    object[] colArr = ResolveKeyColumns(rng, keys, colCount, hasHeaders);
                    // The row count is taken before RemoveDuplicates changes the data, so scanned
                    // reflects the rows examined, minus the header when there is one.
                    long rowsBefore = rng.Rows.Count;
                    // The 1-based column indices go in as an object array, and Excel keeps the
                    // first row of each group of duplicates.
                    rng.RemoveDuplicates(colArr, hasHeaders ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo);

                    return new JObject
                    {
                        ["ok"] = true,
                        ["sheet"] = ws.Name,
                        ["address"] = rng.Address[false, false],
                        ["keyColumns"] = colArr.Length,
                        ["scanned"] = hasHeaders ? rowsBefore - 1 : rowsBefore
                    };
                }
                finally { Rel(rng); Rel(ws); }
            });
        }

        // ============================================================
        // UTILITAIRES INTERNES
        // ============================================================

        // Résout les colonnes-clés (index 1-based relatifs à la plage) à partir
        // d'entiers ou de noms d'en-tête (ligne 1, insensible à la casse).
        // Sans clé résolue : toutes les colonnes.
        private static object[] ResolveKeyColumns(Range range, JArray keys, int colCount, bool hasHeaders)
        {
            // Builds [1, 2, ..., colCount], e.g. [1, 2, 3] for a three-column range.
            object[] AllColumns()
            {
                object[] all = new object[colCount];
                for (int i = 0; i < colCount; i++) all[i] = i + 1;
                return all;
            }

            if (keys == null || keys.Count == 0) return AllColumns();

            // Liste d'en-têtes de la ligne 1.
            List<string> headers = null;
            // Headers are read only with hasHeaders; without them headers stays null, so name keys
            // are skipped and only integer keys count.
            if (hasHeaders)
            {
                Range headerRow = null;
                try
                {
                    headerRow = range.Rows[1] as Range;
                    object v = headerRow?.Value2;
                    headers = new List<string>();
                    if (v is object[,] arr)
                    {
                        int n = arr.GetLength(1);
                        // Empty header cells become empty strings so list positions line up with
                        // column indices.
                        for (int i = 1; i <= n; i++) headers.Add(arr[1, i]?.ToString() ?? "");
                    }
                    else if (v != null)
                    {
                        headers.Add(v.ToString());
                    }
                }
                catch (Exception ex) { Logger.Warn("ResolveKeyColumns headers : " + ex.Message); }
                finally { Rel(headerRow); }
            }

            List<object> indices = new List<object>();
            foreach (JToken tk in keys)
            {
                if (tk == null) continue;
                // Only JSON integers count as indices, so a string "2" is looked up as a header
                // name; integers outside 1..colCount are dropped.
                if (tk.Type == JTokenType.Integer)
                {
                    int i = (int)tk;
                    if (i >= 1 && i <= colCount) indices.Add(i);
                }
                else
                {
                    string name = (string)tk;
                    if (string.IsNullOrWhiteSpace(name) || headers == null) continue;

                    // Matching is case-insensitive and takes the first matching column: with
                    // headers Date, Client, Montant, the keys [1, "montant", 9] give [1, 3].
                    int idx = headers.FindIndex(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
                    if (idx >= 0) indices.Add(idx + 1);
                }
            }

            // If nothing resolves, the call falls back to all columns rather than failing.
            if (indices.Count == 0) return AllColumns();
            return indices.ToArray();
        }

        /// <summary>
        /// Every write goes through here. Screen updating, events and calculation are each saved
        /// and changed in their own try, so one failing property does not stop the others; if a
        /// property could not be read, the defaults of true and automatic are what get restored.
        /// </summary>
        private static JObject Frozen(Application app, Func<Workbook, JObject> body)
        {
            if (app == null) throw new InvalidOperationException("Application Excel non disponible.");
            bool oldUpdating = true, oldEvents = true;
            XlCalculation oldCalc = XlCalculation.xlCalculationAutomatic;
            bool calcChanged = false;
            Workbook wb = null;
            try
            {
                wb = app.ActiveWorkbook ?? throw new InvalidOperationException("Aucun classeur actif.");
                try { oldUpdating = app.ScreenUpdating; app.ScreenUpdating = false; } catch { }
                try { oldEvents = app.EnableEvents; app.EnableEvents = false; } catch { }
                // calcChanged is set only once the switch to manual has succeeded, so calculation
                // is restored only when this call changed it.
                try { oldCalc = app.Calculation; app.Calculation = XlCalculation.xlCalculationManual; calcChanged = true; } catch { }
                return body(wb);
            }
            finally
            {
                // Settings are restored in reverse order whether body returned or threw; putting
                // back the previous calculation mode lets Excel recalculate what was written.
                if (calcChanged) { try { app.Calculation = oldCalc; } catch { } }
                try { app.EnableEvents = oldEvents; } catch { }
                try { app.ScreenUpdating = oldUpdating; } catch { }
                // The workbook comes from ActiveWorkbook and is released here, so body must not
                // keep it past its return.
                Rel(wb);
            }
        }

        /// <summary>
        /// Throws when sheet or range is null, empty or whitespace; used by the entry points that
        /// need both.
        /// </summary>
        private static void RequireSheetRange(string sheet, string a1)
        {
            if (string.IsNullOrWhiteSpace(sheet))
                throw new InvalidOperationException("Paramètre 'sheet' manquant.");
            if (string.IsNullOrWhiteSpace(a1))
                throw new InvalidOperationException("Paramètre 'range' manquant.");
        }

        /// <summary>
        /// Turns a null lookup from AIExcelExplorer.ResolveWorksheet into an exception that names
        /// the sheet.
        /// </summary>
        private static Worksheet ResolveOrThrow(Workbook wb, string sheet)
        {
            return AIExcelExplorer.ResolveWorksheet(wb, sheet)
                   ?? throw new InvalidOperationException("Feuille introuvable : " + sheet);
        }

        // JSON → matrice 2D (tableau de lignes) ou vecteur (une seule ligne).
        private static object[,] ToMatrix(JArray arr)
        {
            // Row form is decided from the first element alone: [[1,2],[3]] becomes 2×2 with null
            // in the missing cell, while [1,2,3] becomes one row of three; in row form, an element
            // that is not an array becomes an all-null row.
            bool rowForm = arr.Count > 0 && (arr[0] as JArray) != null;
            if (!rowForm)
            {
                object[,] mat = new object[1, arr.Count];
                for (int i = 0; i < arr.Count; i++) mat[0, i] = JTokenToObject(arr[i]);
                return mat;
            }
            // The width is the longest row, so shorter rows are padded on the right.
            int rows = arr.Count;
            int cols = 0;
            foreach (JToken t in arr)
            {
                JArray r = t as JArray;
                if (r != null && r.Count > cols) cols = r.Count;
            }
            object[,] m2 = new object[rows, cols];
            for (int i = 0; i < rows; i++)
            {
                JArray r = arr[i] as JArray;
                for (int j = 0; j < cols; j++)
                    m2[i, j] = (r != null && j < r.Count) ? JTokenToObject(r[j]) : null;
            }
            return m2;
        }

        /// <summary>
        /// Integers become long, floats double, and booleans stay bool; JSON null becomes null,
        /// which clears the cell when written; string and date tokens become strings.
        /// </summary>
        private static object JTokenToObject(JToken tok)
        {
            if (tok == null || tok.Type == JTokenType.Null) return null;
            switch (tok.Type)
            {
                case JTokenType.Integer: return (long)tok;
                case JTokenType.Float: return (double)tok;
                case JTokenType.Boolean: return (bool)tok;
                default: return (string)tok;
            }
        }

        // #RRGGBB → OLE color Long (RGB-reversed int VBA style : &H00BBGGRR).
        private static int HexToOle(string hex)
        {
            // Accepts six hex digits, with or without a leading "#" and surrounding spaces; other
            // lengths throw, and non-hex digits throw from int.Parse. Red goes in the low byte, so
            // "#FF8000" gives 255 | 128<<8 | 0<<16 = 33023.
            if (string.IsNullOrWhiteSpace(hex)) throw new InvalidOperationException("Couleur hex vide.");
            string s = hex.Trim().TrimStart('#');
            if (s.Length != 6) throw new InvalidOperationException("Couleur hex invalide (attendu #RRGGBB) : " + hex);
            int r = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int g = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int b = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return r | (g << 8) | (b << 16);
        }

        // Lettre(s) colonne → numéro 1-based ("A"→1, "Z"→26, "AA"→27, "AS"→45).
        private static int ColLetterToNum(string letters)
        {
            // Base 26 with A = 1 and no zero digit: "AS" is 1×26 + 19 = 45. Input is trimmed and
            // upper-cased, and any character outside A to Z throws.
            if (string.IsNullOrWhiteSpace(letters)) throw new InvalidOperationException("Lettre de colonne vide.");
            letters = letters.Trim().ToUpperInvariant();
            int num = 0;
            foreach (char c in letters)
            {
                if (c < 'A' || c > 'Z') throw new InvalidOperationException("Lettre de colonne invalide : " + letters);
                num = num * 26 + (c - 'A' + 1);
            }
            return num;
        }

        // 1-based → lettre(s) ("A", "Z", "AA", "AS").
        private static string ColNumToLetter(int num)
        {
            // Inverse of ColLetterToNum, subtracting 1 before each step because there is no zero
            // digit. 45 gives rem 18 ('S') and 44/26 = 1, then rem 0 ('A'), hence "AS"; 0 or less
            // gives an empty string.
            string s = "";
            while (num > 0)
            {
                int rem = (num - 1) % 26;
                s = ((char)('A' + rem)) + s;
                num = (num - 1) / 26;
            }
            return s;
        }

        /// <summary>
        /// Keys are trimmed and lower-cased; null, "column" or any unknown name gives a clustered
        /// column chart.
        /// </summary>
        private static XlChartType MapChartType(string type)
        {
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "bar": return XlChartType.xlBarClustered;
                case "stacked_bar": return XlChartType.xlBarStacked;
                case "stacked_column": return XlChartType.xlColumnStacked;
                case "line": return XlChartType.xlLine;
                case "line_markers": return XlChartType.xlLineMarkers;
                case "pie": return XlChartType.xlPie;
                case "doughnut": return XlChartType.xlDoughnut;
                case "area": return XlChartType.xlArea;
                case "scatter": return XlChartType.xlXYScatter;
                default: return XlChartType.xlColumnClustered;
            }
        }

        /// <summary>
        /// Uses the same normalisation; null, "sum" or any unknown name gives a sum.
        /// </summary>
        private static XlConsolidationFunction MapConsolidation(string func)
        {
            switch ((func ?? "").Trim().ToLowerInvariant())
            {
                case "count": return XlConsolidationFunction.xlCount;
                case "average": return XlConsolidationFunction.xlAverage;
                case "max": return XlConsolidationFunction.xlMax;
                case "min": return XlConsolidationFunction.xlMin;
                case "product": return XlConsolidationFunction.xlProduct;
                case "countnums": return XlConsolidationFunction.xlCountNums;
                case "stdev": return XlConsolidationFunction.xlStDev;
                case "var": return XlConsolidationFunction.xlVar;
                default: return XlConsolidationFunction.xlSum;
            }
        }

        /// <summary>
        /// Missing or unknown values, "left" included, give left alignment.
        /// </summary>
        private static XlHAlign MapHAlign(string a)
        {
            switch ((a ?? "").Trim().ToLowerInvariant())
            {
                case "center": return XlHAlign.xlHAlignCenter;
                case "right": return XlHAlign.xlHAlignRight;
                case "justify": return XlHAlign.xlHAlignJustify;
                case "fill": return XlHAlign.xlHAlignFill;
                default: return XlHAlign.xlHAlignLeft;
            }
        }

        /// <summary>
        /// Missing or unknown values, "center" included, centre the content vertically.
        /// </summary>
        private static XlVAlign MapVAlign(string a)
        {
            switch ((a ?? "").Trim().ToLowerInvariant())
            {
                case "top": return XlVAlign.xlVAlignTop;
                case "bottom": return XlVAlign.xlVAlignBottom;
                default: return XlVAlign.xlVAlignCenter;
            }
        }

        /// <summary>
        /// "none" removes the lines and ignores the colour. "double" draws a double line, "medium"
        /// and "thick" set the weight, and every other style, "double" included, gets a thin
        /// weight. The colour applies only to visible styles.
        /// </summary>
        private static void ApplyBorders(Range range, string style, string colorHex)
        {
            Borders bs = null;
            try
            {
                bs = range.Borders;
                string st = (style ?? "").Trim().ToLowerInvariant();
                if (st == "none")
                {
                    bs.LineStyle = XlLineStyle.xlLineStyleNone;
                }
                else
                {
                    bs.LineStyle = (st == "double") ? XlLineStyle.xlDouble : XlLineStyle.xlContinuous;
                    if (st == "medium") bs.Weight = XlBorderWeight.xlMedium;
                    else if (st == "thick") bs.Weight = XlBorderWeight.xlThick;
                    else bs.Weight = XlBorderWeight.xlThin;
                    if (!string.IsNullOrEmpty(colorHex)) bs.Color = HexToOle(colorHex);
                }
            }
            finally { Rel(bs); }
        }
        /// <summary>
        /// Missing or unknown names map to whole-number validation; list and custom are handled in
        /// SetDataValidation before this is called.
        /// </summary>
        private static XlDVType MapDvType(string type)
        {
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "decimal": return XlDVType.xlValidateDecimal;
                case "date": return XlDVType.xlValidateDate;
                case "time": return XlDVType.xlValidateTime;
                case "textlength": return XlDVType.xlValidateTextLength;
                default: return XlDVType.xlValidateWholeNumber;
            }
        }

        /// <summary>
        /// Shared by data validation and cell_value conditional formats; missing or unknown
        /// operators mean between.
        /// </summary>
        private static XlFormatConditionOperator MapCondOperator(string op)
        {
            switch ((op ?? "").Trim().ToLowerInvariant())
            {
                case "notbetween": return XlFormatConditionOperator.xlNotBetween;
                case "equal": return XlFormatConditionOperator.xlEqual;
                case "notequal": return XlFormatConditionOperator.xlNotEqual;
                case "greater": return XlFormatConditionOperator.xlGreater;
                case "less": return XlFormatConditionOperator.xlLess;
                case "greaterequal": return XlFormatConditionOperator.xlGreaterEqual;
                case "lessequal": return XlFormatConditionOperator.xlLessEqual;
                default: return XlFormatConditionOperator.xlBetween;
            }
        }

        // Alias interne de AIExcelExplorer.ReleaseCom.
        private static void Rel(object o)
        {
            // Keeps the finally blocks short; the release itself is done by
            // AIExcelExplorer.ReleaseCom.
            AIExcelExplorer.ReleaseCom(o);
        }
    }
}
