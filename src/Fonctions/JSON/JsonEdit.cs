using System;
using System.Collections.Generic;
using FenlaLor.Services;
using static FenlaLor.Fonctions.JSON.JsonReader;

namespace FenlaLor.Fonctions.JSON
{
    /// <summary>
    /// Static helpers that change the shortcut list; every change goes through JsonReader.Save,
    /// which rewrites the file and the cache.
    /// </summary>
    class JsonEdit
    {
        /// <summary>
        /// Ajoute un raccourci au fichier JSON, avec le type, la combinaison de touches et la couleur donnée en paramètre.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="combinaison"></param>
        /// <param name="couleurHtml"></param>
        public static void JsonAdd(string type, string combinaison, string couleurHtml)
        {
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(combinaison))
            {
                Logger.Warn($"JsonAdd ignoré (paramètres vides) : type='{type}' keys='{combinaison}'");
                return;
            }

            // The cached list is copied before the entry is added, so the cache changes only if
            // Save succeeds. No duplicate check is made, so the same keys can be stored twice.
            var list = new List<ShortCut>(JsonReader.GetAll())
            {
                new ShortCut { Type = type, Keys = combinaison, Color = couleurHtml }
            };
            JsonReader.Save(list);
        }
        /// <summary>
        /// Supprime le raccourci correspondant à la combinaison de touches donnée en paramètre.
        /// </summary>
        /// <param name="combinaison"></param>
        public static void JsonDelete(string combinaison)
        {
            if (string.IsNullOrEmpty(combinaison)) return;

            // The list is copied before any removal so that the shared cache stays untouched if
            // the write fails.
            var list = new List<ShortCut>(JsonReader.GetAll());
            // Every entry with these keys is removed, whatever their case, so entries stored twice
            // go together.
            int removed = list.RemoveAll(s =>
                string.Equals(s.Keys, combinaison, StringComparison.OrdinalIgnoreCase));

            // The file is only rewritten when at least one entry was removed.
            if (removed > 0) JsonReader.Save(list);
        }
         public static void WipeAll()
            {
                // This writes an empty array; the previous file becomes the .bak copy.
                JsonReader.Save(new List<ShortCut>());
                Logger.Info("myshortcuts.json vidé (migration v2).");
            }
    }
}
