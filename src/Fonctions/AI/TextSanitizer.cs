using System.Text.RegularExpressions;

namespace FenlaLor.Fonctions.AI
{
    // Prompt injection via invisible Unicode characters: zero-width spaces / invisible formatting
    // can hide instructions within fetched web pages or documents. This strips them.
    internal static class TextSanitizer
    {
        /// <summary>
        /// Covers zero-width characters, left-to-right and right-to-left marks, directional
        /// embeddings and overrides, the U+2060–206F invisible range, and the byte-order mark.
        /// </summary>
        private static readonly Regex _invisible =
            new Regex(@"[\u200B-\u200F\u202A-\u202E\u2060-\u206F\uFEFF]", RegexOptions.Compiled);

        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The IsMatch check avoids building a new string when there is nothing to remove.
            return _invisible.IsMatch(s) ? _invisible.Replace(s, "") : s;
        }

        public static string CleanTruncate(string s, int maxLength)
        {
            s = Clean(s);
            if (string.IsNullOrEmpty(s) || s.Length <= maxLength) return s;
            // maxLength counts characters after cleaning, and the ellipsis is added on top, so the
            // result can be maxLength + 1 characters long.
            return s.Substring(0, maxLength) + "…";
        }
    }
}
