using System.Security.Cryptography;
using Microsoft.Win32;

namespace FenlaLor.Services
{
    /// <summary>
    /// Calcule une empreinte stable et anonyme de la machine actuelle.
    /// Principe : SHA256(MachineGuid + '|' + UserSid). Sans WMI (qui peut traîner sur GPO/VPN).
    /// Cache mémoire pour éviter de relire la base registre à chaque appel.
    /// </summary>
    public static class MachineFingerprintProvider
    {
        private static readonly object _lock = new object();
        private static string _cached;

        /// <summary>Empreinte hex SHA256 (valeurs de repli si MachineGuid ou SID introuvable).</summary>
        public static string Get()
        {
            // Double-checked cache: this read skips the lock once a value exists, and the second
            // check inside the lock stops two threads from both computing it.
            if (_cached != null) return _cached;
            lock (_lock)
            {
                if (_cached != null) return _cached;
                string machineGuid = ReadMachineGuid();
                // A fallback value still produces a hash, so Get never returns null. All machines
                // without a MachineGuid share the same first half of the input.
                if (machineGuid == null) { machineGuid = "no-machine-guid"; }
                string userSid = ReadUserSid() ?? "no-user-sid";
                // The "|" separator keeps the two parts from running together, so different
                // guid/SID pairs cannot produce the same input string.
                string raw = machineGuid + "|" + userSid;
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw));
                    var sb = new System.Text.StringBuilder(hash.Length * 2);
                    // Lowercase hex: 32 bytes give a 64-character string.
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    _cached = sb.ToString();
                }
            }
            return _cached;
        }

        /// <summary>Lit HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, ou null si erreur.</summary>
        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly so that a 32-bit Office process reads the
                // real key instead of the WOW6432Node copy.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid")?.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>SID de l'utilisateur Windows courant.</summary>
        private static string ReadUserSid()
        {
            try
            {
                using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    // The SID makes the fingerprint differ per Windows user on the same machine.
                    return identity?.User?.Value;
                }
            }
            catch { return null; }
        }
    }
}
