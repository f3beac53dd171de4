/*
 * Settings dialog that edits a private clone of SettingsState.Current and hands it to
 * SettingsState.Apply only when Save runs, so Cancel or closing leaves the live settings
 * untouched. Row lays out rows in call order and advances a shared row counter, which later also
 * fixes where the footer buttons sit. Choice lists map the selected index back to a fixed value
 * array. Color buttons carry their value in Tag, which Save reads back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FenlaLor.Models;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Paramètres (bouton Paramètres du ruban) : édite une copie des paramètres courants, appliquée et
    /// enregistrée par SettingsState.Apply sur Enregistrer. Chaque contrôle porte le nom JSON du réglage.
    /// </summary>
    public class SettingsForm : Form
    {
        private static readonly Color FormBg = Color.White;
        private static readonly Color TitleFg = Color.FromArgb(15, 23, 42);
        private static readonly Color MsgFg = Color.FromArgb(100, 116, 139);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private const int RowH = 34;

        /// <summary>
        /// Order matters: each entry's position is the combo index that Save maps back to this
        /// value, and the first entry is the fallback when the current value is not in the array.
        /// </summary>
        private static readonly string[] Languages = { "fr", "en" };
        private static readonly string[] Channels = { "stable", "beta" };

        private readonly AppSettings _settings = SettingsState.Current.Clone();
        /// <summary>
        /// Counts the rows added so far. Row uses it for the next y, and the constructor uses it
        /// for the footer position.
        /// </summary>
        private int _rows;

        private readonly ComboBox _language, _trigger, _channel;
        private readonly TextBox _firstName, _lastName;
        private readonly Button _clipText, _clipSum, _clipTable;

        public SettingsForm()
        {
            Text = Tr.Get("Dlg.Settings.title");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = FormBg;

            // The order of these calls is the order of the rows on screen.
            _language = Choice("language", Languages, _settings.Language);
            // Les valeurs de PdfPreviewTrigger suivent l'ordre de leurs noms : l'index choisi est la valeur.
            _trigger = Choice("pdfPreviewTrigger", Enum.GetNames(typeof(PdfPreviewTrigger)), _settings.PdfPreviewTrigger.ToString());
            _channel = Choice("updateChannel", Channels, _settings.UpdateChannel);
            _firstName = Row("userFirstName", new TextBox { Text = _settings.UserFirstName });
            _lastName = Row("userLastName", new TextBox { Text = _settings.UserLastName });
            _clipText = ColorChoice("clipColorText", _settings.ClipColorText);
            _clipSum = ColorChoice("clipColorSum", _settings.ClipColorSum);
            _clipTable = ColorChoice("clipColorTable", _settings.ClipColorTable);

            // Eight rows are added above, so footerY = 16 + 8 × 34 + 10 = 298 and the client
            // height is 344.
            int footerY = 16 + _rows * RowH + 10;
            var ok = new Button { Text = Tr.Get("Dlg.Settings.save"), Location = new Point(204, footerY), Size = new Size(110, 30), BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = Tr.Get("Dlg.Common.cancel"), Location = new Point(324, footerY), Size = new Size(90, 30), ForeColor = MsgFg, FlatStyle = FlatStyle.Flat };
            Controls.AddRange(new Control[] { ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(430, footerY + 46);

            ok.Click += (s, e) => { Save(); DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (s, e) => Close();
        }

        /// <summary>Les choix de la fenêtre dans la copie, puis application, enregistrement et ruban redessiné.</summary>
        public void Save()
        {
            // SelectedIndex is not -1 here, because Choice always sets an index of at least 0 and
            // the drop-down list style only lets the user pick another item.
            _settings.Language = Languages[_language.SelectedIndex];
            _settings.PdfPreviewTrigger = (PdfPreviewTrigger)_trigger.SelectedIndex;
            _settings.UpdateChannel = Channels[_channel.SelectedIndex];
            _settings.UserFirstName = _firstName.Text;
            _settings.UserLastName = _lastName.Text;
            // A null Tag, left when no color was chosen, is written back as null.
            _settings.ClipColorText = (string)_clipText.Tag;
            _settings.ClipColorSum = (string)_clipSum.Tag;
            _settings.ClipColorTable = (string)_clipTable.Tag;
            SettingsState.Apply(_settings);
        }

        /// <summary>Une ligne : libellé "Dlg.Settings.{name}" à gauche, contrôle nommé name à droite.</summary>
        private T Row<T>(string name, T control) where T : Control
        {
            // Post-increment puts the first row at y = 16 and the third at 16 + 2 × 34 = 84. The
            // label is shifted 4 pixels down to line up with the control.
            int y = 16 + _rows++ * RowH;
            Controls.Add(new Label { Text = Tr.Get("Dlg.Settings." + name), ForeColor = TitleFg, Location = new Point(16, y + 4), AutoSize = true });
            control.Name = name;
            control.Location = new Point(214, y);
            control.Width = 200;
            Controls.Add(control);
            return control;
        }

        /// <summary>Liste de choix ; une valeur inconnue sélectionne le premier choix (fr, stable), comme le repli du code.</summary>
        private ComboBox Choice(string name, string[] values, string current)
        {
            var box = Row(name, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            // The items are translated labels only. The values array keeps the stored values,
            // matched by position.
            foreach (string v in values) box.Items.Add(Tr.Get("Dlg.Settings." + name + "." + v));
            // A null current value also gives -1 from IndexOf, so it selects index 0.
            box.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
            return box;
        }

        /// <summary>Bouton couleur : il montre la couleur choisie (Tag = "#RRGGBB", null = couleur par défaut).</summary>
        private Button ColorChoice(string name, string hex)
        {
            var b = Row(name, new Button { FlatStyle = FlatStyle.Flat, Height = 26 });
            ShowColor(b, hex);
            b.Click += (s, e) =>
            {
                // The dialog opens on the button's color, which is the form background when no
                // color is set. Only the RGB part of the chosen color is kept: masking with
                // 0xFFFFFF drops alpha and X6 pads to six digits, so ARGB FF2563EB becomes
                // #2563EB.
                using (var dlg = new ColorDialog { Color = b.BackColor, FullOpen = true })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        ShowColor(b, "#" + (dlg.Color.ToArgb() & 0xFFFFFF).ToString("X6"));
            };
            return b;
        }

        private static void ShowColor(Button b, string hex)
        {
            b.Tag = hex;
            b.Text = hex ?? Tr.Get("Dlg.Settings.defaultColor");
            // ColorTranslator.FromHtml parses the #RRGGBB value. With no value, the button takes
            // the form background.
            b.BackColor = hex == null ? FormBg : ColorTranslator.FromHtml(hex);
        }
    }
}
