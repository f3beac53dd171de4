using System;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Vbe = Microsoft.Vbe.Interop;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Accès au modèle objet VBA (VBProject/VBE) pour les outils IA vba_project / vba_edit.
    ///
    /// Prérequis utilisateur : « Accès approuvé au modèle d'objet du projet VBA » activé dans le
    /// Centre de gestion de la confidentialité. Sinon l'accès échoue et OpenTrustCenter ouvre la
    /// boîte de sécurité des macros.
    /// </summary>
    internal static class VbaProjectAccess
    {
        /// <summary>True si le modèle d'objet du projet VBA est accessible (privilège activé).</summary>
        public static bool IsTrusted(Excel.Application app)
        {
            if (app == null) return false;
            Vbe.VBE vbe = null;
            Vbe.VBProject proj = null;
            try
            {
                vbe = app.VBE;
                // ActiveVBProject can be obtained even without trust. Only reading into its
                // components raises the access error.
                proj = vbe.ActiveVBProject;
                // Touche la collection pour provoquer E_ACCESSDENIED si le privilège est absent.
                _ = proj.VBComponents.Count;
                return true;
            }
            catch (COMException cex)
            {
                // A COM error is the expected outcome when trust is off, so it is logged as info,
                // not a warning.
                Services.Logger.Info("VBASOM non approuvé (HRESULT 0x" + cex.ErrorCode.ToString("X8") + ").");
                return false;
            }
            catch (Exception ex)
            {
                Services.Logger.Warn("Accès VBE indisponible : " + ex.Message);
                return false;
            }
            finally
            {
                // proj is released before vbe, the reverse of acquisition.
                Rel(proj);
                Rel(vbe);
            }
        }

        /// <summary>Ouvre le Centre de gestion de la confidentialité pour activer le privilège.</summary>
        public static void OpenTrustCenter(Excel.Application app)
        {
            try { app?.CommandBars.ExecuteMso("MacroSecurity"); }
            catch (Exception ex) { Services.Logger.Warn("ExecuteMso(MacroSecurity) : " + ex.Message); }
        }

        /// <summary>
        /// Projet VBA du classeur actif (celui que RequireMacroEnabled vérifie et que AIVbaUndoJournal
        /// capture), ou InvalidOperationException avec un message actionnable si le privilège manque.
        /// </summary>
        public static Vbe.VBProject RequireProject(Excel.Application app)
        {
            if (!IsTrusted(app))
                throw new InvalidOperationException(
                    "Accès au projet VBA non approuvé. L'utilisateur doit activer " +
                    "« Accès approuvé au modèle d'objet du projet VBA » dans le Centre de gestion " +
                    "de la confidentialité.");
            try
            {
                // The project is fetched again after the trust check because IsTrusted released
                // its own references. The caller owns the returned project and must release it.
                var proj = app.ActiveWorkbook?.VBProject;
                if (proj == null) throw new InvalidOperationException("Aucun projet VBA actif.");
                return proj;
            }
            catch (COMException cex)
            {
                throw new InvalidOperationException("Projet VBA inaccessible : " + cex.Message);
            }
        }

        /// <summary>Formats de fichier qui CONSERVENT les macros VBA (refus d'écrire si le classeur est xlsx/xltx, csv ou texte).</summary>
        private static bool IsMacroFormat(int fileFormat)
        {
            // This is a deny list: any format not listed, including legacy .xls and binary
            // formats, counts as macro-capable.
            switch (fileFormat)
            {
                case 51: // xlOpenXMLWorkbook (.xlsx)
                case 54: // xlOpenXMLTemplate (.xltx)
                case 61: // xlOpenXMLStrictWorkbook (.xlsx strict)
                case 6: case 22: case 23: case 24: case 62: // xlCSV, xlCSVMac, xlCSVWindows, xlCSVMSDOS, xlCSVUTF8
                case -4158: case 19: case 20: case 21: case 36: case 42: // texte (xlCurrentPlatformText, Mac, Windows, MSDOS, Printer, Unicode)
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>True si le classeur actif est macro-compatible — lecture passive.</summary>
        public static bool IsMacroEnabled(Excel.Application app)
        {
            Excel.Workbook wb = null;
            try
            {
                wb = app?.ActiveWorkbook;
                // A missing app or workbook, or any COM error, reads as false, never as an
                // exception.
                return wb != null && IsMacroFormat((int)wb.FileFormat);
            }
            catch { return false; }
            finally { Rel(wb); }
        }

        /// <summary>
        /// Verrou d'ÉCRITURE : exige un classeur macro-compatible. Levé AVANT
        /// tout ajout de module — sinon le code VBA est apparemment « écrit », les lectures
        /// ultérieures le retrouvent, mais il est perdu à l'enregistrement au format .xlsx.
        /// </summary>
        public static void RequireMacroEnabled(Excel.Application app)
        {
            Excel.Workbook wb = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb == null) throw new InvalidOperationException("Aucun classeur actif.");
                if (!IsMacroFormat((int)wb.FileFormat))
                    throw new InvalidOperationException(
                        "Le classeur est dans un format sans macros (.xlsx/.xltx/.csv/.txt) : le code VBA serait " +
                        "perdu à l'enregistrement. Enregistrez-le d'abord en .xlsm (prise en charge des macros).");
            }
            finally { Rel(wb); }
        }

        public static string TypeName(Vbe.vbext_ComponentType t)
        {
            switch (t)
            {
                case Vbe.vbext_ComponentType.vbext_ct_StdModule: return "Module";
                case Vbe.vbext_ComponentType.vbext_ct_ClassModule: return "Classe";
                case Vbe.vbext_ComponentType.vbext_ct_MSForm: return "UserForm";
                case Vbe.vbext_ComponentType.vbext_ct_Document: return "Document";
                default: return "Autre";
            }
        }

        /// <summary>'class' → ClassModule, 'form' → MSForm, sinon StdModule.</summary>
        public static Vbe.vbext_ComponentType MapKind(string kind)
        {
            switch ((kind ?? "standard").Trim().ToLowerInvariant())
            {
                case "class": return Vbe.vbext_ComponentType.vbext_ct_ClassModule;
                case "form": return Vbe.vbext_ComponentType.vbext_ct_MSForm;
                default: return Vbe.vbext_ComponentType.vbext_ct_StdModule;
            }
        }

        /// <summary>Modules de document (ThisWorkbook / feuilles).</summary>
        public static bool IsDocumentModule(Vbe.VBComponent comp)
        {
            return comp != null && comp.Type == Vbe.vbext_ComponentType.vbext_ct_Document;
        }

        /// <summary>Nom de module accepté par le VBE : lettre/chiffre/underscore, commence
        /// par une lettre, ≤ 31 caractères (ni point, ni espace).</summary>
        public static string SanitizeName(string name)
        {
            // Empty input falls back to a fixed default name. The result is never empty.
            if (string.IsNullOrWhiteSpace(name)) return "Module1";
            var sb = new System.Text.StringBuilder(name.Length);
            var src = name.Trim();
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                // Any other character, including spaces, dots and accents outside letter classes,
                // becomes "_". For example "My Module.v2" → "My_Module_v2".
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            var n = sb.ToString();
            // A name starting with a digit or underscore gets a letter prefix, e.g. "2024" →
            // "m_2024". The prefix counts toward the 31-char cap applied after it.
            if (n.Length == 0 || !char.IsLetter(n[0])) n = "m_" + n;
            if (n.Length > 31) n = n.Substring(0, 31);
            return n;
        }

        /// <summary>
        /// Composant du projet par nom (insensible à la casse), ou null. Les composants parcourus
        /// et non retenus sont libérés.
        /// </summary>
        public static Vbe.VBComponent FindComponent(Vbe.VBProject proj, string name)
        {
            if (proj == null || string.IsNullOrWhiteSpace(name)) return null;
            // The caller owns the returned component and must release it. Only non-matching ones
            // are released here.
            foreach (Vbe.VBComponent comp in proj.VBComponents)
            {
                if (string.Equals(comp.Name, name, StringComparison.OrdinalIgnoreCase))
                    return comp;
                Rel(comp);
            }
            return null;
        }

        public static void Rel(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                // Final release drops every runtime-callable reference to the object. A reference
                // held elsewhere in the process to the same COM object becomes unusable.
                try { Marshal.FinalReleaseComObject(o); } catch { }
            }
        }
    }
}
