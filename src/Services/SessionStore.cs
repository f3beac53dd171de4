using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using FenlaLor.Models;

namespace FenlaLor.Services
{
    /// <summary>
    /// Ecriture sécurisée de la session pour persistance entre redémarrages d'Excel.
    /// Sérialise en JSON, puis chiffre avec DPAPI (CurrentUser scope, avec entropy).
    /// Le fichier final n'est lisible que par cet utilisateur Windows sur cette machine.
    /// </summary>
    public static class SessionStore
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lanbevan-ExcelAddIn");
        private static readonly string FilePath = Path.Combine(Dir, "session.dat");

        // Entropy immuable. Ne pas changer sinon les sessions actuelles deviennent illisibles.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lanbevan.ExcelAddIn.Session.v1");

        /// <summary>
        /// Returns null on a missing file, a decryption failure (for example another user or
        /// machine) or corrupt JSON, so callers treat all of these as logged out.
        /// </summary>
        public static SessionData Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                byte[] cipher = File.ReadAllBytes(FilePath);
                // The Entropy must match the value used in Save, or Unprotect fails and Load
                // returns null.
                byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                return JsonConvert.DeserializeObject<SessionData>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike Load, Save lets I/O and DPAPI exceptions reach the caller.
        /// </summary>
        public static void Save(SessionData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            Directory.CreateDirectory(Dir);
            string json = JsonConvert.SerializeObject(data);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // The write is not atomic; a crash part-way through leaves a file that Load will read
            // back as null.
            File.WriteAllBytes(FilePath, cipher);
        }

        public static void Clear()
        {
            // A failed delete is ignored, so the file can survive and be loaded again at the next
            // start.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch { }
        }
    }
}
