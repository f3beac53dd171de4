using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Undo des écritures du macro-module : les module-tools (<c>vba_upsert_module</c>,
    /// <c>vba_write_procedure</c>, <c>vba_rename_component</c>, <c>vba_delete_component</c>)
    /// modifient le projet VBA — invisibles pour Excel, et bien pires que l'écriture de
    /// formules qu'annule l'app Compagnon. Ce journal capture l'état du composant cible
    /// (nom, type, code complet) <b>avant</b> l'outil, pour pouvoir le restaurer.
    ///
    /// L'état capturé reste en mémoire ET est écrit sur disque (write-ahead, fichiers JSON
    /// sous %LOCALAPPDATA%).
    /// Les journaux de plus de 7 jours sont purgés au premier usage de la session.
    ///
    /// Les erreurs de CAPTURE sont avalées (l'outil s'exécute sans undo) ; les erreurs de
    /// RESTAURATION remontent au total d'undo. Limite : une écriture COM interrompue entre
    /// la capture et l'écriture du serveur peut laisser le composant en état indéterminé.
    /// </summary>
    internal sealed class AIVbaUndoJournal
    {
        private const int RetentionDays = 7;

        /// <summary>
        /// Tool names match case-insensitively, so a call spelled "VBA_Upsert_Module" is still
        /// captured before it runs.
        /// </summary>
        private static readonly HashSet<string> _snapshotableTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "vba_upsert_module",
            "vba_write_procedure",
            "vba_rename_component",
            "vba_delete_component"
        };

        /// <summary>
        /// One captured pre-write state. Source stays null when the component did not exist, and is
        /// "" when it existed with no code lines.
        /// </summary>
        private sealed class Entry
        {
            public string TurnId, Label, Operation, WorkbookName;
            public string ComponentName, NewName;
            public bool Existed;
            /// <summary>
            /// Only meaningful when Existed is true; otherwise it stays 0 and is never used to
            /// recreate a component.
            /// </summary>
            public int Type; // vbext_ComponentType
            public string Source;
            public int Seq;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, List<Entry>> _byTurn = new Dictionary<string, List<Entry>>();
        /// <summary>
        /// Shared across all turns and only ever incremented, so a later capture always has a
        /// higher Seq, which RevertTurn relies on to undo in reverse.
        /// </summary>
        private int _seqCounter;
        /// <summary>
        /// Not guarded by _lock; captures run on the Excel thread, so the purge runs at most once
        /// per instance in practice.
        /// </summary>
        private bool _purged;

        public static bool IsSnapshotable(string tool)
            => !string.IsNullOrEmpty(tool) && _snapshotableTools.Contains(tool);

        public int CountForTurn(string turnId)
        {
            lock (_lock) { return _byTurn.TryGetValue(turnId, out var l) ? l.Count : 0; }
        }

        /// <summary>
        /// Capture l'état du composant cible AVANT l'exécution d'un module-tool. Retourne le
        /// numéro de séquence de l'entrée, ou -1 si rien n'est à capturer (non-module-tool,
        /// arguments non résolus, erreur) — dans ce dernier cas l'outil s'exécute sans undo.
        /// Doit s'exécuter sur le thread Excel.
        /// </summary>
        public int CaptureBeforeWrite(Excel.Application app, ToolCall call, string turnId, string label)
        {
            if (app == null || call == null || !IsSnapshotable(call.Tool)) return -1;
            // Projet VBA inaccessible → l'outil échouera de toute façon : rien à capturer.
            if (!VbaProjectAccess.IsTrusted(app)) return -1;

            JObject args = call.Args ?? new JObject();
            // "name" takes priority over "component"; for a rename, the old name is the one
            // captured and "newName" is read separately.
            string compName = ((string)args["name"]) ?? ((string)args["component"]);
            if (string.IsNullOrWhiteSpace(compName)) return -1;

            Excel.Workbook wb = null;
            Microsoft.Vbe.Interop.VBProject proj = null;
            Microsoft.Vbe.Interop.VBComponent comp = null;
            Microsoft.Vbe.Interop.CodeModule cm = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null) return -1;
                proj = wb.VBProject;
                if (proj == null) return -1;

                // Noms tels que les writers les donnent (SanitizeName), sinon l'undo ne retrouve rien.
                string sanName = VbaProjectAccess.SanitizeName(compName);
                // A null result is not an error: it records that the tool is about to create the
                // component, so undo must remove it instead of restoring code.
                comp = VbaProjectAccess.FindComponent(proj, sanName);
                var entry = new Entry
                {
                    TurnId = turnId,
                    Seq = Interlocked.Increment(ref _seqCounter),
                    Label = label,
                    Operation = call.Tool,
                    WorkbookName = wb.Name,
                    ComponentName = sanName,
                    NewName = args["newName"] == null ? null : VbaProjectAccess.SanitizeName((string)args["newName"]),
                    Existed = comp != null
                };
                if (comp != null)
                {
                    entry.Type = (int)comp.Type;
                    cm = comp.CodeModule;
                    int lines = cm != null ? cm.CountOfLines : 0;
                    // CodeModule indexing with (1, lines) returns the whole module; with 0 lines
                    // it is skipped, since the range would be invalid.
                    entry.Source = lines > 0 ? cm[1, lines] : "";
                }
                // Disk comes before memory; a disk failure is swallowed inside, so the in-memory
                // entry is still added.
                WriteAheadToDisk(entry);
                lock (_lock)
                {
                    if (!_byTurn.TryGetValue(turnId, out var list))
                        _byTurn[turnId] = list = new List<Entry>();
                    list.Add(entry);
                }
                return entry.Seq;
            }
            catch (Exception ex)
            {
                // Any COM failure means the tool runs without undo; -1 tells the caller no entry
                // exists.
                Logger.Warn("AIVbaUndoJournal.CaptureBeforeWrite (" + call.Tool + ") : " + ex.Message);
                return -1;
            }
            finally
            {
                // Released in reverse order of acquisition; Rel is given nulls whenever an early
                // return happened first.
                VbaProjectAccess.Rel(cm);
                VbaProjectAccess.Rel(comp);
                VbaProjectAccess.Rel(proj);
                VbaProjectAccess.Rel(wb);
            }
        }

        /// <summary>Annule UNE écriture. false + error si la restauration a échoué.</summary>
        public bool RevertAction(Excel.Application app, string turnId, int seq, out string error)
        {
            Entry entry;
            lock (_lock)
            {
                if (!_byTurn.TryGetValue(turnId, out var list))
                {
                    error = "Action introuvable dans le journal VBA.";
                    return false;
                }
                entry = list.FirstOrDefault(e => e.Seq == seq);
                if (entry == null)
                {
                    error = "Action introuvable dans le journal VBA.";
                    return false;
                }
            }

            // Restore runs outside the lock because it makes COM calls; the entry is removed only
            // after success, so a failed undo can be retried.
            if (!Restore(app, entry, out error)) return false;

            lock (_lock)
            {
                if (_byTurn.TryGetValue(turnId, out var l))
                {
                    l.RemoveAll(e => e.Seq == seq);
                    // Empty turn lists are dropped so CountForTurn and RevertTurn see the turn as
                    // gone.
                    if (l.Count == 0) _byTurn.Remove(turnId);
                }
            }
            return true;
        }

        /// <summary>Annule toutes les écritures d'un tour, dans l'ordre inverse. false + error (deux premières erreurs) si au moins une restauration a échoué.</summary>
        public bool RevertTurn(Excel.Application app, string turnId, out string error)
        {
            List<Entry> snapshot;
            lock (_lock)
            {
                if (!_byTurn.TryGetValue(turnId, out var list) || list.Count == 0)
                {
                    error = "Rien à annuler pour ce tour.";
                    return false;
                }
                // A copy in descending Seq order: the last write is undone first. For writes 3, 5
                // and 8 on the same module, the restore order is 8, 5, 3, leaving the state
                // captured before 3.
                snapshot = list.OrderByDescending(e => e.Seq).ToList();
            }

            var errors = new List<string>();
            foreach (var entry in snapshot)
            {
                // A failure does not stop the loop; later entries are still tried and the failed
                // ones stay in the journal.
                if (Restore(app, entry, out var err))
                {
                    lock (_lock)
                    {
                        if (_byTurn.TryGetValue(turnId, out var l))
                            l.RemoveAll(e => e.Seq == entry.Seq);
                    }
                }
                else
                {
                    errors.Add(err);
                }
            }
            lock (_lock)
            {
                if (_byTurn.TryGetValue(turnId, out var rest) && rest.Count == 0)
                    _byTurn.Remove(turnId);
            }
            // Only the first two messages are joined, which keeps the message short when many
            // restores fail.
            error = errors.Count == 0 ? null : string.Join(" ; ", errors.Take(2));
            return errors.Count == 0;
        }

        /// <summary>Restaure l'état capturé d'une entrée. Résout le composant par nom (nouveau nom en cas de rename).</summary>
        private static bool Restore(Excel.Application app, Entry entry, out string error)
        {
            error = null;
            Excel.Workbook wb = null;
            Microsoft.Vbe.Interop.VBProject proj = null;
            Microsoft.Vbe.Interop.VBComponent comp = null;
            Microsoft.Vbe.Interop.CodeModule cm = null;
            try
            {
                // The workbook is resolved by its name at capture time; if it was renamed or
                // closed since then, undo fails with a message.
                wb = FindWorkbook(app, entry.WorkbookName);
                if (wb == null) { error = "Le classeur « " + entry.WorkbookName + " » n'est plus ouvert."; return false; }
                if (!VbaProjectAccess.IsTrusted(app)) { error = "Accès au projet VBA non approuvé."; return false; }
                proj = wb.VBProject;
                if (proj == null) { error = "Projet VBA inaccessible."; return false; }

                switch (entry.Operation)
                {
                    case "vba_rename_component":
                        // Renommage sans changement de code : aucun composant recréé — on renomme
                        // celui qui porte le nouveau nom (ou le cible, s'il a déjà été ramené).
                        comp = VbaProjectAccess.FindComponent(proj, entry.NewName)
                            ?? VbaProjectAccess.FindComponent(proj, entry.ComponentName);
                        if (comp != null)
                            comp.Name = VbaProjectAccess.SanitizeName(entry.ComponentName);
                        return true;

                    case "vba_delete_component":
                        // Suppression de module : le composant n'existe plus → le recréer avec son code.
                        // Absent à la capture, il n'a pas été supprimé : rien à recréer.
                        if (!entry.Existed) return true;
                        comp = EnsureComponent(proj, entry.ComponentName, entry.Type);
                        SetSource(cm = comp.CodeModule, entry.Source);
                        return true;

                    default: // vba_upsert_module, vba_write_procedure
                        if (!entry.Existed)
                        {
                            // Le composant a été créé pendant le tour : on le retire (les feuilles
                            // de document ne sont jamais supprimées).
                            comp = VbaProjectAccess.FindComponent(proj, entry.ComponentName);
                            // Document modules belong to sheets or the workbook and cannot be
                            // removed through VBComponents, so those components are left in place.
                            if (comp != null && !VbaProjectAccess.IsDocumentModule(comp))
                                proj.VBComponents.Remove(comp);
                        }
                        else
                        {
                            comp = EnsureComponent(proj, entry.ComponentName, entry.Type);
                            SetSource(cm = comp.CodeModule, entry.Source);
                        }
                        return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                VbaProjectAccess.Rel(cm);
                VbaProjectAccess.Rel(comp);
                VbaProjectAccess.Rel(proj);
                VbaProjectAccess.Rel(wb);
            }
        }

        /// <summary>Récupère le composant par nom, ou le recrée s'il a disparu (suppression pendant le tour).</summary>
        private static Microsoft.Vbe.Interop.VBComponent EnsureComponent(Microsoft.Vbe.Interop.VBProject proj, string name, int type)
        {
            var comp = VbaProjectAccess.FindComponent(proj, name);
            if (comp != null) return comp;
            // The cast relies on Type having been captured from comp.Type when the component
            // existed.
            comp = proj.VBComponents.Add((Microsoft.Vbe.Interop.vbext_ComponentType)type);
            // A rename failure is ignored, leaving the default name that VBE gives the new
            // component.
            try { comp.Name = VbaProjectAccess.SanitizeName(name); } catch { }
            return comp;
        }

        /// <summary>Remplace tout le code du composant par <paramref name="source"/> (chaîne vide = module vidé).</summary>
        private static void SetSource(Microsoft.Vbe.Interop.CodeModule cm, string source)
        {
            int lines = cm.CountOfLines;
            if (lines > 0)
                cm.DeleteLines(1, lines);
            if (!string.IsNullOrEmpty(source))
                cm.AddFromString(source);
        }

        private static Excel.Workbook FindWorkbook(Excel.Application app, string name)
        {
            foreach (Excel.Workbook w in app.Workbooks)
            {
                if (string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)) return w;
                // Each non-matching workbook is released as the loop goes; the matching one is
                // handed to the caller, who releases it.
                VbaProjectAccess.Rel(w);
            }
            return null;
        }

        // ==============================
        // PERSISTANCE DISQUE (write-ahead)
        // ==============================

        private static string JournalRoot
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Lanbevan-ExcelAddIn", "AIUndo", "vba");

        private void WriteAheadToDisk(Entry entry)
        {
            try
            {
                PurgeOldFilesOnce();
                var o = new JObject
                {
                    ["turnId"] = entry.TurnId,
                    ["seq"] = entry.Seq,
                    ["label"] = entry.Label,
                    ["operation"] = entry.Operation,
                    ["workbook"] = entry.WorkbookName,
                    ["component"] = entry.ComponentName,
                    ["newName"] = entry.NewName,
                    ["existed"] = entry.Existed,
                    ["type"] = entry.Type,
                    ["capturedUtc"] = DateTime.UtcNow.ToString("o"),
                    ["source"] = entry.Source
                };
                string dir = Path.Combine(JournalRoot, entry.TurnId);
                Directory.CreateDirectory(dir);
                // One file per entry, at <turnId>/<seq>.json, so each capture never overwrites
                // another. TurnId is used as a folder name as it stands.
                File.WriteAllText(Path.Combine(dir, entry.Seq + ".json"), o.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                // Échec d'écriture disque : la restauration en mémoire reste possible.
                Logger.Warn("AIVbaUndoJournal write-ahead : " + ex.Message);
            }
        }

        private void PurgeOldFilesOnce()
        {
            if (_purged) return;
            _purged = true;
            try
            {
                if (!Directory.Exists(JournalRoot)) return;
                // For example, with RetentionDays = 7 a turn folder last written eight days ago is
                // deleted, while one written six days ago is kept.
                DateTime cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
                foreach (string dir in Directory.GetDirectories(JournalRoot))
                {
                    try
                    {
                        // The age of a folder is its own last-write time, so a turn that is still
                        // getting entries stays recent.
                        if (Directory.GetLastWriteTimeUtc(dir) < cutoff) Directory.Delete(dir, true);
                    }
                    catch { /* journal en cours d'écriture : ignore */ }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("AIVbaUndoJournal purge : " + ex.Message);
            }
        }
    }
}
