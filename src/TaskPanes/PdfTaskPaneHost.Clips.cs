using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Models;
using FenlaLor.Services;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace FenlaLor.TaskPanes
{
    public sealed partial class PdfTaskPaneHost
    {
        private void CoreWebView2_WebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); }
            catch (Exception ex) { Logger.Error("PdfTaskPane WebMessageReceived failed", ex); return; }
            OnWebMessage(msg);
        }

        // Message posté par le viewer (window.chrome.webview.postMessage), aiguillé d'après son préfixe.
        internal void OnWebMessage(string msg)
        {
            try
            {
                if (string.IsNullOrEmpty(msg)) return;
                if (msg.StartsWith("cliprect:", StringComparison.Ordinal))
                    OnClipRect(msg.Substring("cliprect:".Length));
                else if (msg.StartsWith("clipupdate:", StringComparison.Ordinal))
                    OnClipUpdate(msg.Substring("clipupdate:".Length));
                else if (msg.StartsWith("clipdelete:", StringComparison.Ordinal))
                    OnClipDelete(msg.Substring("clipdelete:".Length));
                else if (msg.StartsWith("clipmode:", StringComparison.Ordinal))
                    OnClipMode(msg.Substring("clipmode:".Length));
                else if (msg.StartsWith("clipreview:", StringComparison.Ordinal))
                    OnClipReview(msg.Substring("clipreview:".Length));
                else if (msg.StartsWith("clipcomment:", StringComparison.Ordinal))
                    OnClipComment(msg.Substring("clipcomment:".Length));
                else if (msg.StartsWith("cliprot:", StringComparison.Ordinal))
                    OnClipRotation(msg.Substring("cliprot:".Length));
                else if (string.Equals(msg, "clipblur", StringComparison.Ordinal))
                    // Blur d'un input du popup : on rend le focus au workbook via
                    // Excel.Application.Activate() côté VSTO. Sur Excel Desktop, le
                    // focus fenêtre Win32 (WebView2 hôte) ne suffit pas à réactiver
                    // le ribbon — seul un appel à l'application le fait.
                    ReturnFocusToExcel();
                else if (string.Equals(msg, "rendered", StringComparison.Ordinal))
                    // Le viewer vient de (re)construire le document (switch de PDF).
                    // Si une recherche différée attend (clic issu d'une cellule d'un
                    // autre PDF), elle ne peut partir qu'APRÈS ce rendu.
                    TryRunPendingSearch();
                else if (msg.StartsWith("clip:", StringComparison.Ordinal))
                    OnClip(msg.Substring("clip:".Length));
            }
            catch (Exception ex)
            {
                // A message that fails is logged and dropped, so the WebView2 event handler never
                // throws back to the host.
                Logger.Error("PdfTaskPane WebMessageReceived failed", ex);
            }
        }

        private void OnClipRect(string json)
        {
            PdfClip clip;
            try { clip = JsonConvert.DeserializeObject<PdfClip>(json); }
            catch (Exception ex) { Logger.Error("OnClipRect : JSON invalide", ex); return; }
            if (clip == null) return;
            if (string.IsNullOrEmpty(clip.Id))
                clip.Id = Guid.NewGuid().ToString("N");
            clip.CreatedUtc = DateTime.UtcNow;
            // Auteur : l'utilisateur courant (paramètres) est le créateur du clip.
            var settings = SettingsState.Current;
            // With no first name the author stays null; a last name alone is never used. Example:
            // "Anne " and null give "Anne".
            clip.CreatedBy = string.IsNullOrWhiteSpace(settings.UserFirstName)
                ? null
                : (settings.UserFirstName.Trim() + " " + (settings.UserLastName ?? "").Trim()).Trim();

            var selected = _combo.SelectedItem as EmbeddedPdfInfo;
            var pdfId = selected?.Id;
            // Without a selected PDF nothing is written or saved, even though the clip already has
            // an Id and author.
            if (string.IsNullOrEmpty(pdfId)) return;

            // Le clip « somme » précédent est clos dès qu'une nouvelle
            // sélection arrive : si la sélection est restée sur sa
            // cellule-titre, elle avance d'une ligne.
            FinalizePendingSumIfAny();

            // Clip tableau : l'extraction renvoie la GRILLE (noms de colonnes +
            // valeurs). Sans OCR exploitable → null → aucun bloc, aucun
            // séparateur (invariant non-destructif).
            if (IsTableClip(clip))
            {
                // Listes de séparateurs vides = absence de séparateurs : les
                // séparateurs automatiques de l'extraction les remplaceront.
                if (clip.RowSeparators != null && clip.RowSeparators.Count == 0)
                    clip.RowSeparators = null;
                if (clip.ColSeparators != null && clip.ColSeparators.Count == 0)
                    clip.ColSeparators = null;
                WriteTableToActiveCellAndLink(pdfId, clip);
            }
            else
            {
                var clipValue = ComputeClipValue(pdfId, clip);
                WriteToActiveCellAndLink(pdfId, clip, clipValue);
            }
            // Persistence runs after the cell write, because the write fills in SheetName,
            // CellAddress and, for tables, the separators and dimensions that are saved with the
            // clip.
            try { _service.AddClip(pdfId, clip); }
            catch (Exception ex) { Logger.Error("OnClipRect : persistance du clip échouée", ex); }

            // Viewer : les séparateurs du tableau sont poussés APRÈS la
            // persistance, pour qu'aucun état stale du store n'écrase le push.
            if (IsTableClip(clip)) PushClipSeparatorsToViewer(clip);

            PushClipMetaToViewer(clip);
        }

        // Extrait le texte du clip via l'OCR + géométrie. Économe
        // en CPU : une seule lecture disque du store, pas de Docupipe / LLM.
        // null → la page n'a pas été scannée : l'écriture de la valeur est
        // alors ignorée (le clip est tout de même persisté).
        private string ExtractClipText(string pdfId, PdfClip clip)
        {
            if (string.IsNullOrEmpty(pdfId)) return null;
            try
            {
                var doc = _service.GetOcr(pdfId);
                // An OCR document with no match gives an empty string rather than null, so null
                // means only that there is no OCR or the match failed.
                return doc == null ? null : (OcrClipMatcher.ExtractText(doc, clip) ?? string.Empty);
            }
            catch (Exception ex) { Logger.Error("ExtractClipText : rapprochement OCR échoué", ex); return null; }
        }

        // Texte du clip → valeur à poser en cellule
        // liée, ou null (pas de valeur exploitable). Le clip est étanche au
        // retour ligne : pas de saut de ligne OCR sur la valeur écrite.
        // « sum » : pas de nombre reconstitué, mais une FORMULE
        // =P1+P2+…
        private object ComputeClipValue(string pdfId, PdfClip clip)
        {
            if (string.Equals(clip?.Type, "sum", StringComparison.Ordinal))
            {
                var texts = ExtractSumClipTexts(pdfId, clip);
                if (texts == null) return null;
                // Zone texts are joined with line breaks so numbers from separate rectangles stay
                // apart when parsed.
                var joined = string.Join("\n", texts);
                if (!SumClipParser.TryParseNumbersLenient(joined, out var nums, out var ignored))
                {
                    Logger.Info("SumClip: aucun nombre dans la zone, texte OCR='" + joined.Replace("\r", "").Replace("\n", "\\n") + "'.");
                    return null;
                }
                // Invariant culture keeps the decimal point in the formula whatever the Excel
                // locale. Example: 12.5 and 3 give "=12.5+3".
                var formula = "=" + string.Join("+",
                    nums.Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                Logger.Info("SumClip: texte OCR='" + joined.Replace("\r", "").Replace("\n", "\\n")
                    + "' → " + formula
                    + (ignored > 0 ? " (" + ignored + " jeton(s) texte ignoré(s))" : ""));
                return formula;
            }
            // Line breaks become spaces so a multi-line zone lands as one line in the cell. A null
            // from a page without OCR is passed on and nothing is written.
            return ExtractClipText(pdfId, clip)?.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        }

        // Texte de TOUS les rectangles d'un clip « somme » :
        // rect principal puis extraRects, dans l'ordre. null si l'OCR est
        // absent ou si GetOcr/extract plante. Tous les autres types
        // conservent le rectangle unique (ExtractClipText ci-dessus).
        private List<string> ExtractSumClipTexts(string pdfId, PdfClip clip)
        {
            if (string.IsNullOrEmpty(pdfId) || clip == null) return null;
            OcrDocument doc;
            try { doc = _service.GetOcr(pdfId); }
            catch (Exception ex) { Logger.Error("ExtractSumClipTexts : GetOcr échoué", ex); return null; }
            if (doc == null) return null;

            var texts = new List<string>();
            // If any rectangle fails the whole list is null, so a sum is never built from only
            // some of its zones.
            try { texts.Add(OcrClipMatcher.ExtractText(doc, clip) ?? string.Empty); }
            catch (Exception ex) { Logger.Error("ExtractSumClipTexts : rect principal", ex); return null; }

            if (clip.ExtraRects != null)
            {
                foreach (var extra in clip.ExtraRects)
                {
                    // Null entries are skipped, so texts may have fewer items than there are
                    // rectangles.
                    if (extra == null) continue;
                    // Wrap en PdfClip transient pour réutiliser OcrClipMatcher
                    // tel quel.
                    var view = new PdfClip
                    {
                        PageIndex = extra.PageIndex,
                        PageWidthIn = extra.PageWidthIn, PageHeightIn = extra.PageHeightIn,
                        XPct = extra.XPct, YPct = extra.YPct, WPct = extra.WPct, HPct = extra.HPct,
                        XIn = extra.XIn, YIn = extra.YIn, WIn = extra.WIn, HIn = extra.HIn
                    };
                    try { texts.Add(OcrClipMatcher.ExtractText(doc, view) ?? string.Empty); }
                    catch (Exception ex) { Logger.Error("ExtractSumClipTexts : zone additionnelle", ex); return null; }
                }
            }
            return texts;
        }

        private static bool IsSumClip(PdfClip clip)
            => string.Equals(clip?.Type, "sum", StringComparison.Ordinal);

        private static bool IsTableClip(PdfClip clip)
            => string.Equals(clip?.Type, "table", StringComparison.Ordinal);

        // Géométrie identique (mêmes flottants : c'est la MÊME sélection renvoyée
        // par le popup) → c'est un simple déplacement de sélection, pas un changement
        // de géométrie : on n'efface pas la cible tant que l'extraction n'a pas réussi.
        private static bool ClipsAreSame(PdfClip a, PdfClip b)
        {
            // Two nulls count as the same clip; one null against a clip does not.
            if (a == null || b == null) return a == b;
            if (a.PageIndex != b.PageIndex) return false;
            // Tolérance serrée : la répétition exacte de la MÊME sélection
            // reproduit les % à l'identique (une ré-édition produit des écarts bien
            // supérieurs à 1e-5). 1e-3 faisait considérer « identiques » deux clips de
            // GÉOMÉTRIE distincte — un rectangle plus petit écrasait le bloc de l'autre
            // au lieu d'être ajouté à la suite.
            if (Math.Abs(a.XPct - b.XPct) > 1e-5f || Math.Abs(a.YPct - b.YPct) > 1e-5f
                || Math.Abs(a.WPct - b.WPct) > 1e-5f || Math.Abs(a.HPct - b.HPct) > 1e-5f) return false;
            if (string.Equals(a.Type, "table", StringComparison.Ordinal))
            {
                // Mêmes flottants dans la même séquence (canvas déterministe, cf.
                // gardes 100px + zoom non collant du popup) → égalité stricte.
                if (!SeqEquals(a.ColSeparators, b.ColSeparators)) return false;
                if (!SeqEquals(a.RowSeparators, b.RowSeparators)) return false;
            }
            if (string.Equals(a.Type, "sum", StringComparison.Ordinal))
            {
                // Comparer ExtraRects rend le clip
                // « même position » déterministe. Sans ça, re-dessiner un
                // rectangle identique à un clip sum existant suivi d'un clip
                // DISTINCT écrasait l'existant (le second passait pour un move
                // pur). Avec ExtraRects compté et comparé, un clip à plusieurs
                // rectangles ne se confond plus avec un clip à rectangle unique.
                int aCount = a.ExtraRects?.Count ?? 0;
                int bCount = b.ExtraRects?.Count ?? 0;
                if (aCount != bCount) return false;
                for (int i = 0; i < aCount; i++)
                {
                    var ra = a.ExtraRects[i];
                    var rb = b.ExtraRects[i];
                    // A null entry equals only a null entry at the same position.
                    if (ra == null || rb == null) { if (!ReferenceEquals(ra, rb)) return false; continue; }
                    if (ra.PageIndex != rb.PageIndex) return false;
                    if (Math.Abs(ra.XPct - rb.XPct) > 1e-5f || Math.Abs(ra.YPct - rb.YPct) > 1e-5f
                        || Math.Abs(ra.WPct - rb.WPct) > 1e-5f || Math.Abs(ra.HPct - rb.HPct) > 1e-5f)
                        return false;
                }
            }
            return true;
        }

        private static bool SeqEquals(List<float> a, List<float> b)
        {
            // A null list and an empty list both count as zero separators and compare equal.
            int ca = a?.Count ?? 0, cb = b?.Count ?? 0;
            if (ca != cb) return false;
            for (int i = 0; i < ca; i++)
                if (Math.Abs(a[i] - b[i]) > 1e-5f) return false;
            return true;
        }

        private void WriteToActiveCellAndLink(string pdfId, PdfClip clip, object value)
        {
            if (value == null) return;
            var app = Globals.ThisAddIn.Application;
            Range firstCell = null;
            Worksheet targetSheet = null;
            try
            {
                firstCell = ResolveFirstCell(app);
                // When no cell is resolved the clip keeps no sheet or address, yet the caller
                // still persists it.
                if (firstCell == null) return;    // aucune cellule active jugée légitime via la carte

                targetSheet = firstCell.Worksheet;
                clip.SheetName = targetSheet.Name;
                clip.CellAddress = firstCell.get_Address(
                    RowAbsolute: Missing.Value, ColumnAbsolute: Missing.Value,
                    ReferenceStyle: XlReferenceStyle.xlA1,
                    External: Missing.Value, RelativeTo: Missing.Value);

                // Nom workbook-scope pointant sur la cellule du clip.
                _service.SetClipAnchor(clip.SheetName, clip.CellAddress, clip.Id);

                var isSum = IsSumClip(clip);
                // The callback receives the clip Id before the clip is saved; it runs only when
                // the user undoes, by which time the clip is in the store.
                var undo = BuildClipCreationUndoCallback(pdfId, clip.Id);
                WriteValueUndoable(app, firstCell, value,
                    isSum ? _clipFillSum : _clipFill, isSum ? _clipBorderSum : _clipBorder,
                    isSum, undo);
                if (isSum)
                    _pendingSumComposition = clip;
                else
                    MoveSelectionBelow(app, firstCell);
            }
            catch (Exception ex) { Logger.Error("WriteToActiveCellAndLink échec", ex); }
            finally { ReleaseCom(targetSheet); ReleaseCom(firstCell); }
        }

        // Clip « somme » en attente : si la sélection est toujours sur sa
        // cellule-titre, elle avance juste en dessous.
        private void FinalizePendingSumIfAny()
        {
            var pending = _pendingSumComposition;
            if (pending == null) return;
            _pendingSumComposition = null;
            if (string.IsNullOrEmpty(pending.SheetName) || string.IsNullOrEmpty(pending.CellAddress))
                return;

            var app = Globals.ThisAddIn.Application;
            Workbook wb = null;
            Worksheet ws = null;
            Range sumHead = null;
            Range curCell = null;
            Worksheet curSheet = null;
            Range after = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null) return;
                // If the sheet was renamed or removed the lookup throws and is logged as a
                // warning; the pending sum has already been cleared either way.
                ws = wb.Sheets[pending.SheetName] as Worksheet;
                if (ws == null) return;
                sumHead = ws.Range[pending.CellAddress];

                curCell = ResolveFirstCell(app);
                if (curCell == null) return;

                curSheet = curCell.Worksheet;
                bool onSumHead = curSheet != null
                    && string.Equals(curSheet.Name, pending.SheetName, StringComparison.Ordinal)
                    && curCell.Row == sumHead.Row && curCell.Column == sumHead.Column;
                // The selection moves only if the user is still on the sum cell; if they moved
                // elsewhere, it is left where they put it.
                if (!onSumHead) return;

                after = sumHead.get_Offset(1, 0);
                after.Select();
            }
            catch (Exception ex) { Logger.Warn($"FinalizePendingSumIfAny : {ex.Message}"); }
            finally { ReleaseCom(after); ReleaseCom(curSheet); ReleaseCom(curCell); ReleaseCom(sumHead); ReleaseCom(ws); ReleaseCom(wb); }
        }

        // Avance visuelle de la sélection sous la cellule qui vient d'être écrite
        // (saisie continue).
        private static void MoveSelectionBelow(Application app, Range written)
        {
            Range next = null;
            try
            {
                next = written.get_Offset(1, 0); next.Select();
            }
            catch (Exception ex) { Logger.Warn($"MoveSelectionBelow : {ex.Message}"); }
            finally { ReleaseCom(next); }
        }

        // Réécrit la valeur d'un clip déjà lié dans sa cellule (feuille + adresse
        // mémorisées), avec les couleurs de son type.
        private void RewriteLinkedCell(PdfClip clip, object value, Action postRestore = null)
        {
            if (clip == null || value == null) return;
            if (string.IsNullOrEmpty(clip.SheetName) || string.IsNullOrEmpty(clip.CellAddress)) return;

            var app = Globals.ThisAddIn.Application;
            Workbook wb = null;
            Worksheet ws = null;
            Range tgt = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null) return;
                ws = wb.Sheets[clip.SheetName] as Worksheet;
                if (ws == null) return;
                tgt = ws.Range[clip.CellAddress];
                var isSum = IsSumClip(clip);
                WriteValueUndoable(app, tgt, value,
                    isSum ? _clipFillSum : _clipFill, isSum ? _clipBorderSum : _clipBorder,
                    isSum, postRestore);
            }
            catch (Exception ex) { Logger.Error("RewriteLinkedCell échec", ex); }
            finally { ReleaseCom(tgt); ReleaseCom(ws); ReleaseCom(wb); }
        }

        // Pose le bloc d'un clip tableau à la cellule active et le lie.
        // La grille vient de l'OCR + géométrie ; sans grille exploitable, rien
        // n'est écrit.
        private void WriteTableToActiveCellAndLink(string pdfId, PdfClip clip)
        {
            var table = ExtractClipTable(pdfId, clip);
            // A grid with zero rows or columns is treated like missing OCR: no block, no
            // separators, no anchor.
            if (table == null || table.Rows == 0 || table.Cols == 0)
            {
                Logger.Info($"TableClip: extraction vide (result={(table == null ? "null" : $"{table.Rows}x{table.Cols}")}) — OCR absent ou zone sans mot. Aucun bloc/séparateur.");
                return;
            }

            // Séparateurs automatiques dans le clip (persistés avec le clip).
            if (clip.ColSeparators == null) clip.ColSeparators = new List<float>(table.ColSeparators);
            if (clip.RowSeparators == null) clip.RowSeparators = new List<float>(table.RowSeparators);

            Logger.Info($"TableClip: bloc {table.Rows}x{table.Cols}, séparateurs auto col={clip.ColSeparators.Count} row={clip.RowSeparators.Count}.");

            var app = Globals.ThisAddIn.Application;
            Range firstCell = null;
            Worksheet targetSheet = null;
            try
            {
                firstCell = ResolveFirstCell(app);
                if (firstCell == null) return;

                targetSheet = firstCell.Worksheet;
                clip.SheetName = targetSheet.Name;
                clip.CellAddress = firstCell.get_Address(
                    RowAbsolute: Missing.Value, ColumnAbsolute: Missing.Value,
                    ReferenceStyle: XlReferenceStyle.xlA1,
                    External: Missing.Value, RelativeTo: Missing.Value);
                // Ancre du tableau : nom pointant sur sa cellule top-left.
                _service.SetClipAnchor(clip.SheetName, clip.CellAddress, clip.Id);

                // Pose atomique du BLOC entier (jamais un écrasé sans l'autre).
                var undo = BuildClipCreationUndoCallback(pdfId, clip.Id);
                WriteTableUndoable(app, targetSheet, firstCell, 0, 0, table.Cells,
                    _clipFillTable, _clipBorderTable, undo);

                clip.TableRows = table.Rows;
                clip.TableCols = table.Cols;
                // The move goes by the row count of the block, so the next entry starts right
                // below the whole table.
                MoveSelectionToBelow(app, firstCell, table.Rows);
            }
            catch (Exception ex) { Logger.Error("WriteTableToActiveCellAndLink échec", ex); }
            finally { ReleaseCom(targetSheet); ReleaseCom(firstCell); }
        }

        // Réécriture liée d'un tableau : ré-extrait depuis le PDF courant et
        // écrit la nouvelle grille à la place de l'ancienne.
        private void RewriteLinkedTable(string pdfId, PdfClip clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.SheetName) || string.IsNullOrEmpty(clip.CellAddress)) return;
            var table = ExtractClipTable(pdfId, clip);
            // A null or empty table leaves the existing block and its stored dimensions untouched,
            // so a later rewrite still clears the whole old block.
            if (table == null || table.Rows == 0 || table.Cols == 0) return;

            var app = Globals.ThisAddIn.Application;
            Workbook wb = null;
            Worksheet ws = null;
            Range tgt = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null) return;
                ws = wb.Sheets[clip.SheetName] as Worksheet;
                if (ws == null) return;
                tgt = ws.Range[clip.CellAddress];
                // The old dimensions are passed so cells of a larger previous grid get cleared.
                // Unlike a fresh insertion, no creation-undo callback is given, so undoing a
                // rewrite does not remove the clip.
                WriteTableUndoable(app, ws, tgt, clip.TableRows, clip.TableCols, table.Cells,
                    _clipFillTable, _clipBorderTable);
                // The new dimensions are stored only after the write, because the next rewrite
                // needs them as the old grid to clean up.
                clip.TableRows = table.Rows;
                clip.TableCols = table.Cols;
                // Persiste les dims mises à jour (le ré-écrit peut différer du deserialize initial).
                try { _service.SaveClips(pdfId, MergeClipInList(pdfId, clip)); }
                catch (Exception ex) { Logger.Warn("RewriteLinkedTable : persistance dims échouée : " + ex.Message); }
            }
            catch (Exception ex) { Logger.Error("RewriteLinkedTable échec", ex); }
            finally { ReleaseCom(tgt); ReleaseCom(ws); ReleaseCom(wb); }
        }

        // Met à jour dans la liste des clips l'entrée dont l'Id correspond à `updated`.
        private List<PdfClip> MergeClipInList(string pdfId, PdfClip updated)
        {
            var all = _service.GetClips(pdfId);
            var idx = all.FindIndex(c => c.Id == updated.Id);
            // An Id not yet in the store is added at the end rather than dropped.
            if (idx >= 0) all[idx] = updated; else all.Add(updated);
            return all;
        }

        private OcrTableResult ExtractClipTable(string pdfId, PdfClip clip)
        {
            if (string.IsNullOrEmpty(pdfId)) return null;
            try
            {
                var doc = _service.GetOcr(pdfId);
                return doc == null ? null : OcrTableMatcher.Extract(doc, clip);
            }
            catch (Exception ex) { Logger.Error("ExtractClipTable : rapprochement OCR échoué", ex); return null; }
        }

        // Pose UNDOABLE d'un bloc tableau. Capture la gamme
        // [topLeft, bottom-right de la nouvelle grille] AVANT l'écriture,
        // pousse la vue snapshot, ArmCtrlZForTop au succès → un Ctrl+Z
        // direct efface le tableau (correction d'oubli).
        // oldRows/oldCols 0/0 = pose fraîche (statut nu). Écrit AVANT
        // d'effacer les cellules excédentaires de l'ancienne grille.
        private static void WriteTableUndoable(Application app, Worksheet ws, Range topLeft,
            int oldRows, int oldCols, string[,] cells, Color fill, Color border,
            Action postRestore = null)
        {
            int rows = cells.GetLength(0), cols = cells.GetLength(1);
            // An empty grid writes nothing and pushes no snapshot, so no undo entry is created for
            // it.
            if (rows == 0 || cols == 0) return;
            // The span is the larger of the old and new dimensions in each direction, so one
            // rectangle holds every cell this call may write or clear.
            int spanRows = Math.Max(rows, oldRows);
            int spanCols = Math.Max(cols, oldCols);

            var prevCalc = app.Calculation;
            var prevEvents = app.EnableEvents;
            var prevScreen = app.ScreenUpdating;
            bool pushed = false;
            Range cleanupRange = null, blockRange = null;
            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                // Events, recalculation and repaint are suspended for the cell-by-cell loop so
                // each write does not fire handlers or recompute the sheet.
                app.Calculation = XlCalculation.xlCalculationManual;
                // cleanupRange couvre les deux scopes (nouvelle grille + ancienne
                // grille pour cleanup) pour la capture UndoManager — un seul
                // snapshot stable, plus simple à restaurer.
                {
                    var cleanupBR = topLeft.get_Offset(spanRows - 1, spanCols - 1);
                    try { cleanupRange = ws.Range[topLeft, cleanupBR]; }
                    finally { ReleaseCom(cleanupBR); }
                }
                // The snapshot is taken before any cell is touched and covers the union of old and
                // new grids. Example: old 5x3, new 3x4 gives a 5x4 capture, so undo restores both
                // the new cells and the trimmed ones.
                pushed = UndoManager.TryCapture("Insertion table", cleanupRange,
                    SnapshotScope.Formula | SnapshotScope.InteriorColor | SnapshotScope.Border,
                    out _, postRestore);

                // Bloc nouveau : value + interior + border via blockRange.
                var blockBR = topLeft.get_Offset(rows - 1, cols - 1);
                try { blockRange = ws.Range[topLeft, blockBR]; }
                finally { ReleaseCom(blockBR); }
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        Range cr = null;
                        try
                        {
                            // Excel cell indexes start at 1, so the zero-based grid position is
                            // shifted by one.
                            cr = (Range)blockRange.Cells[r + 1, c + 1];
                            WriteCellTyped(cr, cells[r, c]);
                        }
                        finally { ReleaseCom(cr); }
                    }
                blockRange.Interior.Color = ColorTranslator.ToOle(fill);
                ApplyTableBorders(blockRange, border);

                // Cleanup des anciennes cellules au-delà de la nouvelle grille
                // (cas oldRows>rows ou oldCols>cols).
                if (oldRows > rows || oldCols > cols)
                    ClearStaleCells(ws, topLeft, oldRows, oldCols, rows, cols);
            }
            catch (Exception ex)
            {
                Logger.Error("WriteTableUndoable : écriture échouée", ex);
                // Rollback du snapshot qu'on vient de pousser (restaure l'ancien état).
                if (pushed)
                {
                    // Failure undoes the partial write straight away by restoring and dropping the
                    // snapshot just pushed, so the grid never stays half written.
                    UndoManager.PopAndRestore(out _);
                    pushed = false;
                }
            }
            finally
            {
                ReleaseCom(blockRange);
                ReleaseCom(cleanupRange);
                app.ScreenUpdating = prevScreen;
                app.EnableEvents = prevEvents;
                // Restores are done here rather than after each step, so an exception anywhere in
                // the write still leaves the user's calculation, events and screen updating as
                // they were.
                app.Calculation = prevCalc;
                // The shortcut is armed only once the write succeeded: on failure the snapshot was
                // already popped and pushed reset to false, so Ctrl+Z is never bound to a stale
                // entry.
                if (pushed) UndoManager.ArmCtrlZForTop();
            }
        }

        // Écriture typée d'une cellule — Value2 reçoit un
        // double si le texte est un nombre ; sinon une chaîne = texte ;
        // null = cellule vide.
        private static void WriteCellTyped(Range cell, string text)
        {
            // A null grid entry empties the cell rather than leaving the old value in place.
            if (text == null) { cell.Value2 = string.Empty; return; }
            double num;
            if (SumClipParser.TryParseSingleNumber(text, out num)) cell.Value2 = num;
            else cell.Value2 = text;
        }

        // Tous les borders du bloc en couleur accent
        // fine, indexes xlEdge* (extérieur) + xlInsideVertical (grille verticale)
        // + xlInsideHorizontal (grille horizontale). Sans ça : grille invisible
        // tant que la couleur Interior ne matérialise pas visuellement la frontière.
        private static void ApplyTableBorders(Range block, Color color)
        {
            int ole = ColorTranslator.ToOle(color);
            Borders borders = null;
            try
            {
                borders = block.Borders;
                foreach (var idx in new[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop,
                    XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight,
                    XlBordersIndex.xlInsideVertical, XlBordersIndex.xlInsideHorizontal })
                {
                    Border b = null;
                    try
                    {
                        b = borders[idx];
                        b.LineStyle = XlLineStyle.xlContinuous;
                        b.Weight = XlBorderWeight.xlThin;
                        b.Color = ole;
                    }
                    catch { }
                    finally { ReleaseCom(b); }
                }
            }
            finally { ReleaseCom(borders); }
        }

        // Efface l'ancienne grille au-delà de la nouvelle
        // région (cas oldRows>rows ou oldCols>cols). Le snapshot UndoManager
        // est posé AVANT cet appel par WriteTableUndoable.
        private static void ClearStaleCells(Worksheet ws, Range topLeft, int oldRows, int oldCols, int newRows, int newCols)
        {
            // Cellules colonne au-delà du bloc nouveau (même rows).
            for (int r = 0; r < Math.Min(oldRows, newRows); r++)
                for (int c = newCols; c < oldCols; c++)
                    ClearCellAt(ws, topLeft, r, c);
            // Cellules ligne au-delà du bloc nouveau (rows excédentaires).
            for (int r = newRows; r < oldRows; r++)
                for (int c = 0; c < oldCols; c++)
                    ClearCellAt(ws, topLeft, r, c);
        }

        // Avance visuelle sous le BLOC entier (toujours ≥ 1 ligne même pour
        // un bloc à une seule ligne).
        private static void MoveSelectionToBelow(Application app, Range topLeft, int rows)
        {
            Range next = null;
            try { next = topLeft.get_Offset(rows, 0); next.Select(); }
            catch (Exception ex) { Logger.Warn($"MoveSelectionToBelow : {ex.Message}"); }
            finally { ReleaseCom(next); }
        }

        // Construit le callback appelé après restauration de la cellule
        // destination lors d'un undo de pose de clip (création). Il :
        //   1. retire le clip du store (SaveClips) ;
        //   2. supprime son name anchor (DeleteClipAnchor) ;
        //   3. retire le clip du viewer (RemoveClipFromViewer).
        // Oublier 2 ou 3 lègue un anchor ou un dessin orphelin après l'undo.
        // Chaque étape est isolée : l'échec de l'une n'empêche pas les autres.
        private Action BuildClipCreationUndoCallback(string pdfId, string clipId)
        {
            if (string.IsNullOrEmpty(pdfId) || string.IsNullOrEmpty(clipId)) return null;
            // The service is captured here because the callback may run after the pane has been
            // closed.
            var service = _service;  // capture pour rester utilisable post-Close()
            return () =>
            {
                try
                {
                    var clips = service.GetClips(pdfId);
                    // SaveClips runs only when a clip was actually removed, so an undo after the
                    // clip is gone leaves the store alone.
                    if (clips.RemoveAll(c => string.Equals(c?.Id, clipId, StringComparison.Ordinal)) > 0)
                        service.SaveClips(pdfId, clips);
                }
                catch (Exception ex) { Logger.Warn($"ClipCreationUndo : retrait du store échoué : {ex.Message}"); }
                try { service.DeleteClipAnchor(clipId); }
                catch (Exception ex) { Logger.Warn($"ClipCreationUndo : suppression Name échouée : {ex.Message}"); }
                try { RemoveClipFromViewer(pdfId, clipId); }
                catch (Exception ex) { Logger.Warn($"ClipCreationUndo : retrait viewer échoué : {ex.Message}"); }
            };
        }
    }
}
