using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Porte d'approbation des outils de SAISIE : toute action d'écriture du LLM passe par
    /// VALIDER → (rejeter) → APPLIQUER. Une seule attente de décision à la fois ; la décision
    /// est transmise via Resolve().
    ///
    /// Décisions :
    ///  - "apply"          → applique l'outil ;
    ///  - "applyAll"       → applique puis approuve automatiquement les outils d'écriture
    ///                       (étiquette « Approuver tout ») restants DE CE MÊME tour ;
    ///  - toute autre valeur → refus ; l'annulation du tour annule l'attente.
    /// </summary>
    internal sealed class AIApprovalService
    {
        /// <summary>
        /// Bounds of the preview so a card never reads or shows more than 10×6 cells, 40 chars per
        /// cell, or 8000 chars of code.
        /// </summary>
        private const int MaxDiffRows = 10;
        private const int MaxDiffCols = 6;
        private const int MaxCellText = 40;
        private const int MaxCodeChars = 8000;

        /// <summary>
        /// Only one decision can be pending; a second WaitDecisionAsync replaces this reference and
        /// the earlier waiter is left without a Resolve path.
        /// </summary>
        private TaskCompletionSource<ApprovalDecision> _pending;
        private string _pendingId;
        /// <summary>
        /// Holds the turn id that got "applyAll"; it applies only while turnId matches exactly, so
        /// a new turn id ends auto-approval even without ResetTurn.
        /// </summary>
        private string _approveAllTurnId;

        /// <summary>Outils déclarés "de saisie" qui doivent passer par la carte.</summary>
        private static readonly HashSet<string> _writeTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // écriture valeurs/formules
            "set_values", "clear_range", "delete_rows_where", "remove_duplicates",
            // écriture structure & format
            "insert_rows", "delete_rows", "insert_columns", "delete_columns",
            "sort_range", "create_named_range", "set_format", "set_data_validation",
            "add_conditional_format", "create_table",
            // structure classeur, objets, VBA
            "add_sheet", "rename_sheet", "delete_sheet", "create_chart", "create_pivot_table",
            "vba_upsert_module", "vba_write_procedure", "vba_rename_component", "vba_delete_component"
        };

        /// <summary>Sous-ensemble pour la pastille "destructif" côté frontend.</summary>
        private static readonly HashSet<string> _destructiveTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "delete_rows_where", "remove_duplicates",
            "delete_rows", "delete_columns", "delete_sheet", "clear_range",
            "vba_delete_component"
        };

        public static bool IsWriteTool(string tool) => !string.IsNullOrEmpty(tool) && _writeTools.Contains(tool);

        /// <summary>
        /// Approbation attendue pour cet appel ? Faux si l'outil n'est pas d'écriture ou si le
        /// tour est en mode « Approuver tout » (applyAll déjà accordé pour CE tour).
        /// </summary>
        public bool RequiresApproval(ToolCall call, string turnId)
        {
            if (call is null || !IsWriteTool(call.Tool)) return false;
            // With a null turnId and no applyAll granted, both are null and Equals returns true,
            // so approval is skipped; callers need a non-null turn id.
            return !string.Equals(_approveAllTurnId, turnId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Attend la décision de l'utilisateur pour la carte d'id donné. L'attente est annulée
        /// si le tour est annulé (ct).
        /// </summary>
        public async Task<ApprovalDecision> WaitDecisionAsync(string callId, string turnId, CancellationToken ct)
        {
            // Continuations run asynchronously so Resolve, called from the UI, does not run the
            // rest of the turn inline inside TrySetResult.
            var tcs = new TaskCompletionSource<ApprovalDecision>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _pending = tcs;
            _pendingId = callId;

            // Cancelling the turn faults the await with a cancellation exception instead of
            // returning a decision; the registration is disposed once the wait ends.
            using (ct.Register(() => tcs.TrySetCanceled(ct)))
            {
                var decision = await tcs.Task.ConfigureAwait(true);
                if (decision == ApprovalDecision.ApplyAllTurn)
                    _approveAllTurnId = turnId;
                return decision;
            }
        }

        /// <summary>
        /// Résout l'attente en cours. decision : apply | applyAll | refuse (toute autre valeur
        /// est traitée comme un refus). Un id qui ne correspond pas à l'attente en cours est
        /// ignoré avec un log.
        /// </summary>
        public void Resolve(string callId, string decision)
        {
            var tcs = _pending;
            // A late or duplicate click for an old card is ignored, so a decision never lands on a
            // different pending card.
            if (tcs is null || !string.Equals(_pendingId, callId, StringComparison.Ordinal))
            {
                Services.Logger.Warn($"AIApprovalService : décision pour une carte inconnue ({callId}).");
                return;
            }
            // The pending slot is cleared before completing the task, so a second Resolve for the
            // same id is ignored.
            _pending = null;
            _pendingId = null;

            // Comparison ignores case, so "ApplyAll" and "applyall" both approve the rest of the
            // turn; null or any unknown word is a refusal.
            switch ((decision ?? "").ToLowerInvariant())
            {
                case "apply": tcs.TrySetResult(ApprovalDecision.Apply); break;
                case "applyall": tcs.TrySetResult(ApprovalDecision.ApplyAllTurn); break;
                default: tcs.TrySetResult(ApprovalDecision.Refuse); break;
            }
        }

        /// <summary>Réinitialise le tour : efface le mode « Approuver tout » et annule toute
        /// attente en cours.</summary>
        public void ResetTurn()
        {
            _approveAllTurnId = null;
            var tcs = _pending;
            _pending = null;
            _pendingId = null;
            // Cancelled after the fields are cleared, so a waiter resuming from this cancellation
            // sees no pending card.
            tcs?.TrySetCanceled();
        }

        // =========================================================================
        //  Construction de la carte d'approbation (titre, cible, diff, détails)
        // =========================================================================

        /// <summary>
        /// Métadonnées de la carte affichée par le frontend :
        /// titre, cible (feuille[!plage]), et un diff pour écriture de valeurs ou de code VBA.
        /// Le texte est sanitizé ici (contenu de cellule potentiellement influencé par un
        /// fichier importé) avant le JSON.
        /// </summary>
        public static JObject BuildCard(Excel.Application app, ToolCall call, string title)
        {
            var card = new JObject
            {
                ["id"] = call.Id,
                ["tool"] = call.Tool,
                ["title"] = TextSanitizer.CleanTruncate(title, 120),
                ["destructive"] = _destructiveTools.Contains(call.Tool ?? ""),
                ["undoable"] = AIUndoJournal.IsSnapshotable(call.Tool) || AIVbaUndoJournal.IsSnapshotable(call.Tool)
            };

            var args = call.Args ?? new JObject();
            var sheet = (string)args["sheet"];
            var range = (string)args["range"];
            // The target is shown only when a sheet is given; a range alone without a sheet is not
            // shown.
            if (!string.IsNullOrEmpty(sheet))
                card["target"] = TextSanitizer.CleanTruncate(
                    string.IsNullOrEmpty(range) ? sheet : sheet + "!" + range, 80);

            try
            {
                // Preview errors are only logged, so a card without a diff is still returned and
                // the user can still decide.
                switch ((call.Tool ?? "").ToLowerInvariant())
                {
                    case "set_values":
                        card["diff"] = BuildValuesDiff(app, sheet, range, args["values"], (bool?)args["asFormula"] == true);
                        break;
                    case "clear_range":
                        // A null values token makes every "after" cell empty, so the clear is
                        // shown as before → empty text.
                        card["diff"] = BuildValuesDiff(app, sheet, range, null, false);
                        break;
                    case "vba_upsert_module":
                        card["codeDiff"] = BuildCodeDiff(app, (string)args["name"], (string)args["code"], call.Tool, null);
                        break;
                    case "vba_write_procedure":
                        card["codeDiff"] = BuildCodeDiff(
                            app, (string)args["component"], (string)args["code"], call.Tool, (string)args["procedure"]);
                        break;
                    default:
                        card["details"] = BuildDetails(args);
                        break;
                }
            }
            catch (Exception ex)
            {
                Services.Logger.Warn($"BuildCard ({call.Tool}) : {ex.Message}");
            }

            return card;
        }

        /// <summary>
        /// Diff avant/après pour une écriture de valeurs : contenu ACTUEL (Value2) du coin
        /// supérieur gauche de la plage ciblée, borné à MaxDiffRows×MaxDiffCols, vs les valeurs
        /// proposées. La plage entière n'est jamais lue.
        /// </summary>
        private static JObject BuildValuesDiff(Excel.Application app, string sheet, string a1, JToken valuesTok, bool asFormula)
        {
            // Valeur "proposée" à la même position (tableau 2D, tableau plat = une ligne, ou scalaire).
            string AfterAt(int r, int c)
            {
                if (valuesTok is null) return "";
                if (valuesTok.Type == JTokenType.Array)
                {
                    var arr = (JArray)valuesTok;
                    // Shape is guessed from the first element only: if it is an array the whole
                    // value is read as rows, otherwise as a single row.
                    bool is2D = arr.Count > 0 && arr[0] is JArray;
                    JToken v = null;
                    if (is2D)
                    {
                        if (r < arr.Count && arr[r] is JArray row && c < row.Count) v = row[c];
                    }
                    else if (r == 0 && c < arr.Count) v = arr[c];
                    // A JSON null and a missing position both show as "∅" through CellText; a
                    // position beyond the proposed values shows as empty text.
                    return v is null ? "" : CellText(v.Type == JTokenType.Null ? null : v.ToString());
                }
                return CellText(valuesTok.Type == JTokenType.Null ? null : valuesTok.ToString());
            }

            if (app is null || string.IsNullOrEmpty(sheet) || string.IsNullOrEmpty(a1)) return null;
            Excel.Workbook wb = null;
            Excel.Worksheet ws = null;
            Excel.Range full = null;
            Excel.Range preview = null;
            try
            {
                wb = app.ActiveWorkbook;
                if (wb is null) return null;
                ws = AIExcelExplorer.ResolveWorksheet(wb, sheet);
                if (ws is null) return null;
                // An invalid address makes the COM call throw; BuildCard catches it and drops the
                // diff.
                full = ((Excel._Worksheet)ws).Range[a1];
                if (full is null) return null;

                int totalRows = full.Rows.Count;
                int totalCols = full.Columns.Count;
                int previewRows = Math.Min(totalRows, MaxDiffRows);
                int previewCols = Math.Min(totalCols, MaxDiffCols);
                // Aperçu borné au coin supérieur gauche, sans lire full.Value2.
                preview = full.Resize[previewRows, previewCols];
                var rawBefore = preview.Value2;

                string BeforeAt(int r, int c)
                {
                    // Value2 arrays from Excel are 1-based, hence the +1 on the 0-based preview
                    // indexes.
                    if (rawBefore is object[,] arr2) return CellText(arr2[r + 1, c + 1]);
                    // Une seule cellule → Value2 retourne une valeur scalaire, pas un tableau.
                    return (r == 0 && c == 0) ? CellText(rawBefore) : "";
                }

                int topRow = full.Row;
                int firstCol = full.Column;

                var headers = new JArray { "" };
                for (int c = 0; c < previewCols; c++) headers.Add(ColNumToLetter(firstCol + c));

                var rows = new JArray();
                for (int r = 0; r < previewRows; r++)
                {
                    var row = new JArray { (topRow + r).ToString() };
                    for (int c = 0; c < previewCols; c++)
                    {
                        var before = BeforeAt(r, c);
                        var after = AfterAt(r, c);
                        // Equal texts are shown once; otherwise "before → after", e.g. "5 → 7".
                        row.Add(before == after ? before : before + " → " + after);
                    }
                    rows.Add(row);
                }

                var diff = new JObject { ["headers"] = headers, ["rows"] = rows };
                // The note appears only when the preview is cut, e.g. "aperçu 10×6 sur 200×3" for
                // a 200-row, 3-column range.
                if (previewRows < totalRows || previewCols < totalCols)
                    diff["note"] = string.Format("aperçu {0}×{1} sur {2}×{3}", previewRows, previewCols, totalRows, totalCols);
                if (asFormula) diff["asFormula"] = true;
                return diff;
            }
            finally
            {
                // Libération des objets COM, de l'intérieur vers l'extérieur.
                if (preview != null && !ReferenceEquals(preview, full))
                    AIExcelExplorer.ReleaseCom(preview);
                AIExcelExplorer.ReleaseCom(full);
                AIExcelExplorer.ReleaseCom(ws);
                AIExcelExplorer.ReleaseCom(wb);
            }
        }

        /// <summary>Diff avant/après du CODE VBA : code du module existant (vide si nouveau) vs code proposé.</summary>
        private static JObject BuildCodeDiff(Excel.Application app, string component, string after, string tool, string procedure)
        {
            var codeDiff = new JObject { ["language"] = "vba" };
            if (!string.IsNullOrEmpty(component))
                codeDiff["component"] = TextSanitizer.CleanTruncate(component, 80);
            if (!string.IsNullOrEmpty(procedure))
                codeDiff["procedure"] = TextSanitizer.CleanTruncate(procedure, 80);

            string before = null;
            try
            {
                if (string.Equals(tool, "vba_upsert_module", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(component))
                {
                    // Only a module upsert shows existing code; a procedure write shows only the
                    // proposed code, since no "before" is read for it.
                    before = (string)AIVbaExplorer.ReadComponent(app, component)["code"];
                }
            }
            catch (Exception ex)
            {
                // Composant absent (nouveau module, ou nom ambigu) : diff "avant" vide.
                Services.Logger.Info($"BuildCodeDiff (avant) : {ex.Message}");
            }

            // "before" is absent rather than empty when nothing could be read, so the frontend can
            // tell a new module apart.
            if (before != null) codeDiff["before"] = TextSanitizer.CleanTruncate(before, MaxCodeChars);
            codeDiff["after"] = TextSanitizer.CleanTruncate(after ?? "", MaxCodeChars);
            // Badges de risque sur le code PROPOSÉ (analyse statique, jamais d'exécution).
            codeDiff["risks"] = VbaGuard.RiskBadges(after ?? "");
            return codeDiff;
        }

        /// <summary>Valeur rendue pour le diff : vide → "∅", longueur bornée.</summary>
        private static string CellText(object v)
        {
            if (v is null) return "∅";
            // The current culture formats numbers as the user sees them, e.g. 1,5 with a French
            // locale.
            var s = Convert.ToString(v, CultureInfo.CurrentCulture);
            return string.IsNullOrEmpty(s) ? "∅" : TextSanitizer.CleanTruncate(s, MaxCellText);
        }

        private static JArray BuildDetails(JObject args)
        {
            var details = new JArray();
            foreach (var prop in args.Properties())
            {
                // At most 8 lines are shown; null-valued arguments are skipped and do not count
                // toward that limit.
                if (details.Count >= 8) break;
                string line;
                switch (prop.Value.Type)
                {
                    case JTokenType.Array:
                        var arr = (JArray)prop.Value;
                        // Short scalar arrays are listed inline, e.g. "cols : 1, 3"; longer or
                        // nested ones show only their count.
                        line = arr.Count <= 4 && AllScalars(arr)
                            ? prop.Name + " : " + string.Join(", ", ScalarStrings(arr))
                            : prop.Name + " : [" + arr.Count + " éléments]";
                        break;
                    case JTokenType.Object:
                        line = prop.Name + " : {…}";
                        break;
                    case JTokenType.Null:
                        continue;
                    default:
                        line = prop.Name + " : " + prop.Value.ToString();
                        break;
                }
                details.Add(TextSanitizer.CleanTruncate(line, 120));
            }
            return details;
        }

        private static bool AllScalars(JArray arr)
        {
            foreach (var tok in arr)
                if (tok.Type == JTokenType.Array || tok.Type == JTokenType.Object) return false;
            return true;
        }

        private static IEnumerable<string> ScalarStrings(JArray arr)
        {
            foreach (var tok in arr) yield return tok.ToString();
        }

        private static string ColNumToLetter(int num)
        {
            var sb = new StringBuilder();
            while (num > 0)
            {
                // Bijective base 26 with no zero digit: 28 gives rem 1 ("B"), then 1 gives "A", so
                // "AB"; 0 or less gives an empty string.
                var rem = (num - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                num = (num - 1) / 26;
            }
            return sb.ToString();
        }
    }
}
