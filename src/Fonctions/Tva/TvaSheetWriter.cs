/*
 * Writes TvaDeclaration records to the sheet named by SheetName in the active workbook, one row
 * per declaration under a header row. Write sorts the input and suspends screen updating, events
 * and automatic calculation. It then finds or creates the sheet, fills it with a single array
 * assignment, formats and autofits it. Finally it restores the saved settings and forces a full
 * recalculation. Each COM reference is freed through ReleaseCom once it is no longer needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.Tva
{
    internal static class TvaSheetWriter
    {
        private const string SheetName = "Récap TVA";

        public static void Write(
            IEnumerable<TvaDeclaration> declarations)
        {
            // Null input is treated as empty. Declarations without Periode sort last through
            // MaxValue, and ties are ordered by source file name, ignoring case, with a null name
            // counted as empty.
            var list = (declarations ?? Enumerable.Empty<TvaDeclaration>())
                .OrderBy(d => d.Periode ?? DateTime.MaxValue)
                .ThenBy(d => d.SourceFileName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // This throws before any setting is changed, so the restoring finally below is never
            // entered with a null app.
            var app = Globals.ThisAddIn?.Application
                ?? throw new InvalidOperationException("Application Excel indisponible.");

            // These are the fallback values restored if reading a setting throws; each setting is
            // saved and changed in its own try so one failure does not block the others.
            bool prevScreen = true;
            bool prevEvents = true;
            Excel.XlCalculation prevCalc = Excel.XlCalculation.xlCalculationAutomatic;
            try
            {
                try { prevScreen = app.ScreenUpdating; app.ScreenUpdating = false; } catch { }
                try { prevEvents = app.EnableEvents; app.EnableEvents = false; } catch { }
                try { prevCalc = app.Calculation; app.Calculation = Excel.XlCalculation.xlCalculationManual; } catch { }

                // These are declared outside the inner try so the finally can release whichever
                // ones were acquired, in reverse order of creation.
                Excel.Workbook wb = null;
                Excel.Worksheet sheet = null;
                Excel.Range tableRng = null;
                Excel.Range headerRng = null;
                Excel.Range dateColRng = null;
                Excel.Range dataColRng = null;
                Excel.Range colsRng = null;

                try
                {
                    wb = app.ActiveWorkbook
                        ?? throw new InvalidOperationException("Aucun classeur actif.");

                    sheet = FindSheet(wb, SheetName);
                    if (sheet == null)
                        sheet = CreateSheetAtEnd(wb, SheetName);
                    else
                    {
                        // An existing sheet is reused; Clear removes contents and formats of the
                        // previous run, so no stale rows remain below the new data.
                        Excel.Range cells = null;
                        try { cells = sheet.Cells; cells.Clear(); }
                        finally { ReleaseCom(cells); }
                    }

                    int colCount = Columns.Length;
                    // Adds one row for the header: 3 declarations give a 4 × 17 array, written to
                    // A1:Q4.
                    int rowCount = list.Count + 1;
                    var data = new object[rowCount, colCount];

                    for (int c = 0; c < colCount; c++)
                        data[0, c] = Columns[c].header;

                    for (int r = 0; r < list.Count; r++)
                    {
                        var d = list[r];
                        for (int c = 0; c < colCount; c++)
                            data[r + 1, c] = Columns[c].valueSelector(d);
                    }

                    tableRng = sheet.Range[sheet.Cells[1, 1], sheet.Cells[rowCount, colCount]];
                    // A single Value2 assignment writes every cell in one interop call instead of
                    // one per cell.
                    tableRng.Value2 = data;

                    headerRng = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, colCount]];
                    headerRng.Font.Bold = true;

                    // With no declarations only the header exists, so the ranges starting at row 2
                    // are skipped.
                    if (list.Count > 0)
                    {
                        dateColRng = sheet.Range[sheet.Cells[2, 1], sheet.Cells[rowCount, 1]];
                        dateColRng.NumberFormat = "mm/yyyy";

                        // Columns B through the last get an integer format with separate sections
                        // for positive, negative and zero values.
                        dataColRng = sheet.Range[sheet.Cells[2, 2], sheet.Cells[rowCount, colCount]];
                        dataColRng.NumberFormat = "# ##0;-# ##0;0";
                    }

                    colsRng = sheet.Columns;
                    colsRng.AutoFit();

                    sheet.Activate();
                }
                finally
                {
                    ReleaseCom(colsRng);
                    ReleaseCom(dataColRng);
                    ReleaseCom(dateColRng);
                    ReleaseCom(headerRng);
                    ReleaseCom(tableRng);
                    ReleaseCom(sheet);
                    ReleaseCom(wb);
                }
            }
            finally
            {
                // Settings are restored in reverse order of change. CalculateFull then recomputes
                // formulas left stale while calculation was manual.
                try { app.Calculation = prevCalc; } catch { }
                try { app.EnableEvents = prevEvents; } catch { }
                try { app.ScreenUpdating = prevScreen; } catch { }
                try { app.CalculateFull(); } catch { }
            }
        }

        /// <summary>
        /// Entry order sets both the header row and each data row's cell order. Write formats
        /// column A as a date, so the period must stay first; a null Periode is written as an empty
        /// string.
        /// </summary>
        private static readonly (string header, Func<TvaDeclaration, object> valueSelector)[] Columns =
            new (string, Func<TvaDeclaration, object>)[]
            {
                ("periode",                          d => (object)d.Periode ?? string.Empty),
                ("tva_0_export",                     d => d.Tva0Export),
                ("tva_0",                            d => d.Tva0),
                ("tva_20",                           d => d.Tva20),
                ("tva_5_5",                          d => d.Tva55),
                ("tva_10",                           d => d.Tva10),
                ("tva_2_1",                          d => d.Tva21),
                ("tva_anterieur",                    d => d.TvaAnterieur),
                ("tva_a_ded",                        d => d.TvaADed),
                ("tva_s_immobilisations",            d => d.TvaSImmobilisations),
                ("tva_s_autres_biens_et_services",   d => d.TvaSAutresBiensEtServices),
                ("credit_tva_anterieur",             d => d.CreditTvaAnterieur),
                ("tva_video",                        d => d.TvaVideo),
                ("tva_pub",                          d => d.TvaPub),
                ("tva_tvs",                          d => d.TvaTvs),
                ("intracom",                         d => d.Intracom),
                ("solde_tva",                        d => d.SoldeTva),
            };

        /// <summary>
        /// Matches names ignoring case, releasing each non-matching sheet during the scan; the
        /// match is returned unreleased for the caller, or null if none matches.
        /// </summary>
        private static Excel.Worksheet FindSheet(Excel.Workbook wb, string name)
        {
            Excel.Sheets sheets = null;
            try
            {
                sheets = wb.Worksheets;
                for (int i = 1; i <= sheets.Count; i++)
                {
                    var ws = sheets[i] as Excel.Worksheet;
                    if (ws == null) continue;
                    if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase))
                        return ws;
                    ReleaseCom(ws);
                }
                return null;
            }
            finally
            {
                ReleaseCom(sheets);
            }
        }

        /// <summary>
        /// Appends the new sheet after the current last worksheet and returns it unreleased; the
        /// caller owns and releases it.
        /// </summary>
        private static Excel.Worksheet CreateSheetAtEnd(Excel.Workbook wb, string name)
        {
            Excel.Sheets sheets = null;
            Excel.Worksheet last = null;
            try
            {
                sheets = wb.Worksheets;
                last = sheets[sheets.Count] as Excel.Worksheet;
                var ws = sheets.Add(Type.Missing, last, Type.Missing, Type.Missing) as Excel.Worksheet
                    ?? throw new InvalidOperationException("Création de la feuille échouée.");
                ws.Name = name;
                return ws;
            }
            finally
            {
                ReleaseCom(last);
                ReleaseCom(sheets);
            }
        }

        /// <summary>
        /// Null and non-COM objects are ignored. FinalReleaseComObject drops every runtime
        /// reference, so the object must not be used afterwards; any release error is swallowed.
        /// </summary>
        private static void ReleaseCom(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try { Marshal.FinalReleaseComObject(o); } catch { }
            }
        }
    }
}
