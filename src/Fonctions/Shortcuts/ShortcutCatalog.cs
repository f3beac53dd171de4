using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using FenlaLor.Services;

namespace FenlaLor.Fonctions.Shortcuts
{
    /// <summary>
    /// Catalogue des raccourcis disponibles — fichier
    /// Ressources/liste-raccourcis.json livré avec le complément. Lecture simple
    /// (fichier local), pas de cache.
    /// </summary>
    internal static class ShortcutCatalog
    {
        private static readonly string _path = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Ressources", "liste-raccourcis.json");

        public class CatalogShortcut
        {
            [JsonProperty("id")]       public string Id       { get; set; }
            [JsonProperty("type")]     public string Type     { get; set; }
            [JsonProperty("keys")]     public string Keys     { get; set; }
            [JsonProperty("menu")]     public string Menu     { get; set; }
            [JsonProperty("category")] public string Category { get; set; }
        }

        /// <summary>
        /// Liste du catalogue avec libellés localisés appliqués via Tr. Le champ
        /// `type` est substitué par la version traduite ; les autres champs (keys, menu,
        /// category, id) restent identiques.
        /// </summary>
        public static List<CatalogShortcut> Load()
        {
            try
            {
                // A missing, empty or unreadable file gives an empty list, never null and never an
                // exception.
                if (!File.Exists(_path)) return new List<CatalogShortcut>();
                string txt = File.ReadAllText(_path);
                if (string.IsNullOrWhiteSpace(txt)) return new List<CatalogShortcut>();
                var raw = JsonConvert.DeserializeObject<List<CatalogShortcut>>(txt)
                          ?? new List<CatalogShortcut>();

                // Overlay traductions : Catalog.{Id}.type
                foreach (var s in raw)
                {
                    // Entries without an id keep their untranslated type.
                    if (string.IsNullOrWhiteSpace(s?.Id)) continue;
                    string key = "Catalog." + s.Id + ".type";
                    string translated = Tr.Get(key);
                    // A translation equal to its key is treated as missing, so the JSON type is
                    // kept.
                    if (!string.IsNullOrWhiteSpace(translated) && translated != key)
                        s.Type = translated;
                }
                return raw;
            }
            catch (Exception ex)
            {
                Logger.Error("Lecture de liste-raccourcis.json", ex);
                return new List<CatalogShortcut>();
            }
        }
    }
}
