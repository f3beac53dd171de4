using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FenlaLor.Fonctions.Tva;
using FenlaLor.Services;
using XlApp = Microsoft.Office.Interop.Excel.Application;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// "Récapitulatif TVA" : choose PDFs → one extraction call per PDF →
    /// write a consolidated (still editable) "Récap TVA" sheet.
    /// </summary>
    public partial class TvaRecapWindow : Window
    {
        // Reentry guard. Set at the very start of OnLoaded (before any await) with
        // Interlocked.CompareExchange so a second Récap TVA invocation cannot
        // double-open the picker. Cleared in the finally{} at the end of OnLoaded,
        // on every exit path including the early returns.
        private static int _running;
        public static bool IsRunning => _running != 0;

        private readonly AuroraBarLoader _loader;
        private bool _busy;
        // Created in OnLoaded right before the cancel affordance is enabled and
        // disposed in OnLoaded's finally{} (one extraction run).
        private CancellationTokenSource _cts;
        // Set true once the user has clicked Annuler so a second click is ignored.
        private bool _canceling;

        public TvaRunResult Result { get; private set; }
        /// <summary>
        /// Defaults to true so a window that closes before a selection is confirmed reads as a
        /// cancel to the caller.
        /// </summary>
        public bool UserCanceled { get; private set; } = true;
        public string WriteError { get; private set; }
        public string AuthError { get; private set; }
        public int TotalSelected { get; private set; }

        public TvaRecapWindow()
        {
            InitializeComponent();
            _loader = new AuroraBarLoader();
            _loader.SetLabel("Récapitulatif TVA");
            _loader.SetStatus("Préparation…");
            _loader.SetProgress(0);
            LoaderHost.Children.Add(_loader);

            Loaded += OnLoaded;

            // Closing-while-busy guard: the window cannot be closed while OnLoaded
            // is still running the extraction.
            Closing += OnClosing;
        }

        /// <summary>
        /// Block Alt+F4 / system close while OnLoaded is still busy.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_busy)
            {
                // Cancelling the close keeps the window open while extraction runs; the user stops
                // it through Annuler instead.
                e.Cancel = true;
            }
            // Otherwise let the close go through (the dialog is not busy — either
            // the user already cancelled, or the OnLoaded path has returned).
        }

        /// <summary>
        /// Async Loaded handler — yields the UI thread to the message pump on every
        /// server await so the loader, the progress bar fill and the label updates
        /// can actually paint between requests.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // CompareExchange returns the previous value, so a nonzero result means another window
            // is already running. This return is outside the try, so the outer finally does not
            // clear the flag that the running window owns.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                UserCanceled = true;
                Close();
                return;
            }
            try
            {
                // 1) Pick PDFs.
                var dlg = new OpenFileDialog
                {
                    Title = "Sélectionner les PDF des déclarations de TVA",
                    Multiselect = true,
                    CheckFileExists = true,
                    Filter = "Fichiers PDF (*.pdf)|*.pdf|Tous les fichiers (*.*)|*.*"
                };
                bool? result;
                try
                {
                    result = dlg.ShowDialog(this);
                }
                catch (Exception ex)
                {
                    Logger.Error("TvaRecapWindow OpenFileDialog failed :: " + ex, null);
                    Close();
                    return;
                }

                // Closing the picker, or getting no file names back, is reported as a cancel
                // rather than an error.
                if (result != true || dlg.FileNames == null || dlg.FileNames.Length == 0)
                {
                    UserCanceled = true;
                    Close();
                    return;
                }

                // From here on, a close is no longer a cancel. Auth and write failures are
                // reported through AuthError and WriteError instead.
                UserCanceled = false;
                TotalSelected = dlg.FileNames.Length;
                // Pull the access token from the live session and refuse to start
                // without a valid session.
                string token = SessionState.Current?.Token;
                // The token is read once and reused for every file in the run.
                if (string.IsNullOrEmpty(token))
                {
                    AuthError = "Session non authentifiée — connectez-vous depuis le bouton « Connexion » avant de lancer un récap.";
                    Close();
                    return;
                }

                // Mark the window busy so it cannot be closed while extraction runs.
                _busy = true;

                // Wire the cancel affordance: the loader shows an "Annuler" button
                // whose CancelRequested event cancels the CTS.
                _cts = new CancellationTokenSource();
                // The cancel affordance is enabled only after the CTS exists, so a click always
                // has a source to cancel.
                _loader.EnableCancel("Annuler");
                _loader.CancelRequested += OnLoaderCancelRequested;

                // 2) Process each file. Progress is per-file, not per-step — the user
                // wants to see "Analyse i/N" moving while the server thinks.
                //
                // Excel events are suspended while the sheet is written; they are
                // restored in the finally{} below.
                XlApp app = SafeGetApp();
                // prevEnableEvents holds the user's own setting, which is put back rather than
                // forced to true.
                bool prevEnableEvents = true;
                bool disabledEvents = false;
                try
                {
                    if (app != null)
                    {
                        prevEnableEvents = app.EnableEvents;
                        // disabledEvents is set only after the disable succeeds, so the finally
                        // restores EnableEvents only when this code actually changed it.
                        app.EnableEvents = false;
                        disabledEvents = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("TVA EnableEvents disable failed :: " + ex.Message);
                }

                try
                {
                    var progress = new Progress<(int done, int total, string fileName)>((p) =>
                    {
                        // Late report after Close still runs on the UI thread but the
                        // loader's TextBlocks may already be torn down — guard with IsLoaded
                        if (!IsLoaded) return;
                        try
                        {
                            _loader.SetLabel("Extraction IA");
                            // Progress is per file. For example, 3 of 8 files done gives 37.5, and
                            // total 0 gives 0 rather than dividing by zero.
                            _loader.SetProgress(p.total > 0 ? (100.0 * p.done / p.total) : 0);
                            string statusText;
                            // Zero done is the initial report sent before any task finishes. done
                            // equal to total is the last report, shown as the finalising step.
                            if (p.done == 0)
                                statusText = $"Analyse 0/{p.total} — le démarrage peut prendre plusieurs secondes…";
                            else if (p.done < p.total)
                                statusText = $"Analyse {p.done}/{p.total} — {p.fileName}";
                            else
                                statusText = "Finalisation…";
                            _loader.SetStatus(statusText);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("TVA progress cb :: " + ex.Message);
                        }
                    });

                    // Cancellable extraction: the token is checked before each PDF read
                    // and passed to each server call.
                    try
                    {
                        // ConfigureAwait(true) keeps the rest of this method on the UI thread,
                        // which the loader calls, the result properties and Close depend on.
                        Result = await RunExtractionAsync(dlg.FileNames, token, progress, _cts.Token).ConfigureAwait(true);

                        // Cancel mid-stream: signal + return without writing partial results.
                        if (_cts.IsCancellationRequested)
                        {
                            UserCanceled = true;
                        }
                        else if (Result.OkCount > 0)
                        {
                            // 3) Write the consolidated TVA sheet only when there is
                            // something to write.
                            _loader.SetLabel("Écriture du récap");
                            _loader.SetStatus("Génération de la feuille « Récap TVA »…");
                            try
                            {
                                // Only successful declarations are written, in selection order;
                                // failed files appear only in Result.Errors.
                                TvaSheetWriter.Write(Result.Declarations);
                            }
                            catch (Exception ex)
                            {
                                // A write failure keeps Result, so the caller can still report the
                                // counts alongside the error.
                                WriteError = ex.Message;
                                Logger.Error("TVA write sheet failed :: " + ex, null);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagated up from the extraction: report it as
                        // a cancel, without a result write.
                        UserCanceled = true;
                    }
                    catch (Exception ex)
                    {
                        // Defensive guard: if the user did click Annuler, do NOT
                        // surface the inner exception as a real error.
                        if (_canceling || (_cts?.IsCancellationRequested ?? false))
                        {
                            UserCanceled = true;
                        }
                        else
                        {
                            Logger.Error("TvaRecapWindow extraction loop failed :: " + ex, null);
                            WriteError = ex.Message;
                        }
                    }
                }
                finally
                {
                    // Restore EnableEvents FIRST so the user gets back their normal
                    // Excel event flow.
                    if (disabledEvents)
                    {
                        try { app.EnableEvents = prevEnableEvents; }
                        catch (Exception ex) { Logger.Warn("TVA EnableEvents restore failed :: " + ex.Message); }
                    }
                    // This is cleared before the outer finally calls Close; otherwise OnClosing
                    // would still see the window as busy and cancel that close.
                    _busy = false;
                    // _running is cleared in the outer finally{}.
                }
            }
            finally
            {
                // Clear the re-entrancy guard on every exit path, including the early
                // returns that bounce out of the picker / auth checks.
                try { _cts?.Dispose(); } catch { }
                // The field is nulled after disposal so the cancel handler's null-conditional call
                // skips a disposed source.
                _cts = null;
                Interlocked.Exchange(ref _running, 0);
                // Close may already have run on an early-return path. Any error from closing again
                // is swallowed.
                try { Close(); } catch { }
            }
        }

        // Cancel button responder. Setting _canceling first ensures that the post-extraction
        // catch-blocks recognise the cancellation rather than misreporting it as a server
        // error. The CancellationTokenSource .Cancel() wakes up the pending awaiters.
        private void OnLoaderCancelRequested(object sender, EventArgs e)
        {
            // A second click on Annuler is ignored once cancellation has started.
            if (_canceling) return;
            // This is set before Cancel so that any exception raised by the cancellation is
            // already classed as a cancel by the catch in OnLoaded.
            _canceling = true;
            try { _cts?.Cancel(); } catch { }
            try { _loader?.SetStatus("Annulation…"); } catch { }
        }

        /// <summary>
        /// Returns the host Excel application, or null when it cannot be reached.
        /// </summary>
        private static XlApp SafeGetApp()
        {
            // Any failure reaching the host yields null, and the caller then skips the
            // EnableEvents handling entirely.
            try { return Globals.ThisAddIn?.Application; }
            catch { return null; }
        }

        /// <summary>
        /// Run one extraction task per selected PDF concurrently. Each task reads
        /// the file off the UI thread (Task.Run File.ReadAllBytes), sends it to the
        /// server, then merges its declaration (or error) into the shared aggregate;
        /// continuations resume on the UI context. Progress is reported via IProgress.
        /// </summary>
        private static async Task<TvaRunResult> RunExtractionAsync(string[] fichiers, string token, IProgress<(int done, int total, string fileName)> progress, CancellationToken ct)
        {
            // With an empty array, total is 0: the initial report shows 0/0, no task starts, and
            // the result has no declarations.
            int total = fichiers.Length;

            // Show the starting state before the first task completes.
            progress?.Report((0, total, total > 0 ? Path.GetFileName(fichiers[0]) : string.Empty));

            var declarations = new List<TvaDeclaration>();
            var erreurs = new StringBuilder();
            int ok = 0, fail = 0;
            int done = 0;

            // Kick off all per-file extractions
            var tasks = fichiers.Select(async path =>
            {
                try
                {
                    var (decl, err) = await ExtractOneAsync(path, token, ct).ConfigureAwait(true);
                    // The shared list, the counters and the StringBuilder are mutated without
                    // locks. Every continuation resumes on the captured UI context
                    // (ConfigureAwait(true)), so only one of these blocks runs at a time.
                    if (decl != null) { declarations.Add(decl); ok++; }
                    else { fail++; erreurs.AppendLine($"• {Path.GetFileName(path)} : {err}"); }
                }
                catch (Exception ex) { fail++; Logger.Error("TVA extract failed for " + path, ex); erreurs.AppendLine("• " + Path.GetFileName(path) + " : " + ex.Message); }
                finally { done++; try { progress?.Report((done, total, Path.GetFileName(path))); } catch { } }
            });

            // Select is lazy, so enumerating it here is what actually starts each extraction.
            // Per-file failures are caught inside each task, so this await normally completes
            // without throwing.
            await Task.WhenAll(tasks).ConfigureAwait(true);

            // Put the declarations back in the order the files were selected
            var successfulDecls = fichiers.Select(p => declarations.FirstOrDefault(d => string.Equals(d.SourceFileName, Path.GetFileName(p), StringComparison.OrdinalIgnoreCase))).Where(d => d != null).ToList();

            // OkCount and FailedCount count tasks, while Declarations holds only the entries
            // matched back to a selected file name.
            return new TvaRunResult
            {
                Declarations = successfulDecls,
                OkCount = ok,
                FailedCount = fail,
                Errors = erreurs.ToString()
            };
        }

        /// <summary>
        /// One per-file extraction task: read bytes off the UI thread, then send them
        /// to the server. Cancellation is checked BEFORE the read and surfaces as an
        /// "annulé" error so it is distinguished from a real server failure. The
        /// try/catch around ReadAllBytes keeps the IO failure reason separate from
        /// the network failure paths.
        /// </summary>
        private static async Task<(TvaDeclaration decl, string err)> ExtractOneAsync(string path, string token, CancellationToken ct)
        {
            byte[] pdf = null;
            try
            {
                try
                {
                    ct.ThrowIfCancellationRequested();
                    // The token passed to Task.Run only stops the read from starting. Once
                    // ReadAllBytes begins, it runs to completion.
                    pdf = await Task.Run(() => File.ReadAllBytes(path), ct).ConfigureAwait(true);
                }
                catch (OperationCanceledException) { return (null, "annulé"); }
                catch (Exception ex) { return (null, "lecture: " + ex.Message); }

                TvaExtractionResult result;
                try
                {
                    // The file name travels with the bytes; the declaration's SourceFileName is
                    // later matched against it to restore selection order.
                    result = await TvaExtractionClient.ExtractAsync(pdf, Path.GetFileName(path), token, ct).ConfigureAwait(true);
                }
                catch (OperationCanceledException) { return (null, "annulé"); }
                catch (Exception ex) { return (null, "réseau: " + ex.Message); }
                finally { pdf = null; }

                // The error text falls back from the message to the code, then to a generic label.
                // The result is one readable entry per failed file.
                if (!result.Success || result.Declaration == null)
                    return (null, result.ErrorMessage ?? result.ErrorCode ?? "erreur IA");

                return (result.Declaration, null);
            }
            finally
            {
                pdf = null;
            }
        }


    }
}
