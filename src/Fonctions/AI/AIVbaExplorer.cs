using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Lecture (sans risque) du code VBA pour l'assistant IA et sa boîte à outils.
    /// Accès programmatique au projet via VbaProjectAccess (trust-access requis côté Excel).
    /// </summary>
    internal static class AIVbaExplorer
    {
        /// <summary>Plafond de caractères inséré dans le prompt (code long).</summary>
        public const int MaxVbaChars = 40000;
        /// <summary>Plafond de résultats pour une recherche.</summary>
        private const int MaxFindMatches = 100;
        /// <summary>Plafond de procédures énumérées par composant.</summary>
        private const int MaxProcsPerComponent = 60;
        /// <summary>Longueur max d'une signature conservée (alignée sur l'inventaire eager).</summary>
        private const int MaxSignatureLen = 140;

        // ===== inventaire eager (injecté dans le system prompt du mode Code) =====

        /// <summary>
        /// Construit un inventaire VBA compact (composants + signatures de procédure) injecté dans le
        /// prompt initial du mode Code. Renvoie null si le trust automation est refusé (désactivation
        /// silencieuse : le mode Code fonctionne alors comme avant, sans inventaire).
        /// Synchrone.
        /// </summary>
        public static string BuildInventory(Excel.Application app)
        {
            // Garde-fou dur : sans trust automation, accéder à VBE.ActiveVBProject peut déclencher une
            // boîte de dialogue bloquante. On vérifie donc AVANT de toucher au projet.
            if (!VbaProjectAccess.IsTrusted(app))
                return null;

            // Declared outside the try so the finally can release whatever was obtained, even if
            // the lookup below throws.
            VBProject project = null;
            try
            {
                project = app.VBE.ActiveVBProject;
                if (project == null)
                    return null;

                var sb = new StringBuilder();
                // Nom du projet TOUJOURS émis : c'est l'ancrage du contexte VBA. Le mode Code n'a ainsi pas à le deviner.
                sb.Append("projet=").AppendLine(project.Name);
                foreach (VBComponent comp in project.VBComponents)
                {
                    CodeModule cm = null;
                    try
                    {
                        cm = comp.CodeModule;
                        // A component without a code module counts as zero lines instead of
                        // failing the whole inventory.
                        int lines = cm != null ? cm.CountOfLines : 0;
                        sb.Append("- ").Append(comp.Name).Append(" [")
                          .Append(VbaProjectAccess.TypeName(comp.Type)).Append(", ")
                          .Append(lines).AppendLine(" lignes]");
                        // ProcedureSignatures is lazy, so it reads the module's code here, inside
                        // this try, and a failure is logged for this component only.
                        foreach (var sig in ProcedureSignatures(cm))
                            sb.Append("    ").AppendLine(sig);
                    }
                    catch (Exception ex)
                    {
                        // One unreadable component is skipped with a warning; the rest of the
                        // inventory is still built.
                        Services.Logger.Warn("BuildInventory composant : " + ex.Message);
                    }
                    finally
                    {
                        // Released in the finally whether or not the component succeeded, module
                        // first and then component, once per loop pass.
                        VbaProjectAccess.Rel(cm);
                        VbaProjectAccess.Rel(comp);
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Services.Logger.Warn("BuildInventory : " + ex.Message);
                // Any failure at project level turns into null, which the caller treats the same
                // way as untrusted access: no inventory.
                return null;
            }
            finally
            {
                VbaProjectAccess.Rel(project);
            }
        }

        // ===== outils read-only =====

        /// <summary>Inventaire pour le modèle d'outil : noms, types, longueurs et signatures des procédures.</summary>
        public static JObject ListComponents(Excel.Application app)
        {
            VBProject project = null;
            try
            {
                // Unlike BuildInventory, failures here are not caught, so the caller sees the
                // exception from RequireProject or from any component.
                project = VbaProjectAccess.RequireProject(app);
                var comps = new JArray();
                foreach (VBComponent comp in project.VBComponents)
                {
                    CodeModule cm = null;
                    try
                    {
                        cm = comp.CodeModule;
                        int lines = cm != null ? cm.CountOfLines : 0;
                        var procs = new JArray();
                        foreach (var sig in ProcedureSignatures(cm))
                            procs.Add(sig);
                        // Per-component lists are capped at MaxProcsPerComponent signatures of at
                        // most MaxSignatureLen characters each, which keeps the reply bounded.
                        comps.Add(new JObject
                        {
                            ["name"] = comp.Name,
                            ["type"] = VbaProjectAccess.TypeName(comp.Type),
                            ["lines"] = lines,
                            ["procedures"] = procs
                        });
                    }
                    finally
                    {
                        VbaProjectAccess.Rel(cm);
                        VbaProjectAccess.Rel(comp);
                    }
                }
                return new JObject { ["project"] = project.Name, ["components"] = comps };
            }
            finally
            {
                VbaProjectAccess.Rel(project);
            }
        }

        /// <summary>Code source d'un composant, tronqué à MaxVbaChars.</summary>
        public static JObject ReadComponent(Excel.Application app, string name)
        {
            // Checked before any COM access, so a blank name never reaches the project.
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Nom de composant manquant.");

            VBProject project = null;
            VBComponent comp = null;
            CodeModule cm = null;
            try
            {
                project = VbaProjectAccess.RequireProject(app);
                comp = VbaProjectAccess.FindComponent(project, name);
                if (comp == null)
                    throw new InvalidOperationException("Composant VBA introuvable : " + name);

                cm = comp.CodeModule;
                int lines = cm != null ? cm.CountOfLines : 0;
                // cm[1, lines] reads the whole module in one call; an empty module gives "" and
                // skips that read.
                string code = lines > 0 ? cm[1, lines] : "";
                // With a 50000-character module, the first 40000 characters are returned and
                // truncated is true; "lines" still reports the full count.
                var truncated = code.Length > MaxVbaChars;
                if (truncated)
                    code = code.Substring(0, MaxVbaChars);

                return new JObject
                {
                    ["name"] = comp.Name,
                    ["type"] = VbaProjectAccess.TypeName(comp.Type),
                    ["lines"] = lines,
                    ["code"] = code,
                    ["truncated"] = truncated
                };
            }
            finally
            {
                VbaProjectAccess.Rel(cm);
                VbaProjectAccess.Rel(comp);
                VbaProjectAccess.Rel(project);
            }
        }

        /// <summary>Recherche de fragment dans tous les composants : chaque occurrence en ligne donne
        /// le composant, le numéro de ligne et la ligne tronquée.</summary>
        public static JObject Find(Excel.Application app, string query, bool matchCase)
        {
            if (string.IsNullOrEmpty(query))
                throw new InvalidOperationException("Requête de recherche vide.");

            // Ordinal comparison in both modes, so matching is character by character with no
            // culture rules.
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var matches = new JArray();
            var truncated = false;

            VBProject project = null;
            try
            {
                project = VbaProjectAccess.RequireProject(app);
                foreach (VBComponent comp in project.VBComponents)
                {
                    CodeModule cm = null;
                    try
                    {
                        cm = comp.CodeModule;
                        int lines = cm != null ? cm.CountOfLines : 0;
                        // Empty or missing modules are skipped; the continue still passes through
                        // the finally, so they are released.
                        if (lines == 0)
                            continue;

                        string code = cm[1, lines];
                        var lineArr = SplitLines(code);
                        for (int i = 0; i < lineArr.Length; i++)
                        {
                            // Only the first occurrence in a line counts; a line holding the query
                            // twice gives one match.
                            if (lineArr[i].IndexOf(query, cmp) < 0)
                                continue;
                            // The cap is tested when a 101st match is found, so truncated is true
                            // only if at least one match was really dropped.
                            if (matches.Count >= MaxFindMatches)
                            {
                                truncated = true;
                                // This break only leaves the line loop; the check after the
                                // finally leaves the component loop.
                                break;
                            }
                            matches.Add(new JObject
                            {
                                ["component"] = comp.Name,
                                ["line"] = i + 1,
                                ["text"] = Trunc(lineArr[i].Trim(), MaxSignatureLen)
                            });
                        }
                    }
                    finally
                    {
                        VbaProjectAccess.Rel(cm);
                        VbaProjectAccess.Rel(comp);
                    }
                    if (truncated)
                        break;
                }

                return new JObject { ["matches"] = matches, ["truncated"] = truncated };
            }
            finally
            {
                VbaProjectAccess.Rel(project);
            }
        }

        // ===== helpers privés =====

        private static readonly Regex _procDecl = new Regex(
            @"^\s*(?:(?:Public|Private|Friend|Global|Static)\s+)*(?:Declare\s+(?:PtrSafe\s+)?)?(?:Sub|Function|Property\s+(?:Get|Let|Set))\s+[A-Za-z_][A-Za-z0-9_]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Signatures (première ligne effective, trimée, tronquée) des procédures d'un module.
        /// Plafonné à MaxProcsPerComponent ; module null/vide → rien.</summary>
        private static IEnumerable<string> ProcedureSignatures(CodeModule cm)
        {
            int total = cm != null ? cm.CountOfLines : 0;
            if (total == 0)
                yield break;

            var lines = SplitLines(cm[1, total]);
            int emitted = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                // The cap counts only emitted declarations; non-matching lines never use it up.
                if (emitted >= MaxProcsPerComponent)
                    break;
                var line = lines[i];
                if (_procDecl.IsMatch(line))
                {
                    emitted++;
                    // Only the line holding the keyword is returned; a signature continued with "
                    // _" on later lines is cut at that point.
                    yield return Trunc(line.Trim(), MaxSignatureLen);
                }
            }
        }

        private static string[] SplitLines(string s)
        {
            // "\r\n" comes first so a Windows line break splits once and does not leave an empty
            // entry; empty lines are kept, so indexes stay aligned with line numbers.
            return (s ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        }

        private static string Trunc(string s, int max)
        {
            if (!string.IsNullOrEmpty(s) && s.Length > max)
                return s.Substring(0, max) + "…";
            return s;
        }
    }
}
