using System;
using System.Threading.Tasks;
using FenlaLor.Fonctions.Shortcuts;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Models;
using FenlaLor.Services;
using Microsoft.Extensions.Logging;
using Office = Microsoft.Office.Core;

namespace FenlaLor
{
    public partial class ThisAddIn
    {
        /// <summary>Logger de télémétrie lu par ApplicationInsights.ApplicationInsight.</summary>
        public static ILogger TelemetryLogger { get; private set; }

        private UndoAutomationService _automation;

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

            // Jamais bloquant au démarrage.
            Task.Run(() => UpdateChecker.CheckForUpdateAsync());
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            UpdateChecker.LaunchPendingInstallOnExit();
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
