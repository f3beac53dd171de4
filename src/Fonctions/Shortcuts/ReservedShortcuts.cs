/*
 * Answers whether a key-combination string is in a fixed set of reserved Ctrl and Ctrl+Alt
 * combinations, matched case-insensitively; null or empty input is never reserved.
 */
using System;
using System.Collections.Generic;

namespace FenlaLor.Fonctions.Shortcuts
{
    internal static class ReservedShortcuts
    {
        // Combinaisons établies du tableur, considérées comme réservées.
        private static readonly HashSet<string> _reserved = new HashSet<string>(
            new[] { "^a", "^c", "^x", "^v", "^z", "^y", "^n", "^o", "^p", "^s",
                    "^f", "^h", "^w", "^q", "^k", "^%v" },
            StringComparer.OrdinalIgnoreCase);

        public static bool IsReserved(string combinaison)
            => !string.IsNullOrEmpty(combinaison) && _reserved.Contains(combinaison);
    }
}
