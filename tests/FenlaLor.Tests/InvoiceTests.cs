/*
 * Runs invoice extraction and ledger matching as their ribbon buttons do once files are picked, on
 * PDFs built from labelled lines and, for matching, on a selected sample sheet. Both jobs need a
 * session, set directly as a login would and cleared after each job so the next test starts signed
 * out. Results are read back from the sheet, from the embedded PDF clips and from the workbook
 * names, and matching is undone through the undo procedure Excel calls on Ctrl+Z. Lower-level
 * tests call the sample reader, the matcher's scoring and the extraction client without the
 * runners.
 */
using System;
using System.Linq;
using System.Threading;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Models;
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
        /// <summary>A one-page invoice PDF with labelled fields, as the extraction stand-in reads them.</summary>
        private static string Invoice(string file, string vendor, string number, string date, string total, params string[] more)
            => TestPdf.File(file, new[] { "Fournisseur : " + vendor, "Facture No " + number, "Date : " + date }.Concat(more).Concat(new[] { "Total TTC : " + total }).ToArray());

        /// <summary>A new workbook and a session set as a login would set it.</summary>
        private static void SignedInBook()
        {
            // A new workbook so extraction writes its own sheet.
            TestHost.Start();
            TestHost.Excel.Workbooks.Add();
            SessionState.Set(new SessionData { Token = "jeton", ExpiresAt = DateTime.UtcNow.AddHours(1) });
        }

        [Fact]
        public void ExtractionWritesOneRowPerInvoiceWithCellsLinkedToThePdf()
        {
            SignedInBook();
            // The first invoice also carries net and VAT lines; the second has only the total; the
            // letter has no invoice field at all.
            string a = Invoice("fa.pdf", "ACME SARL", "F-001", "14/03/2025", "1 200,00", "Total HT : 1 000,00", "TVA : 200,00");
            string b = Invoice("fb.pdf", "Beta", "F-002", "20/03/2025", "450,50");
            string none = TestPdf.File("lettre.pdf", new[] { "Bonjour" });
            InvoiceWriteResult w;
            using (var d = Dialogs.Answer(DialogResult.OK, DialogResult.OK))   // columns by default, then the summary
            {
                w = InvoiceRunner.Extract(new[] { a, b, none });
                // The summary counts 2 invoices written to "Factures" and 1 file without an
                // invoice.
                Assert.Contains(d.Shown, s => s.Contains(Tr.Get("Invoice.Run.summary", 2, "Factures", 1)));
            }
            // Cleared so the session does not carry over into other tests.
            SessionState.Clear();

            Excel.Worksheet ws = TestHost.Excel.ActiveSheet;
            Assert.Equal("Factures", ws.Name);
            // Value2 of a multi-cell range is a 1-based object[,], hence v[1, c] for the header
            // row.
            object[,] v = ws.Range["A1:I4"].Value2;
            Assert.Equal(new object[] { "Fichier", "Nom du fournisseur", "N° TVA fournisseur", "N° de facture", "Date de facture", "Total HT", "Total TVA", "Total TTC", "Statut" },
                Enumerable.Range(1, 9).Select(c => v[1, c]));
            // The date is stored as its OLE automation number and amounts written in the French
            // form "1 200,00" are read as 1000, 200 and 1200; the VAT number is null because the
            // PDF has none.
            Assert.Equal(new object[] { "fa.pdf", "ACME SARL", null, "F-001", new DateTime(2025, 3, 14).ToOADate(), 1000d, 200d, 1200d, "OK" },
                Enumerable.Range(1, 9).Select(c => v[2, c]));
            // The letter still gets a row, with the no-invoice status in the last column.
            Assert.Equal(new object[] { "lettre.pdf", Tr.Get("Invoice.Run.noInvoice") }, new[] { v[4, 1], v[4, 9] });

            // Each value found on a PDF is a clip of its zone, anchored on its cell.
            Assert.Equal(2, w.EmbeddedPdfCount);
            // Ten clips: six values on the first PDF (vendor, number, date, net, VAT, total) and
            // four on the second.
            Assert.Equal(10, w.ClipCount);
            var service = new PdfEmbedService();
            // The clip anchored on H2 is the first invoice's total; page indexes count from 1.
            PdfClip total = service.ListPdfs().SelectMany(p => service.GetClips(p.Id)).Single(c => c.CellAddress == "$H$2");
            Assert.Equal(1, total.PageIndex);
            // In inches: 163 points / 72 ≈ 2.26.
            Assert.InRange(total.YIn, 2.2, 2.35);   // the 6th line, its top about 163 points under the top of the page
            // One workbook name per clip, 10 in all.
            Assert.Equal(10, TestHost.Excel.ActiveWorkbook.Names.Count);
        }

        [Fact]
        public void MatchingWritesStatusDocumentAndScoreAndCtrlZUndoesIt()
        {
            SignedInBook();
            string[] files =
            {
                Invoice("ma.pdf", "ACME SARL", "F-001", "14/03/2025", "1 200,00"),
                Invoice("mb.pdf", "Beta", "F-002", "20/03/2025", "450,50"),
                Invoice("mc.pdf", "Beta", "F-003", "20/03/2025", "450,50"),
                Invoice("md.pdf", "Delta", "F-004", "25/03/2025", "780,00"),
            };
            // Header row, then four ledger rows with the outcome each is built to produce.
            Excel.Worksheet ws = TestHost.NewSheet(
                new object[] { "Date facture", "N° facture", "Fournisseur", "Montant TTC" },   // "N° facture" is the number, not "Date facture"
                new object[] { "14/03/2025", "F-001", "ACME", "1 200,00" },   // exact
                new object[] { "20/03/2025", null, "Beta", "450,50" },        // two invoices fit
                new object[] { "01/01/2025", "F-999", "Zeta", "99" },         // missing
                new object[] { "25/03/2025", null, null, "780" });            // by amount and date
            ws.Range["A1:D5"].Select();
            // G2 gets a format of its own so the undo must restore it rather than reset it.
            ws.Range["G2"].NumberFormat = "0.00";

            MatchWriteResult w;
            using (Dialogs.Answer(DialogResult.OK))
                w = InvoiceRunner.Match(files);
            SessionState.Clear();

            Assert.Null(w.Error);
            object[,] v = ws.Range["E1:G5"].Value2;
            // Row 3 has no number, and two invoices from the same vendor with the same date and
            // amount fit it, so it is flagged for checking.
            Assert.Equal(new object[] { "Statut", "Apparié", "À vérifier", "Non trouvé", "Apparié" }, Enumerable.Range(1, 5).Select(r => v[r, 1]));
            // The flagged row still names a document, mb.pdf; the row with no match gets none.
            Assert.Equal(new object[] { "Document rapproché", "ma.pdf", "mb.pdf", null, "md.pdf" }, Enumerable.Range(1, 5).Select(r => v[r, 2]));
            Assert.Equal(new object[] { "Score", 1d, 1d, null, 1d }, Enumerable.Range(1, 5).Select(r => v[r, 3]));
            // One link per row that names a document, three in all, and one workbook name each.
            Assert.Equal(3, w.LinkCount);
            Assert.Equal(3, TestHost.Excel.ActiveWorkbook.Names.Count);

            Excel.Application excel = TestHost.Excel;
            Assert.True((bool)excel.Run(excel.UndoProcedure));
            Assert.All(ws.Range["E1:G5"].Cells.Cast<Excel.Range>(), c => Assert.Null(c.Value2));
            // Undo empties E1:G5 and puts each cell's earlier number format back, G2's included.
            Assert.Equal(new object[] { "General", "0.00", "General" }, new[] { "E2", "G2", "G3" }.Select(a => ws.Range[a].NumberFormat));
            Assert.Equal(0, excel.ActiveWorkbook.Names.Count);
        }

        [Fact]
        public void AFileNameOrFieldBeginningWithAFormulaSignIsWrittenAsText()
        {
            SignedInBook();
            // The file name starts with "=" and the vendor with "+".
            string[] files = { Invoice("=Dupont avril.pdf", "+Simple", "F-010", "02/04/2025", "90,00") };
            using (Dialogs.Answer(DialogResult.OK, DialogResult.OK))
                InvoiceRunner.Extract(files);
            Excel.Worksheet ws = TestHost.Excel.ActiveSheet;
            // Value2 gives back the typed text, so neither was taken as a formula.
            Assert.Equal(new object[] { "=Dupont avril.pdf", "+Simple" }, new[] { ws.Range["A2"].Value2, ws.Range["B2"].Value2 });

            // The sample uses A:B, so status goes in C and the document name in D.
            ws = TestHost.NewSheet(new object[] { "N° facture", "Montant TTC" }, new object[] { "F-010", "90" });
            ws.Range["A1:B2"].Select();
            using (Dialogs.Answer(DialogResult.OK))
                InvoiceRunner.Match(files);
            SessionState.Clear();
            // Matching also writes the file name as text.
            Assert.Equal("=Dupont avril.pdf", ws.Range["D2"].Value2);
        }

        [Fact]
        public void MatchingReportsTheSampleSheetGoneAndWritesOnNoOtherSheet()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "N° facture", "Montant TTC" }, new object[] { "F-001", "10" });
            ws.Range["A1:B2"].Select();
            // The selection and its rows are read before the sheet is renamed, so read.Range keeps
            // the old sheet name.
            SampleReadResult read = SampleReader.ReadSelection();
            var rows = SampleReader.BuildRows(read.Range, SampleReader.AutoDetect(read.Range));
            ws.Name = "Renommée";   // while the invoices are read, the sheet is renamed and another one opened
            Excel.Worksheet other = TestHost.NewSheet();
            other.Name = "Autre";

            // No documents are needed: the writer only has to find the sheet by its recorded name.
            MatchWriteResult w = MatchSheetWriter.Write(read.Range, InvoiceMatcher.Match(rows, new InvoiceDocument[0]));
            // The error names the sheet as it was read, not its new name.
            Assert.Equal("Feuille « " + read.Range.SheetName + " » introuvable.", w.Error);
            // Nothing spills onto the sheet that is active now.
            Assert.Null(other.Range["C1"].Value2);
        }

        [Theory]
        [InlineData(0, "jeton", "empty")]
        [InlineData(10, null, "no_session")]
        [InlineData(10, "jeton", "http_400")]   // not a PDF: the stand-in cannot read it
        public void ClientErrorPaths(int size, string token, string code)
        {
            // GetAwaiter().GetResult() waits for the async call on the test's thread. An empty
            // file with a token gives "empty", a file with no token gives "no_session", and ten
            // zero bytes with a token get the server's 400.
            var r = InvoiceExtractionClient.ExtractAsync(new byte[size], "application/pdf", "x.pdf", token, CancellationToken.None).GetAwaiter().GetResult();
            Assert.False(r.Success);
            Assert.Equal(code, r.ErrorCode);
        }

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
            // Offsets count from the first selected column, zero-based: number 1, amount 4, date
            // 2, vendor 3.
            Assert.Equal(new int?[] { 1, 4, 2, 3 }, new[] { map.InvoiceNumberOffset, map.AmountOffset, map.DateOffset, map.VendorOffset });

            var rows = SampleReader.BuildRows(read.Range, map);
            // ExcelRow is the sheet row, so the blank row 3 leaves 2 and 4.
            Assert.Equal(new[] { 2, 4 }, rows.Select(r => r.ExcelRow));   // the blank row is skipped
            // A French amount with a space and a comma and one with a minus and a dot both parse.
            Assert.Equal(new double?[] { 1200.5, -450.5 }, rows.Select(r => r.Amount));
            Assert.Equal(new DateTime(2025, 3, 14), rows[0].Date);
            // The label joins the row number, invoice number, amount with two decimals and a
            // comma, date and vendor, separated by " · ".
            Assert.Equal("L2 · F-001 · 1200,50 · 14/03/2025 · ACME", rows[0].Label);
            // RowAddress is the absolute address of the row's first selected cell.
            Assert.Equal("$A$4", rows[1].RowAddress);

            // A number header without "facture" after a "Date facture" column: the date stays the date.
            ws = TestHost.NewSheet(new object[] { "Date facture", "N° pièce", "Fournisseur", "Montant TTC" }, new object[] { "14/03/2025", "F-001", "ACME", "10" });
            ws.Range["A1:D2"].Select();
            map = SampleReader.AutoDetect(SampleReader.ReadSelection().Range);
            // Here the date column comes first and the number second.
            Assert.Equal(new int?[] { 1, 3, 0, 2 }, new[] { map.InvoiceNumberOffset, map.AmountOffset, map.DateOffset, map.VendorOffset });
        }

        [Theory]
        [InlineData("f 001", 1200.0, "2025-03-14", "Acme", 1.0, MatchStatus.Matched)]
        [InlineData(null, -1200.0, "2025-03-14", null, 1.0, MatchStatus.Matched)]       // blank number not counted, credit sign ignored
        [InlineData("F001", 1200.0, "2025-03-18", null, 0.8889, MatchStatus.Matched)]   // date within a week: half the weight
        [InlineData("F-002", 1200.0, "2025-03-14", "ACME", 0.6, MatchStatus.Ambiguous)] // wrong number
        [InlineData("X9", 99.0, "2024-01-01", "ACME", 0.1, MatchStatus.Unmatched)]
        public void MatcherScoringRules(string number, double amount, string date, string vendor, double score, MatchStatus status)
        {
            // One invoice to score against; it holds the full vendor name while the rows give a
            // shorter one or none.
            var doc = new InvoiceDocument { InvoiceId = "F-001", InvoiceTotal = 1200, InvoiceDate = "2025-03-14", VendorName = "ACME SARL", SourceFileName = "a.pdf" };
            var row = new MatchRow { InvoiceNumber = number, Amount = amount, Date = DateTime.Parse(date), Vendor = vendor };

            // Compared to 4 decimal places, so 0.8889 stands for a score that rounds to it, such
            // as 8/9.
            Assert.Equal(score, InvoiceMatcher.Score(row, new MatchCandidate { Source = doc }).Score, 4);
            // The second document has the same number but failed extraction; it must never be
            // assigned, so matches land on a.pdf only.
            MatchOutcome o = InvoiceMatcher.Match(new[] { row }, new[] { doc, new InvoiceDocument { InvoiceId = "F-001", Error = "échec" } }).Single();
            Assert.Equal(status, o.Status);
            // An unmatched row has no assignment; ?. turns that into null.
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
                // Both runners return null without a session, each after its own message, so two
                // answers are queued and two messages counted.
                Assert.Null(InvoiceRunner.Extract(new[] { pdf }));
                Assert.Null(InvoiceRunner.Match(new[] { pdf }));
                Assert.Equal(2, d.Shown.Count(s => s.Contains(Tr.Get("Invoice.Run.noSession"))));
            }
        }
    }
}
