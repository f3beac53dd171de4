using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Garde-fou d'écriture du tool mutant vba_edit : refus dur des
    /// API réseau de téléchargement/exécution (URLDownloadToFile, InternetOpenUrl, XMLHTTP, …) —
    /// risque d'exfiltration de données du classeur vers un serveur malveillant ou de téléchargement/
    /// exécution de payload depuis du code IA. PAS d'interdiction de Shell/CreateObject/Kill (usages
    /// légitimes : copie de fichiers vers un dossier, nettoyage de fichiers temporaires) — ces signaux
    /// nourrissent seulement le bandeau de risque côté UI (RiskBadges).
    /// </summary>
    internal static class VbaGuard
    {
        private static readonly Regex _hardBanned = new Regex(
            @"(?<![A-Za-z0-9_])(URLDownloadToFile[AW]?|InternetOpenUrl[AW]?|ServerXMLHTTP\d*|XMLHTTP\d*|WinHttpRequest)(?![A-Za-z0-9_])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _highRisk = new Regex(
            @"(?<![A-Za-z0-9_])(Shell|CreateObject|GetObject|Kill|FileSystemObject|WScript|Environ|SendKeys|SaveAs|RegWrite|RegRead|Declare)(?![A-Za-z0-9_])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _autoRun = new Regex(
            @"(?<![A-Za-z0-9_])(Workbook_Open|Workbook_Activate|Workbook_BeforeClose|Auto_Open|Auto_Close|Document_Open)(?![A-Za-z0-9_])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Lève InvalidOperationException si le code touche à une API interdite — la garde s'applique
        /// AVANT toute écriture dans le projet VBA (refus mid-import = projet partiellement corrompu).
        /// </summary>
        public static void Validate(string code)
        {
            // Blank code passes, since there is nothing to write. Only the first banned match is
            // named in the message.
            if (string.IsNullOrWhiteSpace(code)) return;
            var m = _hardBanned.Match(code);
            if (m.Success)
                throw new InvalidOperationException(
                    "Code VBA refusé : « " + m.Value
                    + " » (récupération réseau interdite — risque d'exfiltration de données ou de téléchargement/exécution). "
                    + "Reformule sans cette API.");
        }

        /// <summary>
        /// ["autoRun"] si le code a un point d'entrée de démarrage automatique, ["highRisk"] s'il
        /// touche à une API crédible de chaîne d'attaque (exécution de processus, fichiers, registre,
        /// déclaration d'API externe).
        /// </summary>
        public static JArray RiskBadges(string code)
        {
            var badges = new JArray();
            // An empty array means no badges. It is never null, so callers can serialize it
            // directly.
            if (string.IsNullOrEmpty(code)) return badges;
            if (_autoRun.IsMatch(code)) badges.Add("autoRun");
            if (_highRisk.IsMatch(code)) badges.Add("highRisk");
            return badges;
        }
    }
}
