using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace FenlaLor.Services
{
    // Service de traduction (Tr.Get) du dictionnaire embarque dans l'assembly.
    // Le fichier "ExcelAddIn/Localization/UIStrings.json" est en 'EmbeddedResource' -
    // pas de fichier externe, pas de risque de corruption au runtime, pas de gestion FS.
    // Charge une seule fois au premier appel (lazy + lock).
    // Fallback chain : selon la culture courante (fr/en), valeur -> fr -> cle.
    public static class Tr
    {
        private const string EmbeddedResourceName = "FenlaLor.Localization.UIStrings.json";
        private static Dictionary<string, string> _fr;
        private static Dictionary<string, string> _en;
        private static readonly object _lock = new object();

        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            EnsureLoaded();

            // Only "en" selects English, e.g. "en-GB" gives "en"; any other language uses the
            // French entries.
            var lang = System.Globalization.CultureInfo.CurrentUICulture?.TwoLetterISOLanguageName ?? "fr";
            // An empty English string counts as missing and falls through to French.
            // A Reload on another thread may have just cleared the dictionaries: the key is returned.
            if (lang == "en" && _en?.TryGetValue(key, out var en) == true && !string.IsNullOrEmpty(en)) return en;
            if (_fr?.TryGetValue(key, out var fr) == true && !string.IsNullOrEmpty(fr)) return fr;
            return key; // dernier recours : cle brute pour traquer les cles manquantes au debug
        }

        // Variante avec arguments de format : Tr.Get("MsgStepTooltip", step, total) fait un string.Format.
        public static string Get(string key, params object[] args)
        {
            var pattern = Get(key);
            // With no arguments the pattern is returned unformatted, so braces stay literal. With
            // arguments, stray braces make string.Format throw FormatException.
            if (args == null || args.Length == 0) return pattern;
            return string.Format(CultureInfo.CurrentCulture, pattern, args);
        }

        public static void Reload()
        {
            lock (_lock) { _fr = null; _en = null; }
        }

        private static void EnsureLoaded()
        {
            // Checked again inside the lock because another thread may have loaded while this one
            // waited.
            if (_fr != null) return;
            lock (_lock)
            {
                if (_fr != null) return;
                // Ordinal comparison, so keys are case-sensitive.
                var fr = new Dictionary<string, string>(StringComparer.Ordinal);
                var en = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    using (var s = typeof(Tr).Assembly.GetManifestResourceStream(EmbeddedResourceName))
                    {
                        if (s == null)
                            throw new InvalidOperationException(
                                "Resource '" + EmbeddedResourceName + "' introuvable. Vérifier l'EmbeddedResource dans le .csproj.");
                        using (var r = new StreamReader(s))
                        {
                            var json = r.ReadToEnd();
                            var obj = JObject.Parse(json);
                            foreach (var prop in obj.Properties())
                            {
                                var val = prop.Value as JObject;
                                // Entries whose value is not an object are skipped.
                                if (val == null) continue;
                                var frVal = (string)val["fr"];
                                var enVal = (string)val["en"];
                                // A missing or null language value leaves the key absent, so
                                // lookup falls back.
                                if (frVal != null) fr[prop.Name] = frVal;
                                if (enVal != null) en[prop.Name] = enVal;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Tr.EnsureLoaded", ex);
                }
                // Assigned even when loading failed: whatever was read, possibly nothing, is kept.
                // Get then returns raw keys, and no retry happens until Reload. _fr, which the
                // check outside the lock reads, is set last, once _en is there.
                _en = en;
                _fr = fr;
            }
        }
    }
}
