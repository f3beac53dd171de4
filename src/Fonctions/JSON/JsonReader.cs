using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using FenlaLor.Services;

namespace FenlaLor.Fonctions.JSON
{
    /// <summary>
    /// Gestion du fichier JSON de raccourcis unifié :
    ///   %LOCALAPPDATA%/Apps/2.0/myshortcuts.json  (tableau JSON plat)
    /// Format : [ { "type": "...", "keys": "...", "color": "#RRGGBB" }, ... ]
    /// Le fichier est lu une fois puis gardé en mémoire ; il est réécrit (atomiquement)
    /// à chaque Add / Delete.
    /// </summary>
    internal class JsonReader
    {
        public class ShortCut
        {
            [JsonProperty("type")]  public string Type  { get; set; }
            [JsonProperty("keys")]  public string Keys  { get; set; }
            [JsonProperty("color")] public string Color { get; set; }
        }

        /// <summary>
        /// A single lock guards both the cache and the file, so a read never sees a file that is
        /// half written.
        /// </summary>
        private static readonly object _lock = new object();

        private static readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Apps", "2.0", "myshortcuts.json");

        // Cache en mémoire (invalidé par Save / Invalidate). Évite de relire le fichier sur chaque appel.
        private static List<ShortCut> _cache;

        internal static List<ShortCut> GetAll()
        {
            lock (_lock)
            {
                // The same list instance is returned to every caller; callers that change it
                // should copy it first, as JsonEdit does, or use Reader.Read.
                if (_cache != null) return _cache;
                try
                {
                    if (!File.Exists(_path)) { _cache = new List<ShortCut>(); return _cache; }
                    string txt = File.ReadAllText(_path);
                    // Empty or whitespace-only content is treated as an empty list rather than
                    // passed to the deserializer.
                    if (string.IsNullOrWhiteSpace(txt) || txt.Trim() == "[]")
                    { _cache = new List<ShortCut>(); return _cache; }
                    // The literal "null" deserializes to null, hence the fallback.
                    _cache = JsonConvert.DeserializeObject<List<ShortCut>>(txt) ?? new List<ShortCut>();
                    return _cache;
                }
                catch (Exception ex)
                {
                    Logger.Error("Lecture de myshortcuts.json", ex);
                    _cache = new List<ShortCut>();
                    return _cache;
                }
            }
        }

        /// <summary>Écriture atomique du fichier (tmp + move) + sauvegarde .bak, puis mise à jour du cache.</summary>
        internal static void Save(List<ShortCut> list)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    string json = JsonConvert.SerializeObject(list ?? new List<ShortCut>(), Formatting.Indented);
                    string tmp = _path + ".tmp";
                    // The data is written in full to the .tmp file first, so a crash never leaves
                    // a truncated myshortcuts.json.
                    File.WriteAllText(tmp, json);
                    // File.Replace swaps the files and keeps the previous version as .bak;
                    // File.Move is used on a first save because Replace needs an existing target.
                    if (File.Exists(_path)) File.Replace(tmp, _path, _path + ".bak");
                    else File.Move(tmp, _path);
                    // The cache is updated only after the write succeeds. When null was passed,
                    // the cache is set to null and the next GetAll reads the file again.
                    _cache = list;
                }
                catch (Exception ex)
                {
                    Logger.Error("Écriture de myshortcuts.json", ex);
                }
            }
        }

        /// <summary>Force une relecture disque au prochain GetAll().</summary>
        internal static void Invalidate()
        {
            lock (_lock) { _cache = null; }
        }

        /// <summary>
        /// Vérifie si un raccourci avec la combinaison de touches donnée existe déjà.
        /// </summary>
        /// <param name="keysToCheck"></param>
        /// <returns></returns>
        public static bool ContainsKey(string keysToCheck)
        {
            if (string.IsNullOrEmpty(keysToCheck)) return false;
            return GetAll().Any(s => string.Equals(s.Keys, keysToCheck, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Récupère tous les types de raccourcis disponibles dans le fichier JSON.
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllType()
        {
            // Types are not deduplicated; a type used by two entries appears twice.
            return GetAll().Where(s => !string.IsNullOrEmpty(s.Type)).Select(s => s.Type).ToList();
        }

        /// <summary>
        /// Récupère la liste des types et leurs couleurs associées à partir du fichier JSON.
        /// </summary>
        /// <returns></returns>
        public static List<(string type, string color)> GetTypeAndColor()
        {
            return GetAll()
                .Where(s => !string.IsNullOrEmpty(s.Type) && !string.IsNullOrEmpty(s.Color))
                .Select(s => (s.Type, s.Color))
                .ToList();
        }

        /// <summary>
        /// Récupère la combinaison de touches associée à un type de raccourci donné.
        /// </summary>
        /// <param name="typeToCheck"></param>
        /// <returns></returns>
        public static string GetKeys(string typeToCheck)
        {
            if (string.IsNullOrEmpty(typeToCheck)) return "";
            // When several entries share a type, the first one in file order wins.
            var s = GetAll().FirstOrDefault(x => string.Equals(x.Type, typeToCheck, StringComparison.OrdinalIgnoreCase));
            return s?.Keys ?? "";
        }

        public static ShortCut FindByKeys(string keys)
        {
            return GetAll().FirstOrDefault(s => string.Equals(s.Keys, keys, StringComparison.OrdinalIgnoreCase));
        }

        public static ShortCut FindColor(string typePrefix, string colorHtml)
        {
            // typePrefix must not be null, because StartsWith throws on null.
            return GetAll().FirstOrDefault(s =>
                s.Type != null
                && s.Type.StartsWith(typePrefix, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Color, colorHtml, StringComparison.OrdinalIgnoreCase));
        }

        private static ShortCut Clone(ShortCut s)
            => new ShortCut { Type = s.Type, Keys = s.Keys, Color = s.Color };

        public static class Reader
        {
            public static List<ShortCut> Read()
            {
                // Each entry is cloned, so callers can edit the results without changing the
                // cache.
                return JsonReader.GetAll().Select(JsonReader.Clone).ToList();
            }   
        }
    }
}
