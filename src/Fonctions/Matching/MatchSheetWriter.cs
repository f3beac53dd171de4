using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FenlaLor.Fonctions.Invoice;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.Matching
{
    /// <summary>
    /// Injecte le résultat d'un rapprochement dans la feuille de l'échantillon : 3 nouvelles
    /// colonnes à droite (Statut, Document rapproché, Score) + ancre PDF sur chaque cellule
    /// « Document rapproché » qui pointe vers la zone OCR correspondante du document joint.
    /// </summary>
    internal static class MatchSheetWriter
    {
        /// <summary>
        /// The three header texts go into row 0 of the value array, so they land on the sample's
        /// header row directly above the data.
        /// </summary>
        private const string HeaderStatus = "Statut";
        private const string HeaderDocument = "Document rapproché";
        private const string HeaderScore = "Score";

        /// <summary>
        /// These labels go in the Statut column. LabelMatchedManual is used instead of LabelMatched
        /// when the outcome was resolved by hand.
        /// </summary>
        private const string LabelMatched = "Apparié";
        private const string LabelMatchedManual = "Apparié (vérifié)";
        private const string LabelAmbiguous = "À vérifier";
        private const string LabelUnmatched = "Non trouvé";

        /// <summary>
        /// Embeds the PDFs first, then writes to the sheet, saves the clips and sets the anchors,
        /// in that order. Every failure comes back as result.Error rather than as an exception, and
        /// the partial counts gathered up to that point are kept.
        /// </summary>
        public static MatchWriteResult Write(SampleRange sample, IReadOnlyList<MatchOutcome> outcomes)
        {
            var result = new MatchWriteResult();
            if (sample == null)
            {
                result.Error = "Échantillon introuvable.";
                return result;
            }

            // A null outcome list counts as empty, and outcomes without a Row are dropped. Every
            // later loop can therefore read o.Row without a null check.
            var rows = (outcomes ?? Array.Empty<MatchOutcome>()).Where(o => o?.Row != null).ToList();
            if (rows.Count == 0)
            {
                result.Error = "Aucune ligne à annoter.";
                return result;
            }

            var excel = Globals.ThisAddIn?.Application;
            if (excel == null)
            {
                result.Error = "Excel indisponible.";
                return result;
            }

            int headerRow = sample.HeaderRow;
            int dataRows = sample.DataRowCount;
            // The new columns sit directly right of the sample. For example, FirstColumn 2 (B) and
            // ColumnCount 4 give Statut in column 6 (F), the document in G and the score in H. Any
            // existing content there is overwritten.
            int statusCol = sample.FirstColumn + sample.ColumnCount;
            int docCol = statusCol + 1;
            int scoreCol = statusCol + 2;

            var pdfService = new PdfEmbedService();
            var anchorStyle = InvoiceClipStyle.Resolve();
            var createdBy = ResolveCreatedBy();

            result.SheetName = sample.SheetName;

            // Embed deduplicated par SourceFilePath.
            var embedCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each distinct source path is embedded once, with the path compared
            // case-insensitively. Later rows that share the path reuse the cached id. A failed or
            // null embed is cached as null, so it is not retried and those rows end up with no
            // EmbeddedPdfId.
            foreach (var o in rows)
            {
                var src = o.Assigned?.Candidate?.Source;
                if (src == null || string.IsNullOrEmpty(src.SourceFilePath))
                    continue;
                if (embedCache.TryGetValue(src.SourceFilePath, out var existing))
                {
                    src.EmbeddedPdfId = existing;
                    continue;
                }
                try
                {
                    // EmbedPdf may yield null. Null is cached but not counted in EmbeddedPdfCount.
                    var embeddedId = pdfService.EmbedPdf(src.SourceFilePath)?.Id;
                    embedCache[src.SourceFilePath] = embeddedId;
                    src.EmbeddedPdfId = embeddedId;
                    if (embeddedId != null) result.EmbeddedPdfCount++;
                    if (embeddedId != null && src.Ocr != null)
                    {
                        // OCR is saved only on the first occurrence of a path. A SaveOcr failure
                        // is logged and keeps the embedded PDF.
                        try { pdfService.SaveOcr(embeddedId, src.Ocr, "azure"); }
                        catch (Exception ex) { Logger.Warn($"Match SaveOcr ({src.SourceFileName}) : {ex.Message}"); }
                    }
                }
                catch (Exception ex)
                {
                    embedCache[src.SourceFilePath] = null;
                    Logger.Warn($"Match embed PDF ({src.SourceFileName}) : {ex.Message}");
                }
            }

            // Suppression des ancres créées, transmise à la capture d'annulation.
            var createdClipIds = new List<string>();
            // The lambda captures the list itself, not a copy. Clip ids added later in the anchor
            // loop are therefore deleted too when undo runs this rollback.
            Action rollback = () =>
            {
                foreach (var clipId in createdClipIds)
                {
                    try { pdfService.DeleteClipAnchor(clipId); } catch { /* best effort */ }
                }
            };

            // These defaults are what the finally block restores if reading the current setting
            // throws.
            bool prevScreenUpdating = true;
            bool prevEvents = true;
            Excel.XlCalculation prevCalc = Excel.XlCalculation.xlCalculationAutomatic;
            Excel.Worksheet sheet = null;
            Excel.Range block = null;
            Excel.Range dataRange = null;
            Excel.Range headerRange = null;
            Excel.Range scoreRange = null;
            Excel.Range newColumns = null;
            bool undoCaptured = false;
            // This flag becomes true only once the Value2 write succeeds. Together with
            // undoCaptured, it decides whether Ctrl+Z is armed in finally.
            bool macroCompleted = false;

            try
            {
                // Each setting is switched in its own try, so a failure on one does not stop the
                // others from being changed.
                try { prevScreenUpdating = excel.ScreenUpdating; excel.ScreenUpdating = false; } catch { }
                try { prevEvents = excel.EnableEvents; excel.EnableEvents = false; } catch { }
                try { prevCalc = excel.Calculation; excel.Calculation = Excel.XlCalculation.xlCalculationManual; } catch { }

                // The early return below still runs the finally block, which restores the Excel
                // settings.
                sheet = ResolveSheet(excel, sample.SheetName);
                if (sheet == null)
                {
                    result.Error = $"Feuille « {sample.SheetName} » introuvable.";
                    return result;
                }

                // Capture pré-modif AVANT tout write : value + formula + color + numfmt + border
                // sur les 3 nouvelles colonnes (en-tête compris). Si la capture échoue,
                // on log mais on continue l'écriture.
                block = sheet.Range[sheet.Cells[headerRow, statusCol], sheet.Cells[headerRow + dataRows, scoreCol]];
                // The captured block covers exactly the range that dataRange writes to: the header
                // row plus dataRows rows, across the three new columns. The rollback is handed
                // over here so that undo also removes the PDF anchors.
                undoCaptured = UndoManager.TryCapture(
                    "Rapprochement de documents",
                    block,
                    SnapshotScope.Formula | SnapshotScope.NumberFormat | SnapshotScope.Value
                        | SnapshotScope.InteriorColor | SnapshotScope.FontColor | SnapshotScope.Border,
                    out var captureStatus,
                    rollback);
                if (!undoCaptured)
                {
                    Logger.Warn($"Match undo capture indisponible : {captureStatus}");
                }

                // Ecriture des 3 en-tetes + valeurs (statut / nom fichier / score) en une seule
                // affectation : Value2 = object[,] de dataRows+1 lignes sur 3 colonnes.
                headerRange = sheet.Range[sheet.Cells[headerRow, statusCol], sheet.Cells[headerRow, scoreCol]];
                // Index 0 is the header and index n is Excel row headerRow + n. Cells that no
                // outcome fills stay null, so the assignment clears them.
                var values = new object[dataRows + 1, 3];
                values[0, 0] = HeaderStatus;
                values[0, 1] = HeaderDocument;
                values[0, 2] = HeaderScore;

                foreach (var o in rows)
                {
                    // Example: headerRow 3 and ExcelRow 7 give dataRow 4. Rows outside 1..dataRows
                    // are skipped and receive nothing.
                    int dataRow = o.Row.ExcelRow - headerRow;
                    if (dataRow < 1 || dataRow > dataRows) continue;
                    values[dataRow, 0] = StatusLabel(o);
                    // Rows without an assigned candidate get only a status. Their document and
                    // score cells stay empty, and they are not counted in AnnotatedRowCount.
                    if (o.Assigned?.Candidate != null)
                    {
                        values[dataRow, 1] = SanitizeText(o.Assigned.Candidate.FileName);
                        // The raw score is stored. The "0 %" format applied below multiplies it by
                        // 100 for display, so 0.87 shows as 87 %.
                        values[dataRow, 2] = o.Assigned.Score;
                        result.AnnotatedRowCount++;
                    }
                }

                dataRange = sheet.Range[sheet.Cells[headerRow, statusCol], sheet.Cells[headerRow + dataRows, scoreCol]];
                // Writing the whole block in one assignment uses one interop call instead of one
                // per cell.
                dataRange.Value2 = values;
                macroCompleted = true;

                // En-tetes en gras.
                headerRange.Font.Bold = true;

                // Score en pourcentage.
                scoreRange = sheet.Range[sheet.Cells[headerRow + 1, scoreCol], sheet.Cells[headerRow + dataRows, scoreCol]];
                scoreRange.NumberFormat = "0 %";

                // Couleur de fond par statut sur la cellule Statut de chaque ligne.
                foreach (var o in rows)
                {
                    // The same bounds as the value array apply, so colour is added only to rows
                    // that received a status.
                    if (o.Row.ExcelRow < headerRow + 1 || o.Row.ExcelRow > headerRow + dataRows) continue;
                    int rowIdx = o.Row.ExcelRow;
                    // Each cell is coloured separately. Failures are logged inside ApplyInterior
                    // and do not stop the loop.
                    ApplyInterior(sheet, rowIdx, statusCol, StatusFill(o.Status));
                }

                // Ancres PDF sur les cellules « Document rapproché ».
                var clipsByPdfId = new Dictionary<string, List<PdfClip>>(StringComparer.Ordinal);
                // Cell-to-clip pairs are held back until the clip batches are saved, so that only
                // saved clips get an anchor.
                var anchorsToCommit = new List<(string CellAddress, string ClipId)>();
                foreach (var o in rows)
                {
                    if (o.Row.ExcelRow < headerRow + 1 || o.Row.ExcelRow > headerRow + dataRows) continue;
                    var src = o.Assigned?.Candidate?.Source;
                    // The EmbeddedPdfId comes from the embedding loop above. Rows whose PDF failed
                    // to embed get no anchor.
                    if (src == null || string.IsNullOrEmpty(src.EmbeddedPdfId)) continue;
                    var region = PickRegion(src);
                    // A positive page size is required because BuildClip divides by it.
                    if (region == null || region.PageWidth <= 0f || region.PageHeight <= 0f) continue;

                    int rowIdx = o.Row.ExcelRow;
                    Excel.Range docCell = null;
                    string cellAddress;
                    try
                    {
                        docCell = (Excel.Range)sheet.Cells[rowIdx, docCol];
                        // With the absolute-reference arguments omitted, Excel returns an absolute
                        // A1 address such as $G$7. That address is the key stored on both the clip
                        // and the anchor.
                        cellAddress = docCell.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                        InvoiceClipStyle.Apply(docCell, anchorStyle);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Match doc cell style : {ex.Message}");
                        // If the cell cannot be styled, the row gets no clip. The finally block
                        // still releases docCell.
                        continue;
                    }
                    finally { ReleaseCom(docCell); }

                    // Clips are grouped by PDF id so that each PDF is read and saved once,
                    // whatever number of rows point to it.
                    if (!clipsByPdfId.TryGetValue(src.EmbeddedPdfId, out var list))
                    {
                        list = new List<PdfClip>();
                        clipsByPdfId[src.EmbeddedPdfId] = list;
                    }
                    var clip = BuildClip(region, sample.SheetName, cellAddress, createdBy);
                    list.Add(clip);
                    anchorsToCommit.Add((cellAddress, clip.Id));
                    // The id is recorded for rollback even if its batch later fails to save.
                    createdClipIds.Add(clip.Id);
                }

                foreach (var kv in clipsByPdfId)
                {
                    if (kv.Value.Count == 0) continue;
                    try
                    {
                        // Les clips déjà enregistrés pour ce PDF (extraction, découpes) sont gardés.
                        var existing = pdfService.GetClips(kv.Key);
                        // The clip list already stored for the PDF is read, the new clips are
                        // appended, and the whole list is saved back.
                        existing.AddRange(kv.Value);
                        pdfService.SaveClips(kv.Key, existing);
                        result.LinkCount += kv.Value.Count;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Match SaveClips (pdfId={kv.Key})", ex);
                        // Clips non enregistrés : pas d'ancre vers eux.
                        anchorsToCommit.RemoveAll(a => kv.Value.Exists(c => c.Id == a.ClipId));
                    }
                }

                // Anchors are set after all clip batches have been saved, for the saved clips only.
                // Each failure is only logged, so one bad cell does not stop the others.
                foreach (var a in anchorsToCommit)
                {
                    // Each anchor ties the sheet name and cell address to a clip id.
                    try { pdfService.SetClipAnchor(sample.SheetName, a.CellAddress, a.ClipId); }
                    catch (Exception ex) { Logger.Warn($"Match SetClipAnchor : {ex.Message}"); }
                }

                // AutoFit.
                newColumns = sheet.Range[sheet.Cells[headerRow, statusCol], sheet.Cells[headerRow, scoreCol]].EntireColumn;
                // AutoFit runs on the whole columns, so it also takes into account any existing
                // cells below the sample in those columns.
                try { newColumns.AutoFit(); } catch { /* best effort */ }

                // The finally block below still runs after this return.
                return result;
            }
            catch (Exception ex)
            {
                // If this point is reached before the Value2 write, macroCompleted stays false and
                // Ctrl+Z is not armed, even when the capture succeeded.
                Logger.Error($"MatchSheetWriter.Write failed :: {ex}", null);
                result.Error = ex.Message;
                return result;
            }
            finally
            {
                // Ranges are released before the sheet that produced them, and the sheet is
                // released last.
                ReleaseCom(newColumns);
                ReleaseCom(scoreRange);
                ReleaseCom(headerRange);
                ReleaseCom(dataRange);
                ReleaseCom(block);
                ReleaseCom(sheet);
                try { excel.Calculation = prevCalc; } catch { }
                try { excel.EnableEvents = prevEvents; } catch { }
                try { excel.ScreenUpdating = prevScreenUpdating; } catch { }
                // Setting CutCopyMode to 0 (False) cancels any pending cut or copy marquee.
                try { excel.CutCopyMode = 0; } catch { }

                // Arme Ctrl+Z pour le snapshot capturé, une fois l'écriture effectuée.
                if (undoCaptured && macroCompleted)
                {
                    // Arming happens only after the restore above, and only if the capture
                    // succeeded and the values were written.
                    try { UndoManager.ArmCtrlZForTop(); }
                    catch (Exception ex) { Logger.Warn($"Match ArmCtrlZForTop : {ex.Message}"); }
                }
            }
        }

        /// <summary>
        /// Any status other than Matched or Ambiguous maps to "Non trouvé".
        /// </summary>
        private static string StatusLabel(MatchOutcome o) => o.Status switch
        {
            MatchStatus.Matched => o.ManuallyResolved ? LabelMatchedManual : LabelMatched,
            MatchStatus.Ambiguous => LabelAmbiguous,
            _ => LabelUnmatched
        };

        /// <summary>
        /// The manual-resolution flag does not affect the colour. Matched rows are the same green
        /// whether or not they were checked by hand.
        /// </summary>
        private static System.Drawing.Color StatusFill(MatchStatus status) => status switch
        {
            MatchStatus.Matched => System.Drawing.Color.FromArgb(230, 244, 234),    // vert pâle
            MatchStatus.Ambiguous => System.Drawing.Color.FromArgb(255, 244, 229),   // orange pâle
            _ => System.Drawing.Color.FromArgb(253, 231, 233),                       // rouge pâle
        };

        private static void ApplyInterior(Excel.Worksheet sheet, int row, int col, System.Drawing.Color color)
        {
            Excel.Range cell = null;
            Excel.Interior interior = null;
            try
            {
                cell = (Excel.Range)sheet.Cells[row, col];
                interior = cell.Interior;
                // ColorTranslator.ToOle turns the colour into the OLE integer that Interior.Color
                // takes.
                interior.Color = System.Drawing.ColorTranslator.ToOle(color);
            }
            catch (Exception ex) { Logger.Warn($"Match status color : {ex.Message}"); }
            finally { ReleaseCom(interior); ReleaseCom(cell); }
        }

        /// <summary>Sélectionne la meilleure région du doc OCR pour l'anchor (InvoiceId puis InvoiceTotal puis VendorName).</summary>
        private static InvoiceFieldRegion PickRegion(InvoiceDocument d)
        {
            // The preference order is invoice number, then total, then vendor name. A region
            // without a page size is passed over, in both loops.
            var candidates = new[] { "InvoiceId", "InvoiceTotal", "VendorName" };
            // The first named region with a usable page size wins.
            foreach (var key in candidates)
            {
                var r = d.RegionFor(key);
                if (r != null && r.PageWidth > 0f && r.PageHeight > 0f) return r;
            }
            if (d.Regions != null)
            {
                // The fallback takes the first usable region in the dictionary's enumeration
                // order.
                foreach (var kv in d.Regions)
                {
                    var r = kv.Value;
                    if (r != null && r.PageWidth > 0f && r.PageHeight > 0f) return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Both coordinate forms are stored. The Pct fields are fractions of the page, so X 2 on a
        /// page 8.5 wide gives XPct ≈ 0.235. The "N" format yields a 32-digit hex id with no
        /// hyphens.
        /// </summary>
        private static PdfClip BuildClip(InvoiceFieldRegion region, string sheetName, string cellAddress, string createdBy)
            => new PdfClip
            {
                Id = Guid.NewGuid().ToString("N"),
                Type = "text",
                PageIndex = region.Page,
                Unit = "inch",
                PageWidthIn = region.PageWidth,
                PageHeightIn = region.PageHeight,
                XPct = region.X / region.PageWidth,
                YPct = region.Y / region.PageHeight,
                WPct = region.W / region.PageWidth,
                HPct = region.H / region.PageHeight,
                XIn = region.X,
                YIn = region.Y,
                WIn = region.W,
                HIn = region.H,
                CreatedUtc = DateTime.UtcNow,
                CreatedBy = createdBy,
                SheetName = sheetName,
                CellAddress = cellAddress,
            };

        private static string ResolveCreatedBy()
        {
            // Without a first name the result is null, whatever the last name is. A missing last
            // name leaves only the trimmed first name, because the final Trim removes the trailing
            // space.
            var s = SettingsState.Current;
            if (s == null || string.IsNullOrWhiteSpace(s.UserFirstName)) return null;
            return (s.UserFirstName.Trim() + " " + (s.UserLastName ?? "").Trim()).Trim();
        }

        private static object SanitizeText(object val)
        {
            if (val is string s)
            {
                // Line breaks become spaces so that the file name stays on one line in its cell.
                s = s.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                // Un nom qui commence par = + - @ serait lu comme une formule : l'apostrophe le garde en texte.
                return s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0 ? "'" + s : s;
            }
            // Values that are not strings are returned unchanged.
            return val;
        }

        private static Excel.Worksheet ResolveSheet(Excel.Application app, string name)
        {
            Excel.Workbook wb = null;
            Excel.Sheets sheets = null;
            try
            {
                // Only the active workbook is searched, and sheet names are compared
                // case-insensitively.
                wb = app.ActiveWorkbook;
                if (wb == null) return null;
                sheets = wb.Worksheets;
                for (int i = 1; i <= sheets.Count; i++)
                {
                    var s = sheets[i] as Excel.Worksheet;
                    if (s != null)
                    {
                        // The matching sheet is not released here. The caller owns it and releases
                        // it in its finally block.
                        if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                            return s;
                        // Each non-matching sheet is released as soon as it has been checked.
                        ReleaseCom(s);
                    }
                }
                // If no sheet of the active workbook has that name (renamed, deleted), null is
                // returned and the caller reports the sheet as not found.
                return null;
            }
            catch
            {
                // Any interop failure during the search is reported as sheet not found.
                return null;
            }
            finally
            {
                ReleaseCom(sheets);
                ReleaseCom(wb);
            }
        }

        private static void ReleaseCom(object o)
        {
            // Non-COM objects and null are ignored. FinalReleaseComObject drops every reference
            // the runtime wrapper holds, and a failure while doing so is swallowed.
            if (o != null && Marshal.IsComObject(o))
            {
                try { Marshal.FinalReleaseComObject(o); } catch { }
            }
        }
    }
}
