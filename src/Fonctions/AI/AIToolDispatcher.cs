/*
 * Routes one model tool call to the Excel or VBA reader and writer classes and wraps the outcome
 * in a ToolResult. The call is answered by returning a result, never by throwing: a null call, an
 * unknown tool or any exception becomes an Error string the model reads as feedback.
 * update_project_memory is handled first and on its own, without touching Excel or registering the
 * OLE filter. Every other tool runs inside a single OleMessageFilter registration that lasts for
 * the whole switch. No approval check happens here, so a write tool runs as soon as it reaches
 * this method.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Aiguillage des appels d'outils du LLM vers les opérations Excel / VBA.
    /// L'instance Excel.Application est passée en paramètre à chaque appel.
    /// </summary>
    internal static class AIToolDispatcher
    {
        /// <summary>
        /// Dispatch unitaire d'un ToolCall. Exécute l'outil sous un filtre de messages OLE
        /// et retourne un ToolResult (résultat ou erreur).
        ///
        /// \`activeProjectId\` : id du projet actif de la carte (null en session libre).
        /// Ne sert qu'aux outils qui le référencent explicitement (actuellement
        /// update_project_memory). Les autres outils opèrent sur le classeur Excel.
        /// </summary>
        public static ToolResult DispatchOne(Excel.Application app, ToolCall call, string activeProjectId = null)
        {
            // The Id is copied before anything else, so even a failed call returns a result the
            // caller can match to its request; for a null call that Id is itself null.
            var result = new ToolResult { Id = call?.Id };
            if (call is null) { result.Error = "appel vide"; return result; }

            // Substituting an empty object means every args["x"] lookup below yields null instead
            // of throwing, so a missing string argument arrives as null and a missing flag cast
            // through bool? compares as false.
            var args = call.Args ?? new JObject();

            // Mémoire projet : écriture directe via AIProjectStore, sans passer par Excel.
            // Les erreurs sont remontées en Error (le LLM les lit comme feedback).
            if (string.Equals(call.Tool, "update_project_memory", StringComparison.Ordinal))
            {
                // Only a non-empty project id reaches the store; in a free session the error is
                // returned at once and nothing is written.
                if (string.IsNullOrEmpty(activeProjectId))
                {
                    result.Error = "aucun projet actif : mémoire indisponible";
                    return result;
                }
                try
                {
                    // A missing or null "content" becomes an empty string, which is still written.
                    // "bytes" reports content.Length, the count of UTF-16 chars, so "été" gives 3.
                    var content = (string)args["content"] ?? "";
                    FenlaLor.Services.AIProjectStore.WriteMemory(activeProjectId, content);
                    result.Result = new JObject { ["updated"] = true, ["bytes"] = content.Length };
                }
                catch (Exception ex)
                {
                    FenlaLor.Services.Logger.Warn("update_project_memory : " + ex.Message);
                    // The raw exception message goes back to the model; Result stays unset, so the
                    // caller sees only the error.
                    result.Error = ex.Message;
                }
                return result;
            }

            // OleMessageFilter enregistré pendant tout le dispatch des outils Excel / VBA.
            using (OleMessageFilter.Register())
            {
                // The try sits inside the using, so a failing tool is logged and turned into an
                // Error before the filter is disposed.
                try
                {
                    // The switch compares names exactly and case-sensitively, so "Set_Values"
                    // falls through to the unknown-tool error.
                    switch (call.Tool)
                    {
                        // --- lecture seule ---
                        case "read_range":
                            // includeFormat is on only when the argument is JSON true; an absent,
                            // null or false value all give false.
                            result.Result = AIExcelExplorer.ReadRange(
                                app,
                                (string)args["sheet"],
                                (string)args["range"],
                                maxCells: AIExcelExplorer.MaxCellsPerRead,
                                includeFormat: (bool?)args["includeFormat"] == true);
                            break;

                        case "search_workbook":
                            result.Result = AIExcelExplorer.SearchWorkbook(
                                app,
                                (string)args["query"],
                                (string)args["sheet"],
                                matchCase: (bool?)args["matchCase"] == true,
                                lookIn: (string)args["lookIn"]);
                            break;

                        case "get_precedents":
                            result.Result = AIExcelExplorer.GetPrecedents(
                                app,
                                (string)args["sheet"],
                                (string)args["cell"]);
                            break;

                        case "get_dependents":
                            result.Result = AIExcelExplorer.GetDependents(
                                app,
                                (string)args["sheet"],
                                (string)args["cell"]);
                            break;

                        // The "as JArray" cast treats a "columns" value that is a string, number
                        // or object exactly like an omitted one.
                        case "profile_data":
                            // An empty or all-blank "columns" array becomes null, the same as
                            // omitting it; reads are capped at 500 000 cells.
                            result.Result = AIExcelExplorer.ProfileData(
                                app,
                                (string)args["sheet"],
                                (string)args["range"],
                                ToStringList(args["columns"] as JArray),
                                maxCells: AIExcelExplorer.MaxProfileCells);
                            break;

                        // --- écriture valeurs/formules ---
                        case "set_values":
                            // Write tools receive the whole args object and parse their own
                            // arguments, unlike the read tools above, whose arguments are
                            // extracted here.
                            result.Result = AIExcelWriter.SetValues(app, args);
                            break;

                        case "clear_range":
                            result.Result = AIExcelWriter.ClearRange(app, args);
                            break;

                        case "delete_rows_where":
                            result.Result = AIExcelWriter.DeleteRowsWhere(app, args);
                            break;

                        case "remove_duplicates":
                            result.Result = AIExcelWriter.RemoveDuplicates(app, args);
                            break;

                        // --- structure & format ---
                        case "insert_rows":
                            result.Result = AIExcelWriter.InsertRows(app, args);
                            break;

                        case "delete_rows":
                            result.Result = AIExcelWriter.DeleteRows(app, args);
                            break;

                        case "insert_columns":
                            result.Result = AIExcelWriter.InsertColumns(app, args);
                            break;

                        case "delete_columns":
                            result.Result = AIExcelWriter.DeleteColumns(app, args);
                            break;

                        case "sort_range":
                            result.Result = AIExcelWriter.SortRange(app, args);
                            break;

                        case "create_named_range":
                            result.Result = AIExcelWriter.CreateNamedRange(app, args);
                            break;

                        case "set_format":
                            result.Result = AIExcelWriter.SetFormat(app, args);
                            break;

                        case "set_data_validation":
                            result.Result = AIExcelWriter.SetDataValidation(app, args);
                            break;

                        case "add_conditional_format":
                            result.Result = AIExcelWriter.AddConditionalFormat(app, args);
                            break;

                        case "create_table":
                            result.Result = AIExcelWriter.CreateTable(app, args);
                            break;

                        // --- structure classeur ---
                        case "add_sheet":
                            result.Result = AIExcelWriter.AddSheet(app, args);
                            break;

                        case "rename_sheet":
                            result.Result = AIExcelWriter.RenameSheet(app, args);
                            break;

                        case "delete_sheet":
                            result.Result = AIExcelWriter.DeleteSheet(app, args);
                            break;

                        // --- objets + VBA ---
                        case "create_chart":
                            result.Result = AIExcelWriter.CreateChart(app, args);
                            break;

                        case "create_pivot_table":
                            result.Result = AIExcelWriter.CreatePivotTable(app, args);
                            break;

                        // The VBA list, read and find cases are read-only and sit among the
                        // writers; the ones that change code follow from vba_upsert_module on.
                        case "vba_list_components":
                            result.Result = AIVbaExplorer.ListComponents(app);
                            break;

                        case "vba_read_component":
                            result.Result = AIVbaExplorer.ReadComponent(app, (string)args["name"]);
                            break;

                        case "vba_find":
                            result.Result = AIVbaExplorer.Find(
                                app,
                                (string)args["query"],
                                matchCase: (bool?)args["matchCase"] == true);
                            break;

                        case "vba_upsert_module":
                            result.Result = AIVbaWriter.UpsertModule(app, args);
                            break;

                        case "vba_write_procedure":
                            result.Result = AIVbaWriter.WriteProcedure(app, args);
                            break;

                        case "vba_rename_component":
                            result.Result = AIVbaWriter.RenameComponent(app, args);
                            break;

                        case "vba_delete_component":
                            result.Result = AIVbaWriter.DeleteComponent(app, args);
                            break;

                        // Reached for any name not listed, including a null Tool, which yields the
                        // message "outil inconnu : " with nothing after it.
                        default:
                            result.Error = "outil inconnu : " + call.Tool;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Logging uses the tool name as sent, so a failing call can be traced even
                    // when the exception message is generic.
                    Services.Logger.Warn($"Dispatch tool {call.Tool} : {ex.Message}");
                    result.Error = ex.Message;
                }
            }

            // The same result object is returned on every path after the null check, carrying
            // either Result or Error.
            return result;
        }

        /// <summary>
        /// Convertit un JArray en List&lt;string&gt; en sautant les tokens null/vides.
        /// Retourne null si l'array est null OU ne contient aucun token utile.
        /// </summary>
        private static System.Collections.Generic.List<string> ToStringList(JArray arr)
        {
            // A null array, for example when "columns" is absent, short-circuits to null before
            // any list is built.
            if (arr is null) return null;
            var list = new System.Collections.Generic.List<string>();
            foreach (var tok in arr)
            {
                // The explicit string cast turns a JSON null into null and a number into its text;
                // a nested array or object throws, and that exception is caught by the dispatch
                // catch as an Error.
                var s = (string)tok;
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
            // Returning null rather than an empty list makes ["", " ", null] equivalent to
            // omitting the argument, while ["A", " ", "B"] yields [A, B].
            return list.Count > 0 ? list : null;
        }
    }
}
