/*
 * Calls the assistant's read tools directly and checks their JSON results. The tests cover cell
 * values and formulas, truncation of tall ranges, workbook search with its case and look-in
 * options, precedents and dependents, and the serialized context text. The last test checks that
 * an unknown tool or a project-memory write without a project name come back as errors rather than
 * exceptions, and that memory written under a project name can be read back through
 * AIProjectStore.
 */
using System.Linq;
using FenlaLor.Fonctions.AI;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>The assistant's read tools, through AIToolDispatcher.DispatchOne as the agent loop calls them.</summary>
    public class AIReadToolsTests
    {
        /// <summary>
        /// A fixed call id is enough because each call is dispatched on its own. Any tool error
        /// fails the test here, so the tests read results only.
        /// </summary>
        private static JObject Run(string tool, object args)
        {
            var r = AIToolDispatcher.DispatchOne(TestHost.Excel, new ToolCall { Id = "t", Tool = tool, Args = JObject.FromObject(args) });
            Assert.Null(r.Error);
            return r.Result;
        }

        [Fact]
        public void ReadRangeGivesValuesAndFormulasAndCutsTallRangesByRows()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "Libellé", "Montant" }, new object[] { "Loyer", "1250.5" }, new object[] { "Total", "=B2" });
            JObject r = Run("read_range", new { sheet = ws.Name, range = "A1:B3" });
            // The JSON arrays are zero-based, so [1][1] is B2 and [2][1] below is B3. The text
            // "1250.5" is expected back as the number 1250.5.
            Assert.Equal(1250.5, (double)r["values"][1][1]);
            Assert.Equal("=B2", (string)r["formulas"][2][1]);
            Assert.False((bool)r["truncated"]);

            ws.Range["A1:C3000"].Value2 = 1;
            JObject tall = Run("read_range", new { sheet = ws.Name, range = "A1:C3000" });
            Assert.True((bool)tall["truncated"]);
            Assert.Equal(3, (int)tall["cols"]);          // a tall range keeps its columns
            // The cut keeps all 3 columns and drops rows: 1666 rows of 3 columns is 4998 of the
            // 9000 cells.
            Assert.Equal(1666, (int)tall["rows"]);
        }

        [Fact]
        public void SearchPrecedentsDependentsAndContext()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "Loyer", "100" }, new object[] { "Assurance loyer", "=B1*2" });
            // A case-insensitive search finds "loyer" in both "Assurance loyer" (A2) and "Loyer"
            // (A1), in that order.
            Assert.Equal(new[] { "A2", "A1" }, Run("search_workbook", new { query = "loyer", sheet = ws.Name })["matches"].Select(m => (string)m["address"]));
            // With matchCase, the lower-case query no longer matches "Loyer" in A1, while A2's
            // "Assurance loyer" still matches.
            Assert.DoesNotContain(Run("search_workbook", new { query = "loyer", sheet = ws.Name, matchCase = true, lookIn = "values" })["matches"], m => (string)m["address"] == "A1");
            // B2 holds =B1*2, so B1 is its only precedent and B2 is B1's only dependent.
            Assert.Equal("B1", (string)Run("get_precedents", new { sheet = ws.Name, cell = "B2" })["precedents"].Single());
            Assert.Equal("B2", (string)Run("get_dependents", new { sheet = ws.Name, cell = "B1" })["dependents"].Single());

            string context = AIContextSerializer.Serialize(TestHost.Excel);
            // The context is expected to describe the new sheet's used range as A1:B2 with 2 rows
            // by 2 columns, and to name it as the active sheet.
            Assert.Contains("« " + ws.Name + " » : A1:B2 (2×2)", context);
            Assert.Contains("Feuille active : " + ws.Name, context);
        }

        [Fact]
        public void UnknownToolAndProjectMemoryOutsideAProjectAreErrors()
        {
            TestHost.Start();
            Assert.NotNull(AIToolDispatcher.DispatchOne(TestHost.Excel, new ToolCall { Id = "x", Tool = "no_such_tool" }).Error);
            Assert.Equal("aucun projet actif : mémoire indisponible", AIToolDispatcher.DispatchOne(TestHost.Excel, new ToolCall { Id = "m", Tool = "update_project_memory", Args = new JObject { ["content"] = "x" } }).Error);
            // The same call succeeds once a project name is passed as the third argument.
            Assert.True((bool)AIToolDispatcher.DispatchOne(TestHost.Excel, new ToolCall { Id = "m", Tool = "update_project_memory", Args = new JObject { ["content"] = "Budget 2026" } }, "Classeur1").Result["updated"]);
            Assert.Equal("Budget 2026", FenlaLor.Services.AIProjectStore.ReadMemory("Classeur1"));
        }
    }
}
