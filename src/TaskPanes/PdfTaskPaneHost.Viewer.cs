using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Models;
using FenlaLor.Services;

namespace FenlaLor.TaskPanes
{
    public sealed partial class PdfTaskPaneHost : UserControl
    {
        /// <summary>
        /// Commentaire saisi dans le viewer : ajouté au clip (auteur + horodatage), persisté,
        /// puis la liste complète des commentaires est renvoyée au viewer.
        /// </summary>
        private void OnClipComment(string json)
        {
            // Both ids stay unassigned until the payload parses; a malformed payload is logged and
            // dropped, so nothing is saved and the viewer is not updated.
            string clipId;
            string newText;
            try
            {
                var payload = JObject.Parse(json);
                clipId  = (string)payload["clipId"];
                newText = (string)payload["text"];
            }
            catch (Exception ex)
            {
                Logger.Error("OnClipComment : JSON invalide", ex);
                return;
            }
            // A missing clip id or a blank comment is ignored silently, so empty comments are
            // never stored.
            if (string.IsNullOrEmpty(clipId) || string.IsNullOrWhiteSpace(newText)) return;

            // Comments always go to the PDF selected in the combo; with nothing selected the
            // comment is discarded.
            string pdfId = (_combo.SelectedItem as EmbeddedPdfInfo)?.Id;
            if (string.IsNullOrEmpty(pdfId)) return;

            try
            {
                var clips = _service.GetClips(pdfId);
                // The clip list is reloaded from the service on every comment, so the comment is
                // appended to the stored state and the whole list is saved back.
                int idx = clips.FindIndex(c => c.Id == clipId);
                if (idx < 0) return;

                // L'auteur vient du réglage prénom/nom de l'utilisateur, l'horodatage est posé ici,
                // au moment de l'ajout.
                var s = SettingsState.Current;
                // With no first name the author is null; with a first name and no last name the
                // trailing space is trimmed, so "Anne" plus null gives "Anne".
                string author = string.IsNullOrWhiteSpace(s.UserFirstName)
                    ? null : (s.UserFirstName.Trim() + " " + (s.UserLastName ?? "").Trim()).Trim();
                (clips[idx].Comments ?? (clips[idx].Comments = new List<PdfClipComment>()))
                    .Add(new PdfClipComment { Author = author, Utc = DateTime.UtcNow, Text = newText.Trim() });
                _service.SaveClips(pdfId, clips);

                // Rafraîchit directement la fiche du viewer (sans recharger tout le document)
                // avec la liste complète (datée + auteur).
                if (_webReady)
                {
                    // The full comment list is sent, not only the new entry, so the viewer can
                    // replace its list outright.
                    string cjson = JsonConvert.SerializeObject(clips[idx].Comments);
                    // The id is serialized as a JSON string literal, so quotes or backslashes in
                    // it cannot break the generated script.
                    string idlit = JsonConvert.SerializeObject(clipId);
                    // The guard on window.updateClipComments keeps the call harmless when the
                    // loaded page does not define that function.
                    _webView.CoreWebView2.ExecuteScriptAsync("window.updateClipComments&&window.updateClipComments(" + idlit + "," + cjson + ")");
                }
            }
            catch (Exception ex) { Logger.Error("OnClipComment : persistance échouée", ex); }
        }

        /// <summary>
        /// Pousse les séparateurs géométriques d'un clip (colonnes et lignes) au viewer, sans rechargement.
        /// </summary>
        private void PushClipSeparatorsToViewer(PdfClip clip)
        {
            // This early return is logged, unlike the metadata push, so skipped separator updates
            // show up in the log.
            if (!_webReady || clip == null || string.IsNullOrEmpty(clip.Id))
            {
                Logger.Info(string.Format("PushClipSeparatorsToViewer: skip (webReady={0}, clip={1}).",
                    _webReady, clip == null ? "null" : clip.Id));
                return;
            }
            try
            {
                // Null separator lists go out as empty arrays, so the viewer always receives
                // arrays and clears stale separators.
                string json = JsonConvert.SerializeObject(new
                {
                    id            = clip.Id,
                    colSeparators = clip.ColSeparators ?? new List<float>(),
                    rowSeparators = clip.RowSeparators ?? new List<float>()
                });
                Logger.Info(string.Format("PushClipSeparatorsToViewer: envoi col={0} row={1} pour clip {2}.",
                    clip.ColSeparators?.Count ?? 0, clip.RowSeparators?.Count ?? 0, clip.Id));
                _webView.CoreWebView2.ExecuteScriptAsync("window.refreshClipSeparators&&window.refreshClipSeparators(" + json + ")");
            }
            catch (Exception ex) { Logger.Warn("PushClipSeparatorsToViewer : " + ex.Message); }
        }

        // Pousse les métadonnées (créateur / horodatage / revue) du clip dans le viewer.
        private void PushClipMetaToViewer(PdfClip clip)
        {
            if (!_webReady || clip == null || string.IsNullOrEmpty(clip.Id)) return;
            try
            {
                string json = JsonConvert.SerializeObject(new
                {
                    id           = clip.Id,
                    createdBy    = clip.CreatedBy,
                    createdUtc   = clip.CreatedUtc,
                    reviewStatus = clip.ReviewStatus,
                    reviewedBy   = clip.ReviewedBy,
                    reviewedUtc  = clip.ReviewedUtc,
                });
                _webView.CoreWebView2.ExecuteScriptAsync("window.updateClipMeta&&window.updateClipMeta(" + json + ")");
            }
            catch (Exception ex) { Logger.Warn("PushClipMetaToViewer : " + ex.Message); }
        }

        /// <summary>
        /// Retire un clip du viewer, si le PDF concerné est celui actuellement affiché.
        /// </summary>
        public void RemoveClipFromViewer(string pdfId, string clipId)
        {
            // Removal is skipped unless the web view is ready and the PDF is the one currently
            // shown; another document gets no removal call.
            if (!_webReady || string.IsNullOrEmpty(clipId)) return;
            // Ne concerne que le document actuellement affiché.
            if (!string.Equals(_shownPdfId, pdfId, StringComparison.Ordinal)) return;
            try
            {
                _webView.CoreWebView2.ExecuteScriptAsync(
                    "window.removeClip&&window.removeClip(" + JsonConvert.SerializeObject(clipId) + ")");
            }
            catch (Exception ex) { Logger.Warn("RemoveClipFromViewer : " + ex.Message); }
        }

        public void RequestFocusClip(string pdfId, string clipId)
        {
            // The request is stored first so that, if the viewer is not ready yet,
            // ApplyPendingFocus can replay it later.
            _pendingFocusPdfId = pdfId;
            _pendingFocusClipId = clipId;
            if (_webReady) ApplyPendingFocus();
            // Le clic dans le volet PDF rend le focus à l'hôte ; on le ramène de suite vers Excel
            // pour que les raccourcis (Supprimer) retrouvent leur axe.
            ReturnFocusToExcel();
        }

        /// <summary>
        /// Bouton "Déclarer une sélection de texte" du ruban : arme le mode de dessin "texte".
        /// L'état est mémorisé côté host de sorte que la prochaine rouverture du volet ré-arme
        /// automatiquement le mode.
        /// </summary>
        public void ActivateTextClipMode() => ActivateClipMode("text");

        /// <summary>Bouton "Σ Déclarer une sélection de nombres" du ruban : arme le mode "sum".</summary>
        public void ActivateSumClipMode() => ActivateClipMode("sum");

        /// <summary>Bouton "▦ Déclarer un tableau Excel" du ruban : arme le mode "table".</summary>
        public void ActivateTableClipMode() => ActivateClipMode("table");

        private void ActivateClipMode(string mode)
        {
            // Re-arming the same mode sends nothing to the viewer, but focus still goes back to
            // Excel.
            if (_armedClipMode == mode)
            {
                // Déjà armé : tout de même rendre le focus à Excel pour l'usage suivant.
                ReturnFocusToExcel();
                return;
            }
            _armedClipMode = mode;
            if (_webReady && !string.IsNullOrEmpty(_shownPdfId))
            {
                // The mode is inserted without escaping; it only ever comes from the three fixed
                // ribbon values.
                try { _webView.CoreWebView2.ExecuteScriptAsync("window.armClip&&window.armClip('" + mode + "')"); }
                catch (Exception ex) { Logger.Error("ActivateClipMode (script) échec", ex); }
            }
            else
            {
                // Viewer pas (encore) prêt : on mémorise le mode demandé puis on (re)charge.
                _pendingClipMode = mode;
                // When the viewer is ready but shows no PDF, ShowSelected is called so the stored
                // mode can be applied; when it is not ready, the mode just waits.
                if (_webReady) ShowSelected();
            }
        }

        private void ApplyPendingFocus()
        {
            // Consomme la demande de focus en attente.
            string pid = _pendingFocusPdfId, cid = _pendingFocusClipId;
            // Both fields are cleared before the focus call, so a request is used at most once,
            // even if the call leads back here.
            _pendingFocusPdfId = _pendingFocusClipId = null;
            if (!string.IsNullOrEmpty(pid) && !string.IsNullOrEmpty(cid))
                FocusClipInViewer(pid, cid);
        }

        private void FocusClipInViewer(string pdfId, string clipId)
        {
            if (string.IsNullOrEmpty(pdfId) || string.IsNullOrEmpty(clipId)) return;

            // Même document déjà affiché : on demande directement au viewer de focaliser le clip.
            if (_webReady && string.Equals(pdfId, _shownPdfId, StringComparison.Ordinal))
            {
                try
                {
                    // This call has no existence guard, unlike the other viewer calls; any failure
                    // inside the script does not surface here.
                    _webView.CoreWebView2.ExecuteScriptAsync(
                        "window.focusClip(" + JsonConvert.SerializeObject(clipId) + ")");
                }
                catch (Exception ex) { Logger.Error("FocusClipInViewer (script) échec", ex); }
                return;
            }

            // A different PDF needs a viewer reload; the clip id is kept in _focusClipId so
            // ShowSelected can focus it once loaded.
            if (TrySelectPdfForFocus(pdfId, clipId)) return;

            // Le PDF n'est pas dans le combo : on recharge puis on sélectionne.
            ReloadList();
            TrySelectPdfForFocus(pdfId, clipId);
        }

        // Prépare le focus de clip pour le PDF demandé et bascule le combo dessus. Retourne false
        // si ce PDF n'est encore pas dans la liste (l'appelant demandera un rechargement).
        private bool TrySelectPdfForFocus(string pdfId, string clipId)
        {
            for (int i = 0; i < _combo.Items.Count; i++)
            {
                if (((EmbeddedPdfInfo)_combo.Items[i]).Id != pdfId) continue;
                _focusClipId = clipId;                               // appliqué dans ShowSelected
                // Setting SelectedIndex to its current value does not raise the change event, so
                // ShowSelected is called directly.
                if (_combo.SelectedIndex == i) ShowSelected();       // même PDF déjà sélectionné :
                else _combo.SelectedIndex = i;                       // l'évènement déclenche ShowSelected
                return true;
            }
            return false;
        }

        /// <summary>Écrit pdf.min.js + pdf.worker.min.js + viewer.html dans _previewDir.</summary>
        private void EnsurePdfJsAssets()
        {
            // The scripts are written before viewer.html, so the page never points at assets that
            // do not exist yet.
            Directory.CreateDirectory(_previewDir);
            ExtractAsset("pdf.min.js");
            ExtractAsset("pdf.worker.min.js");
            // The viewer page is rebuilt and overwritten on every call, never reused from disk.
            File.WriteAllText(Path.Combine(_previewDir, ViewerFile), BuildViewerHtml(), Encoding.UTF8);
        }

        private static void ExtractAsset(string fileName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Le nom de ressource dépend du namespace racine ; on le retrouve par suffixe.
                string resName = asm.GetManifestResourceNames()
                                    .FirstOrDefault(n => n.EndsWith("pdfjs." + fileName,
                                                                    StringComparison.OrdinalIgnoreCase));
                // A missing resource is only logged; the viewer then fails to load PDF.js and no
                // exception reaches the caller.
                if (resName == null)
                {
                    Logger.Error("Ressource PDF.js introuvable : " + fileName, null);
                    return;
                }
                string dest = Path.Combine(_previewDir, fileName);
                using (var stream = asm.GetManifestResourceStream(resName))
                using (var file = File.Create(dest))
                    stream.CopyTo(file);
            }
            catch (Exception ex) { Logger.Error("ExtractAsset " + fileName + " failed", ex); }
        }
    }
}
