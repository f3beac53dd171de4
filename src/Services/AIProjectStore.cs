using System;
using System.IO;
using System.Linq;
using System.Text;

namespace FenlaLor.Services
{
    /// <summary>
    /// Mémoire des projets de l'assistant : un fichier texte par projet dans
    /// %LOCALAPPDATA%\FenlaLor\projects, écrit par l'outil update_project_memory et relu
    /// à chaque tour (projectMemory).
    /// </summary>
    public static class AIProjectStore
    {
        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenlaLor", "projects");

        // Un id de projet devient un nom de fichier sûr.
        private static string PathOf(string projectId)
            => Path.Combine(Dir, new string(projectId.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()) + ".md");

        /// <summary>Remplace la mémoire du projet.</summary>
        public static void WriteMemory(string projectId, string content)
        {
            if (string.IsNullOrEmpty(projectId)) throw new ArgumentException("Projet manquant.", nameof(projectId));
            Directory.CreateDirectory(Dir);
            File.WriteAllText(PathOf(projectId), content ?? string.Empty, Encoding.UTF8);
        }

        /// <summary>La mémoire du projet, ou null s'il n'en a pas encore.</summary>
        public static string ReadMemory(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return null;
            string path = PathOf(projectId);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
    }
}
