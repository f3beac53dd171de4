/*
 * Writes a batch of extracted invoices into a new worksheet added after the last sheet of the
 * active Excel workbook, then links each filled field cell back to its region in the source PDF.
 * Write works in a fixed order. It first embeds each distinct source PDF, or reuses an id the
 * invoice already carries, and stores its OCR. It then builds the whole grid in one object matrix,
 * writes it in a single Value2 assignment and applies per-column number formats before CreateClips
 * runs. The EmbeddedPdfId set in the first phase is the shared state the clip phase depends on,
 * and invoices without it get no clips. Screen updating, events and calculation mode are suspended
 * during the write and restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Models;
using FenlaLor.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.Invoice
{
    internal static class InvoiceSheetWriter
    {
        /// <summary>
        /// Null inputs are treated as empty lists, so an empty batch still produces a sheet with
        /// only the header row and returns a result with zero clips.
        /// </summary>
        public static InvoiceWriteResult Write(IEnumerable<InvoiceDocument> invoices, IReadOnlyList<InvoiceField> fields)
        {
            var docs = (invoices ?? Enumerable.Empty<InvoiceDocument>()).ToList();
            var cols = (fields ?? Enumerable.Empty<InvoiceField>()).ToList();
            // Fails before anything is embedded or created when no Excel application is available.
            var app = Globals.ThisAddIn?.Application
                      ?? throw new InvalidOperationException("Application Excel indisponible.");

            var result = new InvoiceWriteResult();
            var embed = new PdfEmbedService();
            var style = InvoiceClipStyle.Resolve();
            // Resolved once so every clip from this run carries the same author string.
            var createdBy = ResolveCreatedBy();

            string hFile = Tr.Get("Invoice.Sheet.colFile");
            string hStatus = Tr.Get("Invoice.Sheet.colStatus");
            string statusOk = Tr.Get("Invoice.Sheet.statusOk");
            string baseName = Tr.Get("Invoice.Sheet.name");

            // 1) Embarquer les PDF AVANT d'écrire (un embed par fichier source).
            //    Les factures réutilisées portent leur embed source.
            var embedCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Records the reused source ids whose OCR has already been saved, so that several
            // invoices sharing one source PDF trigger a single SaveOcr call.
            var ocrDone = new HashSet<string>(StringComparer.Ordinal);
            foreach (var doc in docs)
            {
                // Failed invoices are never embedded, so they get no EmbeddedPdfId and CreateClips
                // skips them.
                if (!doc.Success)
                    continue;
                if (!string.IsNullOrEmpty(doc.SourceEmbeddedPdfId))
                {
                    // The reused id counts neither as a new embed nor in embedCache, so
                    // EmbeddedPdfCount only reflects PDFs embedded in this run.
                    doc.EmbeddedPdfId = doc.SourceEmbeddedPdfId;
                    if (doc.Ocr != null && ocrDone.Add(doc.SourceEmbeddedPdfId))
                        try { embed.SaveOcr(doc.SourceEmbeddedPdfId, doc.Ocr, "azure"); }
                        catch (Exception exOcr) { Logger.Warn("Invoice SaveOcr (réutilisé) échoué (" + doc.SourceFileName + ") : " + exOcr.Message); }
                    continue;
                }
                // Without a path there is nothing to embed, and the invoice keeps whatever
                // EmbeddedPdfId it already had.
                if (string.IsNullOrEmpty(doc.SourceFilePath))
                    continue;
                // The path key is case-insensitive. A second invoice from the same file reuses the
                // id and does not save its OCR again, so only the first invoice's OCR is stored
                // for that PDF.
                if (embedCache.TryGetValue(doc.SourceFilePath, out var cached))
                {
                    doc.EmbeddedPdfId = cached;
                }
                else
                {
                    try
                    {
                        // A null result is cached as null just like an exception. The path is not
                        // retried and the invoice gets no clips.
                        string id = embed.EmbedPdf(doc.SourceFilePath)?.Id;
                        embedCache[doc.SourceFilePath] = id;
                        doc.EmbeddedPdfId = id;
                        if (id != null)
                            result.EmbeddedPdfCount++;
                        if (id != null && doc.Ocr != null)
                        {
                            try { embed.SaveOcr(id, doc.Ocr, "azure"); }
                            catch (Exception exOcr) { Logger.Warn("Invoice SaveOcr échoué (" + doc.SourceFileName + ") : " + exOcr.Message); }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Caching the failure as null stops later invoices from the same file from
                        // retrying an embed that already failed.
                        embedCache[doc.SourceFilePath] = null;
                        Logger.Warn("Invoice embed PDF échoué (" + doc.SourceFileName + ") : " + ex.Message);
                    }
                }
            }

            // 2) Layout de la feuille (1-based) : A=fichier, puis une colonne par champ,
            //    puis Statut.
            int colFile = 1;
            int firstData = colFile + 1;
            // Example with 3 fields: file is column 1, the fields are columns 2 to 4 and status is
            // column 5. With 4 invoices that gives a 5-row by 5-column block.
            int colStatus = firstData + cols.Count;
            int lastCol = colStatus;          // dernière colonne réellement remplie (statut inclus)
            int totalRows = docs.Count + 1;   // entête + données

            // These defaults are what gets restored if reading the current value throws, which is
            // why each read-and-set pair is wrapped separately.
            bool restoreUpdates = true;
            bool restoreEvents = true;
            Excel.XlCalculation restoreCalc = Excel.XlCalculation.xlCalculationAutomatic;
            try
            {
                // Couper l'affichage et les événements, puis passer Excel en calcul manuel
                // pour écrire en bloc sans recalculs.
                try { restoreUpdates = app.ScreenUpdating; app.ScreenUpdating = false; } catch { }
                try { restoreEvents = app.EnableEvents; app.EnableEvents = false; } catch { }
                try { restoreCalc = app.Calculation; app.Calculation = Excel.XlCalculation.xlCalculationManual; } catch { }

                // The COM references are declared outside the inner try so the inner finally can
                // release whichever ones were actually obtained, even on early failure.
                Excel.Workbook wb = null;
                Excel.Worksheet sheet = null;
                Excel.Range range = null;
                Excel.Range header = null;
                Excel.Range columns = null;
                try
                {
                    wb = app.ActiveWorkbook
                         ?? throw new InvalidOperationException("Aucun classeur actif.");

                    // The name is made unique before creation because assigning a duplicate sheet
                    // name in Excel fails.
                    string sheetName = UniqueSheetName(wb, baseName);
                    sheet = CreateSheetAtEnd(wb, sheetName);
                    result.SheetName = sheetName;

                    // The matrix is zero-based while Excel cells are one-based, hence the "- 1" on
                    // every column index. Row 0 is the header.
                    var matrix = new object[totalRows, lastCol];
                    matrix[0, colFile - 1] = hFile;
                    for (int i = 0; i < cols.Count; i++)
                        matrix[0, firstData - 1 + i] = Tr.Get(cols[i].LabelKey);
                    matrix[0, colStatus - 1] = hStatus;

                    for (int i = 0; i < docs.Count; i++)
                    {
                        var doc = docs[i];
                        int r = i + 1;
                        // Every invoice gets a row, including failed ones. A failed invoice keeps
                        // its field cells empty and shows its error text in the status column.
                        matrix[r, colFile - 1] = SanitizeCellValue(doc.SourceFileName) ?? string.Empty;
                        if (!doc.Success)
                        {
                            matrix[r, colStatus - 1] = SanitizeCellValue(doc.Error);
                            continue;
                        }

                        for (int c = 0; c < cols.Count; c++)
                        {
                            object val = null;
                            // A getter that throws leaves the cell empty instead of aborting the
                            // whole sheet.
                            try { val = cols[c].Getter(doc); }
                            catch { val = null; }
                            matrix[r, firstData - 1 + c] = SanitizeCellValue(val);
                        }
                        matrix[r, colStatus - 1] = statusOk;
                    }

                    // One Value2 assignment over the full block avoids a cross-process call per
                    // cell.
                    range = sheet.Range[sheet.Cells[1, 1], sheet.Cells[totalRows, lastCol]];
                    range.Value2 = matrix;

                    header = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, lastCol]];
                    header.Font.Bold = true;
                    // With no invoices the data rows would not exist, and the format range would
                    // run from row 2 up to row 1.
                    if (docs.Count > 0)
                        ApplyColumnFormats(sheet, cols, firstData, totalRows);  // format d'affichage par colonne

                    // Clips are created after the values are written because CreateClips reads the
                    // final cell addresses and restyles those cells.
                    result.ClipCount += CreateClips(embed, sheet, sheetName, docs, cols, firstData, createdBy, style);

                    columns = sheet.Columns;
                    columns.AutoFit();
                    // Activation happens before the inner finally releases the sheet reference.
                    sheet.Activate();

                    return result;
                }
                finally
                {
                    // The references are released in reverse order of acquisition. The workbook is
                    // released last because the others were obtained through it.
                    ReleaseCom(columns);
                    ReleaseCom(header);
                    ReleaseCom(range);
                    ReleaseCom(sheet);
                    ReleaseCom(wb);
                }
            }
            finally
            {
                // Settings are restored in the reverse order they were changed. CalculateFull then
                // recalculates everything skipped while calculation was manual.
                try { app.Calculation = restoreCalc; } catch { }
                try { app.EnableEvents = restoreEvents; } catch { }
                try { app.ScreenUpdating = restoreUpdates; } catch { }
                try { app.CalculateFull(); } catch { }
            }
        }

        /// <summary>Crée les clips colorés : un par (facture × champ), ancré sur la cellule du champ.</summary>
        private static int CreateClips(PdfEmbedService service, Excel.Worksheet sheet, string sheetName,
            List<InvoiceDocument> rows, List<InvoiceField> cols, int firstData, string createdBy, InvoiceClipStyle style)
        {
            // Group new clips by embedded PDF id → one SaveClips per document.
            var byPdf = new Dictionary<string, List<PdfClip>>(StringComparer.Ordinal);
            // Anchors are collected separately and set only after their clips have been saved, so
            // that no anchor points at a clip that was never stored.
            var anchors = new List<(string CellAddress, string ClipId)>();

            for (int r = 0; r < rows.Count; r++)
            {
                var doc = rows[r];
                // Needs the id assigned during the embed phase of Write; invoices whose embed
                // failed produce no clips.
                if (!doc.Success || string.IsNullOrEmpty(doc.EmbeddedPdfId))
                    continue;

                // The list is created even when no field of this invoice yields a clip. Such empty
                // lists are skipped in the save loop.
                if (!byPdf.TryGetValue(doc.EmbeddedPdfId, out var list))
                {
                    list = new List<PdfClip>();
                    byPdf[doc.EmbeddedPdfId] = list;
                }

                for (int c = 0; c < cols.Count; c++)
                {
                    var field = cols[c];
                    if (string.IsNullOrEmpty(field.RegionKey))
                        continue; // pas de zone

                    var region = doc.RegionFor(field.RegionKey);
                    // A zero or negative page size is rejected because BuildClip divides by it.
                    if (region == null || region.PageWidth <= 0f || region.PageHeight <= 0f)
                        continue;

                    object val = null;
                    try { val = field.Getter(doc); }
                    catch { /* champ sans valeur : pas de clip */ }
                    // A null value means the cell is empty, so there is nothing to highlight or
                    // anchor.
                    if (val == null)
                        continue;

                    // Example: the third invoice (r = 2) sits on sheet row 4, and with firstData =
                    // 2 its first field is in column 2.
                    int dataRow = r + 2;              // 1-based : entête = 1, 1re facture = 2
                    int dataCol = firstData + c;
                    string cellAddress = null;
                    Excel.Range cellRef = null;
                    try
                    {
                        cellRef = (Excel.Range)sheet.Cells[dataRow, dataCol];
                        cellAddress = cellRef.get_Address(ReferenceStyle: Excel.XlReferenceStyle.xlA1);
                        // If styling or reading the address throws, the field gets no clip, so a
                        // cell without its style never receives an anchor.
                        InvoiceClipStyle.Apply(cellRef, style);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Invoice clip cell style : " + ex.Message);
                        continue;
                    }
                    finally
                    {
                        ReleaseCom(cellRef);
                    }

                    var clip = BuildClip(region, sheetName, cellAddress, createdBy);
                    list.Add(clip);
                    anchors.Add((cellAddress, clip.Id));
                }
            }

            // Counts only clips whose SaveClips call succeeded, so it can be lower than the number
            // of styled cells.
            int total = 0;
            foreach (var kvp in byPdf)
            {
                if (kvp.Value.Count == 0)
                    continue;
                try
                {
                    // The existing clips are loaded and the new ones appended so that saving does
                    // not replace clips already stored for that PDF.
                    var existing = service.GetClips(kvp.Key);
                    existing.AddRange(kvp.Value);
                    service.SaveClips(kvp.Key, existing);
                    total += kvp.Value.Count;
                }
                catch (Exception ex)
                {
                    Logger.Error("Invoice SaveClips échoué (pdfId=" + kvp.Key + ")", ex);
                    // Clips non enregistrés : pas d'ancre vers eux.
                    anchors.RemoveAll(a => kvp.Value.Exists(c => c.Id == a.ClipId));
                }
            }

            // Each anchor failure is only logged, so the remaining anchors are still set.
            foreach (var a in anchors)
            {
                try { service.SetClipAnchor(sheetName, a.CellAddress, a.ClipId); }
                catch (Exception ex) { Logger.Warn("Invoice SetClipAnchor : " + ex.Message); }
            }

            return total;
        }

        /// <summary>
        /// Build a text clip directly from the OCR region: normalised fractions of the page
        /// plus the region coordinates in inches.
        /// </summary>
        private static PdfClip BuildClip(InvoiceFieldRegion region, string sheetName, string cellAddress, string createdBy)
        {
            // Fractions are the inch coordinates divided by the page size. For example, X = 4.25
            // on a page 8.5 wide gives XPct = 0.5. This relies on CreateClips having rejected zero
            // page sizes.
            return new PdfClip
            {
                Id = Guid.NewGuid().ToString("N"),
                Type = "text",
                PageIndex = region.Page,
                Unit = "inch",
                PageWidthIn = region.PageWidth,
                PageHeightIn = region.PageHeight,

                // Fractions normalisées (0-1).
                XPct = region.X / region.PageWidth,
                YPct = region.Y / region.PageHeight,
                WPct = region.W / region.PageWidth,
                HPct = region.H / region.PageHeight,

                // Coordonnées en pouces.
                XIn = region.X,
                YIn = region.Y,
                WIn = region.W,
                HIn = region.H,

                CreatedUtc = DateTime.UtcNow,
                CreatedBy = createdBy,
                SheetName = sheetName,
                CellAddress = cellAddress
            };
        }

        /// <summary>
        /// Returns null when no first name is set, even if a last name exists. A missing last name
        /// gives the trimmed first name alone, because the trailing space is trimmed away.
        /// </summary>
        private static string ResolveCreatedBy()
        {
            var s = SettingsState.Current;
            if (s == null || string.IsNullOrWhiteSpace(s.UserFirstName))
                return null;
            return (s.UserFirstName.Trim() + " " + (s.UserLastName ?? "").Trim()).Trim();
        }

        /// <summary>
        /// Affichage par colonne : applique le <c>NumberFormat</c> des champs
        /// montant/entier/pourcentage/date sur leurs cellules données (ligne 2 →
        /// <paramref name="rowCount"/>). Échec d'un format ⇒ on n'empêche pas la feuille.
        /// </summary>
        private static void ApplyColumnFormats(Excel.Worksheet sheet, List<InvoiceField> cols, int firstData, int rowCount)
        {
            // Text fields get a null format code and keep Excel's default display.
            for (int c = 0; c < cols.Count; c++)
            {
                string fmt = FormatCode(cols[c].Format);
                if (fmt == null)
                    continue;
                int colNum = firstData + c;
                Excel.Range target = null;
                try
                {
                    // Rows 2 through rowCount cover exactly the data rows, because Write passes
                    // totalRows, which is the invoice count plus one.
                    target = sheet.Range[sheet.Cells[2, colNum], sheet.Cells[rowCount, colNum]];
                    target.NumberFormat = fmt;
                }
                catch
                {
                    // Format non appliqué — la donnée reste intacte.
                }
                finally
                {
                    ReleaseCom(target);
                }
            }
        }

        private static object SanitizeCellValue(object val)
        {
            if (val is string s)
            {
                // Line breaks are flattened to spaces so each value stays on one visual line. For
                // example, "a\r\nb" becomes "a b". "\r\n" is replaced first so that it becomes one
                // space rather than two.
                s = s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                // Un texte qui commence par = + - @ serait lu comme une formule : l'apostrophe le garde en texte.
                return s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0 ? "'" + s : s;
            }
            // Non-string values such as numbers and dates pass through unchanged so that the
            // column number formats can apply to them.
            return val;
        }

        /// <summary>Code de format d'affichage par type de champ ; null pour le texte.</summary>
        private static string FormatCode(InvoiceCellFormat format)
        {
            // These codes are assigned as written to NumberFormat, and any other format value
            // means plain text.
            switch (format)
            {
                case InvoiceCellFormat.Amount:  return "# ##0.00";
                case InvoiceCellFormat.Integer: return "# ##0";
                case InvoiceCellFormat.Percent: return "0.00 %";
                case InvoiceCellFormat.Date:    return "dd/mm/yyyy";
                default:                        return null;
            }
        }

        /// <summary>Retourne <paramref name="baseName"/>, éventuellement suffixé s'il est déjà utilisé.</summary>
        private static string UniqueSheetName(Excel.Workbook wb, string baseName)
        {
            // 31 characters is Excel's limit for a sheet name, so the base name is cut to fit.
            string name = Truncate(baseName, 31);
            int suffix = 2;
            while (SheetExists(wb, name))
            {
                string tail = " (" + suffix + ")";
                // The base is shortened so the suffix still fits. A 31-character base with " (2)"
                // keeps 27 characters plus the 4-character tail. The loop tries " (2)", then "
                // (3)", and so on until no sheet matches.
                name = Truncate(baseName, 31 - tail.Length) + tail;
                suffix++;
            }
            return name;
        }

        private static bool SheetExists(Excel.Workbook wb, string name)
        {
            Excel.Sheets sheets = null;
            try
            {
                sheets = wb.Worksheets;
                for (int i = 1; i <= sheets.Count; i++)
                {
                    var ws = sheets[i] as Excel.Worksheet;
                    if (ws != null)
                    {
                        // Excel treats sheet names case-insensitively, so the comparison is
                        // ordinal ignore-case. Each sheet is released before returning so no
                        // reference is left held.
                        bool match = string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase);
                        // The sheet is released before the early return so the match does not
                        // leave a COM reference open.
                        ReleaseCom(ws);
                        if (match)
                            return true;
                    }
                }
                return false;
            }
            finally
            {
                ReleaseCom(sheets);
            }
        }

        private static Excel.Worksheet CreateSheetAtEnd(Excel.Workbook wb, string name)
        {
            Excel.Sheets sheets = null;
            Excel.Worksheet last = null;
            try
            {
                sheets = wb.Worksheets;
                // Uses the last item of Worksheets as the "after" anchor. If that item is not a
                // Worksheet, the cast yields null and Add receives no position.
                last = sheets[sheets.Count] as Excel.Worksheet;
                var added = sheets.Add(System.Type.Missing, last, System.Type.Missing, System.Type.Missing) as Excel.Worksheet;
                if (added == null)
                    throw new InvalidOperationException("Création de la feuille échouée.");
                // The name must already be unique and within 31 characters, which UniqueSheetName
                // ensures.
                added.Name = name;
                return added;
            }
            finally
            {
                ReleaseCom(last);
                ReleaseCom(sheets);
            }
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
                return s ?? string.Empty;
            // Clamped to at least one character so Substring never gets a negative length.
            if (max < 1) max = 1;
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static void ReleaseCom(object o)
        {
            if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o))
            {
                // FinalReleaseComObject drops every reference count on the runtime wrapper, and a
                // failure here is ignored so cleanup never masks the original result.
                try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o); } catch { }
            }
        }
    }
}
