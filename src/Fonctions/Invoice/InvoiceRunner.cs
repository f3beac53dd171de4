using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FenlaLor.Fonctions.Matching;
using FenlaLor.Interfaces;
using FenlaLor.Services;

namespace FenlaLor.Fonctions.Invoice
{
    /// <summary>
    /// Les deux boutons « Factures » du ruban : extraction de factures (PDF ou images) dans une
    /// nouvelle feuille aux cellules liées, et rapprochement de l'échantillon sélectionné avec ces
    /// factures. Le choix des fichiers est séparé du travail, qui reçoit leurs chemins.
    /// </summary>
    internal static class InvoiceRunner
    {
        public static void ExtractFromPicker() { var files = PickFiles(); if (files != null) Extract(files); }

        public static void MatchFromPicker() { var files = PickFiles(); if (files != null) Match(files); }

        /// <summary>Fichiers choisis par l'utilisateur, ou null s'il annule.</summary>
        private static string[] PickFiles()
        {
            using (var dlg = new OpenFileDialog { Title = Tr.Get("Invoice.Pick.title"), Filter = Tr.Get("Invoice.Pick.filter"), Multiselect = true, CheckFileExists = true })
                return dlg.ShowDialog() == DialogResult.OK && dlg.FileNames.Length > 0 ? dlg.FileNames : null;
        }

        /// <summary>Colonnes choisies, extraction de chaque fichier, feuille « Factures », bilan.</summary>
        public static InvoiceWriteResult Extract(string[] files)
        {
            string title = Tr.Get("Invoice.Run.title");
            string token = SessionToken(title);
            if (token == null) return null;
            IReadOnlyList<InvoiceField> fields;
            using (var form = new InvoiceFieldsForm())
            {
                if (form.ShowDialog() != DialogResult.OK) return null;
                fields = form.SelectedFields;
            }

            InvoiceRunResult run = ExtractAll(files, token);
            InvoiceWriteResult written;
            try { written = InvoiceSheetWriter.Write(run.Invoices, fields); }
            catch (Exception ex)
            {
                Logger.Error("InvoiceRunner.Extract : écriture de la feuille échouée", ex);
                Show(title, Tr.Get("Invoice.Run.writeError", ex.Message), EndingKind.Error);
                return null;
            }
            Show(title, Tr.Get("Invoice.Run.summary", run.OkCount, written.SheetName, run.FailedCount) + Failures(run), Kind(run));
            return written;
        }

        /// <summary>
        /// Échantillon sélectionné (en-têtes + lignes), extraction des factures, rapprochement, puis
        /// Statut / Document rapproché / Score à droite de l'échantillon (Ctrl+Z annule).
        /// </summary>
        public static MatchWriteResult Match(string[] files)
        {
            string title = Tr.Get("Matching.Run.title");
            string token = SessionToken(title);
            if (token == null) return null;
            SampleReadResult read = SampleReader.ReadSelection();
            if (!read.Success)
            {
                Show(title, Tr.Get(read.ErrorKey), EndingKind.Warning);
                return null;
            }
            var rows = SampleReader.BuildRows(read.Range, SampleReader.AutoDetect(read.Range));

            InvoiceRunResult run = ExtractAll(files, token);
            var outcomes = InvoiceMatcher.Match(rows, run.Invoices);
            MatchWriteResult written = MatchSheetWriter.Write(read.Range, outcomes);
            if (written.Error != null)
            {
                Show(title, Tr.Get("Matching.Run.writeError", written.Error), EndingKind.Error);
                return written;
            }
            int Count(MatchStatus s) => outcomes.Count(o => o.Status == s);
            Show(title, Tr.Get("Matching.Run.summary", Count(MatchStatus.Matched), Count(MatchStatus.Ambiguous), Count(MatchStatus.Unmatched), run.OkCount, run.FailedCount) + Failures(run),
                run.FailedCount == 0 ? EndingKind.Success : EndingKind.Warning);
            return written;
        }

        /// <summary>
        /// Une extraction par fichier avec le jeton de session. Chaque facture garde son fichier
        /// source (embarqué et lié à l'écriture) ; un fichier en échec donne une ligne d'erreur.
        /// </summary>
        private static InvoiceRunResult ExtractAll(string[] files, string token)
        {
            var run = new InvoiceRunResult();
            var errors = new StringBuilder();
            foreach (string path in files)
            {
                string name = Path.GetFileName(path);
                InvoiceExtractionResult r;
                try
                {
                    // Le client ne reprend pas le contexte d'appel (ConfigureAwait(false)) : l'attente
                    // sur le fil d'Excel ne se bloque pas.
                    r = InvoiceExtractionClient.ExtractAsync(File.ReadAllBytes(path), InvoiceExtractionClient.ContentTypeFor(path), name, token, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logger.Error("InvoiceRunner : extraction de " + name + " échouée", ex);
                    r = new InvoiceExtractionResult { Success = false, ErrorMessage = ex.Message };
                }

                if (r.Success && r.Invoices.Count > 0)
                {
                    foreach (var inv in r.Invoices)
                    {
                        inv.SourceFilePath = path;
                        run.Invoices.Add(inv);
                        run.OkCount++;
                    }
                    continue;
                }
                string error = r.Success ? Tr.Get("Invoice.Run.noInvoice") : r.ErrorMessage;
                run.Invoices.Add(new InvoiceDocument { SourceFileName = name, SourceFilePath = path, Error = error });
                run.FailedCount++;
                errors.AppendLine(name + " : " + error);
            }
            run.Errors = errors.ToString();
            return run;
        }

        private static string SessionToken(string title)
        {
            if (SessionState.IsLoggedIn) return SessionState.Current.Token;
            Show(title, Tr.Get("Invoice.Run.noSession"), EndingKind.Error);
            return null;
        }

        private static string Failures(InvoiceRunResult run)
            => string.IsNullOrWhiteSpace(run.Errors) ? string.Empty : "\n\n" + Tr.Get("Invoice.Run.failures") + "\n" + run.Errors.TrimEnd();

        private static EndingKind Kind(InvoiceRunResult run)
            => run.FailedCount == 0 ? EndingKind.Success : run.OkCount > 0 ? EndingKind.Warning : EndingKind.Error;

        private static void Show(string title, string message, EndingKind kind)
        {
            using (var form = new EndingForm(title, message, kind))
                form.ShowDialog();
        }
    }
}
