/*
 * Writes VBA into the active project: replacing a whole module (creating it if absent), adding or
 * replacing a single procedure, renaming a component, and deleting one. Each public method reads
 * string arguments from its JObject and rejects blank required values. It calls
 * VbaProjectAccess.RequireMacroEnabled, plus VbaGuard.Validate when code is supplied, before it
 * opens the project. It then gets the project through RequireProject and hands every object it
 * acquired to VbaProjectAccess.Rel in a finally block, in reverse order of acquisition.
 * TryFindProc gives WriteProcedure the line range of an existing procedure so the new code can
 * take its place.
 */
using System;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Ecriture générative du code VBA : ajout/remplacement de composants et de procédures.
    /// Accès via VbaProjectAccess (trust-access requis).
    /// </summary>
    internal static class AIVbaWriter
    {
        // ===== écriture =====

        /// <summary>Upsert d'un module ou module de classe full-file (name, kind, code) :
        /// crée le composant si absent, sinon remplace tout son code.</summary>
        public static JObject UpsertModule(Excel.Application app, JObject args)
        {
            var name = (string)args["name"];
            var kind = (string)args["kind"];
            var code = (string)args["code"] ?? "";

            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Nom de composant manquant.");

            // These checks run before RequireProject, so the project is only opened once they have
            // returned.
            VbaProjectAccess.RequireMacroEnabled(app);
            VbaGuard.Validate(code);

            VBProject project = null;
            VBComponent comp = null;
            CodeModule cm = null;
            try
            {
                project = VbaProjectAccess.RequireProject(app);
                // The lookup uses the sanitized name, the same one given to a newly created
                // component, so repeating the call with the same raw name finds that component
                // instead of adding a second one.
                var sanName = VbaProjectAccess.SanitizeName(name);
                comp = VbaProjectAccess.FindComponent(project, sanName);
                var created = comp == null;
                if (created)
                {
                    comp = project.VBComponents.Add(VbaProjectAccess.MapKind(kind));
                    // A naming failure is only logged, so the component keeps whatever name it was
                    // created with; the result reads comp.Name and therefore reports the name
                    // actually in place.
                    try { comp.Name = sanName; }
                    catch (Exception ex)
                    {
                        Services.Logger.Warn("VBA nommage à la création (" + sanName + ") : " + ex.Message);
                    }
                }

                cm = comp.CodeModule;
                // Every existing line is deleted before the new text is added, so the module ends
                // up holding only the supplied code; an empty module (total 0) skips DeleteLines.
                int total = cm.CountOfLines;
                if (total > 0)
                    cm.DeleteLines(1, total);
                if (!string.IsNullOrEmpty(code))
                    cm.AddFromString(code);

                // "created" carries the type name only for a new component and is null otherwise,
                // which lets the caller tell a creation from a replacement.
                return new JObject
                {
                    ["created"] = created ? VbaProjectAccess.TypeName(comp.Type) : null,
                    ["name"] = comp.Name,
                    ["lines"] = cm.CountOfLines
                };
            }
            finally
            {
                VbaProjectAccess.Rel(cm);
                VbaProjectAccess.Rel(comp);
                VbaProjectAccess.Rel(project);
            }
        }

        /// <summary>Ajoute ou remplace une procédure dans un composant existant.</summary>
        public static JObject WriteProcedure(Excel.Application app, JObject args)
        {
            var componentName = (string)args["component"];
            var procedure = (string)args["procedure"];
            var code = (string)args["code"] ?? "";

            if (string.IsNullOrWhiteSpace(componentName))
                throw new InvalidOperationException("Composant cible manquant.");
            if (string.IsNullOrWhiteSpace(procedure))
                throw new InvalidOperationException("Nom de procédure manquant.");
            // Unlike UpsertModule, blank code is rejected here.
            if (string.IsNullOrWhiteSpace(code))
                throw new InvalidOperationException("Code de procédure manquant.");

            VbaProjectAccess.RequireMacroEnabled(app);
            VbaGuard.Validate(code);

            VBProject project = null;
            VBComponent comp = null;
            CodeModule cm = null;
            try
            {
                project = VbaProjectAccess.RequireProject(app);
                // The component is looked up by the raw name, without the SanitizeName step that
                // UpsertModule applies.
                comp = VbaProjectAccess.FindComponent(project, componentName);
                if (comp == null)
                    throw new InvalidOperationException("Composant VBA introuvable : " + componentName);

                cm = comp.CodeModule;
                string action;
                if (TryFindProc(cm, procedure, out int start, out int count))
                {
                    cm.DeleteLines(start, count);
                    cm.InsertLines(start, code);
                    action = "replaced";
                }
                else
                {
                    // When no procedure is found, the code is added without removing any existing
                    // line.
                    cm.AddFromString(code);
                    action = "inserted";
                }

                // "procedure" echoes the requested name, not a name parsed from the code.
                return new JObject
                {
                    ["component"] = comp.Name,
                    ["procedure"] = procedure,
                    ["action"] = action,
                    ["lines"] = cm.CountOfLines
                };
            }
            finally
            {
                VbaProjectAccess.Rel(cm);
                VbaProjectAccess.Rel(comp);
                VbaProjectAccess.Rel(project);
            }
        }

        /// <summary>Renomme un composant VBA (name → newName) : opération simple sur la propriété Name.</summary>
        public static JObject RenameComponent(Excel.Application app, JObject args)
        {
            var name = (string)args["name"];
            var newName = (string)args["newName"];
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(newName))
                throw new InvalidOperationException("Nom de composant ou nouveau nom manquant.");

            VbaProjectAccess.RequireMacroEnabled(app);

            VBProject project = null;
            VBComponent comp = null;
            try
            {
                project = VbaProjectAccess.RequireProject(app);
                comp = VbaProjectAccess.FindComponent(project, name);
                if (comp == null)
                    throw new InvalidOperationException("Composant VBA introuvable : " + name);

                // The new name is sanitized; "to" reads comp.Name back while "from" echoes the
                // name as requested.
                comp.Name = VbaProjectAccess.SanitizeName(newName);
                return new JObject { ["renamed"] = true, ["from"] = name, ["to"] = comp.Name };
            }
            finally
            {
                VbaProjectAccess.Rel(comp);
                VbaProjectAccess.Rel(project);
            }
        }

        /// <summary>Supprime un module standard, un module de classe ou un UserForm du projet. Les modules
        /// de document (ThisWorkbook, feuilles) ne peuvent pas être supprimés.</summary>
        public static JObject DeleteComponent(Excel.Application app, JObject args)
        {
            var name = (string)args["name"];
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Nom de composant manquant.");

            VbaProjectAccess.RequireMacroEnabled(app);

            VBProject project = null;
            VBComponent comp = null;
            try
            {
                project = VbaProjectAccess.RequireProject(app);
                comp = VbaProjectAccess.FindComponent(project, name);
                if (comp == null)
                    throw new InvalidOperationException("Composant VBA introuvable : " + name);
                // Document modules are refused before Remove is attempted.
                if (VbaProjectAccess.IsDocumentModule(comp))
                    throw new InvalidOperationException(
                        "Un module de document (ThisWorkbook ou feuille) ne peut pas être supprimé.");

                project.VBComponents.Remove(comp);
                // The requested name is returned because the component has just been removed from
                // the project.
                return new JObject { ["deleted"] = name };
            }
            finally
            {
                VbaProjectAccess.Rel(comp);
                VbaProjectAccess.Rel(project);
            }
        }

        // ===== helpers privés =====

        /// <summary>Localise une procédure (sub/function/property) par nom, en testant les 4 types de procédure.</summary>
        private static bool TryFindProc(CodeModule cm, string procName, out int start, out int count)
        {
            // Both outputs are zeroed first, so a false result always comes with 0 and 0.
            start = 0; count = 0;
            // Kinds are tried in the order plain procedure, Get, Let, Set; the first kind giving a
            // positive start and count wins.
            foreach (vbext_ProcKind kind in new[]
            {
                vbext_ProcKind.vbext_pk_Proc, vbext_ProcKind.vbext_pk_Get,
                vbext_ProcKind.vbext_pk_Let, vbext_ProcKind.vbext_pk_Set
            })
            {
                // A lookup that throws for this kind is ignored, and the next kind is tried.
                try
                {
                    int s = cm.get_ProcStartLine(procName, kind);
                    int c = cm.get_ProcCountLines(procName, kind);
                    if (s > 0 && c > 0) { start = s; count = c; return true; }
                }
                catch
                {
                }
            }
            // Reached only when none of the four kinds located the name.
            return false;
        }
    }
}
