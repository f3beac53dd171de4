using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenlaLor.Models;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Connexion par code entreprise (bouton Connexion du ruban). La fenêtre reste ouverte sur un refus,
    /// avec le message du serveur, et se ferme une fois la session enregistrée.
    /// </summary>
    public class LoginForm : Form
    {
        private static readonly Color FormBg = Color.White;
        private static readonly Color TitleFg = Color.FromArgb(15, 23, 42);
        private static readonly Color MsgFg = Color.FromArgb(100, 116, 139);
        private static readonly Color Accent = Color.FromArgb(37, 99, 235);
        private static readonly Color ErrorFg = Color.FromArgb(225, 29, 72);

        private readonly TextBox _code = new TextBox();
        private readonly Label _error = new Label();

        public LoginForm()
        {
            Text = Tr.Get("Dlg.Login.title");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = FormBg;
            ClientSize = new Size(380, 170);

            var prompt = new Label { Text = Tr.Get("Dlg.Login.prompt"), ForeColor = TitleFg, Location = new Point(16, 14), AutoSize = true };
            _code.Location = new Point(16, 40);
            _code.Width = 348;
            _error.Location = new Point(16, 70);
            _error.AutoSize = true;
            _error.MaximumSize = new Size(348, 0);
            _error.ForeColor = ErrorFg;
            var ok = new Button { Text = Tr.Get("Dlg.Login.submit"), Location = new Point(154, 126), Size = new Size(110, 30), BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = Tr.Get("Dlg.Common.cancel"), Location = new Point(274, 126), Size = new Size(90, 30), ForeColor = MsgFg, FlatStyle = FlatStyle.Flat };
            Controls.AddRange(new Control[] { prompt, _code, _error, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;

            ok.Click += async (s, e) =>
            {
                ok.Enabled = false;
                if (await SubmitAsync()) { DialogResult = DialogResult.OK; Close(); }
                else ok.Enabled = true;
            };
            cancel.Click += (s, e) => Close();
        }

        public string Code { get => _code.Text; set => _code.Text = value; }
        public string Error => _error.Text;

        /// <summary>
        /// Envoie le code au serveur de licences. Accordée : la session est posée et enregistrée.
        /// Refusée : le message du serveur s'affiche et aucune session n'est posée.
        /// </summary>
        public async Task<bool> SubmitAsync()
        {
            _error.Text = "";
            string code = _code.Text.Trim();
            LoginResult result = await LicensingClient.LoginAsync(code, MachineFingerprintProvider.Get());
            // Un 2xx sans corps laisse Response à null : aucune session à construire.
            if (!result.Success || result.Response == null)
            {
                Logger.Warn("LoginForm: connexion refusée (" + result.ErrorCode + ", HTTP " + result.HttpStatus + ")");
                _error.Text = result.ErrorMessage ?? Tr.Get("Dlg.Login.failed");
                return false;
            }

            LoginResponse r = result.Response;
            var session = new SessionData
            {
                Token = r.Token,
                ExpiresAt = r.ExpiresAt,
                EnterpriseName = r.EnterpriseName,
                EnterpriseCode = code,
                Branding = r.Branding
            };
            SessionState.Set(session);
            // Session gardée en mémoire même si l'écriture échoue : elle sera simplement à refaire au prochain démarrage.
            try { SessionStore.Save(session); }
            catch (Exception ex) { Logger.Error("LoginForm: session non enregistrée", ex); }
            return true;
        }
    }
}
