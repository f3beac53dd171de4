using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FenlaLor.Services
{
    /// <summary>
    /// Vérifie et télécharge les mises à jour du per-user MSI depuis GitHub.
    ///
    /// Sécurité (défense en profondeur, poste utilisateur non fiable) :
    ///  1. manifeste HTTPS → `url` et SHA-256 attendu + version strictement supérieure
    ///     + killSwitch + vague de déploiement ;
    ///  2. SHA-256 du MSI revérifié côté add-in avant tout lancement ;
    ///  3. Subject du certificat Authenticode `NORTHWIND EDITIONS` vérifié avant l'installation.
    ///
    /// L'installation silencieuse est lancée SEULEMENT à la fermeture d'Excel,
    /// via un installeur détaché qui attend la fin du processus EXCEL.EXE.
    /// </summary>
    public static class UpdateChecker
    {
        /// <summary>Racine des releases publiques GitHub (backend de distribution).</summary>
        private static readonly string ManifestBaseUrl = Environment.GetEnvironmentVariable("FENLALOR_SERVER_URL") ??
            "https://github.com/example-org/excel-addin-releases/releases/download";

        /// <summary>Subject (sous-chaîne) exigé pour le certificat de signature du MSI.</summary>
        private const string PublisherSubjectContains = "NORTHWIND EDITIONS";

        private static readonly HttpClient Http = CreateClient();

        /// <summary>Chemin du MSI prêt, installation différée à la fermeture d'Excel.</summary>
        public static volatile string PendingMsiPath;

        /// <summary>Dossier de travail (jamais dans le dossier roamable ClickOnce).</summary>
        private static string WorkDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lanbevan", "Update");
            }
        }

        /// <summary>
        /// Point d'entrée non bloquant : jamais de dialogue dans le démarrage.
        /// </summary>
        public static async Task CheckForUpdateAsync()
        {
            try
            {
                // Any value other than exactly "beta", null included, selects the stable channel.
                string channel = SettingsState.Current?.UpdateChannel == "beta" ? "beta" : "stable";
                // Lecture fraîche du manifeste (cache-bust).
                string manifestUrl = string.Format("{0}/{1}/manifest.json?_={2}",
                    ManifestBaseUrl, channel, DateTime.UtcNow.Ticks);
                // The ticks query string changes the URL on every call, so intermediate caches
                // cannot serve an old manifest.
                JObject manifest = JObject.Parse(
                    await Http.GetStringAsync(manifestUrl).ConfigureAwait(false));

                // Checked before the version test, so the kill switch stops updates even when a
                // newer version is listed.
                if (manifest.Value<bool?>("killSwitch") == true)
                {
                    Logger.Info("UpdateChecker: killSwitch actif, aucune mise à jour.");
                    return;
                }

                Version latest = ParseVersion(manifest.Value<string>("version"));
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                // A missing or unparsable version is treated as "no update". Version compares
                // component by component, for example 1.2.10 > 1.2.9.
                if (latest == null || latest <= current)
                {
                    Logger.Info(string.Format("UpdateChecker: à jour ({0} >= {1}).", current, latest?.ToString() ?? "?"));
                    return;
                }

                // Vague de déploiement pilotée par le manifeste (100 % par défaut).
                int rolloutPercent = manifest.Value<int?>("rolloutPercent") ?? 100;
                // A mandatory update skips the rollout wave; a missing rolloutPercent counts as
                // 100.
                if (manifest.Value<bool?>("mandatory") != true && !IsInRolloutWave(rolloutPercent))
                {
                    Logger.Info(string.Format("UpdateChecker: {0} dispo mais poste hors vague ({1}%).",
                        latest, rolloutPercent));
                    return;
                }

                JToken perUser = manifest["perUser"];
                string url = perUser?.Value<string>("url");
                string sha256 = perUser?.Value<string>("sha256");
                // Both the URL and the hash are required; without a hash the download could not be
                // checked.
                if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(sha256))
                {
                    Logger.Warn("UpdateChecker: manifeste sans bloc perUser exploitable.");
                    return;
                }

                Directory.CreateDirectory(WorkDir);
                // The file name carries the version, so a file already downloaded for that version
                // can be reused across starts.
                string dest = Path.Combine(WorkDir, string.Format(
                    "LanbevanInstaller-{0}.msi", latest));

                // The download is skipped only when an existing file already has the expected
                // hash; otherwise FileMode.Create replaces it.
                if (!File.Exists(dest) || !Sha256Matches(dest, sha256))
                {
                    using (HttpResponseMessage resp = await Http
                        .GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                        .ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write,
                            FileShare.None, 81920))
                            await src.CopyToAsync(fs).ConfigureAwait(false);
                    }
                }

                // The hash is checked again on every run, whether the file was just downloaded or
                // already present.
                if (!Sha256Matches(dest, sha256))
                {
                    Logger.Error("UpdateChecker: SHA-256 non concordant, MSI refusé.", null);
                    TryDelete(dest);
                    return;
                }

                // The signature is checked only after the hash has matched; either failure deletes
                // the file.
                if (!IsSignedByPublisher(dest))
                {
                    Logger.Error("UpdateChecker: signature NORTHWIND EDITIONS absente, MSI refusé.", null);
                    TryDelete(dest);
                    return;
                }

                // Only a file that passed both checks is handed to the exit-time installer.
                PendingMsiPath = dest;
                Logger.Info(string.Format("UpdateChecker: {0} téléchargée et vérifiée, installation à la fermeture d'Excel.", latest));
            }
            catch (Exception ex)
            {
                // Réseau/JSON/IO : échec silencieux, retenté au prochain démarrage.
                Logger.Warn("UpdateChecker: check ignoré (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Lance l'installation MSI silencieuse à la FERMETURE d'Excel.
        /// Le lancement est détaché (installeur survivant) et ne bloque jamais la fermeture.
        /// </summary>
        public static void LaunchPendingInstallOnExit()
        {
            string msi = PendingMsiPath;
            // Nothing is done when no update is pending or the file has since been removed.
            if (msi == null || !File.Exists(msi)) { return; }
            try
            {
                // Attendre la libération des fichiers VSTO verrouillés par Excel,
                // puis installer, d'où l'attente de la fin d'EXCEL.EXE.
                string script = Path.Combine(WorkDir, "lanbevan-install-update.cmd");
                // The wait loop checks for EXCEL.EXE about every 2 seconds ("ping -n 3" waits
                // roughly 2 s) and gives up after 300 tries, about 10 minutes. The MSI and the
                // script are then deleted whether or not the install ran.
                File.WriteAllText(script, string.Join("\r\n", new[]
                {
                    "@echo off",
                    "set /a tries=0",
                    ":wait",
                    "tasklist /FI \"IMAGENAME eq EXCEL.EXE\" 2>nul | find /I \"EXCEL.EXE\" >nul",
                    "if errorlevel 1 goto install",
                    "set /a tries+=1",
                    "if %tries% GEQ 300 goto cleanup",
                    "ping -n 3 127.0.0.1 >nul",
                    "goto wait",
                    ":install",
                    "msiexec /i \"%~1\" /qn /norestart",
                    ":cleanup",
                    "del /q \"%~1\" >nul 2>&1",
                    "del /q \"%~f0\" >nul 2>&1"
                }) + "\r\n", Encoding.ASCII);

                // The MSI path is passed as %1 to the script. The extra outer quotes around the
                // whole command are needed because cmd /c strips the first and last quote.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"\"" + script + "\" \"" + msi + "\"\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = WorkDir
                };
                // The process handle is released right away; Excel does not wait for the
                // installer.
                using (Process.Start(psi)) { }
                Logger.Info("UpdateChecker: installeur détaché lancé, install après fermeture d'Excel.");
            }
            catch (Exception ex)
            {
                // Lancement impossible : le MSI reste en place, retenté à la prochaine fermeture.
                Logger.Warn("UpdateChecker: lancement installeur échoué (" + ex.Message + ")");
            }
        }

        private static HttpClient CreateClient()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("FenlaLor-Updater");
            return http;
        }

        /// <summary>Parse une version 2-4 composantes ; null si invalide.</summary>
        private static Version ParseVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) { return null; }
            Version v;
            if (!Version.TryParse(s.Trim(), out v)) { return null; }
            return new Version(Math.Max(0, v.Major), Math.Max(0, v.Minor),
                Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        /// <summary>
        /// Verdict déterministe de vague : 4 premiers octets du SHA-256 de
        /// (MachineName|UserName) modulo 100 < pourcentage. Assez bon pour un
        /// lâchage progressif ; pas un hash cryptographique contre l'utilisateur.
        /// </summary>
        private static bool IsInRolloutWave(int rolloutPercent)
        {
            // Values of 100 or more, and 0 or less, are decided without hashing.
            if (rolloutPercent >= 100) { return true; }
            if (rolloutPercent <= 0) { return false; }
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(
                        Environment.MachineName + "|" + Environment.UserName));
                    // Buckets range from 0 to 99, so for example 25% accepts buckets 0 to 24. The
                    // same machine and user always land in the same bucket.
                    uint bucket = BitConverter.ToUInt32(h, 0) % 100;
                    return bucket < rolloutPercent;
                }
            }
            catch { return true; }
        }

        /// <summary>Vérifie le SHA-256 d'un fichier contre la valeur attendue (hex, sans séparateurs).</summary>
        private static bool Sha256Matches(string path, string expectedHex)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    var sb = new StringBuilder();
                    foreach (byte b in sha.ComputeHash(fs))
                        sb.Append(b.ToString("x2"));
                    // Spaces and dashes in the expected value are ignored, and letter case is not
                    // compared.
                    string expected = expectedHex.Replace(" ", "").Replace("-", "").Trim();
                    return string.Equals(sb.ToString(), expected,
                        StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>Extrait et vérifie le Subject du certificat Authenticode signant le fichier.</summary>
        private static bool IsSignedByPublisher(string path)
        {
            try
            {
                // Any exception, including the one thrown for an unsigned file, is treated as "not
                // signed by the publisher".
                X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
                string subject = cert?.Subject ?? "";
                // This is a case-insensitive substring match on the certificate Subject.
                return subject.IndexOf(PublisherSubjectContains, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.Delete(path); } } catch { }
        }
    }
}
