/*
 * Moves an existing PdfTaskPaneHost into its own resizable window instead of building a new one.
 * The constructor docks the host, sets floating chrome, mirrors its always-on-top toggle onto
 * TopMost, and calls PrefillSearchFromActiveCell once the window is first shown. While closing,
 * the host's current PDF id is copied into LastPdfId so callers can still read it after the form
 * closes. CloseWithoutRedock closes with SuppressRedock already set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenlaLor.TaskPanes
{
    public sealed class PdfPreviewForm : Form
    {
        public PdfTaskPaneHost Host { get; }
        public string LastPdfId { get; private set; }
        public bool SuppressRedock { get; private set; }

        public PdfPreviewForm(PdfTaskPaneHost host)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
            Text = "Aperçu des PDF — Lanbevan";

            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(900, 1000);
            MinimumSize = new Size(420, 320);
            ShowInTaskbar = true;
            ShowIcon = false;

            host.Dock = DockStyle.Fill;
            Controls.Add(host);
            host.SetFloatingChrome(true);

            // Unsubscribed once the form is closed, so the host keeps no reference to the closed
            // form.
            EventHandler<bool> onTop = (s, on) =>
            {
                try
                {
                    TopMost = on;
                }
                catch { /* Ignora. */ }
            };
            host.AlwaysOnTopToggled += onTop;
            FormClosed += (s, e) => host.AlwaysOnTopToggled -= onTop;

            FormClosing += PdfPreviewForm_FormClosing;

            // Shown fires only the first time the window is displayed, so the prefill runs once,
            // with the host already on screen.
            Shown += (s, e) =>
            {
                try { Host.PrefillSearchFromActiveCell(); }
                catch { /* Ignora. */ }
            };
        }

        private void PdfPreviewForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Conserve l'ID actif au moment de la fermeture.
            try
            {
                // A null Host, or a getter that throws, leaves LastPdfId null.
                LastPdfId = Host?.CurrentPdfId;
            }
            catch
            {
                LastPdfId = null;
            }
        }

        public void CloseWithoutRedock()
        {
            SuppressRedock = true;
            try { Close(); } catch { /* Ignore. */ }
        }
    }
}
