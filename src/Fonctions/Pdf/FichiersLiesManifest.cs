using System;
using System.Collections.Generic;
using System.Linq;

namespace FenlaLor.Fonctions.Pdf
{
    internal sealed class FichiersLiesManifest
    {
        // Séparateur de niveaux des chemins de dossier ("Niveau1/Niveau2").
        public const char Separator = '/';

        // Dossier ("Niveau1/Niveau2", "" = racine) d'un PDF. Chaîne vide si le PDF n'a
        // aucune affectation connue : il reste alors visible à la racine.
        public string FolderOf(string pdfId)
            => !string.IsNullOrEmpty(pdfId) && Assignments.TryGetValue(pdfId, out var p)
                ? p ?? string.Empty
                : string.Empty;

        // Crée un dossier et ses parents (chemin style "Niveau1/Niveau2"). Idempotent.
        public void AddFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Empty segments are skipped, so "A//B/" creates "A" and "A/B".
            var parts = path.Split(Separator);
            var acc = string.Empty;
            foreach (var p in parts)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                acc = acc.Length == 0 ? p : acc + Separator + p;
                if (!Folders.Contains(acc)) Folders.Add(acc);
            }
        }

        // Supprime un dossier ET TOUTE son arborescence (sous-dossiers) : les PDF de
        // l'arborescence retombent en racine.
        public void RemoveFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Matching on path plus separator keeps a sibling such as "AB" when "A" is removed.
            var prefix = path + Separator;
            Folders.RemoveAll(f => string.Equals(f, path, StringComparison.Ordinal)
                                || f.StartsWith(prefix, StringComparison.Ordinal));
            // Keys are copied to a list first because the dictionary cannot be changed while it is
            // enumerated.
            foreach (var id in Assignments
                .Where(kv => string.Equals(kv.Value, path, StringComparison.Ordinal)
                          || (kv.Value ?? string.Empty).StartsWith(prefix, StringComparison.Ordinal))
                .Select(kv => kv.Key).ToList())
                Assignments.Remove(id);
        }

        // Renomme un dossier ET réaligne toute son arborescence (sous-dossiers inclus) +
        // les affectations des PDF. Renvoie le chemin effectif : nom vide ou égal = aucun
        // changement, renvoie le chemin inchangé.
        public string RenameFolder(string oldPath, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newName)) return oldPath;
            // Interdit toute "/" dans le nom (un seul niveau) pour ne pas corrompre la hiérarchie :
            // remplacée par un espace.
            newName = newName.Replace(Separator, ' ').Trim();
            if (newName.Length == 0) return oldPath;
            // Only the last level is renamed; the parent stays, e.g. "A/B" to "C" gives "A/C".
            var i = oldPath.LastIndexOf(Separator);
            var parent = i < 0 ? string.Empty : oldPath.Substring(0, i);
            var newPath = parent.Length == 0 ? newName : parent + Separator + newName;
            if (string.Equals(newPath, oldPath, StringComparison.Ordinal)) return oldPath;
            var prefix = oldPath + Separator;
            // Sub-folders keep their tail: "A/B/X" becomes "A/C/X".
            for (var k = 0; k < Folders.Count; k++)
            {
                if (string.Equals(Folders[k], oldPath, StringComparison.Ordinal))
                    Folders[k] = newPath;
                else if (Folders[k].StartsWith(prefix, StringComparison.Ordinal))
                    Folders[k] = newPath + Folders[k].Substring(oldPath.Length);
            }
            // Anti-doublon : deux dossiers devenus homonymes fusionnent.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Walks backwards so RemoveAt does not shift entries still to be checked; the first
            // occurrence is kept.
            for (var k = Folders.Count - 1; k >= 0; k--)
                if (!seen.Add(Folders[k])) Folders.RemoveAt(k);
            foreach (var id in Assignments.Keys.ToList())
            {
                var p = Assignments[id] ?? string.Empty;
                if (string.Equals(p, oldPath, StringComparison.Ordinal))
                    Assignments[id] = newPath;
                else if (p.StartsWith(prefix, StringComparison.Ordinal))
                    Assignments[id] = newPath + p.Substring(oldPath.Length);
            }
            return newPath;
        }

        /// <summary>
        /// Unlike the other members, this comparison ignores case.
        /// </summary>
        public bool FolderExists(string path)
            => !string.IsNullOrEmpty(path)
            && Folders.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));

        // Affecte un PDF à un dossier ; chemin vide ou null = retour à la racine.
        public void Assign(string pdfId, string folderPath)
        {
            if (string.IsNullOrEmpty(pdfId)) return;
            // Blank paths delete the key, which keeps the rule that an absent key means root; the
            // folder is not added to Folders.
            if (string.IsNullOrWhiteSpace(folderPath)) Assignments.Remove(pdfId);
            else Assignments[pdfId] = folderPath;
        }

        // Dossiers connus. Un dossier vide explicitement créé reste ici tant que non
        // supprimé.
        public List<string> Folders { get; } = new List<string>();
        // PDF id → chemin de dossier logique. Clé absente = racine.
        public Dictionary<string, string> Assignments { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
