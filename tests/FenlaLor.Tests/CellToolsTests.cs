/*
 * Clicks the cell tools' ribbon buttons on a fresh sheet whose selection is set first, then reads
 * the cells back as formulas. Constants come back as their text and formulas with their leading
 * "=", so every expectation is a string, for numbers too. Modal confirmations are answered by
 * Dialogs, and the undo tests call the procedure Excel has recorded as its undo step, which is how
 * Ctrl+Z reaches the tool's snapshot. The last theory checks the magic-number detector directly on
 * formula text.
 */
using System.Linq;
using System.Windows.Forms;
using FenlaLor.Fonctions.MainTools;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Interfaces;
using FenlaLor.Services;
using ExcelHost;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>The cell tools as the ribbon runs them: a button click on the user's selection.</summary>
    public class CellToolsTests
    {
        /// <summary>
        /// Each row array fills one sheet row from column A; selecting the range is what the tool
        /// will act on, as with a user's selection.
        /// </summary>
        private static Excel.Worksheet Sheet(string selection, params object[][] rows)
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(rows);
            ws.Range[selection].Select();
            return ws;
        }

        private static void Click(string id) => TestHost.Start().Call("OnAction", new HostRibbonControl(id, null, null));

        /// <summary>
        /// Reads Formula cell by cell in the range's order, so a number such as 500 is compared as
        /// "500".
        /// </summary>
        private static object[] Column(Excel.Worksheet ws, string address)
            => ((Excel.Range)ws.Range[address]).Cells.Cast<Excel.Range>().Select(c => (object)c.Formula).ToArray();

        [Fact]
        public void CaseCycleFollowsTheFirstCellWithLetters()
        {
            var ws = Sheet("A1:A3", new object[] { "hello world" }, new object[] { "FOO" }, new object[] { "=A1" });
            // The first cell with letters is all lowercase, so every cell with letters is
            // capitalized; the formula is left as is.
            Click("BtnMajMin");
            Assert.Equal(new object[] { "Hello world", "Foo", "=A1" }, Column(ws, "A1:A3"));
            // The first cell now starts with a capital, so the next click turns all letters to
            // uppercase.
            Click("BtnMajMin");
            Assert.Equal(new object[] { "HELLO WORLD", "FOO", "=A1" }, Column(ws, "A1:A3"));
        }

        [Fact]
        public void ChangeSignFlipsNumbersOnly()
        {
            var ws = Sheet("A1:A3", new object[] { "500" }, new object[] { "-3" }, new object[] { "texte" });
            // Numbers change sign both ways; the text cell is not touched.
            Click("BtnChangeSign");
            Assert.Equal(new object[] { "-500", "3", "texte" }, Column(ws, "A1:A3"));
        }

        [Fact]
        public void RoundWrapsFormulasAndConstantsOnce()
        {
            var ws = Sheet("A1:A3", new object[] { "2.5" }, new object[] { "=A1*2" }, new object[] { "=round(A1,2)" });
            Click("BtnRound");
            // A constant is wrapped as a literal argument and a formula around its body; the
            // lowercase round is found anyway and not wrapped twice.
            Assert.Equal(new object[] { "=ROUND(2.5,0)", "=ROUND(A1*2,0)", "=round(A1,2)" }, Column(ws, "A1:A3"));
        }

        [Fact]
        public void CancelRoundDropsTheWrapperAndItsLastArgument()
        {
            var ws = Sheet("A1:A4", new object[] { "=ROUND(A5*2,0)" }, new object[] { "=ROUND(SUM(B1,B2),2)" }, new object[] { "=SUM(B1,B2)" }, new object[] { "=ROUND(B1,0)+ROUND(B2,0)" });
            Click("BtnCancelRound");
            // Only the comma at the wrapper's own level is cut, so the comma inside SUM stays; a
            // formula with two ROUND calls joined by + has no single wrapper and is kept.
            Assert.Equal(new object[] { "=A5*2", "=SUM(B1,B2)", "=SUM(B1,B2)", "=ROUND(B1,0)+ROUND(B2,0)" }, Column(ws, "A1:A4"));
        }

        [Fact]
        public void IfErrorWrapsWithZeroOrEmpty()
        {
            var ws = Sheet("A1:A3", new object[] { "=B1/C1" }, new object[] { "=B2/C2" }, new object[] { "Total HT" });
            Click("BtnIfError0");
            // Formulas get 0 as their fallback; the text cell is not wrapped.
            Assert.Equal(new object[] { "=IFERROR(B1/C1,0)", "=IFERROR(B2/C2,0)", "Total HT" }, Column(ws, "A1:A3"));

            ws = Sheet("A1", new object[] { "=B1/C1" });
            Click("BtnIfErrorEmpty");
            Assert.Equal("=IFERROR(B1/C1,\"\")", ws.Range["A1"].Formula);
        }

        [Fact]
        public void CancelIfErrorUnwraps()
        {
            var ws = Sheet("A1:A2", new object[] { "=IFERROR(B1/C1,0)" }, new object[] { "=iferror(B2/C2,\"\")" });
            Click("BtnCancelIfError");
            // The wrapper is found in any letter case and removed whatever its fallback.
            Assert.Equal(new object[] { "=B1/C1", "=B2/C2" }, Column(ws, "A1:A2"));
        }

        [Fact]
        public void TrimSpacesCollapsesRunsOfSpaces()
        {
            var ws = Sheet("A1:A2", new object[] { "  a   b " }, new object[] { "=\"  x  \"" });
            Click("BtnTrimSpaces");
            // Spaces at both ends go and inner runs shrink to one; the string literal inside the
            // formula is left with its spaces.
            Assert.Equal(new object[] { "a b", "=\"  x  \"" }, Column(ws, "A1:A2"));
        }

        [Fact]
        public void AuditHighlightsTypedNumbersAfterConfirmation()
        {
            var ws = Sheet("A1:A3", new object[] { "5" }, new object[] { "=A1" }, new object[] { "texte" });
            using (var d = Dialogs.Answer(DialogResult.Yes))
            {
                Click("BtnAudit");
                // The confirmation lists the cells found, one of them starting "A1 | ".
                Assert.Contains(d.Shown, s => s.Contains("A1 | "));
            }
            // ToOle gives the integer Excel stores for the HTML colour; Interior.Color comes back
            // as a double, hence the double cast before the int cast.
            Assert.Equal(System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#FFC7CE")), (int)(double)ws.Range["A1"].Interior.Color);
            // -4142 is Excel's xlColorIndexNone, so the formula cell gets no fill.
            Assert.Equal(-4142, (int)ws.Range["A2"].Interior.ColorIndex);
        }

        [Fact]
        public void MagicNumbersHighlightsFormulasWithLiterals()
        {
            var ws = Sheet("A1:A2", new object[] { "=B1+250" }, new object[] { "=B1*2" });
            using (Dialogs.Answer(DialogResult.Yes))
                Click("BtnMagicNumbers");
            // The literal 250 marks A1; in A2 the 2 is an operand of '*', which the rules below do
            // not count.
            Assert.Equal(System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#FFEB9C")), (int)(double)ws.Range["A1"].Interior.Color);
            Assert.Equal(-4142, (int)ws.Range["A2"].Interior.ColorIndex);
        }

        [Fact]
        public void SumPickerWritesTheVisibleNumbersIntoTheActiveCell()
        {
            var ws = Sheet("B1", new object[] { "10" }, new object[] { "-3" }, new object[] { "5" }, new object[] { "7" }, new object[] { "x" });
            // Row 4 holds 7; once hidden it must not reach the sum.
            ws.Range["A4"].EntireRow.Hidden = true;
            Click("BtnSumUp");
            // The picker opens without a modal loop; Single also proves only one picker is open at
            // a time.
            AutoSumForm picker = Application.OpenForms.OfType<AutoSumForm>().Single();
            picker.Address = "A1:A5";
            picker.Confirm();
            // 10, -3 and 5 are joined with their signs; the hidden 7 and the text x are left out.
            Assert.Equal("=10-3+5", ws.Range["B1"].Formula);

            // No numeric cell picked: the sum in B1 stays.
            Click("BtnSumUp");
            picker = Application.OpenForms.OfType<AutoSumForm>().Single();
            picker.Address = "A5";
            picker.Confirm();
            // A5 holds only text, so confirming writes nothing and B1 keeps its sum.
            Assert.Equal("=10-3+5", ws.Range["B1"].Formula);
        }

        [Fact]
        public void CtrlZRestoresTheCellsBeforeTheTool()
        {
            var ws = Sheet("A1:A2", new object[] { "500" }, new object[] { "=B1/C1" });
            Click("BtnIfError0");
            Excel.Application excel = TestHost.Excel;
            // The tool registers the add-in's undo macro as Excel's undo procedure, which is what
            // Ctrl+Z calls.
            Assert.Equal("'complement.xlam'!UndoStack_Div.UndoFromCtrlZ", excel.UndoProcedure);

            // The macro returns true when it restored something.
            Assert.True((bool)excel.Run(excel.UndoProcedure));
            Assert.Equal(new object[] { "500", "=B1/C1" }, Column(ws, "A1:A2"));
            // The constant comes back as the number 500, not as the text "500".
            Assert.Equal(500d, ws.Range["A1"].Value2);

            // A selection in two areas: each gets its own cells back.
            ws = Sheet("A1:A2,C1:C2", new object[] { "1", null, "30" }, new object[] { "2", null, "40" });
            Click("BtnChangeSign");
            Assert.Equal(new object[] { "-30", "-40" }, Column(ws, "C1:C2"));
            Assert.True((bool)excel.Run(excel.UndoProcedure));
            // Undo restores both areas, each from its own snapshot.
            Assert.Equal(new object[] { "1", "2" }, Column(ws, "A1:A2"));
            Assert.Equal(new object[] { "30", "40" }, Column(ws, "C1:C2"));
        }

        [Fact]
        public void WholeSheetSelectionIsAccepted()
        {
            var ws = Sheet("A1", new object[] { "500" }, new object[] { "texte" });
            ws.Cells.Select();
            // Two answers are queued only so a dialog could not block; the assertion below
            // requires that none opens.
            using (var d = Dialogs.Answer(DialogResult.OK, DialogResult.OK))
            {
                Click("BtnChangeSign");
                Click("BtnMajMin");
                Assert.Empty(d.Shown);
            }
            // Only the filled cells change: 500 flips sign and "texte" is capitalized.
            Assert.Equal(new object[] { "-500", "Texte" }, Column(ws, "A1:A2"));
        }

        [Fact]
        public void EditModeIsRefusedWithItsMessage()
        {
            var ws = Sheet("A1", new object[] { "500" });
            // While a cell is being edited, the tool must show its message and change nothing; the
            // flag is reset in finally for the next tests.
            TestHost.Excel.InEditMode = true;
            try
            {
                using (var d = Dialogs.Answer(DialogResult.OK))
                {
                    Click("BtnChangeSign");
                    Assert.Contains(d.Shown, s => s.Contains(Tr.Get("Msg.EditMode.title")));
                }
            }
            finally { TestHost.Excel.InEditMode = false; }
            Assert.Equal("500", ws.Range["A1"].Formula);
        }

        [Theory]
        [InlineData("=A1+250", true)]
        [InlineData("=A1*12", false)]        // operand of '*'
        [InlineData("=A1+1", false)]         // 0 and 1 are not magic
        [InlineData("=SUBTOTAL(9,A1:A3)", false)]
        [InlineData("=IF(A1>100,B1,C1)", false)] // right after a comparison
        [InlineData("=A1&\"250\"", false)]   // in a string
        [InlineData("=SUM(1:3)+B2", false)]  // row range
        [InlineData("='Feuille 2'!A1+B2", false)]
        [InlineData("=IFERROR(A1,#N/A)+0.5", true)]
        public void MagicNumberRules(string formula, bool magic)
        {
            // 0.5 counts in the last case because only 0 and 1 are exempt; the 2 in the sheet name
            // and the row range 1:3 are not read as literals.
            Assert.Equal(magic, ExcelFunctions.FormulaContainsMagicNumber(formula));
        }
    }
}
