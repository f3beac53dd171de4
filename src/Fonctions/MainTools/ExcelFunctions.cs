/*
 * Provides the add-in's cell tools for the current Excel selection. They change text case, flip
 * signs, wrap formulas in ROUND or IFERROR and remove those wrappers, trim spaces, and write a sum
 * of picked values as a formula. Two audits list typed numbers and formulas that hold literal
 * numbers. The editing tools pass a lambda to RunUndoable, which checks the selection, switches
 * off screen updating, events and calculation, snapshots the zone through UndoManager, runs the
 * lambda and then restores the settings. Each lambda walks the selection's areas clipped to the
 * used range, reads Formula or Value2 as a 1-based two-dimensional array, edits it in memory and
 * writes it back once per area. When an area is a single cell and Excel returns a scalar, a
 * per-cell helper does the work instead.
 */
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Office.Tools.Excel;
using FenlaLor.Services;
using Application = Microsoft.Office.Interop.Excel.Application;
using Exception = System.Exception;
using Excel = Microsoft.Office.Interop.Excel;
using FenlaLor.Interfaces;
using System.Windows.Forms;
using FenlaLor.Fonctions.Telemetry;
using FenlaLor.Fonctions.Undo;

namespace FenlaLor.Fonctions.MainTools
{
    /// <summary>
    /// Apart from the two audit result strings, its only fields are the Application and the
    /// selection read when an instance is created, so every editing tool called on one instance
    /// acts on that same selection.
    /// </summary>
    class ExcelFunctions
    {
        /// <summary>
        /// Result of AuditFormule: relative A1 addresses of cells holding typed numbers, each
        /// followed by " | ", for example "B2 | C7 | ". It is reset to empty at the start of each
        /// audit run and split back into addresses for highlighting.
        /// </summary>
        public string auditcells;

        /// <summary>
        /// Result of DetectMagicNumbers, in the same " | "-separated format as auditcells and reset
        /// at the start of each run.
        /// </summary>
        public string magicCells;

        /// <summary>
        /// Read once, as a field initializer. The `as` cast gives null when the selection is not a
        /// Range, and EstSelectionValide then shows the no-selection message instead of letting the
        /// tools fail.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Range selection = Globals.ThisAddIn.Application.Selection as Microsoft.Office.Interop.Excel.Range;

        /// <summary>
        /// Excel Application used for Intersect and Union and for the screen, event, calculation
        /// and cut-copy switches that RunUndoable changes and restores.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;

        // True if the current selection is a real, cell-based selection that the tools can act on.
        // Writing ReferenceStyle back to itself fails while Excel is in cell edit mode; that case gets its own message.
        private bool EstSelectionValide(Microsoft.Office.Interop.Excel.Range sel)
        {
            try
            {
                // When it succeeds, the assignment leaves the reference style unchanged; it is
                // used only as a probe.
                app.ReferenceStyle = app.ReferenceStyle;
            }
            catch
            {
                using (EndingForm form = new EndingForm(Tr.Get("Msg.EditMode.title"), Tr.Get("Msg.EditMode.body"), EndingKind.Warning))
                {
                    form.ShowDialog();
                }
                // Returning before the caller changes any application setting means there is
                // nothing to restore after this refusal.
                return false;
            }

            try
            {
                // Any of these members can throw on a non-cell selection such as a chart or a
                // shape. The catch below reports that case.
                // CountLarge: Count overflows past int, as on a whole-sheet selection.
                if (sel == null || sel.Cells == null || sel.Cells.CountLarge == 0 || sel.Areas == null || sel.Areas.Count == 0)
                {
                    using (EndingForm form = new EndingForm(Tr.Get("Msg.NoSelection.title"), Tr.Get("Msg.NoSelection.body"), EndingKind.Info))
                    {
                        form.ShowDialog();
                    }
                    return false;
                }
                return true;
            }
            catch
            {
                using (EndingForm form = new EndingForm(Tr.Get("Msg.InvalidSelection.title"), Tr.Get("Msg.InvalidSelection.body"), EndingKind.Info))
                {
                    form.ShowDialog();
                }
                return false;
            }
        }

        // Runs a macro as one undoable step: checks the selection, turns screen updating, events and calculation off,
        // takes an undo snapshot of the zone (asking whether to go on without undo if none could be taken), runs the action,
        // reports telemetry and restores the application settings.
        //   · action -> performs the modification and returns the number of cells touched. If it throws, the snapshot is
        //     restored right away so the cells are never left half-modified, and the user is told the tool failed.
        //   · If nothing was changed, the empty step is dropped; otherwise Ctrl+Z is armed for it.
        private void RunUndoable(string label, SnapshotScope scope, Func<Microsoft.Office.Interop.Excel.Range> resolveZone, Func<int> action, string telemetry)
        {
            // Validation comes before any setting is touched, so an invalid selection leaves Excel
            // exactly as it was.
            if (!EstSelectionValide(selection))
            {
                return;
            }

            // The finally block restores this saved mode rather than automatic, so a workbook that
            // was already in manual calculation stays manual.
            var originalCalculation = app.Calculation;
            app.ScreenUpdating = false;
            app.EnableEvents = false;
            // With manual calculation, the per-area write-backs below don't trigger a
            // recalculation each time while the action runs.
            app.Calculation = XlCalculation.xlCalculationManual;

            // These four locals are declared outside the try so the finally block can decide
            // whether to drop the undo step, release the zone and arm Ctrl+Z.
            Microsoft.Office.Interop.Excel.Range zone = null;
            bool frameOpened = false;
            int touched = 0;
            bool done = false;

            try
            {
                // The zone is resolved and captured before the action runs, so the snapshot holds
                // the cells as they were before any edit.
                zone = resolveZone();
                if (zone != null)
                {
                    // The message output is discarded; only the success flag is used. A true
                    // result means a frame now exists that this method later keeps and arms or
                    // removes with PopAndRestore.
                    frameOpened = UndoManager.TryCapture(label, zone, scope, out string _);
                }

                // Reached both when the selection has no used cells (zone null) and when the
                // snapshot failed. Declining returns from inside the try; finally still runs and
                // restores the settings, and with frameOpened false no undo step is touched.
                if (zone == null || !frameOpened)
                {
                    using (ConfirmForm form = new ConfirmForm(Tr.Get("Msg.UndoUnavailable.title"), Tr.Get("Msg.UndoUnavailable.body"), null, null, EndingKind.Warning))
                    {
                        if (form.ShowDialog() != System.Windows.Forms.DialogResult.Yes)
                        {
                            return;
                        }
                    }
                }

                // The returned count drives the finally block: 0 drops the step and anything above
                // 0 arms Ctrl+Z.
                touched = action();
                done = true;
                // The count sent is the number of cells the action reported.
                ApplicationInsights.ApplicationInsight(telemetry, touched, done);
            }
            catch (Exception ex)
            {
                // The telemetry name gets a Failed_ prefix, so "Arrondi" is reported as
                // "Failed_Arrondi" with a count of 1.
                ApplicationInsights.ApplicationInsight("Failed_" + telemetry, 1, false);
                // Only a frame opened by this call is popped. When the user chose to go on without
                // undo, there is no frame, and cells written before the exception stay as they
                // are.
                if (frameOpened)
                {
                    UndoManager.PopAndRestore(out _);
                }
                // Cleared so the finally block sees no pending step and does not arm Ctrl+Z for
                // the frame just popped.
                frameOpened = false;
                // The error message is built from the undo label and the exception text.
                using (EndingForm form = new EndingForm(Tr.Get("Msg.ToolFailed.title"), Tr.Get("Msg.ToolFailed.body", label, ex.Message), EndingKind.Error))
                {
                    form.ShowDialog();
                }
            }
            finally
            {
                // stepPending tracks whether this run still leaves a frame on UndoManager after
                // the cleanup below.
                bool stepPending = frameOpened;
                // A run that finished but changed nothing still has its snapshot frame. Popping it
                // restores the snapshot taken just before and leaves no empty step on the undo
                // list.
                if (done && touched == 0 && frameOpened)
                {
                    UndoManager.PopAndRestore(out _);
                    stepPending = false;
                }
                // Setting CutCopyMode to 0 clears any pending copy or cut range.
                app.CutCopyMode = 0;
                app.ScreenUpdating = true;
                app.EnableEvents = true;
                // This puts back the calculation mode saved at the start, whatever it was.
                app.Calculation = originalCalculation;

                // Release the COM wrapper of the zone built for the snapshot.
                ReleaseCom(zone);

                // Ctrl+Z is armed last, after the settings are back, and only for a step that both
                // finished and changed at least one cell.
                if (done && stepPending && touched > 0)
                {
                    UndoManager.ArmCtrlZForTop();
                }
            }
        }

        // Zone touched by a macro: each area of the selection intersected with its sheet's used range, the pieces joined together.
        private Microsoft.Office.Interop.Excel.Range ResolveSelectionUsedZone()
        {
            // Starts as null, so a selection with no used cells returns null, which RunUndoable
            // treats as having no zone to snapshot.
            Microsoft.Office.Interop.Excel.Range zone = null;
            foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
            {
                // Intersect gives null when the area lies wholly outside the used range, for
                // example B50:C60 on a sheet whose used range is A1:D20; such areas are skipped.
                Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                if (part == null)
                {
                    continue;
                }
                // The first piece seeds the result and later pieces are joined with Union, giving
                // a multi-area range such as A1:B3,D2:D4.
                zone = zone == null ? part : app.Union(zone, part);
            }
            return zone;
        }

        // Releases an Excel COM wrapper. Objects that aren't COM objects are ignored and release failures are swallowed.
        private static void ReleaseCom(object o)
        {
            if (o == null)
            {
                return;
            }
            // Plain .NET objects are not COM wrappers, and passing them to FinalReleaseComObject
            // would throw, so they are skipped.
            if (Marshal.IsComObject(o))
            {
                try
                {
                    // This drops the wrapper's reference count to zero, so the wrapper can't be
                    // used afterwards; it is called only once the range is no longer needed.
                    Marshal.FinalReleaseComObject(o);
                }
                catch
                {
                }
            }
        }

        // Removes a wrapper function (e.g. =ROUND(...,0)) from every formula of the selection that starts with the given prefix,
        // dropping the wrapper's last argument. Returns the number of cells changed.
        private int UnwrapFormulaCore(string prefix, int prefixLen)
        {
            int transforms = 0;

            foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
            {
                // Clipping each area to the used range keeps a whole-column or whole-sheet
                // selection from producing a huge array of empty cells.
                Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                if (part == null)
                {
                    continue;
                }

                // The counts come from the clipped part, and Excel's arrays are 1-based, which is
                // why the loops below run from 1 to these counts.
                int rowCount = part.Rows.Count;
                int colCount = part.Columns.Count;
                // For a multi-cell range, Formula comes back as a 1-based object[,]. For a single
                // cell it is a plain string, the cast yields null, and the single-cell helper
                // takes over.
                object[,] values = part.Formula as object[,];

                if (values == null)
                {
                    UnwrapSingleCell(part, prefix, prefixLen);
                    transforms++;
                    continue;
                }

                bool areaChanged = false;
                for (int r = 1; r <= rowCount; r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        object val = values[r, c];
                        if (val == null)
                        {
                            continue;
                        }

                        string formula = val.ToString();
                        // The prefix match ignores case, so =round( also matches, and the
                        // wrapper's closing parenthesis has to be the last character of the
                        // formula.
                        if (!formula.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                            !formula.EndsWith(")"))
                        {
                            continue;
                        }

                        // Strip the wrapper and its last argument from the formula.
                        string inner = formula.Substring(prefixLen, formula.Length - prefixLen - 1);
                        // For example, =ROUND(A1*2,0) with prefixLen 7 gives inner "A1*2,0". The
                        // top-level comma at index 4 cuts it to "A1*2", which is written back as
                        // =A1*2.
                        int lastComma = LastTopLevelComma(inner);
                        // A wrapper closed before the end, as in =ROUND(A1,0)+ROUND(B1,0), is not
                        // one wrapper around the whole formula: the cell is left alone.
                        if (lastComma == -2)
                        {
                            continue;
                        }
                        // When lastComma is -1 the wrapper had a single argument, as in
                        // =ROUND(A1), and the whole inner text "A1" is kept.
                        if (lastComma > 0)
                        {
                            inner = inner.Substring(0, lastComma);
                        }
                        // The edit goes into the array only; the area is written back in one call
                        // after both loops.
                        values[r, c] = "=" + inner;
                        transforms++;
                        areaChanged = true;
                    }
                }

                if (areaChanged)
                {
                    // The area is written back only when a cell changed, so an area with nothing
                    // to unwrap is not rewritten.
                    part.Formula = values;
                }

                ReleaseCom(part);
            }

            return transforms;
        }

        // Single-cell fallback: only cells that hold a formula are unwrapped.
        private void UnwrapSingleCell(Microsoft.Office.Interop.Excel.Range cell, string prefix, int prefixLen)
        {
            // HasFormula is typed as object; the pattern match treats anything other than a true
            // bool as no formula.
            if (!(cell.HasFormula is bool hasFormula) || !hasFormula)
            {
                return;
            }

            // The same prefix, closing-parenthesis and top-level-comma rules as the array path
            // apply to this single cell.
            string formula = cell.Formula?.ToString() ?? "";
            if (!formula.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !formula.EndsWith(")"))
            {
                return;
            }

            string inner = formula.Substring(prefixLen, formula.Length - prefixLen - 1);
            int lastComma = LastTopLevelComma(inner);
            if (lastComma == -2)
            {
                return;
            }
            if (lastComma > 0)
            {
                inner = inner.Substring(0, lastComma);
            }
            cell.Formula = "=" + inner;
        }

        // Index in the wrapper's inner text of its last argument separator: the last comma outside
        // strings and nested parentheses, -1 if there is none. -2 when the wrapper's parenthesis
        // closes before the end of the formula.
        private static int LastTopLevelComma(string inner)
        {
            // depth counts parentheses opened inside the wrapper; 0 is the level of the wrapper's
            // own arguments.
            int depth = 0;
            int lastComma = -1;
            bool inString = false;
            for (int i = 0; i < inner.Length; i++)
            {
                char ch = inner[i];
                // A quote toggles string mode. A doubled quote "" toggles twice and leaves the
                // mode unchanged, so commas and parentheses inside strings are ignored, escaped
                // quotes included.
                if (ch == '"')
                {
                    inString = !inString;
                }
                else if (!inString && ch == '(')
                {
                    depth++;
                }
                else if (!inString && ch == ')' && --depth < 0)
                {
                    // Depth drops below 0 when a ')' closes the wrapper itself. For
                    // =ROUND(A1,0)+ROUND(B1,0), inner is "A1,0)+ROUND(B1,0" and the ')' at index 4
                    // returns -2.
                    return -2;
                }
                else if (!inString && ch == ',' && depth == 0)
                {
                    // Only commas at depth 0 count. With =ROUND(SUM(A1,B1),2), inner is
                    // "SUM(A1,B1),2": the comma at 6 is inside SUM and the one at 10 is kept,
                    // which leaves SUM(A1,B1).
                    lastComma = i;
                }
            }
            return lastComma;
        }

        // Opens the range picker and, once confirmed, writes into the active cell a formula adding up the picked numeric values
        public void RunSumUp()
        {
            // The destination is read before the picker opens, so the formula goes to the cell
            // that was active then, even if the user clicks other cells while picking.
            Microsoft.Office.Interop.Excel.Range destination = app.ActiveCell;

            AutoSumForm form = new AutoSumForm();
            // The form is shown modeless, so the work happens in the Closed handler when the user
            // finishes, not after Show returns.
            form.Closed += (s, e) =>
            {
                if (!form.Confirmed)
                {
                    return;
                }
                if (form.SelectedRange == null)
                {
                    return;
                }
                DoSumUp(form.SelectedRange, destination);
            };
            // Show returns at once; RunSumUp finishes before the user has picked anything.
            form.Show();
        }

        /// <summary>
        /// Builds a formula of constants, not references: each visible numeric cell's Value2 is
        /// appended in the order of the range's cells. For example, 10, -4 and 7 give =10-4+7,
        /// because a negative value brings its own minus sign and gets no '+'.
        /// </summary>
        private void DoSumUp(Microsoft.Office.Interop.Excel.Range plage, Microsoft.Office.Interop.Excel.Range destination)
        {
            // Only screen updating is switched off here. This tool does not go through RunUndoable
            // and takes no undo snapshot.
            app.ScreenUpdating = false;
            int count = 0;
            bool done = false;

            try
            {
                string formula = "=";

                foreach (Microsoft.Office.Interop.Excel.Range cell in plage.Cells)
                {
                    // The value's text is parsed with the invariant culture and NumberStyles.Any.
                    // Text and blanks fail to parse and are skipped; parsedValue is used only to
                    // detect negatives.
                    bool isNumber = double.TryParse(cell.Value?.ToString() ?? "", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedValue);

                    // Cells in hidden rows, such as rows hidden by a filter, are left out; only
                    // row visibility is tested.
                    bool includeCell = isNumber && (cell.EntireRow.Hidden == false);

                    if (includeCell)
                    {
                        count++;

                        // The first kept value follows '=' directly, so a negative first value
                        // gives, for example, =-4.
                        if (formula == "=")
                        {
                            formula += cell.Value2;
                        }
                        else if (parsedValue < 0)
                        {
                            formula += cell.Value2;
                        }
                        else
                        {
                            formula += "+" + cell.Value2;
                        }
                    }
                }

                // No numeric cell leaves a bare "=", which Excel refuses: nothing is written.
                if (count == 0)
                {
                    // This return still passes through finally, which restores screen updating and
                    // sends telemetry with count 0 and done false.
                    return;
                }

                // FormulaLocal is used, so Excel reads the built text with the user's locale
                // settings.
                destination.FormulaLocal = formula;

                try {
                    // Bringing the destination's workbook and sheet to the front and selecting the
                    // cell is best effort: any failure is ignored, since the formula is already
                    // written.
                    Microsoft.Office.Interop.Excel.Worksheet target = destination.Worksheet;
                    ((Microsoft.Office.Interop.Excel.Workbook)target.Parent).Activate();
                    target.Activate();
                    destination.Select();
                } catch {}

                // done turns true only after the write, so the telemetry reports success only when
                // a formula was placed.
                done = true;
            }
            finally
            {
                app.ScreenUpdating = true;
                // Telemetry runs in finally, so it is sent for the early return too, with the
                // number of numeric cells found.
                ApplicationInsights.ApplicationInsight("SumUp", count, done);
            }
        }
        // Cycles the selection's text between sentence case / UPPERCASE / lowercase. The first cell of the selection holding
        // a letter sets the mode (first letter lowercase => sentence case, second letter lowercase => uppercase, otherwise => lowercase).
        public void Maj_Min()
        {
            if (!EstSelectionValide(selection))
            {
                return;
            }

            // Only the first cell containing a letter decides the mode. The other cells follow
            // that mode whatever their own case. The search keeps to the used range, so a
            // whole-sheet selection does not walk every empty cell.
            Microsoft.Office.Interop.Excel.Range source = ResolveSelectionUsedZone()?.Cells.Cast<Microsoft.Office.Interop.Excel.Range>()
                .FirstOrDefault(c =>
                {
                    // Value2 is null for an empty cell; the fallback to "" lets the letter test
                    // run without a null check.
                    string v = c.Value2?.ToString() ?? "";
                    return v.Any(x => char.IsLetter(x));
                });
            if (source == null)
            {
                return;
            }

            // Value2 can't be null here, because the search above required a letter in this cell's
            // text.
            string sourceText = source.Value2.ToString().Trim();
            // letters holds at least one letter, so letters[0] exists. For example, "1st item"
            // gives "stitem", and the lowercase 's' picks mode 1.
            string letters = new string(sourceText.Where(c => char.IsLetter(c)).ToArray());

            int modeSelection;
            // Examples: "hello" gives mode 1 (sentence case), "Hello" gives 2 (uppercase), and
            // "HELLO" or a lone "A" gives 3 (lowercase). Applied again and again, the tool cycles
            // lower → Sentence → UPPER → lower.
            if (char.IsLower(letters[0]))
            {
                modeSelection = 1;
            }
            else if (letters.Length > 1 && char.IsLower(letters[1]))
            {
                modeSelection = 2;
            }
            else
            {
                modeSelection = 3;
            }

            // The mode is fixed before RunUndoable starts, so all cells follow the first cell's
            // mode. The selection is validated here and again inside RunUndoable.
            RunUndoable(
                Tr.Get("Undo.Label.MajMin"),
                SnapshotScope.Formula | SnapshotScope.Value,
                ResolveSelectionUsedZone,
                () =>
                {
                    int count = 0;
                    foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
                    {
                        Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                        if (part == null)
                        {
                            continue;
                        }

                        int rowCount = part.Rows.Count;
                        int colCount = part.Columns.Count;
                        // FormulaLocal is read next to Value2. The formula text tells formulas
                        // apart from constants, and the changed text is written back through
                        // FormulaLocal, so untouched cells are re-entered in their locale form.
                        object[,] localFormulas = part.FormulaLocal as object[,];
                        object[,] localValues = part.Value2 as object[,];

                        // Either cast fails when Excel returns scalars, which happens for a
                        // one-cell part.
                        if (localFormulas == null || localValues == null)
                        {
                            MAJSinglecell(part, modeSelection);
                            count++;
                            continue;
                        }

                        bool areaChanged = false;
                        for (int r = 1; r <= rowCount; r++)
                        {
                            for (int c = 1; c <= colCount; c++)
                            {
                                object val = localValues[r, c];
                                object lf = localFormulas[r, c];
                                if (val == null)
                                {
                                    continue;
                                }

                                // Trimmed text is both compared and written. In mode 2, " abc "
                                // becomes "ABC" and loses its outer spaces, while an already
                                // uppercase " ABC " compares equal and is left padded.
                                string text = val.ToString().Trim();
                                string localFormula = lf?.ToString() ?? "";
                                // Formula cells are skipped because their shown text comes from
                                // the formula; blank and whitespace-only values are skipped too.
                                if (string.IsNullOrWhiteSpace(text) || localFormula.StartsWith("="))
                                {
                                    continue;
                                }

                                string newText = text;
                                switch (modeSelection)
                                {
                                    case 1:
                                        // Point normal majuscule d'une phrase, au cas ou.
                                        newText = char.ToUpper(text[0]) + text.Substring(1).ToLower();
                                        break;
                                    case 2:
                                        // ToUpper and ToLower use the current culture's casing
                                        // rules.
                                        newText = text.ToUpper();
                                        break;
                                    case 3:
                                        newText = text.ToLower();
                                        break;
                                }

                                // Cells already in the target form are not counted, so a selection
                                // that needs no change returns 0 and RunUndoable drops the step.
                                if (newText != text)
                                {
                                    localFormulas[r, c] = newText;
                                    count++;
                                    areaChanged = true;
                                }
                            }
                        }

                        if (areaChanged)
                        {
                            // Writing back the whole FormulaLocal array re-enters every cell of
                            // the part, changed or not, in one call.
                            part.FormulaLocal = localFormulas;
                        }

                        ReleaseCom(part);
                    }
                    return count;
                },
                "Majuscule");
        }

        // Fallback for a single cell — formula cells are left alone.
        private void MAJSinglecell(Microsoft.Office.Interop.Excel.Range cell, int mode)
        {
            // Value2 and Formula are both read: Value2 supplies the text and Formula tells whether
            // the cell holds a formula.
            string text = cell.Value2?.ToString().Trim() ?? "";
            string formula = cell.Formula?.ToString() ?? "";

            // A formula cell's Formula starts with '='; such cells, and empty ones, are left
            // unchanged.
            if (string.IsNullOrEmpty(text) || formula.StartsWith("="))
            {
                return;
            }

            switch (mode)
            {
                case 1:
                    // Sentence case keeps the first character upper and lowers the rest, so "hELLO
                    // wORLD" becomes "Hello world".
                    cell.Value2 = char.ToUpper(text[0]) + text.Substring(1).ToLower();
                    break;
                case 2:
                    cell.Value2 = text.ToUpper();
                    break;
                case 3:
                    cell.Value2 = text.ToLower();
                    break;
            }
        }

        // Flips the sign of every numeric cell: "500" -> "-500", "=A1*2" -> "=-1*(A1*2)", and back if already negated.
        public void ChangeSign()
        {
            RunUndoable(
                Tr.Get("Undo.Label.SignFlip"),
                SnapshotScope.Formula,
                ResolveSelectionUsedZone,
                () =>
                {
            int count = 0;

            foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
            {
                Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                if (part == null)
                {
                    continue;
                }

                int rowCount = part.Rows.Count;
                int colCount = part.Columns.Count;
                // Formula supplies the text that gets rewritten; Value2 below decides which cells
                // are numbers.
                object[,] formulas = part.Formula as object[,];

                if (formulas == null)
                {
                    ChangeSignSingleCell(part);
                    count++;
                    continue;
                }

                // Value2 is read for the same part, so both arrays share the same 1-based indices.
                object[,] vals = part.Value2 as object[,];
                bool areaChanged = false;
                for (int r = 1; r <= rowCount; r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        object val = vals[r, c];
                        // Only cells whose value is numeric (double or int) are flipped; text and
                        // blank cells are skipped.
                        if (!(val is double || val is int))
                        {
                            continue;
                        }

                        string formula = formulas[r, c] as string;
                        if (string.IsNullOrEmpty(formula))
                        {
                            continue;
                        }

                        // ToggleSign works on the formula text, so a constant and a formula cell
                        // are handled by the same call.
                        formulas[r, c] = ToggleSign(formula);
                        count++;
                        areaChanged = true;
                    }
                }

                if (areaChanged)
                {
                    part.Formula = formulas;
                }

                ReleaseCom(part);
            }

                    return count;
                },
                "Changement_Signe");
        }

        /// <summary>
        /// Flips a sign by editing text rather than numbers. Constants gain or lose a leading '-',
        /// and formulas gain or lose an outer =-1*( ) wrapper, so a second run undoes the first.
        /// </summary>
        private string ToggleSign(string formula)
        {
            if (formula.StartsWith("="))
            {
                // Unwrapping assumes the last character is the wrapper's ')': Substring(5, Length
                // - 6) keeps what lies between "=-1*(" and it, so =-1*(A1*2) gives back =A1*2.
                if (formula.StartsWith("=-1*("))
                {
                    // already has a -1* wrapper; strip it to restore the original
                    return "=" + formula.Substring(5, formula.Length - 6);
                }
                // Any other formula is wrapped whole. For example, =A1+B1 becomes =-1*(A1+B1),
                // keeping the precedence of the original.
                return "=-1*(" + formula.Substring(1) + ")";
            }

            // A constant such as "-500" loses its minus, and "500" gains one.
            if (formula.StartsWith("-"))
            {
                return formula.Substring(1);
            }
            return "-" + formula;
        }

        // Fallback for a single cell.
        private void ChangeSignSingleCell(Microsoft.Office.Interop.Excel.Range cell)
        {
            // The same numeric-value test as the array path, applied to this cell's Value2.
            if (!(cell.Value2 is double || cell.Value2 is int))
            {
                return;
            }
            // The `as` cast gives null if Formula is not a string, and the cell is then left
            // alone.
            string formula = cell.Formula as string;
            if (string.IsNullOrEmpty(formula))
            {
                return;
            }
            cell.Formula = ToggleSign(formula);
        }

        // Wraps every cell's formula in =ROUND(...,0) — converts a constant
        // like "2,5" to "=ROUND(2.5,0)" first rather than nesting =ROUND(2,5,0)
        public void RunRound()
        {
            RunUndoable(
                Tr.Get("Undo.Label.Round"),
                SnapshotScope.Formula,
                ResolveSelectionUsedZone,
                () =>
                {
            int count = 0;

            foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
            {
                Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                if (part == null)
                {
                    continue;
                }

                int rowCount = part.Rows.Count;
                int colCount = part.Columns.Count;
                object[,] formulas = part.Formula as object[,];

                if (formulas == null)
                {
                    RoundSingleCell(part);
                    count++;
                    continue;
                }

                object[,] vals = part.Value2 as object[,];
                bool areaChanged = false;
                for (int r = 1; r <= rowCount; r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        object f = formulas[r, c];
                        object val = vals[r, c];
                        if (f == null || string.IsNullOrEmpty(f.ToString()))
                        {
                            continue;
                        }

                        string formula = f.ToString();
                        if (formula.StartsWith("="))
                        {
                            // Formulas that already start with =ROUND( in any case are left as
                            // they are and not counted, so a second run does not nest
                            // ROUND(ROUND(...)).
                            if (!formula.StartsWith("=ROUND(", StringComparison.OrdinalIgnoreCase))
                            {
                                // For example, =A1/3 becomes =ROUND(A1/3,0), and the 0 rounds to
                                // whole numbers.
                                formulas[r, c] = "=ROUND(" + formula.Substring(1) + ",0)";
                                count++;
                                areaChanged = true;
                            }
                            continue;
                        }

                        // Constants are parsed from Value2 rather than their typed text, then
                        // written with the invariant culture so the decimal separator is '.', as
                        // Formula expects; a value of 2.5 becomes =ROUND(2.5,0). Text that does
                        // not parse is skipped.
                        if (double.TryParse(val?.ToString(), out double numericValue))
                        {
                            string inner = numericValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            formulas[r, c] = "=ROUND(" + inner + ",0)";
                            count++;
                            areaChanged = true;
                        }
                    }
                }

                if (areaChanged)
                {
                    part.Formula = formulas;
                }

                ReleaseCom(part);
            }

                    return count;
                },
                "Arrondi");
        }

        // Single-cell fallback — called when the selection is one cell.
        private void RoundSingleCell(Microsoft.Office.Interop.Excel.Range cell)
        {
            // An empty cell has an empty Formula string and is skipped.
            string formula = cell.Formula as string;
            if (string.IsNullOrEmpty(formula))
            {
                return;
            }

            if (formula.StartsWith("="))
            {
                if (!formula.StartsWith("=ROUND(", StringComparison.OrdinalIgnoreCase))
                {
                    cell.Formula = "=ROUND(" + formula.Substring(1) + ",0)";
                }
                return;
            }

            // Same rule as the array path: the value is re-emitted with the invariant culture
            // inside ROUND.
            if (double.TryParse(cell.Value2?.ToString(), out double numericValue))
            {
                string inner = numericValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                cell.Formula = "=ROUND(" + inner + ",0)";
            }
        }

        // Removes the outermost ROUND(...,0) added by RunRound
        public void CancelRound()
        {
            // 7 is the length of "=ROUND(", so UnwrapFormulaCore reads the inner text from just
            // after the opening parenthesis.
            RunUndoable(
                Tr.Get("Undo.Label.RemoveRound"),
                SnapshotScope.Formula,
                ResolveSelectionUsedZone,
                () => UnwrapFormulaCore("=ROUND(", 7),
                "Annulation_Arrondi");
        }

        // Wraps every cell's formula in =IFERROR(...,0) / =IFERROR(...,"")
        public void RunIfErrorZero() => RunUndoable(Tr.Get("Undo.Label.IfError"), SnapshotScope.Formula, ResolveSelectionUsedZone, () => IfErrorCore("=IFERROR(", ",0)"), "SiErreur");

        /// <summary>
        /// Same as RunIfErrorZero except that the fallback is an empty string, giving for example
        /// =IFERROR(A1/B1,"").
        /// </summary>
        public void RunIfErrorEmpty() => RunUndoable(Tr.Get("Undo.Label.IfErrorEmpty"), SnapshotScope.Formula, ResolveSelectionUsedZone, () => IfErrorCore("=IFERROR(", ",\"\")"), "SiErreur2");

        /// <summary>
        /// Wraps formulas and numeric constants as prefix + body + suffix. The prefix holds the '='
        /// and the function name; the suffix holds the fallback argument and the closing ')'.
        /// </summary>
        private int IfErrorCore(string prefix, string suffix)
        {
            int count = 0;

            foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
            {
                Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                if (part == null)
                {
                    continue;
                }

                int rowCount = part.Rows.Count;
                int colCount = part.Columns.Count;
                // The same array-or-scalar split as the other tools: a one-cell part gives a
                // string, and the cast yields null.
                object[,] formulas = part.Formula as object[,];

                if (formulas == null)
                {
                    // Single cell -> straight SetFormula, no array round trip
                    IfErrorSinglecellCore(part, prefix, suffix);
                    count++;
                    continue;
                }

                bool areaChanged = false;
                for (int r = 1; r <= rowCount; r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        object f = formulas[r, c];
                        if (f == null || string.IsNullOrEmpty(f.ToString()))
                        {
                            continue;
                        }

                        string formula = f.ToString();
                        if (formula.StartsWith("="))
                        {
                            // The skip test checks for =IFERROR( itself rather than the prefix, so
                            // a formula already wrapped with either fallback is left alone.
                            if (!formula.StartsWith("=IFERROR(", StringComparison.OrdinalIgnoreCase))
                            {
                                // For example, =A1/B1 with suffix ",0)" becomes =IFERROR(A1/B1,0).
                                formulas[r, c] = prefix + formula.Substring(1) + suffix;
                                count++;
                                areaChanged = true;
                            }
                            continue;
                        }

                        // Numeric entries are wrapped as they stand. Example with ",0)": 42
                        // becomes "=IFERROR(42,0)". Text is left alone: wrapped, it would read as
                        // a name.
                        if (!double.TryParse(formula, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                        {
                            continue;
                        }
                        formulas[r, c] = prefix + formula + suffix;
                        count++;
                        areaChanged = true;
                    }
                }

                if (areaChanged)
                {
                    part.Formula = formulas;
                }

                ReleaseCom(part);
            }

            return count;
        }

        // Single-cell fallback — called when the selection is one cell.
        private void IfErrorSinglecellCore(Microsoft.Office.Interop.Excel.Range cell, string prefix, string suffix)
        {
            // Empty cells have an empty Formula string and return here.
            string formula = cell.Formula as string;
            if (string.IsNullOrEmpty(formula))
            {
                return;
            }

            if (formula.StartsWith("="))
            {
                if (!formula.StartsWith("=IFERROR(", StringComparison.OrdinalIgnoreCase))
                {
                    cell.Formula = prefix + formula.Substring(1) + suffix;
                }
                return;
            }

            // Constants are tested on their Formula text with the invariant culture, the same rule
            // as the array path.
            if (double.TryParse(formula, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                cell.Formula = prefix + formula + suffix;
            }
        }

        // Removes a =IFERROR(...) wrapper added by RunIfErrorZero/RunIfErrorEmpty
        public void CancelIfError() => RunUndoable(Tr.Get("Undo.Label.RemoveIfError"), SnapshotScope.Formula, ResolveSelectionUsedZone, () => UnwrapFormulaCore("=IFERROR(", 9), "Annulation_Sierreur");

        // Trims leading/trailing spaces and collapses runs of spaces inside each text cell
        public void Supprespace()
        {
            RunUndoable(
                Tr.Get("Undo.Label.TrimSpaces"),
                SnapshotScope.Formula | SnapshotScope.Value,
                ResolveSelectionUsedZone,
                () =>
                {
            int count = 0;

            foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
            {
                Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                if (part == null)
                {
                    continue;
                }

                int rowCount = part.Rows.Count;
                int colCount = part.Columns.Count;
                // Formula tells formulas apart from constants, and the trimmed text is written
                // back through it.
                object[,] formulas = part.Formula as object[,];

                if (formulas == null)
                {
                    SupEspSingleCell(part);
                    count++;
                    continue;
                }

                // Value2 supplies the text to trim; numbers come back as doubles, and their text
                // normally has no spaces to remove.
                object[,] vals = part.Value2 as object[,];
                bool areaChanged = false;
                for (int r = 1; r <= rowCount; r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        object val = vals[r, c];
                        string text = val?.ToString() ?? "";
                        string formula = formulas[r, c]?.ToString() ?? "";
                        // Formula cells are skipped because their shown text comes from the
                        // formula; blank and whitespace-only cells are skipped too.
                        if (val == null || string.IsNullOrWhiteSpace(text) || formula.StartsWith("="))
                        {
                            continue;
                        }
                        string trimmed = text.Trim();
                        // The pattern " +" collapses runs of ordinary spaces only, so "  a   b "
                        // becomes "a b". Trim already removed the outer whitespace, but tabs or
                        // non-breaking spaces inside the text stay.
                        trimmed = System.Text.RegularExpressions.Regex.Replace(trimmed, " +", " ");
                        if (text != trimmed)
                        {
                            // Only cells whose text actually changes are written and counted, so
                            // an already tidy selection returns 0 and its undo step is dropped.
                            formulas[r, c] = trimmed;
                            count++;
                            areaChanged = true;
                        }
                    }
                }

                if (areaChanged)
                {
                    part.Formula = formulas;
                }

                ReleaseCom(part);
            }

                    return count;
                },
                "Suppression_Espace");
        }

        /// <summary>
        /// Single-cell version of the same rule, writing through Value2 instead of the Formula
        /// array.
        /// </summary>
        private void SupEspSingleCell(Microsoft.Office.Interop.Excel.Range cell)
        {
            // Value2 is null for an empty cell, and the fallback to "" lets the whitespace test
            // below reject it.
            string text = cell.Value2?.ToString() ?? "";
            string formula = cell.Formula?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(text) || formula.StartsWith("=") || (text.Trim() == ""))
            {
                return;
            }
            string trimmed = text.Trim();
            trimmed = System.Text.RegularExpressions.Regex.Replace(trimmed, " +", " ");
            if (text != trimmed)
            {
                cell.Value2 = trimmed;
            }
        }

        // Lists the cells holding a typed number instead of a formula and offers to highlight them.
        // A single selected cell asks whether to scan the whole sheet.
        public void AuditFormule()
        {
            // This local shadows the field, so the audit acts on whatever is selected when it runs
            // rather than when the instance was created.
            Microsoft.Office.Interop.Excel.Range selection = app.Selection as Microsoft.Office.Interop.Excel.Range;

            if (!EstSelectionValide(selection))
            {
                return;
            }

            // Clearing auditcells keeps results from an earlier run on the same instance from
            // carrying over.
            auditcells = "";
            // The audit does not go through RunUndoable: the scan edits nothing, and only the
            // optional highlight below is snapshotted.
            app.ScreenUpdating = false;
            app.EnableEvents = false;

            bool done = false;
            try
            {
                // A one-cell selection offers the active sheet's whole used range instead.
                // Answering No scans nothing, so the "none found" message follows.
                if (selection.CountLarge == 1)
                {
                    //Ask whether to scan the whole sheet
                    DialogResult result;
                    using (ConfirmForm confirm = new ConfirmForm(Tr.Get("Msg.AuditScope.title"), Tr.Get("Msg.AuditScope.body")))
                    {
                        result = confirm.ShowDialog();
                    }

                    if (result == DialogResult.Yes)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet activeSheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        // A return inside the try still runs finally, which restores screen
                        // updating and events; no telemetry is sent on that path.
                        if (activeSheet == null)
                        {
                            return;
                        }

                        Microsoft.Office.Interop.Excel.Range usedRange = activeSheet.UsedRange;
                        if (usedRange == null)
                        {
                            return;
                        }

                        // The used range is scanned whole, not clipped to any selection.
                        ScanForHardcodedNumerics(usedRange);
                        ReleaseCom(usedRange);
                    }
                }
                else
                {
                    foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
                    {
                        // Each area is clipped to its sheet's used range before scanning, as in
                        // the editing tools.
                        Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                        if (part != null)
                        {
                            ScanForHardcodedNumerics(part);
                            ReleaseCom(part);
                        }
                    }
                }

                // A non-empty result string means at least one address was recorded during the
                // scan.
                if (!string.IsNullOrEmpty(auditcells))
                {
                    // Offer to highlight the cells found
                    DialogResult selectResult;
                    using (ConfirmForm confirm = new ConfirmForm(Tr.Get("Msg.AuditResult.title"), Tr.Get("Msg.AuditResult.body", auditcells)))
                    {
                        selectResult = confirm.ShowDialog();
                    }

                    if (selectResult == DialogResult.Yes)
                    {
                        // This turns "B2 | C7 | " into ["B2","C7"]: separators become ';', the
                        // trailing one is trimmed and empty pieces are dropped.
                        string[] addresses = auditcells.Replace(" | ", ";").TrimEnd(';').Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                        Microsoft.Office.Interop.Excel.Range highlightRange = null;

                        // The addresses carry no sheet name, so they are resolved on the active
                        // sheet.
                        Microsoft.Office.Interop.Excel.Worksheet ws = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        if (ws != null)
                        {
                            foreach (string address in addresses)
                            {
                                try
                                {
                                    // Range[...] throws on text it can't read as an address; that
                                    // address is skipped and the rest are still joined.
                                    Microsoft.Office.Interop.Excel.Range cell = ws.Range[address];
                                    highlightRange = highlightRange == null ? cell : app.Union(highlightRange, cell);
                                }
                                catch
                                {
                                    // unparseable address; nothing to highlight
                                }
                            }
                        }

                        if (highlightRange != null)
                        {
                            // The snapshot covers only fill and font colours, the two properties
                            // changed below, and is taken before they change.
                            bool stepArmed = UndoManager.TryCapture(Tr.Get("Undo.Label.AuditFormulas"), highlightRange, SnapshotScope.InteriorColor | SnapshotScope.FontColor, out string _);

                            highlightRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(
                                System.Drawing.ColorTranslator.FromHtml("#FFC7CE")); // light red fill = the Excel "Bad" cell style
                            highlightRange.Font.Color = System.Drawing.ColorTranslator.ToOle(
                                System.Drawing.ColorTranslator.FromHtml("#9C0006")); // dark red text = Bad

                            ReleaseCom(highlightRange);

                            // Without a snapshot the colours are still applied, but done stays
                            // false, so no Ctrl+Z step is armed in finally.
                            if (stepArmed)
                            {
                                done = true;
                            }
                        }
                    }
                }
                else
                {
                    using (EndingForm ending = new EndingForm(Tr.Get("Msg.AuditResult.title"), Tr.Get("Msg.AuditResult.none"), EndingKind.Info))
                    {
                        ending.ShowDialog();
                    }
                }

                // One event is sent per completed run, whatever the number of cells found.
                ApplicationInsights.ApplicationInsight("Audit_Formules", 1, true);
            }
            catch
            {
                // Any exception during the audit ends it with failure telemetry only; no message
                // is shown to the user.
                ApplicationInsights.ApplicationInsight("Failed_Audit_Formules", 1, false);
            }
            finally
            {
                app.ScreenUpdating = true;
                app.EnableEvents = true;
                // Ctrl+Z is armed only after screen updating and events are back on.
                if (done)
                {
                    UndoManager.ArmCtrlZForTop();
                }
            }
        }

        // Walks the given range and records in auditcells the address of every cell holding a typed number rather than a formula
        private void ScanForHardcodedNumerics(Microsoft.Office.Interop.Excel.Range range)
        {
            // A one-cell range gives a string Formula, which the single-cell helper handles.
            object[,] formulas = range.Formula as object[,];
            if (formulas == null)
            {
                AuditFormuleSingleCell(range);
                return;
            }

            // Value is read for the same range, so it shares the formula array's 1-based indices.
            object[,] values = range.Value as object[,];
            int rowCount = range.Rows.Count;
            int colCount = range.Columns.Count;

            for (int r = 1; r <= rowCount; r++)
            {
                for (int c = 1; c <= colCount; c++)
                {
                    object f = formulas[r, c];
                    object val = values[r, c];
                    if (f == null)
                    {
                        continue;
                    }
                    string formula = f.ToString();

                    // The value's text has to parse as a number under the invariant culture; text
                    // such as "abc" fails and is not reported.
                    bool numericTest = double.TryParse(val?.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);

                    // A cell whose value is a number but which holds no formula → hard-coded
                    if (!formula.StartsWith("=") & numericTest)
                    {
                        // Addresses are relative A1 text with no sheet name, such as B2, appended
                        // with the " | " separator that the caller later splits on.
                        Microsoft.Office.Interop.Excel.Range cell = (Microsoft.Office.Interop.Excel.Range)range.Cells[r, c];
                        auditcells = auditcells + cell.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1) + " | ";
                        ReleaseCom(cell);
                    }
                }
            }
        }

        // Fallback for a single cell: records it when it holds a typed number rather than a formula
        private void AuditFormuleSingleCell(Microsoft.Office.Interop.Excel.Range cell)
        {
            string formula;
            // A true HasFormula ends the check; any other result falls through to the text and
            // number test.
            if (cell.HasFormula is bool hasFormula && hasFormula)
            {
                return;
            }
            // Formula is still read, so the '=' test below applies just as in the array path.
            formula = cell.Formula?.ToString() ?? "";
            bool numericTest = double.TryParse(cell.Value?.ToString(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out _);

            if (!formula.StartsWith("=") & numericTest)
            {
                auditcells = auditcells + cell.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1) + " | ";
            }
        }

        // Flags formulas containing hard-coded numeric constants (e.g. =A1+250), which AuditFormule can't see since
        // the cell does hold a formula. Offers to highlight them. A single selected cell asks whether to scan the whole sheet.
        public void DetectMagicNumbers()
        {
            Microsoft.Office.Interop.Excel.Range selection = app.Selection as Microsoft.Office.Interop.Excel.Range;
            if (!EstSelectionValide(selection))
            {
                return;
            }

            // Clearing magicCells keeps results from an earlier run on this instance out of the
            // list.
            magicCells = "";
            app.ScreenUpdating = false;
            app.EnableEvents = false;

            bool done = false;
            // The sheet comes from the selection and is used both for the whole-sheet scan and to
            // resolve the addresses found.
            Microsoft.Office.Interop.Excel.Worksheet activeSheet = selection.Worksheet;

            try
            {
                // A one-cell selection asks about the whole sheet. Unlike AuditFormule, answering
                // No still checks the selected cell itself.
                if (selection.CountLarge == 1)
                {
                    // Single-cell selection: ask whether to scan the whole sheet or just the selected cell
                    DialogResult result;
                    using (ConfirmForm confirm = new ConfirmForm(Tr.Get("Msg.MagicScope.title"), Tr.Get("Msg.MagicScope.body")))
                    {
                        result = confirm.ShowDialog();
                    }

                    if (result == DialogResult.Yes)
                    {
                        Microsoft.Office.Interop.Excel.Range usedRange = activeSheet.UsedRange;
                        if (usedRange == null)
                        {
                            return;
                        }

                        ScanForMagicNumbers(usedRange);
                        ReleaseCom(usedRange);
                    }
                    else
                    {
                        // The selected cell is checked on its own, without clipping to the used
                        // range.
                        MagicNumberSingleCell(selection);
                    }
                }
                else
                {
                    // Multi-cell selection: scan only that selection
                    foreach (Microsoft.Office.Interop.Excel.Range area in selection.Areas)
                    {
                        Microsoft.Office.Interop.Excel.Range part = app.Intersect(area, area.Worksheet.UsedRange);
                        if (part != null)
                        {
                            ScanForMagicNumbers(part);
                            ReleaseCom(part);
                        }
                    }
                }

                // Formulas are reported in the same " | " format as AuditFormule, and the found
                // list is shown in the confirmation message.
                if (!string.IsNullOrEmpty(magicCells))
                {
                    DialogResult highlightResult;
                    using (ConfirmForm confirm = new ConfirmForm(Tr.Get("Msg.MagicResult.title"), Tr.Get("Msg.MagicResult.body", magicCells)))
                    {
                        highlightResult = confirm.ShowDialog();
                    }

                    if (highlightResult == DialogResult.Yes)
                    {
                        // This is the same address parsing as in AuditFormule: " | " becomes ';',
                        // the trailing separator is trimmed and empty entries are dropped.
                        string[] addresses = magicCells.Replace(" | ", ";").TrimEnd(';').Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                        Microsoft.Office.Interop.Excel.Range highlightRange = null;
                        foreach (string address in addresses)
                        {
                            try
                            {
                                // Addresses are resolved on the selection's sheet captured above
                                // rather than on the active sheet.
                                Microsoft.Office.Interop.Excel.Range cell = activeSheet.Range[address];
                                highlightRange = highlightRange == null ? cell : app.Union(highlightRange, cell);
                            }
                            catch
                            {
                                // unparseable address; nothing to highlight
                            }
                        }

                        // Nothing is snapshotted or coloured when no address could be resolved.
                        if (highlightRange != null)
                        {
                            // Amber fill and brown text, distinct from AuditFormule's red
                            bool stepArmed = UndoManager.TryCapture(Tr.Get("Undo.Label.MagicNumbers"), highlightRange, SnapshotScope.InteriorColor | SnapshotScope.FontColor, out string _);

                            highlightRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(
                                System.Drawing.ColorTranslator.FromHtml("#FFEB9C"));
                            highlightRange.Font.Color = System.Drawing.ColorTranslator.ToOle(
                                System.Drawing.ColorTranslator.FromHtml("#9C5700"));

                            ReleaseCom(highlightRange);

                            // A failed snapshot leaves done false, so the colours stay applied but
                            // no Ctrl+Z step is armed.
                            if (stepArmed)
                            {
                                done = true;
                            }
                        }
                    }
                }
                else
                {
                    using (EndingForm ending = new EndingForm(Tr.Get("Msg.MagicResult.title"), Tr.Get("Msg.MagicResult.none"), EndingKind.Info))
                    {
                        ending.ShowDialog();
                    }
                }

                // One event per completed run, whatever the number of formulas found.
                ApplicationInsights.ApplicationInsight("Detection_MagicNumbers", 1, true);
            }
            catch
            {
                ApplicationInsights.ApplicationInsight("Failed_Detection_MagicNumbers", 1, false);
            }
            finally
            {
                app.ScreenUpdating = true;
                app.EnableEvents = true;
                if (done)
                {
                    UndoManager.ArmCtrlZForTop();
                }
            }
        }

        // Walks the given range and records in magicCells the address of every formula containing a hard-coded number
        private void ScanForMagicNumbers(Microsoft.Office.Interop.Excel.Range range)
        {
            // A one-cell range gives a string Formula, which the single-cell helper handles.
            object[,] formulas = range.Formula as object[,];
            if (formulas == null)
            {
                MagicNumberSingleCell(range);
                return;
            }

            int rowCount = range.Rows.Count;
            int colCount = range.Columns.Count;

            for (int r = 1; r <= rowCount; r++)
            {
                for (int c = 1; c <= colCount; c++)
                {
                    object val = formulas[r, c];
                    string formula = val?.ToString() ?? "";
                    // Empty cells are skipped before any parsing.
                    if (String.IsNullOrWhiteSpace(formula))
                    {
                        continue;
                    }

                    // Only formulas, not typed constants
                    if (!formula.StartsWith("="))
                    {
                        continue;
                    }

                    // The formula text is in Excel's English syntax, which is what
                    // FormulaContainsMagicNumber's tokenizer expects.
                    if (!FormulaContainsMagicNumber(formula))
                    {
                        continue;
                    }

                    // Cells[r, c] is relative to the scanned range, so these indices match the
                    // array's.
                    Microsoft.Office.Interop.Excel.Range cell = (Microsoft.Office.Interop.Excel.Range)range.Cells[r, c];
                    string address = cell.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                    // The address is relative A1 text with no sheet name, followed by the " | "
                    // separator.
                    magicCells = magicCells + address + " | ";
                    ReleaseCom(cell);
                }
            }
        }

        // Arguments that are codes rather than values: the function number of SUBTOTAL, the function number and
        // options of AGGREGATE (English and French names), by argument index.
        private static readonly System.Collections.Generic.Dictionary<string, int[]> FunctionCodeArgs =
            new System.Collections.Generic.Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "SUBTOTAL", new int[] { 0 } },
                { "SOUS.TOTAL", new int[] { 0 } },
                { "AGGREGATE", new int[] { 0, 1 } },
                { "AGREGAT", new int[] { 0, 1 } }
            };

        // True if the formula holds a numeric literal used as a value. Not counted: string literals, quoted sheet names,
        // error constants, identifiers and cell references, row ranges (1:3), code arguments of SUBTOTAL/AGGREGATE,
        // operands of '*', literals right after a comparison, '(' or an argument separator, the literals 0 and 1,
        // and percentages below 100.
        internal static bool FormulaContainsMagicNumber(string formula)
        {
            // Typed constants don't start with '=' and are never reported by this method.
            if (string.IsNullOrEmpty(formula) || !formula.StartsWith("="))
            {
                return false;
            }

            // Open function calls with their current argument index. Stack bottom = outside any call.
            var paren = new Stack<(string Func, int Arg)>();
            // The bottom entry has a null name and is never popped, because ')' pops only while
            // more than one entry remains, so Peek always has an entry to read.
            paren.Push((null, 0));

            // Scanning starts at index 1 to skip the leading '='.
            int i = 1, n = formula.Length;
            while (i < n)
            {
                char c = formula[i];
                if (c == '"')
                {
                    // String literal, "" being an escaped quote
                    i++;
                    while (i < n)
                    {
                        // Digits inside the quotes are consumed with the literal, so text such as
                        // "Q3 total" never counts as a number.
                        if (formula[i] == '"')
                        {
                            if (i + 1 < n && formula[i + 1] == '"')
                            {
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        i++;
                    }
                    continue;
                }
                if (c == '\'')
                {
                    // Quoted sheet name ('Sheet 1'!A1), '' being an escaped quote
                    i++;
                    while (i < n)
                    {
                        // Digits in a quoted sheet name such as 'Budget 2'!A1 are consumed here
                        // and never reach the number test.
                        if (formula[i] == '\'')
                        {
                            if (i + 1 < n && formula[i + 1] == '\'')
                            {
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        i++;
                    }
                    continue;
                }
                if (c == '#')
                {
                    // Error constant (#DIV/0!, #N/A, #NAME?...)
                    i++;
                    while (i < n)
                    {
                        char ch = formula[i];
                        // The constant ends at '!' or '?' or at the first other character, so the
                        // 0 in #DIV/0! is consumed as part of it.
                        if (ch == '!' || ch == '?')
                        {
                            i++;
                            break;
                        }
                        if (!char.IsLetterOrDigit(ch) && ch != '/' && ch != '_')
                        {
                            break;
                        }
                        i++;
                    }
                    continue;
                }
                // Letters, '_' and '$' start a token, so A1 and $B$12 are consumed whole with
                // their digits, and '!', ':' and '.' keep Sheet1!A1:B2 and SOUS.TOTAL in one
                // token.
                if (char.IsLetter(c) || c == '_' || c == '$')
                {
                    // Identifier, cell reference or function name, table references [..] included
                    int identStart = i;
                    i++;
                    while (i < n)
                    {
                        char ch2 = formula[i];
                        // Brackets are skipped up to the matching ']', so Table1[Column 2] stays
                        // one token, its space and digit included.
                        if (ch2 == '[')
                        {
                            i++;
                            while (i < n && formula[i] != ']') i++;
                            if (i < n) i++;
                        }
                        else if (char.IsLetterOrDigit(ch2) || ch2 == '_' || ch2 == '.' || ch2 == '$' || ch2 == '!' || ch2 == ':')
                        {
                            i++;
                        }
                        else break;
                    }
                    // An identifier followed by '(' is a function call: open a level for its arguments
                    if (i < n && formula[i] == '(')
                    {
                        // The name is the token exactly as typed, for example SUBTOTAL or
                        // SOUS.TOTAL, and FunctionCodeArgs matches it without regard to case.
                        string callToken = formula.Substring(identStart, i - identStart);
                        // Each new call starts at argument 0. The '(' is consumed here, so the ')'
                        // handler below pairs with this entry.
                        paren.Push((callToken, 0));
                        i++; // consume '('
                    }
                    continue;
                }
                if (c == ')')
                {
                    // ')' closes the innermost open call; the bottom entry stays.
                    if (paren.Count > 1) paren.Pop();
                    i++;
                    continue;
                }
                // ',' and ';' are both separators, covering comma and semicolon argument lists. In
                // SUBTOTAL(9,A1:A5), the 9 is read while the index is 0.
                if (c == ',' || c == ';')
                {
                    if (paren.Count > 0)
                    {
                        // Tuples on the stack can't be changed in place, so the top is popped and
                        // pushed back with its index increased.
                        var top = paren.Pop();
                        paren.Push((top.Func, top.Arg + 1));
                    }
                    i++;
                    continue;
                }
                // A number starts with a digit, or with '.' followed by a digit as in .5.
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(formula[i + 1])))
                {
                    // end first stops after the integer digits and is extended below for a decimal
                    // part.
                    int end = i;
                    while (end < n && char.IsDigit(formula[end])) end++;
                    // Row range (1:3, 1:$3): a reference, not a value
                    if (end < n && formula[end] == ':')
                    {
                        // For example, in =SUM(2:$4) the scan jumps past "2:$4" without reporting
                        // it.
                        int k = end + 1;
                        if (k < n && formula[k] == '$') k++;
                        if (k < n && char.IsDigit(formula[k]))
                        {
                            while (k < n && char.IsDigit(formula[k])) k++;
                            i = k;
                            continue;
                        }
                    }
                    // A decimal part is taken into the same literal, so 3.75 is read as one
                    // number.
                    if (end < n && formula[end] == '.')
                    {
                        end++;
                        while (end < n && char.IsDigit(formula[end])) end++;
                    }
                    // For =SUBTOTAL(9,A1:A10), the top entry is (SUBTOTAL, 0) when the 9 is
                    // reached, and index 0 is listed, so the 9 is skipped. For AGGREGATE both 0
                    // and 1 are listed.
                    var cur = paren.Peek();
                    if (cur.Func != null && FunctionCodeArgs.TryGetValue(cur.Func, out int[] args) && Array.IndexOf(args, cur.Arg) >= 0)
                    {
                        i = end;
                        continue; // documented code argument, not a value
                    }
                    // prev and next are the nearest non-space characters around the literal. prev
                    // is '\0' when only the leading '=' lies before it, because pb stops at 0, and
                    // next is '\0' at the end of the formula.
                    int pb = i - 1; while (pb > 0 && char.IsWhiteSpace(formula[pb])) pb--;
                    char prev = pb >= 1 ? formula[pb] : '\0';
                    int pa = end; while (pa < n && char.IsWhiteSpace(formula[pa])) pa++;
                    char next = pa < n ? formula[pa] : '\0';
                    // Operands of '*' are skipped, so =A1*1.2 and =12*B1 report nothing for these
                    // literals.
                    if (prev == '*' || next == '*')
                    {
                        i = end;
                        continue;
                    }
                    // Literals right after a comparison, '(' or a separator are skipped: the 100
                    // in =IF(A1>100,...), the 2 in =ROUND(A1,2) and the 5 in =MAX(5,A1). A '='
                    // counts only when it is a comparison inside the formula, as in A1=5.
                    if ((prev == '=' && pb > 0) || prev == '<' || prev == '>' || prev == '(' || prev == ',' || prev == ';')
                    {
                        i = end;
                        continue;
                    }
                    string lit = formula.Substring(i, end - i);
                    // Any spelling of 0 or 1 passes, such as 0.0, 1.00 or .0, since the parsed
                    // value is compared.
                    if (double.TryParse(lit, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double literalValue) && (literalValue == 0d || literalValue == 1d))
                    {
                        i = end;
                        continue;
                    }
                    // A percentage under 100 passes, for example =A1+5%, and i moves past the '%'.
                    // 150% is reported.
                    if (next == '%' && double.TryParse(lit, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double percentValue) && percentValue < 100d)
                    {
                        i = pa + 1;
                        continue;
                    }
                    // Any other literal ends the scan at once; =A1+250 returns true when it
                    // reaches the 250.
                    return true;
                }
                // Operators, spaces and other characters are stepped over one at a time.
                i++;
            }
            // Reaching the end without returning means no literal was counted as a value.
            return false;
        }

        // Single-cell fallback: records the cell when its formula contains a hard-coded number.
        private void MagicNumberSingleCell(Microsoft.Office.Interop.Excel.Range cell)
        {
            // HasFormula is typed as object; anything other than a true bool means the cell holds
            // no formula and is not checked.
            if (!(cell.HasFormula is bool hasFormula) || !hasFormula)
            {
                return;
            }
            string formula = cell.Formula?.ToString() ?? "";
            if (!formula.StartsWith("="))
            {
                return;
            }
            // The same tokenizer as the range scan decides; a typed constant can't reach this
            // point.
            if (FormulaContainsMagicNumber(formula))
            {
                // The address is appended in the same relative " | " format as the range scan, so
                // the caller's splitting treats both alike.
                magicCells = magicCells + cell.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1) + " | ";
            }
        }
    }
}
