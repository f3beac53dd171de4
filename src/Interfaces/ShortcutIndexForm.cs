/*
 * Read-only window that lists every entry returned by ShortcutCatalog.Load, one list row per
 * entry, in load order.
 */
using System.Drawing;
using System.Windows.Forms;
using FenlaLor.Fonctions.Shortcuts;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Index des raccourcis (non modal) : le catalogue ShortcutCatalog, une ligne par raccourci
    /// (touches, action traduite, menu, catégorie).
    /// </summary>
    public class ShortcutIndexForm : Form
    {
        /// <summary>
        /// Docked to fill, so the list takes the whole 620 × 400 client area, of which the four
        /// column widths use 590.
        /// </summary>
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };

        public ShortcutIndexForm()
        {
            Text = Tr.Get("Dlg.ShortcutIndex.title");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            ClientSize = new Size(620, 400);

            _list.Columns.Add(Tr.Get("Dlg.ShortcutIndex.col.keys"), 110);
            _list.Columns.Add(Tr.Get("Dlg.ShortcutIndex.col.action"), 200);
            _list.Columns.Add(Tr.Get("Dlg.ShortcutIndex.col.menu"), 140);
            _list.Columns.Add(Tr.Get("Dlg.ShortcutIndex.col.category"), 140);
            // Each row puts Keys, Type, Menu and Category in the same order as the headers above.
            // Type is shown as stored.
            foreach (var s in ShortcutCatalog.Load())
                _list.Items.Add(new ListViewItem(new[] { s.Keys, s.Type, s.Menu, s.Category }));
            Controls.Add(_list);
        }
    }
}
