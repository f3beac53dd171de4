using System;
using System.Linq;
using System.Windows.Forms;
using FenlaLor.Fonctions.Invoice;
using FenlaLor.Fonctions.Matching;
using FenlaLor.Services;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>Invoice extraction into a sheet and the matching of a ledger sample, as the two ribbon buttons run them once the files are picked.</summary>
    public class InvoiceTests
    {
        [Fact]
        public void AutoDetectAndBuildRowsReadFrenchHeadersAndAmounts()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(
                new object[] { "Libellé", "N° pièce", "Date", "Fournisseur", "Montant TTC" },
                new object[] { "Achat", "F-001", "14/03/2025", "ACME", "1 200,50" },
                new object[] { null, null, null, null, null },
                new object[] { "Avoir", "12", "20/03/2025", "Béta", "-450.5" });
            ws.Range["A1:E4"].Select();

            SampleReadResult read = SampleReader.ReadSelection();
            Assert.True(read.Success);
            ColumnMapping map = SampleReader.AutoDetect(read.Range);
            Assert.Equal(new int?[] { 1, 4, 2, 3 }, new[] { map.InvoiceNumberOffset, map.AmountOffset, map.DateOffset, map.VendorOffset });

            var rows = SampleReader.BuildRows(read.Range, map);
            Assert.Equal(new[] { 2, 4 }, rows.Select(r => r.ExcelRow));   // the blank row is skipped
            Assert.Equal(new double?[] { 1200.5, -450.5 }, rows.Select(r => r.Amount));
            Assert.Equal(new DateTime(2025, 3, 14), rows[0].Date);
            Assert.Equal("L2 · F-001 · 1200,50 · 14/03/2025 · ACME", rows[0].Label);
            Assert.Equal("$A$4", rows[1].RowAddress);
        }

        [Theory]
        [InlineData("f 001", 1200.0, "2025-03-14", "Acme", 1.0, MatchStatus.Matched)]
        [InlineData(null, -1200.0, "2025-03-14", null, 1.0, MatchStatus.Matched)]       // blank number not counted, credit sign ignored
        [InlineData("F001", 1200.0, "2025-03-18", null, 0.8889, MatchStatus.Matched)]   // date within a week: half the weight
        [InlineData("F-002", 1200.0, "2025-03-14", "ACME", 0.6, MatchStatus.Ambiguous)] // wrong number
        [InlineData("X9", 99.0, "2024-01-01", "ACME", 0.1, MatchStatus.Unmatched)]
        public void MatcherScoringRules(string number, double amount, string date, string vendor, double score, MatchStatus status)
        {
            var doc = new InvoiceDocument { InvoiceId = "F-001", InvoiceTotal = 1200, InvoiceDate = "2025-03-14", VendorName = "ACME SARL", SourceFileName = "a.pdf" };
            var row = new MatchRow { InvoiceNumber = number, Amount = amount, Date = DateTime.Parse(date), Vendor = vendor };

            Assert.Equal(score, InvoiceMatcher.Score(row, new MatchCandidate { Source = doc }).Score, 4);
            MatchOutcome o = InvoiceMatcher.Match(new[] { row }, new[] { doc, new InvoiceDocument { InvoiceId = "F-001", Error = "échec" } }).Single();
            Assert.Equal(status, o.Status);
            Assert.Equal(status == MatchStatus.Unmatched ? null : "a.pdf", o.Assigned?.Candidate.FileName);
        }

        [Fact]
        public void WithoutASessionBothJobsStopWithTheLoginMessage()
        {
            TestHost.Start();
            SessionState.Clear();
            string pdf = TestPdf.File("sans-session.pdf", new[] { "Facture No F-9" });
            using (var d = Dialogs.Answer(DialogResult.OK, DialogResult.OK))
            {
                Assert.Null(InvoiceRunner.Extract(new[] { pdf }));
                Assert.Null(InvoiceRunner.Match(new[] { pdf }));
                Assert.Equal(2, d.Shown.Count(s => s.Contains(Tr.Get("Invoice.Run.noSession"))));
            }
        }
    }
}
