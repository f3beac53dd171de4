/*
 * Lets the user pick a cell range in a small topmost window that stays open next to Excel. The
 * address box is filled from Excel's selection when the window opens, on every Excel selection
 * change and on the button, and the user can also type it. OK resolves the text on the active
 * sheet and closes the window only when that works. The Excel event subscription lasts exactly as
 * long as the window is open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FenlaLor.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Sélecteur de plage non modal de RunSumUp : l'adresse suit la sélection d'Excel tant que la
    /// fenêtre est ouverte, et peut aussi être saisie. Confirmed et SelectedRange sont lus sur Closed.
    /// </summary>
    public class AutoSumForm : Form
    {
        /// <summary>
        /// Colour palette for the window; ErrorFg is used only for the validation message under the
        /// address box.
        /// </summary>
        private static readonly Color FormBg = Color.White;
        private static readonly Color TitleFg = Color.FromArgb(15, 23, 42);
        private static readonly Color MsgFg = Color.FromArgb(100, 116, 139);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private static readonly Color ErrorFg = Color.FromArgb(225, 29, 72);

        /// <summary>
        /// Excel application captured at construction; its SheetSelectionChange event keeps the
        /// address box in step with the workbook.
        /// </summary>
        private readonly Excel.Application _app = Globals.ThisAddIn.Application;
        private readonly TextBox _address = new TextBox();
        private readonly Label _error = new Label();

        /// <summary>
        /// Stays false when the window is closed by Cancel, Escape or the title bar; only Confirm
        /// sets it, and only once SelectedRange has resolved.
        /// </summary>
        public bool Confirmed { get; private set; }
        public Excel.Range SelectedRange { get; private set; }

        public AutoSumForm()
        {
            Text = Tr.Get("Dlg.AutoSum.title");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            // TopMost keeps the window above Excel while the user selects cells in the workbook
            // behind it.
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = FormBg;
            ClientSize = new Size(380, 150);

            var prompt = new Label { Text = Tr.Get("Dlg.AutoSum.prompt"), ForeColor = TitleFg, Location = new Point(16, 14), AutoSize = true };
            _address.Location = new Point(16, 40);
            _address.Width = 230;
            var useSelection = new Button { Text = Tr.Get("Dlg.AutoSum.useSelection"), Location = new Point(254, 38), Size = new Size(110, 26), FlatStyle = FlatStyle.Flat };
            _error.Location = new Point(16, 70);
            _error.AutoSize = true;
            _error.ForeColor = ErrorFg;
            var ok = new Button { Text = Tr.Get("Dlg.Common.ok"), Location = new Point(174, 106), Size = new Size(90, 30), BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = Tr.Get("Dlg.Common.cancel"), Location = new Point(274, 106), Size = new Size(90, 30), ForeColor = MsgFg, FlatStyle = FlatStyle.Flat };
            Controls.AddRange(new Control[] { prompt, _address, useSelection, _error, ok, cancel });
            // Enter runs Confirm, and Escape runs the cancel handler, which closes without setting
            // Confirmed.
            AcceptButton = ok;
            CancelButton = cancel;

            useSelection.Click += (s, e) => FillFromSelection();
            ok.Click += (s, e) => Confirm();
            cancel.Click += (s, e) => Close();
            // Removed again on FormClosed, so Excel selection changes stop reaching a closed form.
            _app.SheetSelectionChange += App_SheetSelectionChange;
            FormClosed += (s, e) => _app.SheetSelectionChange -= App_SheetSelectionChange;
            // Prefills the box with whatever is selected when the window opens.
            FillFromSelection();
        }

        private void App_SheetSelectionChange(object sh, Excel.Range target) => FillFromSelection();

        /// <summary>L'adresse de la sélection courante d'Excel dans la zone de saisie.</summary>
        public void FillFromSelection()
        {
            try
            {
                // Selection is not a Range when a shape or chart is selected, so the type test
                // leaves the current text alone; get_Address(false, false, xlA1) gives a relative
                // address such as B2:D10 rather than $B$2:$D$10.
                if (_app.Selection is Excel.Range sel)
                    _address.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            }
            catch { /* sélection non cellulaire : la saisie reste */ }
        }

        /// <summary>
        /// Lets the caller read or preset the text; setting it resolves nothing until Confirm runs.
        /// </summary>
        public string Address { get => _address.Text; set => _address.Text = value; }

        /// <summary>Valide l'adresse sur la feuille active ; une adresse illisible laisse la fenêtre ouverte.</summary>
        public void Confirm()
        {
            try
            {
                // When the active sheet is not a worksheet, ws is null and the next line throws,
                // which the catch turns into the invalid-address case.
                Excel.Worksheet ws = _app.ActiveSheet as Excel.Worksheet;
                // Range[...] throws for text Excel cannot read as a reference; surrounding spaces
                // are trimmed first.
                SelectedRange = ws.Range[_address.Text.Trim()];
            }
            catch
            {
                SelectedRange = null;
            }
            // On failure the message is shown and the window stays open, so the user can correct
            // the text or select other cells.
            if (SelectedRange == null)
            {
                _error.Text = Tr.Get("Dlg.AutoSum.invalid");
                return;
            }
            Confirmed = true;
            Close();
        }
    }
}
