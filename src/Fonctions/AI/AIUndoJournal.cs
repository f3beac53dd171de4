using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Services;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Journal d'annulation des actions effectuées par les tools "écriture" de l'agent,
    /// à la manière du Ctrl+Z d'Excel : avant chaque écriture, on enregistre l'état des
    /// cellules touchées (formules, format et, pour les petites plages, couleurs et police),
    /// pour pouvoir ensuite annuler une action précise, ou toute la séquence du tour dans l'ordre inverse.
    ///
    /// Le journal reste en mémoire du process ; une copie sur disque est écrite en
    /// write-ahead (best-effort) sous
    /// %LOCALAPPDATA%\Vernalys-ExcelAddIn\AIUndo\{turnId}\{seq}.json, mais n'est jamais rechargée
    /// au démarrage. L'accès aux dictionnaires est synchronisé par <see cref="_lock"/>.
    ///
    /// RevertAction(app, turnId, seq) : restaure formules, format et (pour les plages
    ///   ≤ <see cref="PerCellStateCap"/> cellules) l'état des cellules (couleurs,
    ///   gras/italique, taille, format de nombre). Échoue si le classeur n'est plus ouvert ou si la feuille n'existe plus.
    /// RevertTurn(app, turnId) : restaure toutes les actions d'un tour dans l'ordre inverse.
    /// Budget de tour borné à <see cref="MaxCellsPerTurn"/> cellules cumulées ; au-delà,
    /// les captures du tour sont sautées (action non annulable).
    /// </summary>
    internal sealed class AIUndoJournal
    {
        public const long MaxCellsPerTurn = 200000;
        private const int PerCellStateCap = 1000;
        private const int RetentionDays = 7;
        private const int XlColorIndexNone = -4142;
        private const int XlColorIndexAutomatic = -4105;
        private static readonly HashSet<string> _snapshotableTools =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "set_values", "clear_range", "set_format", "sort_range" };
        private sealed class Entry
        {
            public string TurnId;
            public int Seq;
            public string Label;
            public string WorkbookName;
            public string SheetName;
            public string Address;
            public object[,] Formula;
            public object[,] NumberFormat;
            public List<CellState> Cells;
            public long CellCount;
        }

        private sealed class CellState
        {
            public string Address;
            public int InteriorColor;
            public int InteriorColorIndex;
            public int FontColor;
            public int FontColorIndex;
            public bool Bold;
            public bool Italic;
            public double FontSize;
            public object NumberFormat;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, List<Entry>> _byTurn = new Dictionary<string, List<Entry>>();
        private long _turnCellBudgetUsed;
        private string _budgetTurnId;
        private int _seqCounter;
        private bool _purged;

        /// <summary>Quels tools déclenchent une capture du journal ?</summary>
        public static bool IsSnapshotable(string tool)
        {
            // Tool names are matched case-insensitively. A null or empty name is never
            // snapshotable.
            return !string.IsNullOrEmpty(tool) && _snapshotableTools.Contains(tool);
        }

        /// <summary>Nombre d'actions enregistrées pour un tour.</summary>
        public int CountForTurn(string turnId)
        {
            lock (_lock)
            {
                return _byTurn.TryGetValue(turnId, out List<Entry> entries) ? entries.Count : 0;
            }
        }

        /// <summary>
        /// Capture l'état de la plage cible de l'écriture, AVANT exécution de l'outil. Ne lève jamais :
        /// le tour de l'agent doit survivre à toute anomalie de capture (le tool s'exécute quand même,
        /// l'action sera simplement non annulable). Retourne le numéro de séquence dans le journal du
        /// tour ou -1 si aucune capture n'a pu être enregistrée.
        /// </summary>
        public int CaptureBeforeWrite(Excel.Application app, ToolCall call, string turnId, string label)
        {
            if (app == null || call == null || string.IsNullOrEmpty(turnId) || !IsSnapshotable(call.Tool))
            {
                return -1;
            }

            JObject args = call.Args ?? new JObject();
            // Missing "sheet" or "range" keys cast to null. Without a sheet name there is nothing
            // to capture and -1 is returned.
            string sheetName = (string)args["sheet"];
            string rangeA1 = (string)args["range"];
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                return -1;
            }

            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range range = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    return -1;
                }
                ws = AIExcelExplorer.ResolveWorksheet(wb, sheetName);
                if (ws == null)
                {
                    return -1;
                }
                // Without a "range" argument the capture falls back to the sheet's UsedRange, so
                // tools that act on the whole sheet are still undoable within the budget.
                range = !string.IsNullOrWhiteSpace(rangeA1) ? ws.get_Range(rangeA1, Type.Missing) : ws.UsedRange;
                if (range == null)
                {
                    return -1;
                }

                // Row count is cast to long before multiplying so that large ranges cannot
                // overflow int. A whole sheet of 1,048,576 rows by 16,384 columns is about 1.7e10
                // cells.
                long cellCount = (long)range.Rows.Count * range.Columns.Count;

                lock (_lock)
                {
                    // The budget belongs to a single turn at a time. A new turnId resets the
                    // counter, so interleaving captures from two turns would reset it on each
                    // switch.
                    if (!string.Equals(_budgetTurnId, turnId, StringComparison.Ordinal))
                    {
                        _budgetTurnId = turnId;
                        _turnCellBudgetUsed = 0;
                    }
                    // The check includes the incoming range, so an action that would cross the cap
                    // is refused whole. With 150,000 cells already used, a 60,000-cell range gives
                    // 210,000, which exceeds 200,000 and returns -1. The budget is not charged in
                    // that case.
                    if (_turnCellBudgetUsed + cellCount > MaxCellsPerTurn)
                    {
                        Logger.Warn(string.Format("AIUndoJournal : budget de tour dépassé ({0:N0} cellules) — action non annulable.", _turnCellBudgetUsed + cellCount));
                        return -1;
                    }
                    // The budget is charged before the snapshot is taken. If the capture then
                    // throws, the cells stay counted against the turn even though no entry is
                    // added.
                    _turnCellBudgetUsed += cellCount;
                }

                Entry entry = new Entry
                {
                    TurnId = turnId,
                    Seq = Interlocked.Increment(ref _seqCounter),
                    Label = label,
                    WorkbookName = wb.Name,
                    SheetName = ws.Name,
                    Address = range.Address[true, true, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                    CellCount = cellCount,
                    Formula = AsMatrix(range.Formula),
                    // Excel gives the format shared by every cell, or null when they differ: then
                    // there is no shared format to write back, only the per-cell ones below.
                    NumberFormat = range.NumberFormat is object shared ? AsMatrix(shared) : null
                };
                // Per-cell styling is read one COM call per property per cell, so it is only
                // captured for ranges of at most 1000 cells. Larger ranges get formulas and a
                // shared number format back on undo, but not colours, fonts or differing formats.
                if (cellCount <= PerCellStateCap)
                {
                    entry.Cells = CaptureCellStates(range);
                }

                // The disk copy is written before the entry is published in memory. A failure
                // there is logged and swallowed, so the in-memory undo still works.
                WriteAheadToDisk(entry);

                // The turn list is created lazily under the lock. CountForTurn and the revert
                // methods treat a missing key as "nothing recorded".
                lock (_lock)
                {
                    if (!_byTurn.TryGetValue(turnId, out List<Entry> list))
                    {
                        _byTurn[turnId] = list = new List<Entry>();
                    }
                    list.Add(entry);
                }
                return entry.Seq;
            }
            catch (Exception ex)
            {
                Logger.Warn("AIUndoJournal.CaptureBeforeWrite (" + call.Tool + ") : " + ex.Message);
                return -1;
            }
            finally
            {
                // Every COM wrapper obtained here is released on all paths, including early
                // returns, so Excel does not keep references alive.
                Rel(range);
                Rel(ws);
                Rel(wb);
            }
        }

        /// <summary>Formula/NumberFormat reviennent en object[,] pour les plages de plusieurs cellules,
        /// en scalaire sinon ; normalise en matrice 1×1 pour un rejeu uniforme.</summary>
        private static object[,] AsMatrix(object raw)
        {
            // A multi-cell range returns a 2-D array, which Excel bases at 1. It is kept as is,
            // and readers use GetLowerBound rather than assuming 0.
            if (raw is object[,] matrix)
            {
                return matrix;
            }
            return new object[,] { { raw } };
        }

        private static List<CellState> CaptureCellStates(Excel.Range range)
        {
            List<CellState> states = new List<CellState>();
            foreach (Excel.Range cell in range.Cells)
            {
                Excel.Interior interior = null;
                Excel.Font font = null;
                try
                {
                    interior = cell.Interior;
                    font = cell.Font;
                    states.Add(new CellState
                    {
                        Address = cell.Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing],
                        InteriorColor = Convert.ToInt32(interior.Color),
                        InteriorColorIndex = Convert.ToInt32(interior.ColorIndex),
                        FontColor = Convert.ToInt32(font.Color),
                        FontColorIndex = Convert.ToInt32(font.ColorIndex),
                        Bold = font.Bold is bool b && b,
                        Italic = font.Italic is bool i && i,
                        FontSize = font.Size is double s ? s : 11,
                        NumberFormat = cell.NumberFormat
                    });
                }
                catch
                {
                    // Cellule illisible : on saute, le reste est capturé.
                }
                finally
                {
                    Rel(font);
                    Rel(interior);
                    Rel(cell);
                }
            }
            return states;
        }

        /// <summary>Annule une action précise.</summary>
        public bool RevertAction(Excel.Application app, string turnId, int seq, out string error)
        {
            Entry entry;
            lock (_lock)
            {
                // The entry is looked up under the lock, but Restore runs outside it so that slow
                // COM work does not block other callers.
                if (!_byTurn.TryGetValue(turnId, out List<Entry> list) || (entry = list.FirstOrDefault(e => e.Seq == seq)) == null)
                {
                    error = "Action introuvable dans le journal.";
                    return false;
                }
            }
            // If the restore fails, the entry is kept so that the action can be retried.
            if (!Restore(app, entry, out error))
            {
                return false;
            }
            lock (_lock)
            {
                if (_byTurn.TryGetValue(turnId, out List<Entry> list))
                {
                    // The entry is removed by seq rather than by reference. Removing the list when
                    // it becomes empty keeps CountForTurn at 0 and makes RevertTurn report that
                    // there is nothing to undo.
                    list.RemoveAll(e => e.Seq == seq);
                    if (list.Count == 0)
                    {
                        _byTurn.Remove(turnId);
                    }
                }
            }
            return true;
        }

        /// <summary>Annule toutes les actions d'un tour, dans l'ordre inverse de leur exécution.</summary>
        public bool RevertTurn(Excel.Application app, string turnId, out string error)
        {
            List<Entry> entries;
            lock (_lock)
            {
                if (!_byTurn.TryGetValue(turnId, out List<Entry> list) || list.Count == 0)
                {
                    error = "Rien à annuler pour ce tour.";
                    return false;
                }
                // Entries are restored newest first. When two actions touched the same cells, the
                // oldest snapshot is applied last and wins, which reproduces the state before the
                // turn. With seqs 3, 5 and 8, the order is 8, 5, 3.
                entries = list.OrderByDescending(e => e.Seq).ToList();
            }

            List<string> failures = new List<string>();
            foreach (Entry entry in entries)
            {
                // A failed entry does not stop the loop. Later, older entries are still restored,
                // and failed ones stay in the journal.
                if (Restore(app, entry, out string err))
                {
                    lock (_lock)
                    {
                        if (_byTurn.TryGetValue(turnId, out List<Entry> list))
                        {
                            list.RemoveAll(e => e.Seq == entry.Seq);
                        }
                    }
                }
                else
                {
                    failures.Add(err);
                }
            }
            lock (_lock)
            {
                if (_byTurn.TryGetValue(turnId, out List<Entry> list) && list.Count == 0)
                {
                    _byTurn.Remove(turnId);
                }
            }
            // Only the first two failure messages are reported. Success means that every entry was
            // restored.
            error = failures.Count == 0 ? null : string.Join(" ; ", failures.Take(2));
            return failures.Count == 0;
        }

        /// <summary>Applique l'état capturé : recalcul manuel + EnableEvents coupés pendant la restauration.</summary>
        private static bool Restore(Excel.Application app, Entry entry, out string error)
        {
            error = null;
            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range range = null;
            bool savedScreenUpdating = true;
            bool savedEvents = true;
            Excel.XlCalculation savedCalc = Excel.XlCalculation.xlCalculationAutomatic;
            bool calcSaved = false;
            try
            {
                wb = FindWorkbook(app, entry.WorkbookName);
                if (wb == null)
                {
                    error = "Le classeur « " + entry.WorkbookName + " » n'est plus ouvert.";
                    return false;
                }
                ws = AIExcelExplorer.ResolveWorksheet(wb, entry.SheetName);
                if (ws == null)
                {
                    error = "La feuille « " + entry.SheetName + " » n'existe plus.";
                    return false;
                }

                // Screen updating, events and calculation are suspended so that writing back
                // formulas does not fire workbook event handlers or trigger a recalculation per
                // assignment.
                try
                {
                    savedScreenUpdating = app.ScreenUpdating;
                    app.ScreenUpdating = false;
                    savedEvents = app.EnableEvents;
                    app.EnableEvents = false;
                    savedCalc = app.Calculation;
                    app.Calculation = Excel.XlCalculation.xlCalculationManual;
                    // calcSaved is set only once all three settings have been read. If reading
                    // fails partway, the finally block restores nothing.
                    calcSaved = true;
                }
                catch
                {
                    // Accès aux propriétés globales refusé : on ignore.
                }

                range = ws.get_Range(entry.Address, Type.Missing);
                // A shared number format is written before formulas, so that values entered as
                // formulas are interpreted with the original format already in place.
                if (entry.NumberFormat != null)
                {
                    range.NumberFormat = UnwrapIfScalar(entry.NumberFormat);
                }
                if (entry.Formula != null)
                {
                    range.Formula = UnwrapIfScalar(entry.Formula);
                }
                if (entry.Cells != null)
                {
                    RestoreCellStates(ws, entry.Cells);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                // The settings are restored in reverse order of saving, each in its own try, so
                // that one refused property does not leave the others changed.
                if (calcSaved)
                {
                    try
                    {
                        app.Calculation = savedCalc;
                    }
                    catch
                    {
                    }
                    try
                    {
                        app.EnableEvents = savedEvents;
                    }
                    catch
                    {
                    }
                    try
                    {
                        app.ScreenUpdating = savedScreenUpdating;
                    }
                    catch
                    {
                    }
                }
                Rel(range);
                Rel(ws);
                Rel(wb);
            }
        }

        private static void RestoreCellStates(Excel.Worksheet ws, List<CellState> states)
        {
            foreach (CellState s in states)
            {
                Excel.Range cell = null;
                Excel.Interior interior = null;
                Excel.Font font = null;
                try
                {
                    cell = ws.get_Range(s.Address, Type.Missing);
                    interior = cell.Interior;
                    font = cell.Font;
                    // "No fill" cannot be expressed as an RGB Color, so it is restored through
                    // ColorIndex. Otherwise the saved RGB value is written back.
                    if (s.InteriorColorIndex == XlColorIndexNone)
                    {
                        interior.ColorIndex = XlColorIndexNone;
                    }
                    else
                    {
                        interior.Color = s.InteriorColor;
                    }
                    // The automatic font colour is restored through ColorIndex so that the cell
                    // keeps following the theme rather than being fixed to the captured RGB.
                    if (s.FontColorIndex == XlColorIndexAutomatic)
                    {
                        font.ColorIndex = XlColorIndexAutomatic;
                    }
                    else
                    {
                        font.Color = s.FontColor;
                    }
                    font.Bold = s.Bold;
                    font.Italic = s.Italic;
                    font.Size = s.FontSize;
                    cell.NumberFormat = s.NumberFormat;
                }
                catch
                {
                    // Cellule non restaurable : on saute.
                }
                finally
                {
                    Rel(font);
                    Rel(interior);
                    Rel(cell);
                }
            }
        }

        /// <summary>Une matrice 1×1 est rendue en scalaire pour les propriétés Formula/NumberFormat
        /// d'une cellule unique.</summary>
        private static object UnwrapIfScalar(object[,] m)
        {
            // The single value is read at the array's own lower bounds, which works whether the
            // matrix is 0-based (from AsMatrix) or 1-based (from Excel).
            return (m.GetLength(0) == 1 && m.GetLength(1) == 1) ? m[m.GetLowerBound(0), m.GetLowerBound(1)] : (object)m;
        }

        private static Excel.Workbook FindWorkbook(Excel.Application app, string name)
        {
            foreach (Excel.Workbook wb in app.Workbooks)
            {
                // The workbook is matched by name only, case-insensitively. Non-matching workbooks
                // are released as the loop goes, and the match is returned unreleased for the
                // caller to release.
                if (string.Equals(wb.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return wb;
                }
                Rel(wb);
            }
            return null;
        }

        private static string JournalRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lanbevan-ExcelAddIn", "AIUndo");
            }
        }

        private void WriteAheadToDisk(Entry entry)
        {
            try
            {
                PurgeOldFilesOnce();
                JObject json = new JObject
                {
                    ["turnId"] = entry.TurnId,
                    ["seq"] = entry.Seq,
                    ["label"] = entry.Label,
                    ["workbook"] = entry.WorkbookName,
                    ["sheet"] = entry.SheetName,
                    ["address"] = entry.Address,
                    ["capturedUtc"] = DateTime.UtcNow.ToString("o"),
                    ["formula"] = MatrixToJson(entry.Formula),
                    ["numberFormat"] = MatrixToJson(entry.NumberFormat)
                };
                string dir = Path.Combine(JournalRoot, entry.TurnId);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, entry.Seq + ".json"), json.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                Logger.Warn("AIUndoJournal write-ahead : " + ex.Message);
            }
        }

        // Doubles, chaînes et booléens en valeurs JSON natives ; les entiers (codes d'erreur Excel)
        // en objet {"e": code} ; le reste en texte invariant.
        private static JToken MatrixToJson(object[,] m)
        {
            if (m == null)
            {
                return JValue.CreateNull();
            }
            int r0 = m.GetLowerBound(0);
            int c0 = m.GetLowerBound(1);
            int rows = m.GetLength(0);
            int cols = m.GetLength(1);
            JArray outer = new JArray();
            for (int r = 0; r < rows; r++)
            {
                JArray row = new JArray();
                for (int c = 0; c < cols; c++)
                {
                    object v = m[r0 + r, c0 + c];
                    if (v == null)
                    {
                        row.Add(JValue.CreateNull());
                    }
                    else if (v is double dv)
                    {
                        row.Add(dv);
                    }
                    else if (v is string sv)
                    {
                        row.Add(sv);
                    }
                    else if (v is bool bv)
                    {
                        row.Add(bv);
                    }
                    else if (v is int iv)
                    {
                        // Excel returns error cells as Int32 codes, while normal numbers come back
                        // as double. The two are distinguished here so that the copy on disk does
                        // not store an error as a plain number.
                        row.Add(new JObject { ["e"] = iv });
                    }
                    else
                    {
                        // Any other type, such as a decimal or a date, is written as
                        // invariant-culture text, so the file reads the same under any regional
                        // settings.
                        row.Add(Convert.ToString(v, CultureInfo.InvariantCulture));
                    }
                }
                outer.Add(row);
            }
            return outer;
        }

        private void PurgeOldFilesOnce()
        {
            // Purging runs at most once per instance, on the first write. The flag is set before
            // the work, so a failing purge is not retried.
            if (_purged)
            {
                return;
            }
            _purged = true;
            try
            {
                if (!Directory.Exists(JournalRoot))
                {
                    return;
                }
                DateTime cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
                foreach (string dir in Directory.GetDirectories(JournalRoot))
                {
                    try
                    {
                        // Age is judged by the turn directory's last write time. A directory
                        // touched within the last 7 days is kept.
                        if (Directory.GetLastWriteTimeUtc(dir) < cutoff)
                        {
                            Directory.Delete(dir, true);
                        }
                    }
                    catch
                    {
                        // Dossier non supprimable : on l'ignore.
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("AIUndoJournal purge : " + ex.Message);
            }
        }

        private static void Rel(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try
                {
                    // FinalReleaseComObject drops every reference held by this wrapper. A wrapper
                    // must not be used after being passed here.
                    Marshal.FinalReleaseComObject(o);
                }
                catch
                {
                }
            }
        }
    }
}
