/*
 * Dialog where the user picks which invoice fields become extraction columns. The constructor lays
 * out one column of check boxes per catalog group, with each box first checked as the field's
 * DefaultSelected says. It stores every box under its field Id, and the preset buttons and
 * SelectedFields work only through that map. SelectedFields walks the full catalog, so the result
 * follows catalog order whatever order the boxes were ticked in.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenlaLor.Fonctions.Invoice;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Choix des colonnes de l'extraction de factures : une case par champ du catalogue, rangées
    /// par groupe, cochées selon DefaultSelected, et les trois préréglages.
    /// </summary>
    public class InvoiceFieldsForm : Form
    {
        private static readonly Color FormBg = Color.White;
        private static readonly Color TitleFg = Color.FromArgb(15, 23, 42);
        private static readonly Color MsgFg = Color.FromArgb(100, 116, 139);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);

        /// <summary>
        /// Keyed by field Id. SelectedFields reads it for every field in InvoiceFieldCatalog.All,
        /// so each such field must have been placed here through a group, or the lookup throws.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _boxes = new Dictionary<string, CheckBox>();

        public InvoiceFieldsForm()
        {
            Text = Tr.Get("Dlg.InvoiceFields.title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = FormBg;

            // Each group takes a 170-pixel column starting at 16. With three groups, x ends at 16
            // + 3 × 170 = 526, which becomes the client width.
            int x = 16;
            foreach (var group in InvoiceFieldCatalog.Groups)
            {
                Controls.Add(new Label { Text = Tr.Get(group.Key), ForeColor = TitleFg, Font = new Font(Font, FontStyle.Bold), Location = new Point(x, 14), AutoSize = true });
                int y = 40;
                foreach (var field in group)
                {
                    var box = new CheckBox { Text = Tr.Get(field.LabelKey), Checked = field.DefaultSelected, ForeColor = MsgFg, Location = new Point(x, y), Size = new Size(160, 22) };
                    // A repeated Id replaces the earlier box in the map, so presets and
                    // SelectedFields read only the last one.
                    _boxes[field.Id] = box;
                    Controls.Add(box);
                    y += 24;
                }
                x += 170;
            }
            ClientSize = new Size(x, 200);

            Controls.Add(new Label { Text = Tr.Get("Dlg.InvoiceFields.presets"), ForeColor = TitleFg, Location = new Point(16, 160), AutoSize = true });
            AddPreset("Dlg.InvoiceFields.presetBasic", InvoiceFieldCatalog.PresetBasic, 130);
            AddPreset("Dlg.InvoiceFields.presetAccounting", InvoiceFieldCatalog.PresetAccounting, 240);
            AddPreset("Dlg.InvoiceFields.presetFull", InvoiceFieldCatalog.PresetFull, 350);

            // OK and Cancel are placed from the final x, so they sit at the right edge whatever
            // the number of groups.
            var ok = new Button { Text = Tr.Get("Dlg.Common.ok"), DialogResult = DialogResult.OK, Location = new Point(x - 200, 155), Size = new Size(90, 30), BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = Tr.Get("Dlg.Common.cancel"), DialogResult = DialogResult.Cancel, Location = new Point(x - 100, 155), Size = new Size(90, 30), ForeColor = MsgFg, FlatStyle = FlatStyle.Flat };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void AddPreset(string labelKey, string[] ids, int left)
        {
            var b = new Button { Text = Tr.Get(labelKey), Location = new Point(left, 155), Size = new Size(100, 30), ForeColor = Accent, FlatStyle = FlatStyle.Flat };
            b.Click += (s, e) => ApplyPreset(ids);
            Controls.Add(b);
        }

        /// <summary>Coche exactement les champs du préréglage.</summary>
        public void ApplyPreset(string[] ids)
        {
            // Every box is set, so fields outside the preset are unchecked. Ids with no matching
            // box are ignored.
            foreach (var kv in _boxes) kv.Value.Checked = ids.Contains(kv.Key);
        }

        /// <summary>Les champs cochés, dans l'ordre du catalogue (= ordre des colonnes).</summary>
        public IReadOnlyList<InvoiceField> SelectedFields => InvoiceFieldCatalog.All.Where(f => _boxes[f.Id].Checked).ToList();
    }
}
