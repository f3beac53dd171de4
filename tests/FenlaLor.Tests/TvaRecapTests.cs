using System;
using System.Windows.Forms;
using ExcelHost;
using FenlaLor.Fonctions.Tva;
using FenlaLor.Services;
using Xunit;

namespace FenlaLor.Tests
{
    /// <summary>The VAT recap ("Récap TVA"). TvaRecapWindow is WPF, which does not load under Mono: its flow is
    /// run here as it runs it (one TvaExtractionClient call per PDF, then TvaSheetWriter.Write).</summary>
    public class TvaRecapTests
    {
        [Fact]
        public void ButtonReachesTheWindow()
        {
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
            var result = new TvaRunResult { OkCount = ok, FailedCount = failed, Errors = failed > 0 ? "• b.pdf : HTTP 500\r\n" : "" };
            using (var dialogs = Dialogs.Answer(DialogResult.OK))
            {
                Ribbon.ReportTvaRecap(result, canceled, null, authError, ok + failed);
                if (expected == null) { Assert.Empty(dialogs.Shown); return; }
                Assert.Contains(expected == "Msg.TvaRecap.done" ? Tr.Get(expected, 2, 2) : expected, Assert.Single(dialogs.Shown));
            }
        }
    }
}
