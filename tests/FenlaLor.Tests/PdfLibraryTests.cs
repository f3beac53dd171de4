using System;
using System.Linq;
using System.Threading;
using FenlaLor.Models;
using FenlaLor.Services;
using FenlaLor.Fonctions.Pdf;
using FenlaLor.Interfaces;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>The linked PDF library of the active workbook, driven as the "Fichiers liés" window drives it.</summary>
    public class PdfLibraryTests
    {
        private static FichiersLiesViewModel NewBook()
        {
            TestHost.Start();
            TestHost.Excel.Workbooks.Add();
            var vm = new FichiersLiesViewModel();
            vm.Charger();
            return vm;
        }

        [Fact]
        public void ImportOfATextLayerPdfStoresItWithNativeOcr()
        {
            var vm = NewBook();
            string path = TestPdf.File("facture.pdf", new[] { "Facture 42", "Total 1250,50" });

            ImportResult r = vm.ImporterFichiersAsync(new[] { path }, null, CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal(1, r.Ok);
            Assert.Equal(1, r.OcrOk);
            Assert.Equal("", r.Errors);
            FichierLie f = Assert.Single(vm.Fichiers);
            Assert.Equal("facture.pdf", f.Nom);
            Assert.Equal("native", f.OcrSource);
            var service = new PdfEmbedService();
            Assert.Equal(System.IO.File.ReadAllBytes(path), service.GetPdfBytes(f.Id));
            var words = service.GetOcr(f.Id).Pages.Single().Words.Select(w => w.Text).ToList();
            Assert.Contains("1250,50", words);
            Assert.Equal(System.IO.File.ReadAllBytes(path), System.IO.File.ReadAllBytes(vm.ExtraireVersFichierTemporaire(f)));
        }

        [Fact]
        public void FoldersMovesRenamesAndDeletes()
        {
            var vm = NewBook();
            string a = TestPdf.File("a.pdf", new[] { "Alpha" }), b = TestPdf.File("b.pdf", new[] { "Beta" });
            vm.CreerDossier();
            Dossier racine = vm.Dossiers.Single();
            Dossier dossier = racine.SousDossiers.Single();
            vm.SelectionnerDossier(dossier);
            vm.ImporterFichiersAsync(new[] { a }, null, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal("a.pdf", vm.Fichiers.Single().Nom);

            vm.SelectionnerDossier(vm.Dossiers.Single());
            vm.ImporterFichiersAsync(new[] { b }, null, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(2, vm.Fichiers.Count);            // the root lists every file
            vm.Filtrer("b.");
            FichierLie fb = vm.Fichiers.Single();
            vm.Filtrer("");

            Assert.True(vm.RenommerDossier(vm.Dossiers.Single().SousDossiers.Single(), "Banque"));
            vm.DeplacerFichier(fb, "Banque");
            vm.SelectionnerDossier(vm.Dossiers.Single().SousDossiers.Single());
            Assert.Equal(new[] { "a.pdf", "b.pdf" }, vm.Fichiers.Select(f => f.Nom));

            vm.CreerDossier();                              // "Banque/Nouveau dossier"
            vm.SelectionnerDossier(vm.Dossiers.Single());
            vm.CreerDossier();                              // "Nouveau dossier" beside "Banque"
            Assert.False(vm.RenommerDossier(vm.Dossiers.Single().SousDossiers.Single(d => d.Nom != "Banque"), "Banque"));
            vm.SupprimerDossier(vm.Dossiers.Single().SousDossiers.Single(d => d.Nom == "Banque"));
            Assert.Equal("Nouveau dossier", vm.Dossiers.Single().SousDossiers.Single().Nom);
            Assert.All(vm.Fichiers, f => Assert.Equal("", f.FolderPath));

            vm.SupprimerFichiers(vm.Fichiers.ToList());
            Assert.Empty(vm.Fichiers);
            Assert.Empty(new PdfEmbedService().ListPdfs());
        }

        [Fact]
        public void ClipsAnchorsAndRotationRoundTrip()
        {
            NewBook();
            var service = new PdfEmbedService();
            string path = TestPdf.File("r.pdf", new[] { "Montant 99" });
            var info = service.EmbedPdf(path);
            Assert.Equal(info.Id, service.EmbedPdf(path).Id); // same content, stored once

            service.AddClip(info.Id, new PdfClip { Id = "c1", Type = "text", SheetName = "Feuil1", CellAddress = "$B$2" });
            service.AddClip(info.Id, new PdfClip { Id = "c2", Type = "sum" });
            service.SetClipAnchor("Feuil1", "$B$2", "c1");
            Assert.Equal(new[] { "c1", "c2" }, service.GetClips(info.Id).Select(c => c.Id));
            Excel.Name anchor = TestHost.Excel.ActiveWorkbook.Names.Cast<Excel.Name>().Single();
            Assert.Equal("$B$2", anchor.RefersToRange.get_Address());
            Assert.False(anchor.Visible);

            service.SaveClips(info.Id, service.GetClips(info.Id).Where(c => c.Id == "c2").ToList());
            service.DeleteClipAnchor("c1");
            Assert.Equal("c2", service.GetClips(info.Id).Single().Id);
            Assert.Empty(TestHost.Excel.ActiveWorkbook.Names);

            // A page turned a quarter clockwise turns its word boxes with it.
            service.SaveOcr(info.Id, new OcrDocument { Pages = { new OcrPage { Index = 1, Width = 8.5f, Height = 11f, Words = { new OcrWord { Text = "x", Polygon = new[] { 1f, 2f, 3f, 2f, 3f, 4f, 1f, 4f } } } } } }, "native");
            service.SetPageRotation(info.Id, 1, 90);
            OcrPage page = service.GetOcr(info.Id).Pages.Single();
            Assert.Equal(new[] { 11f, 8.5f }, new[] { page.Width, page.Height });
            Assert.Equal(new[] { 9f, 1f, 9f, 3f, 7f, 3f, 7f, 1f }, page.Words.Single().Polygon);
        }

        [Fact]
        public void APdfWithoutAFullTextLayerGoesToTheOcrServerWithTheSessionToken()
        {
            var vm = NewBook();
            // Page 2 has no text layer, so the native extraction refuses the whole document.
            string path = TestPdf.File("scan.pdf", new[] { "Releve 2026" }, new string[0]);
            SessionState.Set(new SessionData { Token = "jeton", ExpiresAt = DateTime.UtcNow.AddHours(1) });
            ImportResult r;
            try { r = vm.ImporterFichiersAsync(new[] { path }, null, CancellationToken.None).GetAwaiter().GetResult(); }
            finally { SessionState.Clear(); }

            Assert.Equal(1, r.OcrOk);
            FichierLie f = Assert.Single(vm.Fichiers);
            Assert.Equal("azure", f.OcrSource);
            var pages = new PdfEmbedService().GetOcr(f.Id).Pages;
            Assert.Equal(new[] { "Releve", "2026" }, pages[0].Words.Select(w => w.Text));
            Assert.Empty(pages[1].Words);

            // Without a session the import keeps the file and reports the OCR failure.
            r = vm.ImporterFichiersAsync(new[] { TestPdf.File("scan2.pdf", new[] { "Autre" }, new string[0]) }, null, CancellationToken.None).GetAwaiter().GetResult();
            Assert.Equal(new[] { 1, 0, 1 }, new[] { r.Ok, r.OcrOk, r.OcrFailed });
            Assert.Contains("Session non authentifiée.", r.Errors);
        }

        [Theory]
        [InlineData(429, "quota_exceeded")]
        [InlineData(400, "http_400")]
        [InlineData(502, "server_error")]
        public void OcrClientErrors(int status, string code)
        {
            TestHost.Start();
            TestHost.Server.Map("POST", "/api/v1/analyze-document", ctx => Server.ServerHost.Json(ctx.Response, status, new { code = "x", message = "refus" }));
            try
            {
                OcrResult r = DocumentIntelligenceClient.AnalyzeAsync(TestPdf.Make(new[] { "x" }), "id", "jeton").GetAwaiter().GetResult();
                Assert.False(r.Success);
                Assert.Equal(code, r.ErrorCode);
                Assert.Equal(status, r.HttpStatus);
            }
            finally { Server.OcrRoutes.Map(TestHost.Server); }
        }
    }
}
