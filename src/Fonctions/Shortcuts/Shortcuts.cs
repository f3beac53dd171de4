/*
 * Binds Excel keyboard shortcuts from the list returned by JsonReader.Reader to procedures through
 * Application.OnKey, and can release them again. ScInit turns each entry into a procedure string
 * with BuildOnKeyProcedure: INT and POL types become colour macro calls, and any other type is
 * used as the procedure name. ScReset returns letter keys to their default behaviour. RebindAll
 * runs ScReset and then ScInit.
 */
using System;
using System.Runtime.InteropServices;
using FenlaLor.Fonctions.JSON;

namespace FenlaLor.Fonctions.Shortcuts
{
    internal class Shortcuts
    {
        public const string XlamName = "complement.xlam";

        public static void ScInit()
        {
            var app = Globals.ThisAddIn.Application;
            var list = JsonReader.Reader.Read();

            // Enregistre chaque raccourci.
            foreach (var sc in list)
            {
                // An entry with no keys or no type is skipped and never bound.
                if (string.IsNullOrWhiteSpace(sc.Keys) || string.IsNullOrWhiteSpace(sc.Type)) continue;

                string procName = BuildOnKeyProcedure(sc);
                // A null result here means an INT or POL entry whose colour failed normalisation,
                // so it is skipped.
                if (procName == null) continue;

                try
                {
                    // Keys are lowercased before binding. If OnKey fails, the failure is logged
                    // and the loop moves on to the next shortcut.
                    app.OnKey(sc.Keys.ToLowerInvariant(), procName);
                }
                catch (Exception ex)
                {
                    Services.Logger.Error("OnKey échoué pour '" + sc.Keys + "' → " + procName, ex);
                }
            }

            // The startup event is sent once after the loop, even if some bindings failed.
            Telemetry.ApplicationInsights.ApplicationInsight("Demarrage", 1, false);
        }

        public static void ScReset()
        {
            var app = Globals.ThisAddIn.Application;
            // Libère les lettres seules + Ctrl-lettres + Ctrl-Maj-lettres + Ctrl-Alt-lettres.
            for (int c = 'A'; c <= 'Z'; c++)
            {
                string l = ((char)c).ToString().ToLowerInvariant();
                try
                {
                    // Passing Type.Missing as the procedure gives the key back its normal Excel
                    // meaning. The four calls cover the plain letter, Ctrl (^), Ctrl+Shift (^+)
                    // and Ctrl+Alt (^%).
                    app.OnKey(l, Type.Missing);
                    app.OnKey("^" + l, Type.Missing);
                    app.OnKey("^+" + l, Type.Missing);
                    app.OnKey("^%" + l, Type.Missing);
                }
                catch (Exception ex) { Services.Logger.Warn("ScReset: échec libération '" + l + "' (" + ex.Message + ")"); }
            }
        }

        /// <summary>
        /// Ré-enregistre tous les raccourcis OnKey.
        /// </summary>
        public static void RebindAll()
        {
            // The reset runs first so that the fresh bindings from ScInit are not undone by it.
            ScReset();
            ScInit();
        }

        /// <summary>
        /// Construit le nom de la procédure VBA-like à appeler via OnKey.
        /// - "INT" → ApplyInterior "HEX" (Color bg en hex)
        /// - "POL" → ApplyFont "HEX"     (Color police en hex)
        /// - sinon → le Type tel quel
        /// </summary>
        public static string BuildOnKeyProcedure(JsonReader.ShortCut sc)
        {
            if (sc == null || string.IsNullOrEmpty(sc.Type)) return null;

            if (string.Equals(sc.Type, "INT", StringComparison.OrdinalIgnoreCase))
                return BuildColorProc("ApplyInterior", sc.Color);

            if (string.Equals(sc.Type, "POL", StringComparison.OrdinalIgnoreCase))
                return BuildColorProc("ApplyFont", sc.Color);

            return sc.Type;
        }

        private static string BuildColorProc(string macroName, string colorHtml)
        {
            // Normalise "#RRGGBB" → "RRGGBB" ; rejette si invalide.
            string hex = NormalizeHex(colorHtml);
            if (hex == null) return null;
            // Example: ApplyFont with "#ff8800" gives 'ApplyFont "FF8800"', single quotes
            // included, which OnKey runs as a macro call with one string argument.
            return "'" + macroName + " \"" + hex + "\"'";
        }

        public static string NormalizeHex(string colorHtml)
        {
            if (string.IsNullOrEmpty(colorHtml)) return null;
            string h = colorHtml.StartsWith("#") ? colorHtml.Substring(1) : colorHtml;
            // After an optional leading '#' is removed, exactly six characters must remain. For
            // example, "#1a2b3c" becomes "1A2B3C", while "#abc" returns null.
            if (h.Length != 6) return null;
            return h.ToUpperInvariant();
        }

        private static void ReleaseCom(params object[] objs)
        {
            foreach (var o in objs)
            {
                try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
                catch { }
            }
        }
    }
}
