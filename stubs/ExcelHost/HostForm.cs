// The Excel stand-in's window: the add-in's ribbon, a formula bar, the active sheet in a grid,
// sheet tabs, docked task panes and a status line where callback errors are reported.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Tools;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public sealed class HostForm : Form
    {
        /// <summary>
        /// Only the first 200 rows and 30 columns are shown and selectable, whereas an Excel sheet
        /// has 1,048,576 rows and 16,384 columns; PullSelection drops any part of a selection
        /// beyond these bounds.
        /// </summary>
        private const int ShownRows = 200, ShownCols = 30;
        private readonly AddInLoader _loader;
        private readonly Excel.Application _excel;
        private readonly TabControl _ribbon = new TabControl { Dock = DockStyle.Top, Height = 236 };
        private readonly TextBox _nameBox = new TextBox { Width = 90, ReadOnly = true };
        private readonly TextBox _formula = new TextBox { Dock = DockStyle.Fill };
        private readonly DataGridView _grid = new DataGridView();
        private readonly FlowLayoutPanel _sheetTabs = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 30 };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Panel _panes = new Panel { Dock = DockStyle.Right, Width = 340, Visible = false };
        private bool _syncing;
        private bool _keyRan;

        public HostForm(AddInLoader loader)
        {
            _loader = loader;
            _excel = loader.Excel;
            Text = "Excel (stand-in) - " + _excel.ActiveWorkbook?.Name;
            Size = new Size(1400, 900);
            KeyPreview = true;

            var bar = new Panel { Dock = DockStyle.Top, Height = 26 };
            _nameBox.Dock = DockStyle.Left;
            bar.Controls.Add(_formula);
            bar.Controls.Add(_nameBox);
            _formula.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { WriteActive(_formula.Text); e.SuppressKeyPress = true; } };

            _grid.Dock = DockStyle.Fill;
            _grid.VirtualMode = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersWidth = 60;
            for (int c = 1; c <= ShownCols; c++)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Excel.Worksheet.ColumnLetters(c), Width = 90, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.RowCount = ShownRows;
            _grid.RowPostPaint += (s, e) => TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), _grid.Font, new Rectangle(e.RowBounds.Left, e.RowBounds.Top, _grid.RowHeadersWidth, e.RowBounds.Height), SystemColors.ControlText);
            _grid.CellValueNeeded += (s, e) => e.Value = DisplayText(e.RowIndex + 1, e.ColumnIndex + 1);
            _grid.CellValuePushed += (s, e) => Guard(() => { Sheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1].Formula = Convert.ToString(e.Value); });
            _grid.CellFormatting += Grid_CellFormatting;
            _grid.CellBeginEdit += (s, e) => _excel.InEditMode = true;
            _grid.CellEndEdit += (s, e) => EndEdit();
            _grid.SelectionChanged += (s, e) => PushSelection();

            Controls.Add(_grid);
            Controls.Add(_panes);
            Controls.Add(bar);
            Controls.Add(_ribbon);
            Controls.Add(_sheetTabs);
            Controls.Add(_status);

            _loader.RibbonUI.Invalidated += () => { if (IsHandleCreated) BeginInvoke((Action)BuildRibbon); else BuildRibbon(); };
            _excel.SheetSelectionChange += (sh, target) => { if (!_syncing) PullSelection(); };
            FormClosed += (s, e) => Guard(_loader.Unload);
            Shown += (s, e) => { HookPanes(); RefreshSheet(); PushSelection(); };
        }

        private Excel.Worksheet Sheet => _excel.ActiveSheet;

        /// <summary>Shows an exception from the add-in in the status line; the host goes on.</summary>
        public void Report(Exception ex)
        {
            _status.ForeColor = Color.DarkRed;
            _status.Text = "Erreur du complément : " + ex.GetType().Name + " : " + ex.Message;
            Console.Error.WriteLine(ex);
        }

        private void Guard(Action a)
        {
            try { a(); }
            catch (Exception ex) { Report(ex); }
            RefreshSheet();
        }

        // ---------- ribbon ----------
        public void BuildRibbon()
        {
            _ribbon.TabPages.Clear();
            if (_loader.RibbonXml == null) return;
            XNamespace ns = XElement.Parse(_loader.RibbonXml).Name.Namespace;
            foreach (XElement tab in XElement.Parse(_loader.RibbonXml).Descendants(ns + "tab"))
            {
                var page = new TabPage(Label(tab));
                var groups = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true };
                foreach (XElement group in tab.Elements(ns + "group"))
                {
                    if (!IsShown(group)) continue;
                    var box = new GroupBox { Text = Label(group), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    var buttons = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(3, 16), WrapContents = false };
                    // Only button elements are drawn; menus, toggle buttons, galleries and the
                    // other ribbon control types are skipped, whereas Office renders them all.
                    foreach (XElement ctl in group.Elements().Where(e => e.Name.LocalName == "button" && IsShown(e)))
                        buttons.Controls.Add(MakeButton(ctl));
                    box.Controls.Add(buttons);
                    groups.Controls.Add(box);
                }
                page.Controls.Add(groups);
                _ribbon.TabPages.Add(page);
            }
        }

        private Button MakeButton(XElement ctl)
        {
            var control = Control(ctl);
            var b = new Button { Text = Label(ctl), Width = 78, Height = 66, TextImageRelation = TextImageRelation.ImageAboveText, Name = control.Id, UseMnemonic = false };
            // Images come only from getImage; an image or imageMso attribute gives no image here,
            // unlike Office.
            string getImage = (string)ctl.Attribute("getImage");
            if (getImage != null) Guard(() => b.Image = _loader.Call(getImage, control) as Image);
            string getEnabled = (string)ctl.Attribute("getEnabled");
            if (getEnabled != null) Guard(() => b.Enabled = (bool)_loader.Call(getEnabled, control));
            string onAction = (string)ctl.Attribute("onAction");
            if (onAction != null) b.Click += (s, e) => { _status.Text = ""; Guard(() => _loader.Call(onAction, control)); };
            return b;
        }

        private HostRibbonControl Control(XElement e) => new HostRibbonControl((string)e.Attribute("id"), (string)e.Attribute("tag"), this);

        private string Label(XElement e)
        {
            string getLabel = (string)e.Attribute("getLabel");
            if (getLabel == null) return (string)e.Attribute("label") ?? "";
            try { return Convert.ToString(_loader.Call(getLabel, Control(e))); }
            catch (Exception ex) { Report(ex); return (string)e.Attribute("id"); }
        }

        private bool IsShown(XElement e)
        {
            string getVisible = (string)e.Attribute("getVisible");
            if (getVisible == null) return (string)e.Attribute("visible") != "false";
            try { return (bool)_loader.Call(getVisible, Control(e)); }
            catch (Exception ex) { Report(ex); return true; }
        }

        // ---------- sheet ----------
        private string DisplayText(int row, int col)
        {
            Excel.Range cell = Sheet.Cells[row, col];
            // Nothing is calculated here: a formula cell shows its formula.
            return cell.HasFormula ? (string)cell.Formula : (string)cell.Text;
        }

        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            Excel.Range cell = Sheet.Cells[e.RowIndex + 1, e.ColumnIndex + 1];
            // Only fill colour, font colour and bold are drawn; italic, underline, borders and
            // other formatting that Excel shows are ignored here.
            if ((int)cell.Interior.ColorIndex != -4142) e.CellStyle.BackColor = ColorTranslator.FromOle((int)(double)cell.Interior.Color);
            if ((int)cell.Font.ColorIndex != -4105) e.CellStyle.ForeColor = ColorTranslator.FromOle((int)(double)cell.Font.Color);
            if ((bool)cell.Font.Bold) e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }

        public void RefreshSheet()
        {
            if (Sheet == null) return;
            Text = "Excel (stand-in) - " + _excel.ActiveWorkbook.Name + " - " + Sheet.Name;
            _grid.Invalidate();
            BuildSheetTabs();
            UpdateFormulaBar();
            PullSelection();
            DockPanes();
        }

        private void BuildSheetTabs()
        {
            var names = _excel.ActiveWorkbook.Sheets.Cast<Excel.Worksheet>().Select(s => s.Name).ToList();
            if (_sheetTabs.Controls.Cast<System.Windows.Forms.Control>().Select(c => c.Text + (c.Font.Bold ? "*" : "")).SequenceEqual(names.Select(n => n + (n == Sheet.Name ? "*" : "")))) return;
            _sheetTabs.Controls.Clear();
            foreach (string n in names)
            {
                var b = new Button { Text = n, AutoSize = true };
                if (n == Sheet.Name) b.Font = new Font(b.Font, FontStyle.Bold);
                b.Click += (s, e) => Guard(() => ((Excel.Worksheet)_excel.ActiveWorkbook.Sheets[n]).Activate());
                _sheetTabs.Controls.Add(b);
            }
        }

        private void EndEdit()
        {
            _excel.InEditMode = false;
            RefreshSheet();
        }

        private void WriteActive(string text)
        {
            Guard(() => { _excel.ActiveCell.Formula = text; });
        }

        private void UpdateFormulaBar()
        {
            Excel.Range active = _excel.ActiveCell;
            _nameBox.Text = active == null ? "" : active.get_Address(false, false);
            _formula.Text = active == null ? "" : (string)active.Formula;
        }

        /// <summary>Grid selection → Excel selection (raises SheetSelectionChange).</summary>
        private void PushSelection()
        {
            if (_syncing || Sheet == null) return;
            var cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            if (cells.Count == 0) return;
            int r1 = cells.Min(c => c.RowIndex) + 1, r2 = cells.Max(c => c.RowIndex) + 1;
            int c1 = cells.Min(c => c.ColumnIndex) + 1, c2 = cells.Max(c => c.ColumnIndex) + 1;
            var cur = _grid.CurrentCell;
            Excel.Range sel = Sheet.get_Range(Sheet.Cells[r1, c1], Sheet.Cells[r2, c2]);
            _syncing = true;
            try { _excel.SetSelection(sel); }
            catch (Exception ex) { Report(ex); }
            finally { _syncing = false; }
            UpdateFormulaBar();
        }

        /// <summary>Excel selection (set by the add-in) → grid.</summary>
        private void PullSelection()
        {
            if (!(_excel.Selection is Excel.Range sel) || sel.Worksheet != Sheet || _syncing) return;
            _syncing = true;
            try
            {
                _grid.ClearSelection();
                foreach (Excel.Range area in sel.Areas)
                    for (int r = area.Row; r < area.Row + area.Rows.Count && r <= ShownRows; r++)
                        for (int c = area.Column; c < area.Column + area.Columns.Count && c <= ShownCols; c++)
                            _grid[c - 1, r - 1].Selected = true;
            }
            finally { _syncing = false; }
        }

        // ---------- keys ----------
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            _keyRan = false;
            if (_grid.IsCurrentCellInEditMode)
            {
                // Mono's grid leaves an edit on Esc without CellEndEdit, and drops the keyboard: both are done here.
                if (keyData != Keys.Escape) return base.ProcessCmdKey(ref msg, keyData);
                _grid.CancelEdit();
                _grid.Focus();
                EndEdit();
                return true;
            }
            string key = ExcelKey(keyData);
            if (key == "^z" && _excel.UndoProcedure != null)
            {
                Guard(() => _excel.Run(_excel.UndoProcedure));
                return _keyRan = true;
            }
            if (key != null && _excel.KeyBindings.TryGetValue(key, out string proc))
            {
                Guard(() => _loader.RunKeyProcedure(proc));
                return _keyRan = true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>The char and key up of a key the host ran stop here: Mono's grid begins an edit on any message of a letter.</summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            const int WM_KEYUP = 0x101, WM_CHAR = 0x102;
            return _keyRan && (m.Msg == WM_KEYUP || m.Msg == WM_CHAR) || base.ProcessKeyPreview(ref m);
        }

        /// <summary>Keys in OnKey's notation: ^ Ctrl, + Shift, % Alt, then the letter or {KEY}.</summary>
        public static string ExcelKey(Keys keyData)
        {
            Keys code = keyData & Keys.KeyCode;
            string k;
            // Only letters, digits and F1 to F12 map to a key; other OnKey codes such as {ENTER}
            // or {DELETE} give null, so they never reach a binding, unlike in Excel.
            if (code >= Keys.A && code <= Keys.Z) k = code.ToString().ToLowerInvariant();
            else if (code >= Keys.D0 && code <= Keys.D9) k = ((char)('0' + (code - Keys.D0))).ToString();
            else if (code >= Keys.F1 && code <= Keys.F12) k = "{" + code + "}";
            else return null;
            string mods = ((keyData & Keys.Control) != 0 ? "^" : "") + ((keyData & Keys.Shift) != 0 ? "+" : "") + ((keyData & Keys.Alt) != 0 ? "%" : "");
            // A letter or digit pressed with no modifier gives null and so is never run as a
            // binding, whereas Excel's OnKey can bind such plain keys too.
            return mods.Length == 0 && k.Length == 1 ? null : mods + k;
        }

        // ---------- task panes ----------
        private void HookPanes()
        {
            if (_loader.Factory.TaskPanes != null) _loader.Factory.TaskPanes.Changed += (s, e) => DockPanes();
            DockPanes();
        }

        private void DockPanes()
        {
            // Every visible pane goes into the one right-hand panel whatever its DockPosition,
            // whereas Office can dock a task pane on the left, top or bottom, or float it.
            var visible = _loader.Factory.TaskPanes?.Where(p => p.Visible).ToList() ?? new List<CustomTaskPane>();
            foreach (System.Windows.Forms.Control c in _panes.Controls.Cast<System.Windows.Forms.Control>().ToList())
                if (!visible.Any(p => p.Control == c)) _panes.Controls.Remove(c);
            foreach (CustomTaskPane p in visible)
                if (!_panes.Controls.Contains(p.Control)) { p.Control.Dock = DockStyle.Fill; _panes.Controls.Add(p.Control); }
            _panes.Width = visible.Count == 0 ? 0 : Math.Max(200, visible.Max(p => p.Width));
            _panes.Visible = visible.Count > 0;
        }
    }
}
