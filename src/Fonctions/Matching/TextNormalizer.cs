using System.Globalization;
using System.Text;

namespace FenlaLor.Fonctions.Matching
{
    /// <summary>Normalisation des textes comparés (en-têtes, n° de pièce, fournisseurs).</summary>
    public static class TextNormalizer
    {
        /// <summary>Retire les accents et le « ° » de « N° » : "N° pièce" → "N piece".</summary>
        public static string RemoveDiacritics(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s.Normalize(NormalizationForm.FormD))
                if (ch != '°' && CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
