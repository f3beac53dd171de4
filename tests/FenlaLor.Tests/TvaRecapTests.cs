/*
 * Rebuilds the VAT recap flow without its WPF window: test PDFs are sent one by one through
 * TvaExtractionClient, and the extracted declarations go to TvaSheetWriter.Write, whose sheet is
 * then read back through Excel. Other tests serve chosen replies on the extraction route to check
 * how amounts and error codes are read. Two further tests cover the ribbon button and the report
 * shown after a run. A session must be set before extracting, since the client sends its token;
 * Reply puts the normal route back after each use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExcelHost;
using FenlaLor.Fonctions.Tva;
using FenlaLor.Models;
using FenlaLor.Services;
using Server;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>The VAT recap ("Récap TVA"). TvaRecapWindow is WPF, which does not load under Mono: its flow is
    /// run here as it runs it (one TvaExtractionClient call per PDF, then TvaSheetWriter.Write).</summary>
    public class TvaRecapTests
    {
        /// <summary>As TvaRecapWindow.ExtractOneAsync: the file's bytes and name sent with the session's token.</summary>
        private static TvaExtractionResult Extract(string path)
            => TvaExtractionClient.ExtractAsync(File.ReadAllBytes(path), Path.GetFileName(path), SessionState.Current?.Token, CancellationToken.None).GetAwaiter().GetResult();

        [Fact]
        public void TwoDeclarationsWrittenInPeriodOrderThenReplacedByTheNextRun()
        {
            TestHost.Start();
            TestHost.Excel.Workbooks.Add();
            // Extract sends SessionState.Current?.Token, so a one-hour session with token "t" is
            // set first; the finally clears it again for later tests.
            SessionState.Set(new SessionData { Token = "t", ExpiresAt = DateTime.UtcNow.AddHours(1) });
            try
            {
                // April is written before March, so the sheet rows come out in period order rather
                // than the order of the input list.
                string avril = TestPdf.File("tva-avril.pdf", new[] { "Declaration de TVA CA3", "Periode : avril 2024", "Taux normal 20 % 2 000,00", "Total TVA deductible 450,50", "TVA nette due 1 549,50" });
                string mars = TestPdf.File("tva-mars.pdf", new[] { "Periode du 01/03/2024 au 31/03/2024", "Taux reduit 5,5 % 110,00", "Acquisitions intracommunautaires : 75,25", "TVA nette due 185,25" });

                // Each declaration comes from a separate extraction call, one per PDF, as in the
                // window.
                TvaSheetWriter.Write(new[] { avril, mars }.Select(p => Extract(p).Declaration).ToList());

                Excel.Worksheet ws = TestHost.Excel.ActiveSheet;
                Assert.Equal("Récap TVA", ws.Name);
                // The header row runs from A ("periode") to Q ("solde_tva"), and all of A1:Q1 is
                // bold.
                Assert.Equal(("periode", "solde_tva", true), ((string)ws.Range["A1"].Value2, (string)ws.Range["Q1"].Value2, (bool)ws.Range["A1:Q1"].Font.Bold));
                // Row 2 is March: A2 holds 1 March 2024 as an OLE date, D2 is 0 because March has
                // no 20 % line, E2 is 110, P2 is 75.25 and Q2 is 185.25. Row 3 is April: D3 is
                // 2000, I3 is 450.5 and Q3 is 1549.5.
                Assert.Equal(new object[] { new DateTime(2024, 3, 1).ToOADate(), 0.0, 110.0, 75.25, 185.25, new DateTime(2024, 4, 1).ToOADate(), 2000.0, 0.0, 450.5, 1549.5 },
                    new[] { "A2", "D2", "E2", "P2", "Q2", "A3", "D3", "E3", "I3", "Q3" }.Select(a => (object)ws.Range[a].Value2));
                Assert.Equal(("mm/yyyy", "# ##0;-# ##0;0"), ((string)ws.Range["A3"].NumberFormat, (string)ws.Range["B2"].NumberFormat));

                // A second run with April alone must replace the earlier sheet, not add a second
                // one.
                TvaSheetWriter.Write(new[] { Extract(avril).Declaration });

                Assert.Single(TestHost.Excel.ActiveWorkbook.Worksheets.Cast<Excel.Worksheet>(), w => w.Name == "Récap TVA");
                // April moves up to row 2, and the old row 3 is cleared back to no value with the
                // General format.
                Assert.Equal(new object[] { new DateTime(2024, 4, 1).ToOADate(), 1549.5, null, "General" },
                    new object[] { ws.Range["A2"].Value2, ws.Range["Q2"].Value2, ws.Range["A3"].Value2, ws.Range["A3"].NumberFormat });
            }
            finally { SessionState.Clear(); }
        }

        /// <summary>The model's reply as the client reads it: French amounts with ASCII, non-breaking and narrow no-break spaces.</summary>
        [Fact]
        public void AmountsWithNonBreakingSpacesAreRead()
        {
            decimal[] amounts = Reply(200, "{\"periode\":\"Mar-24\",\"tva_20\":\"1\u00A0234,56\",\"tva_a_ded\":\"2\u202F500,00\",\"solde_tva\":\"- 1 265,44\"}", "t", r =>
                new[] { r.Declaration.Tva20, r.Declaration.TvaADed, r.Declaration.SoldeTva });
            Assert.Equal(new[] { 1234.56m, 2500m, -1265.44m }, amounts);
        }

        /// <summary>
        /// A truncated JSON body with status 200 gives bad_response, status 429 gives
        /// quota_exceeded, and a null token gives no_session.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"periode\":", "t", "bad_response")]
        [InlineData(429, "{}", "t", "quota_exceeded")]
        [InlineData(200, "{}", null, "no_session")]
        public void ClientErrors(int status, string body, string token, string errorCode)
            => Assert.Equal((false, errorCode), Reply(status, body, token, r => (r.Success, r.ErrorCode)));

        /// <summary>
        /// The route replies with the given status and body; the finally maps TvaRoutes again so
        /// that later tests get the normal route back.
        /// </summary>
        private static T Reply<T>(int status, string body, string token, Func<TvaExtractionResult, T> read)
        {
            TestHost.Server.Map("POST", "/api/v1/ai-tva-extract", ctx => ServerHost.Send(ctx.Response, status, "application/json", Encoding.UTF8.GetBytes(body)));
            try { return read(TvaExtractionClient.ExtractAsync(TestPdf.Make(new[] { "x" }), "x.pdf", token, CancellationToken.None).GetAwaiter().GetResult()); }
            finally { TvaRoutes.Map(TestHost.Server); }
        }

        [Fact]
        public void ButtonReachesTheWindow()
        {
            // Under Mono the ribbon action fails while loading WPF, and a message naming
            // PresentationFramework shows the button reached the window.
            var ex = Assert.ThrowsAny<Exception>(() => TestHost.Start().Call("OnAction", new HostRibbonControl("BtnTvaRecap", null, null)));
            Assert.Contains("PresentationFramework", ex.Message);
        }

        [Theory]
        [InlineData(false, 2, 0, null, "Msg.TvaRecap.done")]
        [InlineData(false, 1, 1, null, "b.pdf : HTTP 500")]
        [InlineData(false, 0, 0, "Session absente", "Session absente")]
        [InlineData(true, 0, 0, null, null)]
        public void ReportTellsWhatTheWindowLeft(bool canceled, int ok, int failed, string authError, string expected)
        {
            TestHost.Start();
            // The error text holds a bulleted line only when a file failed.
            var result = new TvaRunResult { OkCount = ok, FailedCount = failed, Errors = failed > 0 ? "• b.pdf : HTTP 500\r\n" : "" };
            using (var dialogs = Dialogs.Answer(DialogResult.OK))
            {
                Ribbon.ReportTvaRecap(result, canceled, null, authError, ok + failed);
                // A canceled run shows no dialog at all.
                if (expected == null) { Assert.Empty(dialogs.Shown); return; }
                // On success, the done message is formatted with ok = 2 and total = 2.
                Assert.Contains(expected == "Msg.TvaRecap.done" ? Tr.Get(expected, 2, 2) : expected, Assert.Single(dialogs.Shown));
            }
        }
    }
}
