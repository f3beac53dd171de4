using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Verrou d'écriture des formules de l'IA :
    /// interdit d'appeler une API réseau/fichiers via une formule Excel. Les liens externes et le
    /// calcul de valeurs déjà présents dans le classeur restent affichables (lecture inchangée).
    /// </summary>
    internal static class FormulaGuard
    {
        // Fonctions bloquées : appelant un service externe (réseau, DDE, COM, liens de données).
        // Word-boundary côté gauche (lettre/chiffre/point/underscore = même identifiant) — « CALL »
        // doit dégager devant « = CALL( » mais PAS devant « .CALL(». Pas de \b à droite : Excel n'y
        // met pas d'espace (« IMAGE(url) »).
        private static readonly Regex _bannedFunctions = new Regex(
            @"(?<![A-Z0-9_.])(IMAGE|WEBSERVICE|SERVICE|RTD|FILTERXML|CALL|REGISTER)\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // DDE : programme|sujet!élément
        private static readonly Regex _ddeLink = new Regex(
            @"^\s*=[^""]*\|[^""!]*!", RegexOptions.Compiled);

        // HYPERLINK vers une cible externe (URL/UNC). Le texte affiché reste autorisé.
        private static readonly Regex _hyperlink = new Regex(
            @"(?<![A-Z0-9_.])HYPERLINK\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Both checks run on the whole formula, not just HYPERLINK's arguments. An
        /// external-looking string anywhere in a formula that also uses HYPERLINK is refused.
        /// </summary>
        private static readonly Regex _externalTarget = new Regex(
            @"(https?:|ftp:|file:|\\\\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Valide une formule avant écriture. Lance InvalidOperationException si refusée.</summary>
        public static void Validate(string formula)
        {
            if (string.IsNullOrWhiteSpace(formula)) return;
            var f = formula.TrimStart();
            // Leading whitespace is ignored, so " =WEBSERVICE(...)" is still checked. Text without
            // '=' is written as a value and passes.
            if (!f.StartsWith("=", StringComparison.Ordinal)) return; // pas une formule : transparent

            var bad = _bannedFunctions.Match(f);
            if (bad.Success)
                throw new InvalidOperationException("Formule refusée : la fonction "
                    + bad.Groups[1].Value.ToUpperInvariant()
                    + " est interdite (risque d'appel externe / exfiltration de données).");

            if (_ddeLink.IsMatch(f))
                throw new InvalidOperationException("Formule refusée : les liens DDE (programme|sujet!élément) sont interdits.");

            if (_hyperlink.IsMatch(f) && _externalTarget.IsMatch(f))
                throw new InvalidOperationException("Formule refusée : HYPERLINK vers une cible externe (URL/UNC) est interdit.");
        }

        /// <summary>Valide un jeton values (string seule ou tableau 2D d'objets scalaires).</summary>
        public static void ValidateValuesToken(JToken values)
        {
            if (values == null) return;
            // Arrays are walked recursively, so nested rows of any depth are checked. Numbers,
            // booleans and nulls pass untouched.
            if (values.Type == JTokenType.Array)
            {
                foreach (var row in (JArray)values)
                    ValidateValuesToken(row);
                return;
            }
            if (values.Type == JTokenType.String)
                Validate((string)values);
        }
    }
}
