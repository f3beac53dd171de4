using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Services;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace FenlaLor.TaskPanes
{
    /// <summary>
    /// Volet d'aperçu des PDF du classeur : liste des PDF, recherche plein texte et viewer PDF.js
    /// (WebView2) sur lequel on trace les clips qui lient des cellules à des zones du PDF.
    /// </summary>
    public sealed partial class PdfTaskPaneHost : UserControl
    {
        private const string ViewerFile = "viewer.html";
        // Hôte virtuel sous lequel la WebView2 sert le dossier de l'aperçu (fetch relatif du viewer).
        private const string PreviewHost = "fenlalor-apercu.example";
        private static readonly string _appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenlaLor");
        private static readonly string _previewDir = Path.Combine(_appDir, "PdfPreview");
        private static readonly Color _accent = Color.FromArgb(0, 120, 212);

        private readonly ComboBox _combo;
        private readonly TextBox _search;
        private readonly Label _searchInfo;
        private readonly Button _floatButton;
        private readonly CheckBox _pinCheck;
        private readonly WebView2 _webView;
        private PdfEmbedService _service;
        private bool _webReady;
        private bool _loadingList;

        private string _shownPdfId;
        private string _focusClipId;
        private string _pendingFocusPdfId, _pendingFocusClipId;
        private string _armedClipMode, _pendingClipMode;
        private PdfClip _pendingSumComposition;

        private bool _viewerRendered;
        private string _pendingSearch, _searchQuery;
        private List<SearchHit> _searchHits = new List<SearchHit>();
        private int _searchIndex = -1;

        // Couleurs des clips (paramètres, sinon teinte des icônes) : cellule (fond, cadre) et viewer ("R,G,B").
        private Color _clipFill, _clipBorder, _clipFillSum, _clipBorderSum, _clipFillTable, _clipBorderTable;
        private string _clipRgb, _clipRgbSum, _clipRgbTable;

        /// <summary>Case « Toujours au premier plan » de la fenêtre flottante.</summary>
        public event EventHandler<bool> AlwaysOnTopToggled;

        public PdfTaskPaneHost()
        {
            LoadClipColors();

            _combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(EmbeddedPdfInfo.HierarchyDisplay) };
            _floatButton = new Button { Dock = DockStyle.Right, AutoSize = true, Text = Tr.Get("Pane.Pdf.float") };
            _pinCheck = new CheckBox { Dock = DockStyle.Right, AutoSize = true, Text = Tr.Get("Pane.Pdf.alwaysOnTop"), Visible = false };
            var top = new Panel { Dock = DockStyle.Top, Height = 28, Padding = new Padding(4, 3, 4, 2) };
            top.Controls.Add(_combo);
            top.Controls.Add(_pinCheck);
            top.Controls.Add(_floatButton);

            _search = new TextBox { Dock = DockStyle.Fill };
            _searchInfo = new Label { Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
            var find = new Panel { Dock = DockStyle.Top, Height = 26, Padding = new Padding(4, 2, 4, 2) };
            find.Controls.Add(_search);
            find.Controls.Add(new Label { Dock = DockStyle.Left, AutoSize = true, Text = Tr.Get("Pane.Pdf.search"), TextAlign = ContentAlignment.MiddleLeft });
            find.Controls.Add(_searchInfo);

            // Masquée jusqu'à ce que CoreWebView2 soit prête (l'initialisation crée elle-même sa fenêtre).
            _webView = new WebView2 { Dock = DockStyle.Fill, Visible = false, CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(_appDir, "WebView2") } };
            Controls.Add(_webView);
            Controls.Add(find);
            Controls.Add(top);

            _combo.SelectedIndexChanged += (s, e) => { if (!_loadingList) ShowSelected(); };
            _floatButton.Click += (s, e) => Globals.ThisAddIn.FloatPdfPreview();
            _pinCheck.CheckedChanged += (s, e) => AlwaysOnTopToggled?.Invoke(this, _pinCheck.Checked);
            _search.KeyDown += Search_KeyDown;
            SettingsState.Changed += SettingsState_Changed;
            Disposed += (s, e) => SettingsState.Changed -= SettingsState_Changed;

            ReloadList();
            InitializeWebView();
        }

        /// <summary>Id du PDF sélectionné dans la liste ; null sans PDF.</summary>
        public string CurrentPdfId => (_combo.SelectedItem as EmbeddedPdfInfo)?.Id;

        // WebView2 : dossier de données inscriptible, dossier de l'aperçu servi sous l'hôte virtuel,
        // messages du viewer vers CoreWebView2_WebMessageReceived. Sans runtime WebView2 (ou hors
        // Windows), l'échec est journalisé et le volet reste sans viewer.
        private async void InitializeWebView()
        {
            try
            {
                Directory.CreateDirectory(_previewDir);
                await _webView.EnsureCoreWebView2Async();
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(PreviewHost, _previewDir, CoreWebView2HostResourceAccessKind.Allow);
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                _webReady = true;
                _webView.Visible = true;
                // Une demande de focus reçue avant que le viewer soit prêt choisit le PDF à charger.
                ApplyPendingFocus();
                if (_shownPdfId == null) ShowSelected();
            }
            catch (Exception ex) { Logger.Error("PdfTaskPane : initialisation WebView2 échouée", ex); }
        }

        /// <summary>Recharge la liste des PDF du classeur actif en gardant la sélection (sinon le premier).</summary>
        public void ReloadList()
        {
            string keep = CurrentPdfId;
            _loadingList = true;
            try
            {
                _combo.Items.Clear();
                _service = new PdfEmbedService();
                foreach (var pdf in _service.ListPdfs().OrderBy(p => p.HierarchyDisplay, StringComparer.CurrentCultureIgnoreCase))
                    _combo.Items.Add(pdf);
            }
            catch (Exception ex) { Logger.Error("PdfTaskPane : liste des PDF illisible", ex); }
            finally { _loadingList = false; }
            int idx = _combo.Items.Cast<EmbeddedPdfInfo>().ToList().FindIndex(p => p.Id == keep);
            _combo.SelectedIndex = idx >= 0 ? idx : (_combo.Items.Count > 0 ? 0 : -1);
            if (_combo.SelectedIndex < 0) ShowSelected();
        }

        /// <summary>Sélectionne le PDF (s'il est dans la liste), par exemple au retour de la fenêtre flottante.</summary>
        public void ShowPdf(string pdfId)
        {
            int idx = _combo.Items.Cast<EmbeddedPdfInfo>().ToList().FindIndex(p => p.Id == pdfId);
            if (idx >= 0) _combo.SelectedIndex = idx;
        }

        // Affiche le PDF sélectionné : PDF, clips et rotations écrits dans le dossier de l'aperçu,
        // puis le viewer chargé avec le clip à mettre en évidence et le mode de clip armé.
        private void ShowSelected()
        {
            var pdf = _combo.SelectedItem as EmbeddedPdfInfo;
            _shownPdfId = null;
            if (!_webReady) return;
            try
            {
                if (pdf == null) { _webView.CoreWebView2.Navigate("about:blank"); return; }
                EnsurePdfJsAssets();
                string file = pdf.Id + ".pdf", clips = pdf.Id + ".clips.json", rot = pdf.Id + ".rot.json";
                File.WriteAllBytes(Path.Combine(_previewDir, file), _service.GetPdfBytes(pdf.Id));
                File.WriteAllText(Path.Combine(_previewDir, clips), JsonConvert.SerializeObject(_service.GetClips(pdf.Id)), Encoding.UTF8);
                File.WriteAllText(Path.Combine(_previewDir, rot), JsonConvert.SerializeObject(_service.GetPageRotations(pdf.Id)), Encoding.UTF8);
                string mode = _pendingClipMode ?? _armedClipMode;
                string url = "https://" + PreviewHost + "/" + ViewerFile + "?file=" + Uri.EscapeDataString(file)
                    + "&clips=" + Uri.EscapeDataString(clips) + "&rot=" + Uri.EscapeDataString(rot)
                    + (_focusClipId != null ? "&focus=" + Uri.EscapeDataString(_focusClipId) : "")
                    + (mode != null ? "&clipmode=" + mode : "");
                _focusClipId = _pendingClipMode = null;
                _shownPdfId = pdf.Id;
                _viewerRendered = false;
                _webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex) { Logger.Error("PdfTaskPane : affichage du PDF échoué", ex); }
        }

        /// <summary>Fenêtre flottante : bouton « Détacher » masqué, case « Toujours au premier plan » montrée.</summary>
        public void SetFloatingChrome(bool floating)
        {
            _floatButton.Visible = !floating;
            _pinCheck.Visible = floating;
        }

        /// <summary>Recherche dans le PDF le texte de la cellule active.</summary>
        public void PrefillSearchFromActiveCell()
        {
            Range cell = null;
            try
            {
                cell = ResolveFirstCell(Globals.ThisAddIn.Application);
                string text = Convert.ToString(cell?.Text)?.Trim();
                if (string.IsNullOrEmpty(text)) return;
                _search.Text = text;
                StartSearch(text);
            }
            catch (Exception ex) { Logger.Warn("PrefillSearchFromActiveCell : " + ex.Message); }
            finally { ReleaseCom(cell); }
        }

        private void SettingsState_Changed(object sender, EventArgs e)
        {
            LoadClipColors();
            ShowSelected();
        }

        // ---------- recherche ----------

        // Entrée : nouvelle recherche, ou occurrence suivante si le texte n'a pas changé.
        private void Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            if (_search.Text == _searchQuery && _searchHits.Count > 0) ShowSearchHit((_searchIndex + 1) % _searchHits.Count);
            else StartSearch(_search.Text);
        }

        // La recherche part tout de suite si le document est dessiné, sinon au message « rendered ».
        private void StartSearch(string query)
        {
            _pendingSearch = query;
            if (_viewerRendered || !_webReady) TryRunPendingSearch();
        }

        private void TryRunPendingSearch()
        {
            _viewerRendered = true;
            string query = _pendingSearch;
            _pendingSearch = null;
            if (query == null) return;
            _searchQuery = query;
            _searchIndex = -1;
            try { _searchHits = CurrentPdfId == null ? new List<SearchHit>() : OcrTextSearch.Find(_service.GetOcr(CurrentPdfId), query); }
            catch (Exception ex) { Logger.Error("PdfTaskPane : recherche échouée", ex); _searchHits = new List<SearchHit>(); }
            if (_webReady)
            {
                try { _webView.CoreWebView2.ExecuteScriptAsync("window.setSearchHits&&window.setSearchHits(" + JsonConvert.SerializeObject(_searchHits) + "," + JsonConvert.SerializeObject(query) + ")"); }
                catch (Exception ex) { Logger.Warn("TryRunPendingSearch : " + ex.Message); }
            }
            if (_searchHits.Count > 0) ShowSearchHit(0);
            else _searchInfo.Text = string.IsNullOrWhiteSpace(query) ? "" : Tr.Get("Pane.Pdf.searchNone");
        }

        private void ShowSearchHit(int index)
        {
            _searchIndex = index;
            _searchInfo.Text = (index + 1) + "/" + _searchHits.Count;
            if (!_webReady) return;
            try { _webView.CoreWebView2.ExecuteScriptAsync("window.focusSearchHit&&window.focusSearchHit(" + index + ")"); }
            catch (Exception ex) { Logger.Warn("ShowSearchHit : " + ex.Message); }
        }

        // ---------- messages du viewer ----------

        // « clip:<mode> » (send de la page) : même effet que le bouton de mode de la barre.
        private void OnClip(string mode) => OnClipMode(mode);

        // Bouton de mode de la barre du viewer : 'text' / 'sum' / 'table' armé, 'off' désarmé ; le
        // ruban et les rechargements repartent de cet état. Désarmé, le clavier revient à Excel.
        private void OnClipMode(string mode)
        {
            _armedClipMode = mode == "off" ? null : mode;
            if (_armedClipMode == null) ReturnFocusToExcel();
        }

        // Clip déplacé, redimensionné, séparateurs ou zones modifiés, page tournée : la géométrie
        // est persistée puis la cellule (ou le bloc) liée est ré-extraite.
        private void OnClipUpdate(string json)
        {
            PdfClip clip;
            try { clip = JsonConvert.DeserializeObject<PdfClip>(json); }
            catch (Exception ex) { Logger.Error("OnClipUpdate : JSON invalide", ex); return; }
            string pdfId = CurrentPdfId;
            if (clip == null || string.IsNullOrEmpty(pdfId)) return;
            try
            {
                var clips = _service.GetClips(pdfId);
                int idx = clips.FindIndex(c => c.Id == clip.Id);
                if (idx < 0) return;
                var stored = clips[idx];
                // Simple clic sur le clip (même géométrie) : rien à ré-extraire.
                if (ClipsAreSame(stored, clip)) return;
                // Le viewer ne fait foi que pour la géométrie : liaison, auteur, revue et commentaires
                // restent ceux du store.
                clip.SheetName = stored.SheetName; clip.CellAddress = stored.CellAddress;
                clip.CreatedBy = stored.CreatedBy; clip.CreatedUtc = stored.CreatedUtc;
                clip.ReviewStatus = stored.ReviewStatus; clip.ReviewedBy = stored.ReviewedBy; clip.ReviewedUtc = stored.ReviewedUtc;
                clip.Comments = stored.Comments;
                clip.TableRows = stored.TableRows; clip.TableCols = stored.TableCols;
                clips[idx] = clip;
                _service.SaveClips(pdfId, clips);
                if (IsTableClip(clip)) RewriteLinkedTable(pdfId, clip);
                else RewriteLinkedCell(clip, ComputeClipValue(pdfId, clip), () => RestoreClip(pdfId, stored));
            }
            catch (Exception ex) { Logger.Error("OnClipUpdate échec", ex); }
        }

        // Ctrl+Z d'une mise à jour : le clip tel qu'il était revient au store, puis au viewer (window.restoreClip).
        private void RestoreClip(string pdfId, PdfClip stored)
        {
            var clips = _service.GetClips(pdfId);
            int idx = clips.FindIndex(c => c.Id == stored.Id);
            if (idx < 0) return;
            clips[idx] = stored;
            _service.SaveClips(pdfId, clips);
            if (!_webReady || !string.Equals(_shownPdfId, pdfId, StringComparison.Ordinal)) return;
            try { _webView.CoreWebView2.ExecuteScriptAsync("window.restoreClip&&window.restoreClip(" + JsonConvert.SerializeObject(stored) + ")"); }
            catch (Exception ex) { Logger.Warn("RestoreClip : " + ex.Message); }
        }

        // Croix ou touche Suppr dans le viewer : le clip quitte le store et son ancre ; la cellule garde sa valeur.
        private void OnClipDelete(string clipId)
        {
            string pdfId = CurrentPdfId;
            if (string.IsNullOrEmpty(clipId) || string.IsNullOrEmpty(pdfId)) return;
            try { _service.DeleteClip(pdfId, clipId); }
            catch (Exception ex) { Logger.Error("OnClipDelete : suppression échouée", ex); }
        }

        // Valider / Refuser : statut, auteur et date de revue persistés puis renvoyés au viewer.
        // Un re-clic sur le statut courant envoie null : la revue est effacée.
        private void OnClipReview(string json)
        {
            string clipId, status;
            try
            {
                var payload = JObject.Parse(json);
                clipId = (string)payload["id"];
                status = (string)payload["status"];
            }
            catch (Exception ex) { Logger.Error("OnClipReview : JSON invalide", ex); return; }
            string pdfId = CurrentPdfId;
            if (string.IsNullOrEmpty(clipId) || string.IsNullOrEmpty(pdfId)) return;
            try
            {
                var clips = _service.GetClips(pdfId);
                var clip = clips.Find(c => c.Id == clipId);
                if (clip == null) return;
                var s = SettingsState.Current;
                clip.ReviewStatus = status;
                clip.ReviewedBy = status == null || string.IsNullOrWhiteSpace(s.UserFirstName)
                    ? null : (s.UserFirstName.Trim() + " " + (s.UserLastName ?? "").Trim()).Trim();
                clip.ReviewedUtc = status == null ? (DateTime?)null : DateTime.UtcNow;
                _service.SaveClips(pdfId, clips);
                PushClipMetaToViewer(clip);
            }
            catch (Exception ex) { Logger.Error("OnClipReview : persistance échouée", ex); }
        }

        // « cliprot:<page>:<degrés> » : redressement permanent de la page (l'OCR est lu tourné d'autant).
        private void OnClipRotation(string payload)
        {
            string pdfId = CurrentPdfId;
            string[] parts = payload.Split(':');
            if (string.IsNullOrEmpty(pdfId) || parts.Length != 2) return;
            try { _service.SetPageRotation(pdfId, int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture)); }
            catch (Exception ex) { Logger.Error("OnClipRotation : persistance échouée", ex); }
        }

        // ---------- Excel ----------

        // Rend le clavier à Excel (la WebView garde sinon le focus) : l'activation de la fenêtre
        // Excel réactive le ruban et les raccourcis.
        private static void ReturnFocusToExcel()
        {
            try { Globals.ThisAddIn.Application.ActiveWindow?.Activate(); }
            catch (Exception ex) { Logger.Warn("ReturnFocusToExcel : " + ex.Message); }
        }

        // Cellule cible d'un clip : la cellule active ; null hors d'une feuille de calcul.
        private static Range ResolveFirstCell(Application app)
        {
            try { return app.ActiveCell; }
            catch (Exception ex) { Logger.Warn("ResolveFirstCell : " + ex.Message); return null; }
        }

        // Pose UNDOABLE de la valeur d'un clip : snapshot (formule, fond, cadre) AVANT l'écriture,
        // Ctrl+Z armé au succès ; postRestore (retrait du clip créé) joué après restauration.
        // Un clip « somme » écrit une formule, les autres une valeur.
        private static void WriteValueUndoable(Application app, Range cell, object value, Color fill, Color border,
            bool isFormula, Action postRestore = null)
        {
            bool pushed = false;
            try
            {
                pushed = UndoManager.TryCapture(Tr.Get("Undo.Label.Clip"), cell,
                    SnapshotScope.Formula | SnapshotScope.InteriorColor | SnapshotScope.Border, out _, postRestore);
                if (isFormula) cell.Formula = value;
                else cell.Value2 = value;
                cell.Interior.Color = ColorTranslator.ToOle(fill);
                ApplyTableBorders(cell, border);
            }
            catch (Exception ex)
            {
                Logger.Error("WriteValueUndoable : écriture échouée", ex);
                if (pushed) { UndoManager.PopAndRestore(out _); pushed = false; }
            }
            finally { if (pushed) UndoManager.ArmCtrlZForTop(); }
        }

        // Efface une cellule de l'ancienne grille d'un tableau (valeur, fond, cadre), en (r, c) depuis topLeft.
        private static void ClearCellAt(Worksheet ws, Range topLeft, int r, int c)
        {
            Range cell = null;
            try
            {
                cell = topLeft.get_Offset(r, c);
                cell.ClearContents();
                cell.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                cell.Borders.LineStyle = XlLineStyle.xlLineStyleNone;
            }
            catch (Exception ex) { Logger.Warn("ClearCellAt : " + ex.Message); }
            finally { ReleaseCom(cell); }
        }

        private static void ReleaseCom(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try { Marshal.FinalReleaseComObject(o); } catch { }
            }
        }

        // ---------- couleurs ----------

        private static string ToDataUri(Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }

        // Couleur de clip personnalisée (paramètres, "#RRGGBB") ou teinte de l'icône ; la cellule
        // reçoit une teinte très claire en fond et plus marquée en cadre.
        private void LoadClipColors()
        {
            var s = SettingsState.Current;
            Color text = ClipColor(s.ClipColorText, Color.FromArgb(0x18, 0x78, 0xD4));
            Color sum = ClipColor(s.ClipColorSum, Color.FromArgb(0xC4, 0x2B, 0x1C));
            Color table = ClipColor(s.ClipColorTable, Color.FromArgb(0xE6, 0x7E, 0x22));
            _clipRgb = text.R + "," + text.G + "," + text.B;
            _clipRgbSum = sum.R + "," + sum.G + "," + sum.B;
            _clipRgbTable = table.R + "," + table.G + "," + table.B;
            _clipFill = Blend(text, Color.White, 0.80); _clipBorder = Blend(text, Color.Black, 0.15);
            _clipFillSum = Blend(sum, Color.White, 0.80); _clipBorderSum = Blend(sum, Color.Black, 0.15);
            _clipFillTable = Blend(table, Color.White, 0.80); _clipBorderTable = Blend(table, Color.Black, 0.15);
        }

        private static Color ClipColor(string hex, Color fallback)
        {
            try { return string.IsNullOrWhiteSpace(hex) ? fallback : ColorTranslator.FromHtml(hex.Trim()); }
            catch { return fallback; }
        }

        private static Color Blend(Color a, Color b, double ratio)
            => Color.FromArgb((byte)(a.R + (b.R - a.R) * ratio), (byte)(a.G + (b.G - a.G) * ratio), (byte)(a.B + (b.B - a.B) * ratio));
    }
}
