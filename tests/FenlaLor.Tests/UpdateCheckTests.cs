/*
 * Runs the add-in's update check against a manifest and installer written under the beta channel,
 * then reads the new part of the log for the decision taken. The cases cover a newer unsigned
 * installer, a wrong SHA-256, the add-in's own version and an active killSwitch. In every case no
 * MSI is left pending.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FenlaLor.Services;
using Newtonsoft.Json;
using Xunit;

namespace FenlaLor.Tests
{
    /// <summary>The start-up update check against the stand-in's {channel}/manifest.json and installer files.</summary>
    public class UpdateCheckTests
    {
        [Theory]
        [InlineData("9.0", false, true, "UpdateChecker: signature")]      // newer: downloaded, hash right, unsigned: refused
        [InlineData("9.0", false, false, "UpdateChecker: SHA-256 non concordant")]
        [InlineData(null, false, true, "UpdateChecker: à jour")]          // the add-in's own version
        [InlineData("9.0", true, true, "UpdateChecker: killSwitch actif")]
        public async Task UpdateCheckDecidesOnTheManifest(string version, bool killSwitch, bool rightHash, string logged)
        {
            TestHost.Start();
            // The beta channel, so that the start-up check (stable) never reads these files.
            string dir = Path.Combine(TestHost.UpdatesDir, "beta");
            Directory.CreateDirectory(dir);
            // The GUID makes the installer bytes, and so their hash, differ on each run.
            byte[] msi = Encoding.ASCII.GetBytes("not a signed installer " + Guid.NewGuid());
            File.WriteAllBytes(Path.Combine(dir, "setup.msi"), msi);
            // The wrong-hash case keeps the 64-character length, so only the comparison fails.
            string sha = rightHash ? string.Concat(SHA256.Create().ComputeHash(msi).Select(b => b.ToString("x2"))) : new string('0', 64);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonConvert.SerializeObject(new
            {
                version = version ?? typeof(ThisAddIn).Assembly.GetName().Version.ToString(),
                killSwitch,
                perUser = new { url = TestHost.Server.Url + "/beta/setup.msi", sha256 = sha }
            }));

            // Writing one line ensures the log file exists; Single() then requires exactly one
            // addin-*.log, and its length marks where this test's output begins.
            Logger.Info("UpdateCheckTests");
            string log = Directory.GetFiles(TestHost.DataDir, "addin-*.log", SearchOption.AllDirectories).Single();
            long seen = new FileInfo(log).Length;
            // The finally switches back to stable, so a failing check cannot leave later tests on
            // beta.
            SettingsState.Current.UpdateChannel = "beta";
            try { await UpdateChecker.CheckForUpdateAsync(); }
            finally { SettingsState.Current.UpdateChannel = "stable"; }

            Assert.Contains(logged, Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip((int)seen).ToArray()));
            Assert.Null(UpdateChecker.PendingMsiPath);
        }
    }
}
