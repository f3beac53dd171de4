using System;
using System.Globalization;
using System.Threading;
using FenlaLor.Models;

namespace FenlaLor.Services
{
    /// <summary>
    /// État global des paramètres en mémoire, synchronisé avec %LOCALAPPDATA%\Vernalys-ExcelAddIn\settings.json.
    /// Pas de DPAPI ici : aucune donnée sensible.
    /// Déclenche Changed pour permettre l'actualisation immédiate des composants dépendants
    /// (ruban, panneaux, messages, dates).
    /// </summary>
    public static class SettingsState
    {
        private static AppSettings _current = new AppSettings();

        public static AppSettings Current => _current;
        /// <summary>
        /// The "fr" fallback here matches the default used in ApplyCulture.
        /// </summary>
        public static string Language => _current?.Language ?? "fr";
        public static event EventHandler Changed;

        /// <summary>Chargement au démarrage, avant tout format dépendant de la culture.</summary>
        public static void Initialize()
        {
            // SettingsStore.Load never returns null, so the next line can read Language directly.
            _current = SettingsStore.Load();
            // Initialize neither persists nor raises Changed; it runs before any listener is
            // attached.
            ApplyCulture(_current.Language);
        }

        /// <summary>Application + persistance + propagation aux composants dépendants.</summary>
        public static void Apply(AppSettings settings, bool persist = true)
        {
            // A null argument resets everything to defaults, and with persist true those defaults
            // are written to disk.
            _current = settings ?? new AppSettings();
            ApplyCulture(_current.Language);
            // SettingsStore.Save logs its own failures, so a failed save does not stop the ribbon
            // refresh or the Changed event.
            if (persist) { SettingsStore.Save(_current); }
            // Le libellé du bouton dépend de la langue : il faut redessiner le ruban.
            try { Ribbon.RefreshRibbon(); } catch (Exception ex) { Logger.Warn("SettingsState.Apply: RefreshRibbon failed: " + ex.Message); }
            // Raised last, so listeners already see the new culture and the refreshed ribbon.
            Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Positionne la culture d'interface (CurrentUICulture) du thread courant et des nouveaux threads.
        /// </summary>
        public static void ApplyCulture(string language)
        {
            CultureInfo ci;
            // An empty or unknown language code falls back to French instead of throwing.
            try { ci = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(language) ? "fr" : language); }
            catch (CultureNotFoundException) { ci = CultureInfo.GetCultureInfo("fr"); }
            Thread.CurrentThread.CurrentUICulture = ci;
            // Only the UI culture is changed; number and date formatting (CurrentCulture) stays as
            // it was. The default applies only to threads created from now on.
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }
    }
}
