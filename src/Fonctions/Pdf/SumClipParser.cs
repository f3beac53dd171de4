using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenlaLor.Fonctions.Pdf
{
    /// <summary>
    /// Parseur de nombres numériques tels que copiés depuis un PDF (Ctrl+C / Ctrl+V dans Excel).
    ///
    /// Format typique d’un coupé-collé français : le séparateur de milliers est un espace
    /// (normal, insécable ou étroit), la virgule est le séparateur décimal.
    ///
    /// Stratégie : on découpe chaque ligne en jetons, on recolle un entier de 1 à 3 chiffres
    /// avec les groupes de 3 chiffres qui le suivent (le premier groupe portant un séparateur
    /// décimal termine le nombre), on applique le parse FR/US à chaque nombre ainsi formé et
    /// on somme les valeurs (arrondi à 10 décimales pour absorber l’imprécision binaire).
    /// </summary>
    internal static class SumClipParser
    {
        /// <summary>
        /// A group of exactly three digits, optionally ending in a decimal part, as in "975" or
        /// "975,39"; a leading sign or a fourth digit means a new number.
        /// </summary>
        private static readonly Regex ThousandsGroup =
            new Regex(@"^\d{3}([.,]\d+)?$", RegexOptions.Compiled);
        /// <summary>
        /// Only a signed 1-to-3-digit token may start a split thousands run, so "1234 567" stays
        /// two numbers: 1234 and 567.
        /// </summary>
        private static readonly Regex IntegerPrefix =
            new Regex(@"^[+-]?\d{1,3}$", RegexOptions.Compiled);
        /// <summary>
        /// Normal, no-break, narrow no-break and thin spaces all split words, since PDF copies use
        /// any of them as thousands separators.
        /// </summary>
        private static readonly char[] LineWhitespace = { ' ', '\t', '\u00A0', '\u202F', '\u2009' };

        /// <summary>
        /// Extrait puis somme les nombres d’un collé de PDF ; retourne false si <paramref name="text"/>
        /// n’est pas du numérique à 100 % ou ne contient aucun nombre.
        /// </summary>
        public static bool TrySum(string text, out double sum)
        {
            sum = 0;
            List<double> numbers;
            if (!TryParseNumbers(text, out numbers)) return false;

            foreach (double d in numbers)
                sum += d;

            // Rounding to 10 places removes binary noise from the additions, e.g. 0.1 + 0.2 gives
            // 0.3 instead of 0.30000000000000004.
            sum = Math.Round(sum, 10);
            return true;
        }

        /// <summary>
        /// Extrait la liste des nombres d’un collé de PDF (dans l’ordre), strict.
        /// </summary>
        public static bool TryParseNumbers(string text, out List<double> numbers)
        {
            int ignoredTokens;
            return TryParseNumbersCore(text, ignoreNonNumeric: false, out numbers, out ignoredTokens);
        }

        /// <summary>
        /// Variante tolérante : retire les symboles €, $ et %, puis ignore les
        /// jetons non numériques au lieu de rejeter tout le collé.
        /// </summary>
        public static bool TryParseNumbersLenient(string text, out List<double> numbers, out int ignoredTokens) =>
            TryParseNumbersCore(
                text?.Replace("€", string.Empty).Replace("$", string.Empty).Replace("%", string.Empty),
                ignoreNonNumeric: true,
                out numbers,
                out ignoredTokens);

        private static bool TryParseNumbersCore(string text, bool ignoreNonNumeric, out List<double> numbers, out int ignoredTokens)
        {
            numbers = new List<double>();
            ignoredTokens = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Splitting on both '\n' and '\r' leaves an empty line between CR and LF; it yields no
            // words and is skipped.
            foreach (string rawLine in text.Split(new[] { '\n', '\r' }))
            {
                string[] words = rawLine.Split(LineWhitespace, StringSplitOptions.RemoveEmptyEntries);

                int i = 0;
                while (i < words.Length)
                {
                    string token = words[i++];
                    bool startsAsInteger = IntegerPrefix.IsMatch(token);
                    // "102 975,39" becomes "102975,39": "102" starts the run, "975,39" joins it,
                    // and its separator closes the number so a following "123" begins a new one.
                    while (startsAsInteger && i < words.Length && ThousandsGroup.IsMatch(words[i]))
                    {
                        bool hasSep = words[i].IndexOf(',') >= 0 || words[i].IndexOf('.') >= 0;
                        token += words[i++];
                        if (hasSep)
                        {
                            // A group with a decimal part must be the last one of its number.
                            break;
                        }
                    }

                    double v;
                    if (!TryParseFrNumber(token, out v))
                    {
                        if (ignoreNonNumeric)
                        {
                            ignoredTokens++;
                            continue;
                        }
                        // In strict mode one bad token rejects the whole paste, and no partial
                        // list is returned.
                        numbers.Clear();
                        return false;
                    }
                    numbers.Add(v);
                }
            }

            // A paste with only ignored tokens is a failure even in lenient mode; ignoredTokens
            // still reports how many were skipped.
            if (numbers.Count == 0) return false;

            return true;
        }

        /// <summary>
        /// Tente de parser un collage mono-valeur (ex. « 102 975,39 »).
        /// Réutilise <see cref="TryParseNumbers"/> puis vérifie qu’il n’y a qu’un seul nombre.
        /// </summary>
        public static bool TryParseSingleNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            List<double> nums;
            // A paste holding two numbers is rejected here rather than summed.
            if (!TryParseNumbers(text, out nums) || nums.Count != 1) return false;
            value = nums[0];
            return true;
        }

        /// <summary>
        /// Convertit un jeton numérique en valeur double, en format FR ou US.
        /// Conventions (dans l’ordre) :
        /// 1. Les deux séparateurs sont présents → le dernier est décimal, l’autre est de milliers.
        /// 2. Plusieurs séparateurs du même type et le segment après le dernier en compte 3 → tous sont des milliers.
        /// 3. Plusieurs séparateurs du même type et le segment après le dernier en compte autre que 3 → seul le dernier est décimal, les autres sont retirés.
        /// 4. Sinon, le séparateur unique est décimal.
        /// </summary>
        private static bool TryParseFrNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s)) return false;

            int commaIdx = s.LastIndexOf(',');
            int dotIdx = s.LastIndexOf('.');

            int commas = CountChar(s, ',');
            int dots = CountChar(s, '.');

            string normalized;
            if (commaIdx >= 0 && dotIdx >= 0)
            {
                // Les deux types présents : le dernier est décimal.
                char decim = commaIdx > dotIdx ? ',' : '.';
                char millier = decim == ',' ? '.' : ',';
                // "1.234,56" drops '.' and gives "1234.56"; "1,234.56" drops ',' and gives
                // "1234.56".
                normalized = s.Replace(millier.ToString(), string.Empty).Replace(decim, '.');
            }
            else if (dots >= 2 || commas >= 2)
            {
                // Un seul type de séparateur répété : si le dernier segment compte 3 chiffres, tous sont des milliers ; sinon seul le dernier est décimal.
                char sep = dots >= 2 ? '.' : ',';
                // "1.234.567" has a last group of 3 and gives 1234567; "1.234.56" keeps only its
                // last '.' and gives 1234.56.
                bool lastGroupOfThree = Regex.IsMatch(s.Substring(s.LastIndexOf(sep) + 1), @"^\d{3}$");
                normalized = lastGroupOfThree
                    ? s.Replace(sep.ToString(), string.Empty)
                    : RemoveAllButLast(s, sep).Replace(sep, '.');
            }
            else if (commaIdx >= 0)
            {
                // A single comma is always decimal, so "1,234" reads as 1.234, not 1234; only a
                // split "1 234" is joined as thousands.
                normalized = s.Replace(',', '.');
            }
            else
            {
                // A single dot is already the invariant-culture decimal, so "1.234" is also 1.234.
                normalized = s;
            }

            // This pattern rejects exponents, currency signs and stray letters that
            // NumberStyles.Float would otherwise accept or need to see here.
            if (!Regex.IsMatch(normalized, @"^[+-]?\d+(\.\d+)?$")) return false;
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static int CountChar(string s, char c)
        {
            int n = 0;
            foreach (char ch in s)
                if (ch == c) n++;
            return n;
        }

        /// <summary>Retire toutes les occurrences de <paramref name="c"/> dans <paramref name="s"/> sauf la dernière (qui sert de décimal).</summary>
        private static string RemoveAllButLast(string s, char c)
        {
            int last = s.LastIndexOf(c);
            if (last < 0) return s;
            return s.Substring(0, last).Replace(c.ToString(), string.Empty) + s.Substring(last);
        }
    }
}
