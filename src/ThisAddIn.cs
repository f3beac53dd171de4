using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Fonctions.Shortcuts;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Interfaces;
using FenlaLor.Models;
using FenlaLor.Services;
using FenlaLor.TaskPanes;
using Microsoft.Office.Tools;
using Microsoft.Extensions.Logging;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace FenlaLor
{
    public partial class ThisAddIn
    {
        /// <summary>Logger de télémétrie lu par ApplicationInsights.ApplicationInsight.</summary>
        public static ILogger TelemetryLogger { get; private set; }

        private UndoAutomationService _automation;
        private CustomTaskPane _helpPane;
        private CustomTaskPane _aideAuditPane;

        // Aperçu des PDF : le volet qui l'héberge, ou la fenêtre flottante quand il est détaché.
        private PdfTaskPaneHost _pdfHost;
        private Microsoft.Office.Tools.CustomTaskPane _pdfPane;
        private PdfPreviewForm _pdfWindow;

        // Assistant IA : l'hôte porte la conversation ; il passe du volet à la fenêtre flottante et revient.
        private AIAssistantTaskPaneHost _aiHost;
        private Microsoft.Office.Tools.CustomTaskPane _aiPane;
        private AIAssistantWindow _aiWindow;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            TelemetryLogger = new TelemetryFileLogger();
            // Paramètres et culture avant tout libellé du ruban.
            SettingsState.Initialize();

            // Le ruban montre Connexion ou Déconnexion selon la session.
            SessionState.Changed += (s, a) => Ribbon.RefreshRibbon();

            // Session restaurée seulement si elle n'a pas expiré.
            SessionData session = SessionStore.Load();
            if (session != null && session.ExpiresAt > DateTime.UtcNow) SessionState.Set(session);

            try { Shortcuts.ScInit(); }
            catch (Exception ex) { Logger.Error("ThisAddIn.Startup: ScInit", ex); }

            Application.SheetSelectionChange += Application_SheetSelectionChange;

            // Jamais bloquant au démarrage.
            Task.Run(() => UpdateChecker.CheckForUpdateAsync());
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            _pdfWindow?.CloseWithoutRedock();
            _aiWindow?.CloseWithoutRedock();
            UpdateChecker.LaunchPendingInstallOnExit();
        }

        /// <summary>L'aperçu des PDF, null tant qu'il n'a pas été ouvert.</summary>
        internal PdfTaskPaneHost PdfHost => _pdfHost;

        /// <summary>Montre l'aperçu des PDF (volet, ou fenêtre flottante s'il est détaché), créé au premier appel.</summary>
        internal PdfTaskPaneHost ShowPdfPane()
        {
            if (_pdfHost == null)
            {
                _pdfHost = new PdfTaskPaneHost();
                _pdfPane = CustomTaskPanes.Add(_pdfHost, Tr.Get("Pane.Pdf.title"));
                _pdfPane.Width = 480;
            }
            if (_pdfWindow != null) _pdfWindow.Activate();
            else _pdfPane.Visible = true;
            return _pdfHost;
        }

        /// <summary>Bouton Aperçu : la liste des PDF est relue et le clip de la cellule active, s'il y en a un, montré.</summary>
        internal void ShowPdfPreview()
        {
            ShowPdfPane().ReloadList();
            FollowClipAt(Application.ActiveCell);
        }

        // Cellule liée à un clip : l'aperçu s'ouvre sur ce clip.
        private void FollowClipAt(Excel.Range cell)
        {
            if (cell == null) return;
            var (pdfId, clipId) = new PdfEmbedService().FindClipAt(cell);
            if (clipId != null) ShowPdfPane().RequestFocusClip(pdfId, clipId);
        }

        // Réglage « à chaque sélection » : l'aperçu suit la cellule liée sélectionnée.
        private void Application_SheetSelectionChange(object sh, Excel.Range target)
        {
            if (SettingsState.Current.PdfPreviewTrigger != PdfPreviewTrigger.OnEachSelection) return;
            try { FollowClipAt(target); }
            catch (Exception ex) { Logger.Error("SheetSelectionChange : suivi du clip échoué", ex); }
        }

        /// <summary>Détache l'aperçu dans une fenêtre flottante ; la fermer le ré-ancre dans un nouveau volet.</summary>
        internal void FloatPdfPreview()
        {
            if (_pdfHost == null || _pdfWindow != null) return;
            _pdfWindow = new PdfPreviewForm(_pdfHost);
            _pdfPane.Visible = false;
            _pdfWindow.FormClosed += PdfWindow_FormClosed;
            _pdfWindow.Show();
        }

        // L'aperçu part avec la fenêtre : sauf SuppressRedock, un nouveau volet reprend le dernier PDF affiché.
        private void PdfWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            var window = (PdfPreviewForm)sender;
            CustomTaskPanes.Remove(_pdfPane);
            _pdfHost = null;
            _pdfPane = null;
            _pdfWindow = null;
            if (window.SuppressRedock) return;
            ShowPdfPane().ShowPdf(window.LastPdfId);
        }

        /// <summary>Bouton Supprimer le clip : le clip de la cellule active quitte le store, son ancre et le viewer.</summary>
        internal void DeleteActiveCellClip()
        {
            Excel.Range cell = Application.ActiveCell;
            var service = new PdfEmbedService();
            var (pdfId, clipId) = cell == null ? (null, null) : service.FindClipAt(cell);
            if (clipId == null)
            {
                using (var form = new EndingForm(Tr.Get("Msg.NoClip.title"), Tr.Get("Msg.NoClip.body"), EndingKind.Warning))
                    form.ShowDialog();
                return;
            }
            service.DeleteClip(pdfId, clipId);
            _pdfHost?.RemoveClipFromViewer(pdfId, clipId);
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon();
        }

        /// <summary>Objet d'automation exposé aux macros VBA (Ctrl+Z de complement.xlam).</summary>
        protected override object RequestComAddInAutomationService()
        {
            return _automation ?? (_automation = new UndoAutomationService());
        }

        internal AIAssistantTaskPaneHost ShowAIAssistant()
        {
            if (_aiHost == null)
            {
                _aiHost = new AIAssistantTaskPaneHost();
                _aiHost.FloatToggled += (s, e) => ToggleAIFloat();
            }
            if (_aiWindow != null) { _aiWindow.Activate(); return _aiHost; }
            if (_aiPane == null)
            {
                _aiPane = CustomTaskPanes.Add(_aiHost, Tr.Get("Pane.AI.window.title"));
                _aiPane.Width = 420;
            }
            _aiPane.Visible = true;
            return _aiHost;
        }

        // Détache l'assistant dans sa fenêtre ; dans la fenêtre, le même bouton la ferme, ce qui le réancre.
        internal void ToggleAIFloat()
        {
            if (_aiWindow != null) { _aiWindow.Close(); return; }
            if (_aiPane != null) { CustomTaskPanes.Remove(_aiPane); _aiPane = null; }
            _aiWindow = new AIAssistantWindow(_aiHost);
            _aiWindow.FormClosed += AIWindow_FormClosed;
            _aiWindow.Show();
        }

        private void AIWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            var window = (AIAssistantWindow)sender;
            _aiWindow = null;
            _aiHost.SetFloatingChrome(false);
            if (!window.SuppressRedock) ShowAIAssistant();
        }

        // Volets d'aide : créés au premier clic, puis seulement réaffichés. Leurs hôtes portent des vues
        // WPF : chacun est créé dans sa propre méthode pour qu'OnAction se compile sans charger WPF.
        internal void ShowHelpPane()
        {
            if (_helpPane == null) _helpPane = CustomTaskPanes.Add(new HelpTaskPaneHost(), Tr.Get("Pane.Help.title"));
            _helpPane.Visible = true;
        }

        internal void ShowAideAuditPane()
        {
            if (_aideAuditPane == null) _aideAuditPane = CustomTaskPanes.Add(new AideAuditTaskPaneHost(), Tr.Get("Pane.AideAudit.title"));
            _aideAuditPane.Visible = true;
        }

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        /// <summary>Télémétrie écrite dans le journal de l'add-in.</summary>
        private sealed class TelemetryFileLogger : ILogger
        {
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                Logger.Info("Télémétrie : " + formatter(state, exception));
            }
        }
    }
}
