/*
 * Tests the PDF preview task pane through its two inputs. Ribbon buttons go through the host's
 * OnAction callback. Viewer messages are strings passed to PdfTaskPaneHost.OnWebMessage: a verb, a
 * colon, then an id, numbers or JSON. Book gives each test a new workbook with one imported PDF
 * shown in the pane. Tests then select a cell, post cliprect, clipupdate, clipdelete, clipreview,
 * clipcomment or cliprot, and check the cells, the stored clips and the FL_Clip_ workbook names.
 * Private fields are read by reflection, and changed settings are put back in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ExcelHost;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Interfaces;
using FenlaLor.Models;
using FenlaLor.Services;
using FenlaLor.TaskPanes;
using Newtonsoft.Json;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>
    /// The PDF preview pane as the ribbon opens it, and its clips driven by the viewer page's own
    /// messages (WebView2 does not run here: the messages go straight to the pane's dispatcher).
    /// </summary>
    public class PdfPreviewTests
    {
        /// <summary>
        /// Read fresh on every use, because closing a floating window replaces the host, as the
        /// redock test checks.
        /// </summary>
        private static PdfTaskPaneHost Host => Globals.ThisAddIn.PdfHost;

        /// <summary>
        /// Calls the same OnAction callback the ribbon calls, with a control carrying only the
        /// button id.
        /// </summary>
        private static void Click(string id) => TestHost.Start().Call("OnAction", new HostRibbonControl(id, null, null));

        /// <summary>A new workbook holding one text-layer PDF (imported as the library does), shown in the pane.</summary>
        private static Excel.Worksheet Book(params string[] lines)
        {
            TestHost.Start();
            TestHost.Excel.Workbooks.Add();
            var vm = new FichiersLiesViewModel();
            vm.Charger();
            TestHost.Pump(() => vm.ImporterFichiersAsync(new[] { TestPdf.File("apercu.pdf", lines) }, null, CancellationToken.None));
            // The preview button opens the pane on the workbook's only PDF.
            Click("BtnPdfPreview");
            return (Excel.Worksheet)TestHost.Excel.ActiveSheet;
        }

        /// <summary>What the viewer page posts with window.chrome.webview.postMessage.</summary>
        private static void Post(string message) => Host.OnWebMessage(message);

        /// <summary>A rectangle over lines first..last of page 1 (TestPdf puts line i 72 + 20*i points below the top).</summary>
        private static object Rect(string id, string type, int first, int last, float width = 1f)
            => new { id, type, pageIndex = 1, xPct = 0f, yPct = (60f + 20 * first) / 792, wPct = width, hPct = (16f + 20 * (last - first)) / 792 };

        /// <summary>
        /// Messages carry JSON just as the viewer page would post it.
        /// </summary>
        private static string Json(object o) => JsonConvert.SerializeObject(o);

        /// <summary>
        /// Reads the clips from the workbook store for the PDF currently shown, not from the pane.
        /// </summary>
        private static List<PdfClip> StoredClips() => new PdfEmbedService().GetClips(Host.CurrentPdfId);

        /// <summary>
        /// Gives name plus formula, e.g. "FL_Clip_t1='Feuil1'!$B$2", so one string checks both the
        /// name and its target cell.
        /// </summary>
        private static List<string> Anchors()
            => TestHost.Excel.ActiveWorkbook.Names.Cast<Excel.Name>().Select(n => n.Name + n.RefersTo).ToList();

        /// <summary>
        /// Used for state the host keeps in private instance fields.
        /// </summary>
        private static object Field(string name)
            => typeof(PdfTaskPaneHost).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Host);

        /// <summary>
        /// The visible flag belongs to the CustomTaskPane that holds the current host.
        /// </summary>
        private static Microsoft.Office.Tools.CustomTaskPane Pane
            => Globals.ThisAddIn.CustomTaskPanes.Single(p => p.Control == Host);

        [Fact]
        public void PreviewButtonShowsTheWorkbooksPdfAndClipButtonsArmTheViewer()
        {
            Book("Facture 42");
            Assert.True(Pane.Visible);
            // The only PDF of the workbook is the one shown.
            Assert.Equal(new PdfEmbedService().ListPdfs().Single().Id, Host.CurrentPdfId);

            Click("BtnTableClip");
            // BtnTableClip arms the viewer in "table" mode; the page's "clipmode:off" message
            // disarms it back to null.
            Assert.Equal("table", Field("_armedClipMode"));
            Post("clipmode:off");
            Assert.Null(Field("_armedClipMode"));
        }

        [Fact]
        public void FloatingWindowRedocksIntoANewPaneOnTheSamePdf()
        {
            Book("Facture 42");
            var vm = new FichiersLiesViewModel();
            vm.Charger();
            // A second PDF is added outside the pane, so ReloadList is needed before the pane can
            // show it.
            TestHost.Pump(() => vm.ImporterFichiersAsync(new[] { TestPdf.File("autre.pdf", new[] { "Avoir 7" }) }, null, CancellationToken.None));
            Host.ReloadList();
            string pdfId = new PdfEmbedService().ListPdfs().Single(p => p.FileName == "autre.pdf").Id;
            Host.ShowPdf(pdfId);                 // the second of the list
            PdfTaskPaneHost docked = Host;

            // The float keeps the same host object, now held by the window.
            Globals.ThisAddIn.FloatPdfPreview();
            PdfPreviewForm window = Application.OpenForms.OfType<PdfPreviewForm>().Single();
            Assert.Same(docked, window.Host);
            // Closing the window redocks: a new host in a visible pane shows the same PDF as
            // before.
            window.Close();

            Assert.NotSame(docked, Host);
            Assert.True(Pane.Visible);
            Assert.Equal(pdfId, Host.CurrentPdfId);
        }

        [Fact]
        public void TextClipWritesTheZoneTextIntoTheActiveCellAndAnchorsIt()
        {
            var ws = Book("Facture 42", "Total 1250,50");
            ws.Range["B2"].Select();

            Post("cliprect:" + Json(Rect("t1", "text", 0, 0)));

            Assert.Equal("Facture 42", ws.Range["B2"].Value2);
            // After writing, the active cell moves one row down so the next clip goes below.
            Assert.Equal("$B$3", TestHost.Excel.ActiveCell.get_Address());
            PdfClip clip = StoredClips().Single();
            Assert.Equal(new[] { ws.Name, "$B$2" }, new[] { clip.SheetName, clip.CellAddress });
            // Each clip anchors its cell with a name made of "FL_Clip_" and the clip id.
            Assert.Equal(new[] { "FL_Clip_t1='" + ws.Name + "'!$B$2" }, Anchors());
        }

        [Fact]
        public void SumClipWritesAFormulaAndAnUpdateRewritesItUntilCtrlZ()
        {
            var ws = Book("12,50", "3", "7");
            ws.Range["C1"].Select();

            Post("cliprect:" + Json(Rect("s1", "sum", 0, 1)));
            Assert.Equal("=12.5+3", ws.Range["C1"].Formula);

            // Shift+drag on line 3: the page posts the clip with its extra zone.
            var grown = JsonConvert.DeserializeObject<Dictionary<string, object>>(Json(Rect("s1", "sum", 0, 1)));
            grown["extraRects"] = new[] { Rect(null, null, 2, 2) };
            Post("clipupdate:" + Json(grown));
            Assert.Equal("=12.5+3+7", ws.Range["C1"].Formula);
            Assert.Single(StoredClips()[0].ExtraRects);

            // Ctrl+Z gives back the cell and the clip as it was stored.
            Excel.Application excel = TestHost.Excel;
            // Running the procedure named as Excel's undo acts as Ctrl+Z and must report true.
            Assert.True((bool)excel.Run(excel.UndoProcedure));
            Assert.Equal("=12.5+3", ws.Range["C1"].Formula);
            // Undo restores the clip as it was before the update, without extraRects.
            Assert.Null(StoredClips().Single().ExtraRects);
        }

        [Fact]
        public void TableClipWritesTheGridAndAnUpdateRewritesIt()
        {
            var ws = Book("Date      Montant", "01/02      12,50", "02/02      3");
            ws.Range["A5"].Select();

            // Three lines at half page width give a 3 by 2 grid from A5, with "12,50" and "3" read
            // as numbers.
            Post("cliprect:" + Json(Rect("g1", "table", 0, 2, 0.5f)));

            var grid = (object[,])ws.Range["A5:B7"].Value2;
            Assert.Equal(new object[] { "Date", "Montant", "01/02", 12.5, "02/02", 3d }, grid.Cast<object>());
            PdfClip clip = StoredClips().Single();
            Assert.Equal(new[] { 3, 2 }, new[] { clip.TableRows, clip.TableCols });
            // The active cell goes to the first row below the block.
            Assert.Equal("$A$8", TestHost.Excel.ActiveCell.get_Address());

            // Moved onto blank paper the block stays; moved back onto one line, the old rows are cleared.
            Post("clipupdate:" + Json(Rect("g1", "table", 5, 6, 0.5f)));
            // Back on one line, the grid shrinks to a single row and rows 6 and 7 are cleared.
            Post("clipupdate:" + Json(Rect("g1", "table", 0, 0, 0.5f)));
            Assert.Equal(new object[] { "Date", "Montant", null, null, null, null }, ((object[,])ws.Range["A5:B7"].Value2).Cast<object>());
        }

        [Fact]
        public void CtrlZUndoesAClipWithItsStoreEntryAndAnchor()
        {
            var ws = Book("Facture 42");
            // A previous value, so undo can be seen to restore it rather than just clear the cell.
            ws.Range["B2"].Formula = "ancien";
            ws.Range["B2"].Select();
            Post("cliprect:" + Json(Rect("t1", "text", 0, 0)));

            Excel.Application excel = TestHost.Excel;
            // One undo removes the cell write, the store entry and the anchor together.
            Assert.True((bool)excel.Run(excel.UndoProcedure));

            Assert.Equal("ancien", ws.Range["B2"].Value2);
            Assert.Empty(StoredClips());
            Assert.Empty(Anchors());
        }

        [Fact]
        public void ViewerAndRibbonDeleteRemoveStoreEntryAndAnchor()
        {
            var ws = Book("Facture 42", "Total 1250,50");
            ws.Range["B2"].Select();
            Post("cliprect:" + Json(Rect("t1", "text", 0, 0)));
            // The active cell moved to B3 after the first clip, so t2 is written there.
            Post("cliprect:" + Json(Rect("t2", "text", 1, 1)));

            // clipdelete takes the clip id directly, not JSON.
            Post("clipdelete:t1");
            Assert.Equal("t2", StoredClips().Single().Id);

            ws.Range["B3"].Select();
            // The ribbon delete acts on the clip anchored at the active cell.
            Click("BtnDeleteClip");
            Assert.Empty(StoredClips());
            Assert.Empty(Anchors());
            Assert.Equal("Total 1250,50", ws.Range["B3"].Value2);   // the cell keeps its value

            // Dialogs.Answer closes each dialog with OK and records its text. With no clip left at
            // B3, the second click must show the NoClip message.
            using (var d = Dialogs.Answer(DialogResult.OK))
            {
                Click("BtnDeleteClip");
                Assert.Contains(d.Shown, s => s.Contains(Tr.Get("Msg.NoClip.body")));
            }
        }

        [Fact]
        public void ReviewCommentAndRotationAreStored()
        {
            var ws = Book("Facture 42");
            ws.Range["B2"].Select();
            Post("cliprect:" + Json(Rect("t1", "text", 0, 0)));
            // The user's first name becomes ReviewedBy; it is reset in finally so later tests have
            // none.
            SettingsState.Current.UserFirstName = "Anne";
            try
            {
                Post("clipreview:" + Json(new { id = "t1", status = "approved" }));
                // The comment text is stored trimmed.
                Post("clipcomment:" + Json(new { clipId = "t1", text = " à revoir " }));
            }
            finally { SettingsState.Current.UserFirstName = null; }
            // cliprot:page:degrees stores a rotation for page 1 of the current PDF.
            Post("cliprot:1:90");

            PdfClip clip = StoredClips().Single();
            Assert.Equal(new[] { "approved", "Anne" }, new[] { clip.ReviewStatus, clip.ReviewedBy });
            Assert.Equal("à revoir", clip.Comments.Single().Text);
            Assert.Equal(90, new PdfEmbedService().GetPageRotations(Host.CurrentPdfId)[1]);

            // A null status withdraws the review, which clears its timestamp.
            Post("clipreview:" + Json(new { id = "t1", status = (string)null }));
            Assert.Null(StoredClips().Single().ReviewedUtc);
        }

        [Theory]
        [InlineData("total 1250,50", "1/1")]
        [InlineData("Absent", "Aucun résultat")]
        public void SearchFromTheActiveCellFindsTheWords(string cellText, string shown)
        {
            var ws = Book("Facture 42", "Total 1 250,50");
            ws.Range["A1"].Formula = cellText;
            ws.Range["A1"].Select();

            // The active cell's text becomes the search query, and the result count is shown as
            // text somewhere in the pane.
            Host.PrefillSearchFromActiveCell();

            Assert.Contains(shown, AllTexts(Host));
        }

        /// <summary>
        /// Collects the Text of every descendant control, depth first; the control itself is not
        /// included.
        /// </summary>
        private static IEnumerable<string> AllTexts(Control c)
            => c.Controls.Cast<Control>().SelectMany(child => new[] { child.Text }.Concat(AllTexts(child)));

        [Fact]
        public void SelectionFollowsTheLinkedCellOnlyWhenTheSettingSaysSo()
        {
            var ws = Book("Facture 42");
            ws.Range["B2"].Select();
            Post("cliprect:" + Json(Rect("t1", "text", 0, 0)));
            // With the pane hidden, selecting the linked cell under the default ViaPreviewButton
            // setting must leave it hidden.
            Pane.Visible = false;

            ws.Range["B2"].Select();
            Assert.False(Pane.Visible);

            // OnEachSelection makes a selection of a linked cell open the pane; the setting goes
            // back to the default in finally.
            SettingsState.Current.PdfPreviewTrigger = PdfPreviewTrigger.OnEachSelection;
            try { ws.Range["B2"].Select(); }
            finally { SettingsState.Current.PdfPreviewTrigger = PdfPreviewTrigger.ViaPreviewButton; }
            Assert.True(Pane.Visible);
            // The host records which PDF and clip to focus for the selected cell.
            Assert.Equal(new[] { Host.CurrentPdfId, "t1" }, new[] { Field("_pendingFocusPdfId"), Field("_pendingFocusClipId") });
        }
    }
}
