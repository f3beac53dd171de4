/*
 * Appends timestamped lines to a per-day log file under local application data. One lock
 * serializes writes so concurrent callers never interleave lines. Info, Warn and Error only choose
 * the level tag and whether an exception is appended, and any failure while writing is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FenlaLor.Services
{
    /// <summary>
    /// Logger fichier minimaliste pour diagnostics utilisateur.
    /// Cible %LOCALAPPDATA%\Vernalys-ExcelAddIn\logs\addin-YYYY-MM-DD.log.
    /// Volontairement sans dépendance externe (Serilog, NLog…) pour rester
    /// compatible Office VSTO sur poste utilisateur.
    /// </summary>
    public static class Logger
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lanbevan-ExcelAddIn", "logs");
        private static readonly object _lock = new object();

        /// <summary>
        /// Level tags are padded to five characters, matching "ERROR", so the messages start in the
        /// same column.
        /// </summary>
        public static void Info(string message) => Write("INFO ", message, null);
        public static void Warn(string message) => Write("WARN ", message, null);
        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Dir);
                    // The name comes from the local date at write time, so writing after midnight
                    // starts a new file.
                    string path = Path.Combine(Dir,
                        "addin-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                    var sb = new StringBuilder(256);
                    sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                      .Append(" [").Append(level).Append("] ").Append(message);
                    if (ex != null)
                    {
                        sb.AppendLine();
                        sb.Append("  ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
                        // An exception that was created but never thrown has no stack trace, so
                        // only its type and message are written.
                        if (!string.IsNullOrEmpty(ex.StackTrace))
                            sb.AppendLine().Append(ex.StackTrace);
                    }
                    sb.AppendLine();
                    File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // Best-effort : le logguage ne doit jamais faire crasher l'add-in.
            }
        }
    }
}
