/*
 * This code-behind for the linked-PDF window fills in localized labels, recolors the accent
 * brushes from the session branding, and passes user actions (import, new folder, delete, search,
 * folder selection, move, Azure re-analysis) to FichiersLiesViewModel, which holds the data the
 * XAML binds to. Files from the file picker and files dropped from outside both go through
 * ImporterAvecLoader, which runs the import under ProgressDialog and then shows a summary. Moves
 * inside the window use a custom "FichiersLies" data format: the grid starts the drag, the folder
 * tree accepts it, and the window-level drop handlers ignore it so the files are not imported
 * again. The _dragStart and _dragging fields are shared between the grid's mouse-down and
 * mouse-move handlers, and right-click menus are built fresh on every click.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    public partial class FichiersLiesWindow : Window
    {
        /// <summary>
        /// Stays null if the view model constructor throws in the window constructor, which is why
        /// every handler checks it before use.
        /// </summary>
        public FichiersLiesViewModel ViewModel { get; private set; }

        /// <summary>
        /// Window-relative position of the last left-button press on the grid. It is reset to
        /// default when the press lands on a checkbox, and FilesGrid_PreviewMouseMove reads default
        /// as "no drag armed".
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Set to true for the duration of the blocking DoDragDrop call so that mouse moves during
        /// that call cannot start a second drag.
        /// </summary>
        private bool _dragging;

        public FichiersLiesWindow()
        {
            // Must run before LocalizeStrings, which writes to elements named in the XAML.
            InitializeComponent();

            LocalizeStrings();

            // The view model is set as DataContext before branding and loading. Any exception is
            // only logged, so the window still opens, possibly with a null ViewModel and without
            // the branding colors.
            try
            {
                ViewModel = new FichiersLiesViewModel();
                DataContext = ViewModel;
                ApplyBranding();
                ViewModel.Charger();
            }
            catch (Exception ex)
            {
                Logger.Error("FichiersLies init failed :: " + ex, null);
            }
        }

        /// <summary>
        /// The date and size keys are used for both the grid headers and the preview labels, so the
        /// two always read the same. Text is also placed in the Tag of SearchBox and FilesGrid.
        /// </summary>
        private void LocalizeStrings()
        {
            Title = Tr.Get("Dlg.FichiersLies.title");
            TitleBarText.Text = Tr.Get("Dlg.FichiersLies.title");

            SearchBox.Tag = Tr.Get("Dlg.FichiersLies.search");
            ImportBtnText.Text = Tr.Get("Dlg.FichiersLies.btn.import");
            NewFolderBtnText.Text = Tr.Get("Dlg.FichiersLies.btn.newFolder");
            RefreshBtn.ToolTip = Tr.Get("Dlg.FichiersLies.tooltip.refresh");
            DeleteBtn.ToolTip = Tr.Get("Dlg.FichiersLies.tooltip.deleteChecked");
            PreviewToggle.ToolTip = Tr.Get("Dlg.FichiersLies.tooltip.preview");

            FoldersPaneTitle.Text = Tr.Get("Dlg.FichiersLies.pane.folders");

            ColName.Header = Tr.Get("Dlg.FichiersLies.col.name");
            ColDateModif.Header = Tr.Get("Dlg.FichiersLies.col.dateModif");
            ColSize.Header = Tr.Get("Dlg.FichiersLies.col.size");
            ColOcr.Header = Tr.Get("Dlg.FichiersLies.col.ocr");
            FilesGrid.Tag = Tr.Get("Dlg.FichiersLies.tooltip.ocrDone");

            PreviewDateLabel.Text = Tr.Get("Dlg.FichiersLies.col.dateModif");
            PreviewSizeLabel.Text = Tr.Get("Dlg.FichiersLies.col.size");
            PreviewLocationLabel.Text = Tr.Get("Dlg.FichiersLies.preview.location");
            PreviewSectionTitle.Text = Tr.Get("Dlg.FichiersLies.preview.title");
            OpenFileBtnText.Text = Tr.Get("Dlg.FichiersLies.preview.openFile");

            StatusFilesInFolderRun.Text = Tr.Get("Dlg.FichiersLies.status.filesInFolder");
            StatusLinkedToBookRun.Text = Tr.Get("Dlg.FichiersLies.status.linkedToBook");
        }

        // ================== Branding (couleur secondaire) ==================
        //
        // Remplace les brushes définis en XAML par des SolidColorBrush construits
        // à partir de SessionState.Branding.SecondaryColor (#RRGGBB). Si la couleur n'est pas
        // valide ou absente, on conserve le bleu par défaut du XAML. On patche les ressources
        // AU NIVEAU FENÊTRE : WPF résout ainsi ces DynamicResources sur cette fenêtre sans jamais
        // toucher Application.Resources.
        private void ApplyBranding()
        {
            string raw = SessionState.Branding?.SecondaryColor;
            if (string.IsNullOrWhiteSpace(raw)) return;
            // The pattern accepts 6 or 8 hex digits, so #AARRGGBB also passes. With 8 digits,
            // AccentBrush keeps the alpha, but Darken and Tint rebuild the color with FromRgb, so
            // the derived brushes are fully opaque.
            if (!System.Text.RegularExpressions.Regex.IsMatch(raw.Trim(),
                    "^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")) return;

            try
            {
                // A value that passes the regex can still make ConvertFromString throw. The catch
                // below then leaves the default XAML brushes in place.
                Color c = (Color)ColorConverter.ConvertFromString(raw.Trim());
                SetBrush("AccentBrush", c);
                // Example with #3366CC (51,102,204): a factor of 0.08 keeps 92% of each channel,
                // giving 46.92, 93.84 and 187.68, which the byte cast truncates to (46,93,187).
                SetBrush("AccentHoverBrush", Darken(c, 0.08));
                SetBrush("AccentPressBrush", Darken(c, 0.15));
                // Variantes "soft" : teinte claire de la couleur d'accent, par simple mélange vers le blanc.
                SetBrush("AccentSoftBrush", Tint(c, 0.90));
                // Example with #3366CC: an amount of 0.82 gives 51+204×0.82=218.28,
                // 102+153×0.82=227.46 and 204+51×0.82=245.82, truncated to (218,227,245). The 0.90
                // tint gives (234,239,249).
                SetBrush("AccentSoft2Brush", Tint(c, 0.82));
            }
            catch (Exception ex)
            {
                Logger.Warn("FichiersLies ApplyBranding ignoré : " + ex.Message);
            }
        }

        private void SetBrush(string key, Color color)
        {
            // Writes into the window's own resource dictionary. Replacing the entry makes
            // DynamicResource lookups in this window switch to the new brush.
            Resources[key] = new SolidColorBrush(color);
        }

        /// <summary>
        /// Scales each channel by (1 − factor), with factor clamped to [0,1]. The cast truncates,
        /// so no channel grows; a factor of 1 gives black.
        /// </summary>
        private static Color Darken(Color c, double factor)
        {
            factor = Math.Max(0.0, Math.Min(1.0, factor));
            return Color.FromRgb(
                (byte)(c.R * (1.0 - factor)),
                (byte)(c.G * (1.0 - factor)),
                (byte)(c.B * (1.0 - factor)));
        }

        /// <summary>
        /// Moves each channel toward 255 by the given fraction, clamped to [0,1]. An amount of 0
        /// returns the same RGB and 1 returns white.
        /// </summary>
        private static Color Tint(Color c, double amount)
        {
            amount = Math.Max(0.0, Math.Min(1.0, amount));
            return Color.FromRgb(
                (byte)(c.R + (255 - c.R) * amount),
                (byte)(c.G + (255 - c.G) * amount),
                (byte)(c.B + (255 - c.B) * amount));
        }

        private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Toggles between maximized and normal. Any other state, such as minimized, goes to
        /// maximized.
        /// </summary>
        private void OnMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void OnClose(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// An async void event handler. Import starts only when the dialog returns true; a cancel
        /// or close does nothing. Multiselect lets several files be passed in one batch.
        /// </summary>
        private async void OnImport(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Tr.Get("Msg.ImportPdf.pickerTitle"),
                Multiselect = true,
                CheckFileExists = true,
                Filter = Tr.Get("Msg.ImportPdf.pickerFilter"),
            };
            if (dlg.ShowDialog(this) != true) return;
            await ImporterAvecLoader(dlg.FileNames);
        }

        /// <summary>
        /// Shared by the picker and the external drop. A null or empty array returns at once,
        /// before any loader is shown.
        /// </summary>
        private async System.Threading.Tasks.Task ImporterAvecLoader(string[] fichiers)
        {
            if (ViewModel == null || fichiers == null || fichiers.Length == 0) return;

            ImportResult result;
            try
            {
                // ProgressDialog supplies the progress reporter and cancellation token, and they
                // are passed on to ImporterFichiersAsync. If the run throws, an error form is
                // shown and the summary below is skipped.
                result = await ProgressDialog.RunAsync(this, async (progress, ct) =>
                    await ViewModel.ImporterFichiersAsync(fichiers, progress, ct));
            }
            catch (Exception ex)
            {
                Logger.Error("Import (loader) failed :: " + ex, null);
                using (var err = new EndingForm(
                    Tr.Get("Msg.ImportPdf.title"),
                    Tr.Get("Msg.ImportPdf.error", ex.Message),
                    false))
                {
                    err.ShowDialog();
                }
                return;
            }

            // Example: 3 files, Ok=2, OcrOk=1, OcrFailed=1 and non-empty Errors. The text is the
            // "someOk" line (2 of 3), the "ocrMixed" line (1 and 1), a blank line, the details
            // header with the errors, a blank line, and the save hint.
            var txt = new StringBuilder();
            txt.AppendLine(result.Ok > 0
                ? Tr.Get("Msg.ImportPdf.someOk", result.Ok, fichiers.Length)
                : Tr.Get("Msg.ImportPdf.allFailed"));
            if (result.Ok > 0)
            {
                txt.AppendLine(result.OcrFailed > 0
                    ? Tr.Get("Msg.ImportPdf.ocrMixed", result.OcrOk, result.OcrFailed)
                    : Tr.Get("Msg.ImportPdf.ocrOk", result.OcrOk));
            }
            if (!string.IsNullOrWhiteSpace(result.Errors))
                txt.AppendLine().AppendLine(Tr.Get("Msg.ImportPdf.details")).Append(result.Errors);
            if (result.Ok > 0)
                txt.AppendLine().Append(Tr.Get("Msg.ImportPdf.saveHint"));

            // Success needs at least one imported file and no error text. In the example above,
            // the errors make the form show as a failure even though two files were imported.
            bool isSuccess = result.Ok > 0 && string.IsNullOrWhiteSpace(result.Errors);
            using (var form = new EndingForm(
                Tr.Get("Msg.ImportPdf.title"),
                txt.ToString().TrimEnd(),
                isSuccess))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Both forward directly; a null view model makes them do nothing.
        /// </summary>
        private void OnNewFolder(object sender, RoutedEventArgs e) => ViewModel?.CreerDossier();
        private void OnRefresh(object sender, RoutedEventArgs e) => ViewModel?.Charger();

        private void OnDeleteChecked(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // Deletion uses the checked boxes, not the grid selection. With nothing checked it
            // returns silently, with no message.
            var checkedFiles = ViewModel.Fichiers.Where(f => f.IsChecked).ToList();
            if (checkedFiles.Count == 0)
            {
                return;
            }

            System.Windows.Forms.DialogResult answer;
            using (var dlg = new ConfirmForm(
                Tr.Get("Dlg.DeleteFiles.title"),
                Tr.Get("Dlg.DeleteFiles.body", checkedFiles.Count),
                null,
                null,
                EndingKind.Warning))
            {
                answer = dlg.ShowDialog();
            }
            // Any answer other than Yes, including closing the dialog, leaves the files untouched.
            if (answer == System.Windows.Forms.DialogResult.Yes)
            {
                ViewModel.SupprimerFichiers(checkedFiles);
            }
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            // The filter is reapplied with the full box text on every text change.
            ViewModel?.Filtrer(SearchBox.Text);
        }

        private void OnFolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue can be null or not a Dossier, for example when the selection is cleared.
            // Such changes are ignored.
            if (ViewModel == null || !(e.NewValue is Dossier d)) return;
            ViewModel.SelectionnerDossier(d);
        }

        private void OnFileSelected(object sender, SelectionChangedEventArgs e)
        {
            // Le panneau d'aperçu est entièrement lié par binding à FichierSelectionne.
        }

        private void OnOpenFile(object sender, RoutedEventArgs e)
        {
            var f = ViewModel?.FichierSelectionne;
            if (f == null) return;
            try
            {
                // The view model writes the stored file to a temporary path. A null return means
                // there is nothing to open. UseShellExecute lets the system open the file with its
                // associated application.
                string tempPath = ViewModel.ExtraireVersFichierTemporaire(f);
                if (tempPath != null)
                {
                    Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                // Errors from both extraction and launch end up here and are reported with the
                // exception message.
                Logger.Error("OnOpenFile failed", ex);
                using (var err = new EndingForm(
                    Tr.Get("Dlg.FichiersLies.title"),
                    Tr.Get("Msg.ImportPdf.openError", ex.Message),
                    EndingKind.Error))
                {
                    err.ShowDialog();
                }
            }
        }

        private void OnTogglePreview(object sender, RoutedEventArgs e)
        {
            // The null checks cover calls made before the named elements are assigned, which can
            // happen if the toggle's state changes while the XAML is still loading.
            if (PreviewColumn == null || PreviewPane == null || PreviewToggle == null) return;
            bool on = PreviewToggle.IsChecked == true;
            // The open width is fixed at 284; when closed, the column takes no space and the pane
            // is collapsed.
            PreviewColumn.Width = on ? new GridLength(284) : new GridLength(0);
            PreviewPane.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Fichiers externes : seul le FileDrop est accepté (copie). Le drag interne passe par
            // un format "FichiersLies" dédié, géré par l'arborescence.
            if (e.Data.GetDataPresent("FichiersLies"))
            {
                // Drag interne — laissé à FoldersTree_DragOver / FoldersTree_Drop.
                return;
            }
            // Only external file lists are accepted, as a copy. Anything else shows the no-drop
            // cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void OnFilesDropped(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("FichiersLies")) return; // drag interne : ne doit pas réimporter les fichiers.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Keeps only paths whose extension is .pdf in any letter case. Folders and other files
            // are dropped silently, and if none are left nothing happens.
            string[] paths = ((string[])e.Data.GetData(DataFormats.FileDrop))
                .Where(p => string.Equals(Path.GetExtension(p), ".pdf", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (paths.Length == 0) return;
            await ImporterAvecLoader(paths);
        }

        // === Drag depuis la DataGrid (vers l'arborescence) ===
        private void FilesGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ne pas démarrer de drag quand on clique sur une case à cocher : on doit pouvoir
            // sélectionner des fichiers sans les déplacer par mégarde. L'utilisateur peut toujours
            // dragger depuis n'importe quelle autre cellule de la ligne.
            if (FindAncestor<CheckBox>(e.OriginalSource as DependencyObject) != null)
            {
                // Clearing the start point disarms the drag, so a click on a checkbox only toggles
                // it.
                _dragStart = default;
                return;
            }
            // Records a fresh start point and clears the in-progress flag for the next move.
            _dragStart = e.GetPosition(null);
            _dragging = false;
        }

        private void FilesGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // No armed press (checkbox click, or no press recorded yet) means no drag.
            if (_dragStart == default) return;
            Vector diff = e.GetPosition(null) - _dragStart;
            // A drag starts only once the pointer passes the system threshold on at least one
            // axis. A move smaller than both thresholds returns here, so plain clicks and small
            // jitters never start a drag.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            if (_dragging) return;

            // The payload is every checked file when any are checked; otherwise it is only the row
            // under the pointer. Over a non-row area, no drag starts.
            var checkedFiles = ViewModel?.Fichiers.Where(f => f.IsChecked).ToList();
            if (checkedFiles == null || checkedFiles.Count == 0)
            {
                // Aucune case cochée : on glisse la ligne sous le curseur.
                var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
                if (row?.Item is FichierLie f)
                {
                    checkedFiles = new List<FichierLie> { f };
                }
                else return;
            }

            _dragging = true;
            var data = new DataObject("FichiersLies", checkedFiles);
            // DoDragDrop blocks until the drop ends, whether into the tree or cancelled, and only
            // then is _dragging cleared.
            DragDrop.DoDragDrop(FilesGrid, data, DragDropEffects.Move);
            _dragging = false;
        }

        // === Drop dans l'arborescence (déplacement interne) ===
        private void FoldersTree_DragOver(object sender, DragEventArgs e)
        {
            // The cursor starts as no-drop and becomes Move only over a tree item bound to a
            // Dossier. Handled is set in every branch so the window-level OnDragOver does not
            // override it.
            e.Effects = DragDropEffects.None;
            if (!e.Data.GetDataPresent("FichiersLies")) { e.Handled = true; return; }
            var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is Dossier) e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void FoldersTree_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("FichiersLies")) return;
            var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            var d = item?.DataContext as Dossier;
            if (d == null) return;
            // The data is read back as the List<FichierLie> that FilesGrid_PreviewMouseMove put in
            // the DataObject. Any other shape ends the drop without moving anything.
            var list = e.Data.GetData("FichiersLies") as List<FichierLie>;
            if (list == null || list.Count == 0 || ViewModel == null) return;
            // Dossier cible : chemin de dossier ('' pour la racine, chemin réel sinon).
            // La racine est un marqueur d'affichage de l'arbre — elle ne doit jamais être ajoutée
            // à un FolderPath.
            string folderPath = d.EstRacine ? string.Empty : d.Chemin;
            // The whole list is moved in one call to the resolved folder path, which is empty when
            // the target is the root.
            ViewModel.DeplacerFichiers(list, folderPath);
            e.Handled = true;
        }

        // === Context menu (clic droit) ===
        private void FoldersTree_RightClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked item is selected first, so OnFolderSelected also updates the view model.
            // Handled is set before the root check, so right-clicking the root shows no menu at
            // all.
            var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item == null) return;
            item.IsSelected = true;
            e.Handled = true;

            var dossier = item.DataContext as Dossier;
            if (dossier == null || dossier.EstRacine) return;  // racine non supprimable/renommable

            // A new menu is built for each click, opens at the mouse, and its handlers capture
            // this folder.
            var ctx = new ContextMenu { PlacementTarget = item, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };

            var rename = new MenuItem { Header = Tr.Get("Dlg.FichiersLies.menu.rename") };
            rename.Click += (s, _) => RenommerDossierUi(dossier);
            var del = new MenuItem { Header = Tr.Get("Dlg.FichiersLies.menu.delete") };
            del.Click += (s, _) => SupprimerDossierUi(dossier);
            ctx.Items.Add(rename);
            ctx.Items.Add(del);
            ctx.IsOpen = true;
        }

        private void FilesGrid_RightClick(object sender, MouseButtonEventArgs e)
        {
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (!(row?.Item is FichierLie f)) return;
            // The grid selection is moved to the clicked file so the selection matches the file
            // the menu acts on.
            FilesGrid.SelectedItem = f;
            e.Handled = true;

            var ctx = new ContextMenu { PlacementTarget = row, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            var move = new MenuItem { Header = Tr.Get("Dlg.FichiersLies.menu.moveTo") };
            move.Click += (s, _) => DeplacerFichierUi(f);
            var delFile = new MenuItem { Header = Tr.Get("Dlg.FichiersLies.menu.deleteFile") };
            delFile.Click += (s, _) => SupprimerFichierUi(f);
            ctx.Items.Add(move);
            ctx.Items.Add(delFile);

            var reanalyze = new MenuItem { Header = Tr.Get("Dlg.FichiersLies.menu.reanalyzeAzure") };
            // Désactivé quand le fichier n'a pas d'OCR, est natif ou est déjà traité par Azure ;
            // l'info-bulle en donne la raison.
            bool eligible = f.ExtraitOcr && f.OcrSource != "azure" && f.OcrSource != "native";
            reanalyze.IsEnabled = eligible;
            if (!eligible)
            {
                reanalyze.ToolTip = !f.ExtraitOcr ? Tr.Get("Dlg.FichiersLies.reanalyze.tooltip.noOcr")
                                  : f.OcrSource == "native" ? Tr.Get("Dlg.FichiersLies.reanalyze.tooltip.native")
                                  : Tr.Get("Dlg.FichiersLies.reanalyze.tooltip.alreadyAzure");
            }
            // Every menu item opens the dialog even when disabled, because IsEnabled blocks clicks
            // on ineligible files.
            reanalyze.Click += async (s, _) => await ReanalyserAzureUi(f);
            ctx.Items.Add(new Separator());
            ctx.Items.Add(reanalyze);

            ctx.IsOpen = true;
        }

        // Ré-analyse Azure d'un fichier : elle s'affiche dans le même loader que l'import,
        // puis une boîte de dialogue résume le résultat.
        private async System.Threading.Tasks.Task ReanalyserAzureUi(FichierLie f)
        {
            if (ViewModel == null || f == null) return;
            // Uses the same ProgressDialog loader as import and passes its progress reporter and
            // token to the view model.
            var result = await ProgressDialog.RunAsync(this, async (progress, ct) =>
                await ViewModel.ReanalyserAzureAsync(f, progress, ct));

            // Exactly one successful OCR counts as success. Otherwise a warning appears only when
            // there are failures or error text; if neither, no dialog is shown.
            if (result.OcrOk == 1)
            {
                using (var ok = new EndingForm(
                    Tr.Get("Dlg.FichiersLies.reanalyze.successTitle"),
                    Tr.Get("Dlg.FichiersLies.reanalyze.successBody", f.Nom),
                    EndingKind.Success))
                {
                    ok.ShowDialog();
                }
            }
            else if (result.OcrFailed > 0 || !string.IsNullOrEmpty(result.Errors))
            {
                using (var ko = new EndingForm(
                    Tr.Get("Dlg.FichiersLies.reanalyze.failureTitle"),
                    string.IsNullOrEmpty(result.Errors)
                        ? Tr.Get("Dlg.FichiersLies.reanalyze.failureBody", f.Nom)
                        : result.Errors,
                    EndingKind.Warning))
                {
                    ko.ShowDialog();
                }
            }
        }

        private void RenommerDossierUi(Dossier d)
        {
            if (ViewModel == null || d == null || d.EstRacine) return;
            // The prompt is filled with the current name. Blank input, or input equal to the
            // current name after trimming, is treated as a cancel.
            var nv = PromptDialog.Ask(
                this,
                Tr.Get("Dlg.RenameFolder.title"),
                Tr.Get("Dlg.RenameFolder.label"),
                d.Nom);
            if (string.IsNullOrWhiteSpace(nv) || nv.Trim() == d.Nom) return;
            // A false return from RenommerDossier is reported with the duplicate-name message, and
            // the folder keeps its name.
            if (!ViewModel.RenommerDossier(d, nv.Trim()))
            {
                using (var dup = new EndingForm(
                    Tr.Get("Dlg.RenameFolder.title"),
                    Tr.Get("Dlg.RenameFolder.duplicate"),
                    EndingKind.Warning))
                {
                    dup.ShowDialog();
                }
            }
        }

        private void SupprimerDossierUi(Dossier d)
        {
            if (ViewModel == null || d == null || d.EstRacine) return;
            System.Windows.Forms.DialogResult confirm;
            using (var dlg = new ConfirmForm(
                Tr.Get("Dlg.DeleteFolder.title"),
                Tr.Get("Dlg.DeleteFolder.body", d.Nom, Tr.Get("Dlg.FichiersLies.allSources")),
                null,
                null,
                EndingKind.Warning))
            {
                confirm = dlg.ShowDialog();
            }
            if (confirm == System.Windows.Forms.DialogResult.Yes)
            {
                ViewModel.SupprimerDossier(d);
            }
        }

        private void DeplacerFichierUi(FichierLie f)
        {
            if (ViewModel == null || f == null) return;
            // The picker gets the folders the view model allows as targets and the file's current
            // FolderPath. A null result means the user cancelled.
            var dossiers = ViewModel.ListerDossiersPourDeplacement();
            var cible = FolderPickerDialog.Pick(this, dossiers, f.FolderPath);
            if (cible == null) return; // annulé
            ViewModel.DeplacerFichier(f, cible);
        }

        private void SupprimerFichierUi(FichierLie f)
        {
            if (ViewModel == null || f == null) return;
            System.Windows.Forms.DialogResult confirm;
            using (var dlg = new ConfirmForm(
                Tr.Get("Dlg.DeleteFile.title"),
                Tr.Get("Dlg.DeleteFile.body", f.Nom),
                null,
                null,
                EndingKind.Warning))
            {
                confirm = dlg.ShowDialog();
            }
            if (confirm == System.Windows.Forms.DialogResult.Yes)
            {
                // Runs only after an explicit Yes in the confirmation dialog.
                ViewModel.SupprimerFichier(f);
            }
        }

        // === Remonte l'arbre visuel (ou logique pour les éléments non visuels, ex. Run) ===
        private static T FindAncestor<T>(DependencyObject src) where T : DependencyObject
        {
            // Walks up until it finds a T or runs out of parents, returning null in the second
            // case. A source that is already a T is returned as is. Content elements such as Run
            // are not Visual or Visual3D, and VisualTreeHelper.GetParent throws for them, so the
            // logical tree is used for those.
            while (src != null && !(src is T))
            {
                src = (src is Visual || src is Visual3D)
                    ? VisualTreeHelper.GetParent(src)
                    : System.Windows.LogicalTreeHelper.GetParent(src);
            }
            return src as T;
        }
    }
}
