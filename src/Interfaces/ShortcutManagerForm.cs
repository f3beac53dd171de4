/*
 * Window for editing the user's own shortcut list. Reload rebuilds the list from
 * JsonReader.Reader.Read on opening and after every change. Add and DeleteShortcut write through
 * JsonEdit, call Shortcuts.RebindAll so the new bindings apply at once, and then reload. Add
 * checks for a reserved combination, then an existing combination, then a valid color for the two
 * color kinds. Each refusal shows a warning through Refuse and writes nothing. If the color picker
 * fails, PickColor logs the failure and keeps the typed value.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using FenlaLor.Fonctions.JSON;
using FenlaLor.Fonctions.Shortcuts;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Gestionnaire des raccourcis de l'utilisateur (non modal) : liste de myshortcuts.json, ajout
    /// (macro, couleur de fond INT, couleur de police POL) et suppression, chaque changement suivi
    /// de Shortcuts.RebindAll pour qu'il agisse tout de suite.
    /// </summary>
    public class ShortcutManagerForm : Form
    {
        private static readonly Color FormBg = Color.White;
        private static readonly Color TitleFg = Color.FromArgb(15, 23, 42);
        private static readonly Color MsgFg = Color.FromArgb(100, 116, 139);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);

        /// <summary>
        /// Single selection, kept visible when focus moves to the delete button, which acts on the
        /// first selected item only.
        /// </summary>
        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly TextBox _keys = new TextBox();
        private readonly ComboBox _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _value = new TextBox();

        public ShortcutManagerForm()
        {
            Text = Tr.Get("Dlg.Shortcuts.title");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = FormBg;
            ClientSize = new Size(460, 400);

            _list.Location = new Point(16, 16);
            _list.Size = new Size(428, 200);
            _list.Columns.Add(Tr.Get("Dlg.Shortcuts.col.keys"), 100);
            _list.Columns.Add(Tr.Get("Dlg.Shortcuts.col.type"), 200);
            _list.Columns.Add(Tr.Get("Dlg.Shortcuts.col.color"), 100);
            var delete = new Button { Text = Tr.Get("Dlg.Shortcuts.delete"), Location = new Point(334, 222), Size = new Size(110, 26), ForeColor = MsgFg, FlatStyle = FlatStyle.Flat };

            var keysLabel = new Label { Text = Tr.Get("Dlg.Shortcuts.keys"), ForeColor = TitleFg, Location = new Point(16, 262), AutoSize = true };
            _keys.Location = new Point(16, 284);
            _keys.Width = 120;
            // The item order is the Genre index that Add maps to macro, INT and POL, so it must
            // stay in step with that mapping.
            _kind.Items.AddRange(new object[] { Tr.Get("Dlg.Shortcuts.kind.macro"), Tr.Get("Dlg.Shortcuts.kind.fill"), Tr.Get("Dlg.Shortcuts.kind.font") });
            _kind.SelectedIndex = 0;
            _kind.Location = new Point(144, 284);
            _kind.Width = 150;
            var valueLabel = new Label { Text = Tr.Get("Dlg.Shortcuts.value"), ForeColor = TitleFg, Location = new Point(16, 314), AutoSize = true };
            _value.Location = new Point(16, 336);
            _value.Width = 278;
            var pick = new Button { Text = Tr.Get("Dlg.Shortcuts.pickColor"), Location = new Point(302, 334), Size = new Size(142, 26), FlatStyle = FlatStyle.Flat };
            var add = new Button { Text = Tr.Get("Dlg.Shortcuts.add"), Location = new Point(254, 366), Size = new Size(90, 28), BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var close = new Button { Text = Tr.Get("Dlg.Common.close"), Location = new Point(354, 366), Size = new Size(90, 28), ForeColor = MsgFg, FlatStyle = FlatStyle.Flat };
            Controls.AddRange(new Control[] { _list, delete, keysLabel, _keys, _kind, valueLabel, _value, pick, add, close });
            // Enter runs Add and Escape closes the window.
            AcceptButton = add;
            CancelButton = close;

            // ListViewItem.Text is the first column, the key combination, and that is what
            // JsonDelete is given.
            delete.Click += (s, e) => { if (_list.SelectedItems.Count > 0) DeleteShortcut(_list.SelectedItems[0].Text); };
            pick.Click += (s, e) => PickColor();
            add.Click += (s, e) => Add();
            close.Click += (s, e) => Close();
            Reload();
        }

        public string Combinaison { get => _keys.Text; set => _keys.Text = value; }
        /// <summary>0 macro, 1 couleur de fond (INT), 2 couleur de police (POL).</summary>
        public int Genre { get => _kind.SelectedIndex; set => _kind.SelectedIndex = value; }
        /// <summary>Nom de la macro, ou couleur #RRGGBB.</summary>
        public string Valeur { get => _value.Text; set => _value.Text = value; }

        private void Reload()
        {
            _list.Items.Clear();
            foreach (var sc in JsonReader.Reader.Read())
            {
                // INT and POL, in any letter case, show the translated color kind. Any other type
                // is a macro name and is shown as is.
                string type = string.Equals(sc.Type, "INT", StringComparison.OrdinalIgnoreCase) ? Tr.Get("Dlg.Shortcuts.kind.fill")
                            : string.Equals(sc.Type, "POL", StringComparison.OrdinalIgnoreCase) ? Tr.Get("Dlg.Shortcuts.kind.font")
                            : sc.Type;
                // Macros have no color, so a null Color shows as an empty cell.
                _list.Items.Add(new ListViewItem(new[] { sc.Keys, type, sc.Color ?? "" }));
            }
        }

        /// <summary>
        /// Ajoute le raccourci saisi. Refusé avec un message si la combinaison est réservée, déjà
        /// utilisée, ou si la couleur n'a pas six chiffres hexadécimaux.
        /// </summary>
        public bool Add()
        {
            string keys = _keys.Text.Trim();
            string value = _value.Text.Trim();
            // For a macro, the type field holds the macro name itself. Kind 0 with value MaMacro
            // gives type MaMacro and no color, while kind 1 gives type INT and the value is used
            // only as the color.
            string type = Genre == 1 ? "INT" : Genre == 2 ? "POL" : value;
            string color = null;
            // The reserved and duplicate checks run before the color check, so a reserved
            // combination is reported even when the color is also invalid.
            if (ReservedShortcuts.IsReserved(keys)) return Refuse("Dlg.Shortcuts.reserved", keys);
            if (JsonReader.ContainsKey(keys)) return Refuse("Dlg.Shortcuts.duplicate", keys);
            if (Genre != 0)
            {
                // A null from NormalizeHex refuses the value. Otherwise the stored color is #
                // followed by what it returned.
                string hex = Shortcuts.NormalizeHex(value);
                if (hex == null) return Refuse("Dlg.Shortcuts.badColor", value);
                color = "#" + hex;
            }

            // Write, rebind, then refresh the list. Only the combination box is cleared, so the
            // kind and value stay ready for the next entry.
            JsonEdit.JsonAdd(type, keys, color);
            Shortcuts.RebindAll();
            Reload();
            _keys.Clear();
            return true;
        }

        public void DeleteShortcut(string keys)
        {
            // Same write, rebind and reload order as Add. No check is made that the combination
            // exists.
            JsonEdit.JsonDelete(keys);
            Shortcuts.RebindAll();
            Reload();
        }

        /// <summary>
        /// Ouvre le sélecteur de couleur (WPF). S'il ne peut s'ouvrir (WPF absent), l'échec est
        /// journalisé et la couleur saisie reste.
        /// </summary>
        public void PickColor()
        {
            try
            {
                string html = ShowColorPicker();
                if (html != null) _value.Text = html;
            }
            catch (Exception ex)
            {
                Logger.Error("Sélecteur de couleur indisponible, couleur saisie conservée", ex);
            }
        }

        // Méthode à part : WPF n'est chargé qu'à son appel, dans le try de PickColor.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ShowColorPicker()
        {
            // Cleared first, so a dialog closed without a choice returns null instead of an
            // earlier pick, and PickColor then keeps the typed value.
            MainColorForm.HtmlSelection = null;
            new MainColorForm().ShowDialog();
            return MainColorForm.HtmlSelection;
        }

        private bool Refuse(string key, string arg)
        {
            // The message is the translation of key with arg inserted. Returning false lets Add
            // refuse in a single return statement.
            using (var form = new EndingForm(Tr.Get("Dlg.Shortcuts.title"), Tr.Get(key, arg), EndingKind.Warning))
                form.ShowDialog();
            return false;
        }
    }
}
