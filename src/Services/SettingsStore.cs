/*
 * Reads and writes user settings as indented JSON under local application data. Load never throws
 * and falls back to a fresh AppSettings. Save logs and swallows IO errors but still rejects a null
 * argument.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using FenlaLor.Models;

namespace FenlaLor.Services
{
    /// <summary>
    /// Persistance JSON des paramètres utilisateur (non sensibles) dans %LOCALAPPDATA%.
    /// Tolérant : fichier absent/corrompu → on retourne des valeurs par défaut sans bloquer l'add-in.
    /// </summary>
    public static class SettingsStore
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lanbevan-ExcelAddIn");
        private static readonly string FilePath = Path.Combine(Dir, "settings.json");

        public static AppSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new AppSettings();
                string json = File.ReadAllText(FilePath, Encoding.UTF8);
                // An empty file or the JSON literal null deserializes to null. The coalesce keeps
                // Load's never-null result, which SettingsState.Initialize relies on when it reads
                // Language.
                return JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
            }
            catch (Exception ex)
            {
                Logger.Warn("SettingsStore.Load : " + ex.Message);
                return new AppSettings();
            }
        }

        public static void Save(AppSettings settings)
        {
            // This check sits outside the try, so the exception reaches the caller instead of
            // being logged.
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            try
            {
                Directory.CreateDirectory(Dir);
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(FilePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.Error("SettingsStore.Save", ex);
            }
        }
    }
}
