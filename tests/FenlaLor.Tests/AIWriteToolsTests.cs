/*
 * Drives the assistant's write and VBA tools and checks the workbook both after the writes and
 * after the turn is undone. The tests cover cell values, formats, sorting, row and column edits,
 * validation, conditional formats, tables, charts, pivots, names, sheets and VBA modules. The
 * theory checks that calls with blocked web or download functions are refused with nothing
 * written. The last test drives AIApprovalService without any tool journal and checks that a
 * refused card leaves the cell as it was.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenlaLor.Fonctions.AI;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>
    /// The assistant's write and VBA tools through AIToolDispatcher.DispatchOne, each write captured by the
    /// undo journals under the turn's id before it runs and the turn undone as AgentService.UndoLastTurn does.
    /// </summary>
    public class AIWriteToolsTests
    {
        /// <summary>
        /// Every call made through one Turn shares the same turn id, so a single Undo reverts all
        /// of them together. Each call still gets its own call id.
        /// </summary>
        private sealed class Turn
        {
            private readonly string _id = Guid.NewGuid().ToString("N");
            private readonly AIUndoJournal _cells = new AIUndoJournal();
            private readonly AIVbaUndoJournal _vba = new AIVbaUndoJournal();

            public ToolResult Try(string tool, object args)
            {
                var call = new ToolCall { Id = Guid.NewGuid().ToString("N"), Tool = tool, Args = JObject.FromObject(args) };
                // The snapshot must be taken before dispatch so the journal holds the state prior
                // to the write. A tool may be recorded by the cell journal, the VBA journal, both
                // or neither. The capture happens even when the dispatch then fails with an error.
                if (AIUndoJournal.IsSnapshotable(tool)) _cells.CaptureBeforeWrite(TestHost.Excel, call, _id, tool);
                if (AIVbaUndoJournal.IsSnapshotable(tool)) _vba.CaptureBeforeWrite(TestHost.Excel, call, _id, tool);
                return AIToolDispatcher.DispatchOne(TestHost.Excel, call);
            }

            public JObject Run(string tool, object args)
            {
                // Tests that expect a refusal use Try and read Error. Run is for calls that must
                // succeed.
                ToolResult r = Try(tool, args);
                Assert.Null(r.Error);
                return r.Result;
            }

            /// <summary>
            /// Reverts only the journals that recorded something under this turn. RevertTurn's
            /// error text becomes the assertion message when the revert fails.
            /// </summary>
            public void Undo()
            {
                string error = null;
                if (_cells.CountForTurn(_id) > 0) Assert.True(_cells.RevertTurn(TestHost.Excel, _id, out error), error);
                if (_vba.CountForTurn(_id) > 0) Assert.True(_vba.RevertTurn(TestHost.Excel, _id, out error), error);
            }
        }

        /// <summary>
        /// Value2 gives numbers as double, which is why the expected values below are written as
        /// 100.0 or 30.0.
        /// </summary>
        private static object V(Excel.Worksheet ws, string a1) => ws.Range[a1].Value2;

        /// <summary>
        /// Lists the names of the active workbook's VBA components. The tests compare these names,
        /// or their count, before and after a call.
        /// </summary>
        private static string[] Components() => TestHost.Excel.ActiveWorkbook.VBProject.VBComponents.Cast<VBComponent>().Select(c => c.Name).ToArray();

        /// <summary>
        /// Puts the workbook in the state the VBA tools accept: project access trusted and file
        /// format 52. The VBA test shows that format 51 is refused with an error naming .xlsm.
        /// </summary>
        private static void MacroBook()
        {
            TestHost.Excel.VbaProjectAccessTrusted = true;
            TestHost.Excel.ActiveWorkbook.FileFormat = 52;
        }

        [Fact]
        public void SetValuesAndClearThenUndo()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "Loyer", "100" }, new object[] { "Eau", "20" });
            ws.Range["B1:B2"].NumberFormat = "0.00";   // formats differ across A1:B2: Excel reads them as null
            var turn = new Turn();
            // Applies one format to all four cells. The undo must then restore each cell's own
            // format: General for A2 and 0.00 for B2.
            turn.Run("set_format", new { sheet = ws.Name, range = "A1:B2", numberFormat = "0%" });
            // A 2×2 block gives 4 cells written. asFormula makes "=B1*2" land in B2 as a formula.
            Assert.Equal(4, (int)turn.Run("set_values", new { sheet = ws.Name, range = "A1:B2", values = new object[][] { new object[] { "Loyer", 120 }, new object[] { "Total", "=B1*2" } }, asFormula = true })["cellsWritten"]);
            Assert.Equal("=B1*2", ws.Range["B2"].Formula);
            turn.Run("clear_range", new { sheet = ws.Name, range = "A1:A2" });
            Assert.Null(V(ws, "A1"));
            // A flat list of three values does not fit the 2×2 range and is refused.
            Assert.NotNull(turn.Try("set_values", new { sheet = ws.Name, range = "A1:B2", values = new[] { 1, 2, 3 } }).Error);

            // One undo reverts set_format, set_values and clear_range together, giving back the
            // original text and numbers.
            turn.Undo();
            Assert.Equal(new object[] { "Loyer", 100.0, "Eau", 20.0 }, new[] { V(ws, "A1"), V(ws, "B1"), V(ws, "A2"), V(ws, "B2") });
            Assert.Equal(new object[] { "General", "0.00" }, new object[] { ws.Range["A2"].NumberFormat, ws.Range["B2"].NumberFormat });
        }

        [Fact]
        public void FormatSortRowsAndColumns()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "Compte", "Montant" }, new object[] { "606", "5" }, new object[] { "401", "30" }, new object[] { "401", "30" });
            var turn = new Turn();
            turn.Run("set_format", new { sheet = ws.Name, range = "A1:B1", bold = true, fillHex = "#FF0000", numberFormat = "0.00", hAlign = "center", merge = true, columnWidth = 20, borderStyle = "thick" });
            Assert.True(ws.Range["B1"].Font.Bold);
            // Excel stores colours as R + G×256 + B×65536, so #FF0000 reads back as 255.
            Assert.Equal(255.0, ws.Range["A1"].Interior.Color);
            Assert.True(ws.Range["A1"].MergeCells);
            Assert.Equal((int)Excel.XlBorderWeight.xlThick, ws.Range["A1"].Borders[Excel.XlBordersIndex.xlEdgeTop].Weight);
            // The sort key names the column by its header text, and row 1 stays in place as the
            // header. Descending on Montant gives 30, 30, 5 in B2:B4.
            turn.Run("sort_range", new { sheet = ws.Name, range = "A1:B4", keys = new[] { new { column = "Montant", order = "desc" } } });
            Assert.Equal(new object[] { 30.0, 30.0, 5.0 }, new[] { V(ws, "B2"), V(ws, "B3"), V(ws, "B4") });
            turn.Undo();
            Assert.False(ws.Range["A1"].Font.Bold);
            Assert.Equal(-4142, ws.Range["A1"].Interior.ColorIndex);
            // After undo, B2:B3 are back in their original order, 5 then 30.
            Assert.Equal(new object[] { 5.0, 30.0 }, new[] { V(ws, "B2"), V(ws, "B3") });

            // Rows 3 and 4 both hold 401 and 30. The three data rows below the header are scanned,
            // and the repeated row is removed, which leaves A4 empty.
            Assert.Equal(3L, (long)turn.Run("remove_duplicates", new { sheet = ws.Name, range = "A1:B4" })["scanned"]);
            Assert.Null(V(ws, "A4"));
            turn.Run("insert_rows", new { sheet = ws.Name, at = 2, count = 2 });
            // Inserting two rows at row 2 moves 606 from A2 down to A4. The following delete_rows
            // puts it back.
            Assert.Equal(606.0, V(ws, "A4"));
            turn.Run("delete_rows", new { sheet = ws.Name, at = 2, count = 2 });
            turn.Run("insert_columns", new { sheet = ws.Name, at = "A" });
            // Inserting a column at A shifts "Compte" into B1. The following delete_columns shifts
            // it back.
            Assert.Equal("Compte", V(ws, "B1"));
            turn.Run("delete_columns", new { sheet = ws.Name, at = "A" });
            // Two data rows are scanned. Because the test host computes no formula, the condition
            // removes no row, so 401 is still in A3 below.
            Assert.Equal(2L, (long)turn.Run("delete_rows_where", new { sheet = ws.Name, condition = "=B2>10" })["scanned"]);
            Assert.Equal("$A$1:$B$3", ws.UsedRange.Address[true, true]);   // the scratch column is cleared (nothing is calculated here)
            Assert.Equal(new object[] { "Compte", 606.0, 401.0 }, new[] { V(ws, "A1"), V(ws, "A2"), V(ws, "A3") });
        }

        [Fact]
        public void ValidationAndConditionalFormats()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "Statut", "Montant" }, new object[] { "Payé", "10" });
            var turn = new Turn();
            turn.Run("set_data_validation", new { sheet = ws.Name, range = "A2:A10", type = "list", sourceList = new[] { "Payé", "Dû" }, inputMessage = "Choisir" });
            // The source list is joined with commas into Formula1, and it applies across all of
            // A2:A10, including A5.
            Assert.Equal("Payé,Dû", ws.Range["A5"].Validation.Formula1);
            turn.Run("set_data_validation", new { sheet = ws.Name, range = "B2:B10", type = "decimal", @operator = "greater", formula1 = "0" });
            Assert.Equal(Excel.XlDVType.xlValidateDecimal, ws.Range["B3"].Validation.Type);
            turn.Run("add_conditional_format", new { sheet = ws.Name, range = "B2:B10", type = "cell_value", @operator = "greater", formula1 = "100", fillHex = "#00FF00" });
            turn.Run("add_conditional_format", new { sheet = ws.Name, range = "B2:B10", type = "color_scale", scaleColors = new[] { "#FFFFFF", "#0000FF" } });
            turn.Run("add_conditional_format", new { sheet = ws.Name, range = "B2:B10", type = "top_bottom", rank = 3 });
            Excel.FormatConditions fcs = ws.Range["B5"].FormatConditions;
            // All three conditional formats cover B2:B10, so B5 sees each of them. The first one
            // added is the cell-value rule on 100.
            Assert.Equal(3, fcs.Count);
            Assert.Equal("100", ((Excel.FormatCondition)fcs.Item(1)).Formula1);
            // The type "icons" is refused with an error.
            Assert.NotNull(turn.Try("add_conditional_format", new { sheet = ws.Name, range = "B2", type = "icons" }).Error);
        }

        [Theory]
        [InlineData("set_values", "{values:'=WEBSERVICE(\"http://x\")'}", "WEBSERVICE")]
        [InlineData("set_data_validation", "{type:'custom',formula1:'=IMAGE(\"http://x\")'}", "IMAGE")]
        [InlineData("set_data_validation", "{type:'list',sourceRange:'=WEBSERVICE(\"http://x\")'}", "WEBSERVICE")]
        [InlineData("add_conditional_format", "{type:'formula',formula1:'=FILTERXML(A1,\"//a\")'}", "FILTERXML")]
        [InlineData("vba_upsert_module", "{name:'Fuite',code:'Sub F()\\n  Set h = CreateObject(\"MSXML2.XMLHTTP\")\\nEnd Sub'}", "XMLHTTP")]
        [InlineData("vba_upsert_module", "{name:'Fuite',code:'Sub F()\\n  Dim h As New MSXML2.XMLHTTP60\\nEnd Sub'}", "XMLHTTP60")]
        [InlineData("vba_upsert_module", "{name:'Fuite',code:'Declare PtrSafe Function Lire Lib \"urlmon\" Alias \"URLDownloadToFileA\" () As Long'}", "URLDownloadToFileA")]
        [InlineData("vba_write_procedure", "{component:'Fuite',procedure:'F',code:'Sub F()\\n  URLDownloadToFile 0, \"u\", \"f\", 0, 0\\nEnd Sub'}", "URLDownloadToFile")]
        public void GuardsRefuseBlockedCallsBeforeWriting(string tool, string json, string blocked)
        {
            TestHost.Start();
            MacroBook();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "1" });
            var args = JObject.Parse(json);
            // Every call gets a sheet and a range, including the VBA tools. The checks below then
            // cover cell A1 whatever the tool.
            args["sheet"] = ws.Name;
            args["range"] = "A1";
            // The component count is taken before the call, so a VBA module that slipped through
            // would show up as one more.
            int components = Components().Length;
            string error = new Turn().Try(tool, args).Error;
            // The error must name the blocked function or call and say "refusé". The value, the
            // validation, the conditional formats and the component count must all be unchanged.
            Assert.Contains(blocked, error);
            Assert.Contains("refusé", error);
            Assert.Equal(1.0, V(ws, "A1"));
            Assert.Null(ws.Range["A1"].Validation.Formula1);
            Assert.Equal(0, ws.Range["A1"].FormatConditions.Count);
            Assert.Equal(components, Components().Length);
        }

        [Fact]
        public void TableSheetChartPivotAndNameCreated()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "Compte", "Montant" }, new object[] { "606", "5" }, new object[] { "401", "30" });
            var turn = new Turn();
            Assert.Equal("Charges", (string)turn.Run("create_table", new { sheet = ws.Name, range = "A1:B3", name = "Charges", style = "TableStyleLight9" })["name"]);
            Assert.Equal("$A$1:$B$3", ws.ListObjects.Item("Charges").Range.Address[true, true]);
            // B2:C4 overlaps the Charges table at B2:B3, and the request is refused.
            Assert.NotNull(turn.Try("create_table", new { sheet = ws.Name, range = "B2:C4" }).Error);

            // The chart's name comes from the tool's result and is used to find its ChartObject.
            string chart = (string)turn.Run("create_chart", new { sheet = ws.Name, dataRange = "A1:B3", chartType = "pie", title = "Charges", anchorCell = "D2" })["name"];
            Excel.ChartObject co = ws.ChartObjects(chart);
            Assert.Equal(Excel.XlChartType.xlPie, co.Chart.ChartType);
            Assert.Equal("Charges", co.Chart.ChartTitle.Text);

            // The target sheet does not exist yet, so createdSheet must be true. "Inconnu" is not
            // a header of A1:B3, and only one row field is expected to be kept. "average" must
            // become xlAverage.
            JObject pivot = turn.Run("create_pivot_table", new { sourceSheet = ws.Name, sourceRange = "A1:B3", targetSheet = "TCD " + ws.Name, rows = new[] { "Compte", "Inconnu" }, values = new object[] { new { field = "Montant", function = "average" } } });
            Assert.True((bool)pivot["createdSheet"]);
            Assert.Equal(1, (int)pivot["fields"]["rows"]);
            Excel.Worksheet target = TestHost.Excel.ActiveWorkbook.Sheets["TCD " + ws.Name];
            Excel.PivotTable pt = target.PivotTables(1);
            Assert.Equal(Excel.XlConsolidationFunction.xlAverage, pt.DataFields.Single().Function);

            turn.Run("create_named_range", new { sheet = ws.Name, range = "B2:B3", name = "Montants" });
            // The expected RefersTo quotes the sheet name.
            Assert.Equal("=" + "'" + ws.Name + "'!$B$2:$B$3", TestHost.Excel.ActiveWorkbook.Names.Item("Montants").RefersTo);

            string added = (string)turn.Run("add_sheet", new { name = "Notes " + ws.Name, after = ws.Name })["added"];
            turn.Run("rename_sheet", new { sheet = added, newName = "Brouillon " + ws.Name });
            // After add_sheet and rename_sheet, the sheet must sit right after ws, as the after
            // argument asked.
            Assert.Equal(ws.Index + 1, ((Excel.Worksheet)TestHost.Excel.ActiveWorkbook.Sheets["Brouillon " + ws.Name]).Index);
            turn.Run("delete_sheet", new { sheet = "Brouillon " + ws.Name });
            Assert.DoesNotContain(TestHost.Excel.ActiveWorkbook.Sheets.Cast<Excel.Worksheet>(), s => s.Name == "Brouillon " + ws.Name);
        }

        [Fact]
        public void VbaModuleWrittenReadBackThenUndone()
        {
            TestHost.Start();
            var turn = new Turn();
            TestHost.Excel.VbaProjectAccessTrusted = false;
            // With VBA project access not trusted, the VBA tools are refused with an error saying
            // "non approuvé".
            Assert.Contains("non approuvé", turn.Try("vba_list_components", new { }).Error);
            MacroBook();
            TestHost.Excel.ActiveWorkbook.FileFormat = 51;
            Assert.Contains(".xlsm", turn.Try("vba_upsert_module", new { name = "M", code = "" }).Error);
            MacroBook();

            // A module name with a space comes back with an underscore, "Outils_compta". Later
            // calls must use that returned name.
            JObject up = turn.Run("vba_upsert_module", new { name = "Outils compta", code = "Sub Total()\r\n    MsgBox \"total\"\r\nEnd Sub" });
            Assert.Equal("Outils_compta", (string)up["name"]);
            // Solde does not exist yet, so it is inserted. Total already exists, so it is
            // replaced.
            Assert.Equal("inserted", (string)turn.Run("vba_write_procedure", new { component = "Outils_compta", procedure = "Solde", code = "Function Solde()\r\n    Solde = 0\r\nEnd Function" })["action"]);
            Assert.Equal("replaced", (string)turn.Run("vba_write_procedure", new { component = "Outils_compta", procedure = "Total", code = "Sub Total()\r\n    MsgBox \"ok\"\r\nEnd Sub" })["action"]);
            // The new name is cleaned the same way: "Outils 2026" becomes "Outils_2026".
            Assert.Equal("Outils_2026", (string)turn.Run("vba_rename_component", new { name = "Outils_compta", newName = "Outils 2026" })["to"]);

            string code = (string)turn.Run("vba_read_component", new { name = "Outils_2026" })["code"];
            // Total is replaced in place and Solde follows it at the end of the module.
            Assert.Equal("Sub Total()\r\n    MsgBox \"ok\"\r\nEnd Sub\r\nFunction Solde()\r\n    Solde = 0\r\nEnd Function", code);
            // "solde" matches two lines, "Function Solde()" and "Solde = 0", although the query's
            // case differs from the code's.
            Assert.Equal(2, (int)turn.Run("vba_find", new { query = "solde" })["matches"].Count());
            Assert.Contains(turn.Run("vba_list_components", new { })["components"], c => (string)c["name"] == "Outils_2026" && c["procedures"].Count() == 2);

            // Undoing the whole turn removes the module that the turn created, even though it was
            // renamed within the same turn.
            turn.Undo();
            Assert.DoesNotContain(Components(), n => n.StartsWith("Outils"));

            new Turn().Run("vba_upsert_module", new { name = "Brouillon", code = "Sub B()\r\nEnd Sub" });
            var delete = new Turn();
            // A document component such as ThisWorkbook cannot be deleted; the error mentions
            // "document".
            Assert.Contains("document", delete.Try("vba_delete_component", new { name = "ThisWorkbook" }).Error);
            delete.Run("vba_delete_component", new { name = "Brouillon" });
            Assert.DoesNotContain("Brouillon", Components());
            // The module was created in an earlier turn and deleted in this one. Undoing this turn
            // brings it back with its code.
            delete.Undo();
            Assert.Equal("Sub B()\r\nEnd Sub", (string)delete.Run("vba_read_component", new { name = "Brouillon" })["code"]);

            // A module rewritten through a name that needs sanitising is restored, not removed.
            new Turn().Run("vba_upsert_module", new { name = "Outils_compta", code = "Sub A()\r\nEnd Sub" });
            int count = Components().Length;
            var rewrite = new Turn();
            Assert.Equal("Outils_compta", (string)rewrite.Run("vba_upsert_module", new { name = "Outils compta", code = "Sub Z()\r\nEnd Sub" })["name"]);
            Assert.Equal("Sub Z()\r\nEnd Sub", (string)rewrite.Run("vba_read_component", new { name = "Outils_compta" })["code"]);
            // The upsert rewrites the existing module rather than adding a second one.
            Assert.Equal(count, Components().Length);
            rewrite.Undo();
            // The undo restores the previous code, Sub A. It neither removes the module nor
            // changes the count.
            Assert.Equal(count, Components().Length);
            Assert.Equal("Sub A()\r\nEnd Sub", (string)rewrite.Run("vba_read_component", new { name = "Outils_compta" })["code"]);
        }

        [Fact]
        public async Task RefusedApprovalLeavesTheWorkbookUnchanged()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "1" });
            var approvals = new AIApprovalService();
            var call = new ToolCall { Id = "c1", Tool = "set_values", Args = JObject.FromObject(new { sheet = ws.Name, range = "A1", values = 9 }) };
            var read = new ToolCall { Id = "c2", Tool = "read_range", Args = call.Args };
            // A read call needs no approval. A write within the same turn does.
            Assert.False(approvals.RequiresApproval(read, "t1"));
            Assert.True(approvals.RequiresApproval(call, "t1"));
            // The card's diff shows the cell's change as old value → new value.
            Assert.Equal("1 → 9", (string)AIApprovalService.BuildCard(TestHost.Excel, call, call.Tool)["diff"]["rows"][0][1]);

            Task<ApprovalDecision> wait = approvals.WaitDecisionAsync(call.Id, "t1", CancellationToken.None);
            // A decision for another call id must not settle this wait. Otherwise the await would
            // not give Refuse, the write would run, and A1 would no longer be 1.
            approvals.Resolve("other", "apply");
            approvals.Resolve(call.Id, "refuse");
            if (await wait != ApprovalDecision.Refuse) AIToolDispatcher.DispatchOne(TestHost.Excel, call);
            Assert.Equal(1.0, V(ws, "A1"));

            wait = approvals.WaitDecisionAsync(call.Id, "t1", CancellationToken.None);
            // "applyAll" gives ApplyAllTurn. Afterwards, approval is waived for the rest of turn
            // t1 only, and turn t2 still asks.
            approvals.Resolve(call.Id, "applyAll");
            Assert.Equal(ApprovalDecision.ApplyAllTurn, await wait);
            Assert.False(approvals.RequiresApproval(call, "t1"));
            Assert.True(approvals.RequiresApproval(call, "t2"));
        }
    }
}
