/*
 * Three small WPF windows used by the linked-files window. The first is a modeless progress window
 * that runs an asynchronous import or re-analysis and lets the user cancel it. The other two are
 * modal: a text prompt and a folder chooser. The two modal windows share one OK/Cancel row and
 * return null when the user backs out. The progress window can only be created through RunAsync,
 * which owns its lifetime and closes it whatever the work's outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>Fenêtre d'attente d'un import ou d'une ré-analyse : barre d'avancement, fichier en cours, annulation.</summary>
    public sealed class ProgressDialog : Window
    {
        /// <summary>
        /// Maximum starts at 1 and is reset from each report's Total, so Value counts finished
        /// files rather than a percentage.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 10, 0, 10) };
        private readonly TextBlock _label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        /// <summary>
        /// Token handed to the work. It is cancelled by the button or by an attempt to close the
        /// window, and it only has an effect where the work checks it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// RunAsync sets this just before its own Close, so the Closing handler lets that close
        /// through while blocking the user's.
        /// </summary>
        private bool _done;

        private ProgressDialog(Window owner)
        {
            Owner = owner;
            Title = Tr.Get("Msg.ImportPdf.title");
            Width = 420; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var cancel = new Button { Content = Tr.Get("Dlg.Common.cancel"), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 4, 14, 4) };
            // The button is disabled after one click because a second cancel would change nothing.
            cancel.Click += (s, e) => { cancel.IsEnabled = false; _cts.Cancel(); };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(_label);
            panel.Children.Add(_bar);
            panel.Children.Add(cancel);
            Content = panel;
            // La fermeture par la croix annule le travail en cours.
            Closing += (s, e) => { if (!_done) { e.Cancel = true; _cts.Cancel(); } };
        }

        /// <summary>
        /// Runs on the thread that built the Progress in RunAsync, so it can touch the controls
        /// directly. Example: Total 3 and Done 1 shows a bar a third full, while Total 0 keeps
        /// Maximum at 1. The OCR prefix marks a file that is waiting on the server's text
        /// recognition. This overload is separate from Window.Show.
        /// </summary>
        private void Show(ImportProgress p)
        {
            _bar.Maximum = Math.Max(1, p.Total);
            _bar.Value = p.Done;
            _label.Text = (p.Phase == OcrPhase.Ocr ? "OCR : " : string.Empty) + (p.FileName ?? string.Empty);
        }

        /// <summary>Exécute le travail pendant que la fenêtre est ouverte, puis la ferme et rend son résultat.</summary>
        public static async Task<T> RunAsync<T>(Window owner, Func<IProgress<ImportProgress>, CancellationToken, Task<T>> work)
        {
            var dlg = new ProgressDialog(owner);
            // Progress<T> captures the current synchronization context here, so reports from the
            // work are posted back to the caller's thread.
            var progress = new Progress<ImportProgress>(dlg.Show);
            // This is Window.Show, not the private overload. The window is modeless, so the caller
            // keeps running and awaits the work.
            dlg.Show();
            // The finally block runs on success, on failure and on cancellation; an exception from
            // the work, including OperationCanceledException, still reaches the caller after the
            // window has closed.
            try { return await work(progress, dlg._cts.Token); }
            finally { dlg._done = true; dlg.Close(); }
        }
    }

    /// <summary>Saisie d'un texte (renommage d'un dossier).</summary>
    public sealed class PromptDialog : Window
    {
        private readonly TextBox _box = new TextBox { Margin = new Thickness(0, 6, 0, 12) };

        private PromptDialog(Window owner, string title, string label, string initial)
        {
            Owner = owner;
            Title = title;
            Width = 380; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A null initial value starts the box empty.
            _box.Text = initial ?? string.Empty;
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(_box);
            panel.Children.Add(Buttons(this));
            Content = panel;
            // Focus and select-all on Loaded, so typing replaces the proposed text at once.
            Loaded += (s, e) => { _box.Focus(); _box.SelectAll(); };
        }

        /// <summary>
        /// Shared OK/Cancel row. Setting DialogResult to true closes a window shown with
        /// ShowDialog. IsDefault ties Enter to OK, and IsCancel makes Cancel and Escape close the
        /// window with a false result.
        /// </summary>
        internal static StackPanel Buttons(Window w)
        {
            var ok = new Button { Content = Tr.Get("Dlg.Common.ok"), IsDefault = true, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (s, e) => w.DialogResult = true;
            var cancel = new Button { Content = Tr.Get("Dlg.Common.cancel"), IsCancel = true, Padding = new Thickness(14, 4, 14, 4) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            row.Children.Add(ok);
            row.Children.Add(cancel);
            return row;
        }

        /// <summary>Le texte saisi, ou null si l'utilisateur annule.</summary>
        public static string Ask(Window owner, string title, string label, string initial)
        {
            var dlg = new PromptDialog(owner, title, label, initial);
            // ShowDialog returns a nullable bool and only true counts as confirmation, so closing
            // with the title bar also returns null.
            return dlg.ShowDialog() == true ? dlg._box.Text : null;
        }
    }

    /// <summary>Choix du dossier de destination d'un fichier ("" = racine).</summary>
    public sealed class FolderPickerDialog : Window
    {
        private readonly ListBox _list = new ListBox { Height = 220, Margin = new Thickness(0, 6, 0, 12) };

        private FolderPickerDialog(Window owner, IList<string> dossiers, string courant)
        {
            Owner = owner;
            Title = Tr.Get("Dlg.FichiersLies.menu.moveTo");
            Width = 380; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Each item shows a readable label and keeps the real path in Tag. The empty path,
            // meaning the root, gets the all-sources label, slashes are displayed as " > ", and
            // the entry equal to courant starts selected, a null courant counting as the root.
            foreach (string d in dossiers)
                _list.Items.Add(new ListBoxItem
                {
                    Content = d.Length == 0 ? Tr.Get("Dlg.FichiersLies.allSources") : d.Replace("/", " > "),
                    Tag = d,
                    IsSelected = string.Equals(d, courant ?? string.Empty, StringComparison.Ordinal),
                });
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(_list);
            panel.Children.Add(PromptDialog.Buttons(this));
            Content = panel;
        }

        /// <summary>Le chemin choisi, ou null si l'utilisateur annule.</summary>
        public static string Pick(Window owner, IList<string> dossiers, string courant)
        {
            var dlg = new FolderPickerDialog(owner, dossiers, courant);
            // Returns null on cancel and also when OK is pressed with nothing selected; an empty
            // string means the root.
            return dlg.ShowDialog() == true ? (dlg._list.SelectedItem as ListBoxItem)?.Tag as string : null;
        }
    }
}
