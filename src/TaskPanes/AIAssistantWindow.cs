/*
 * Moves an existing AI assistant host control into a resizable top-level window rather than
 * creating a new one, so its state survives moving between window and panel. The constructor docks
 * the host, switches it to floating chrome and mirrors its always-on-top event onto TopMost. On a
 * close that is not cancelled, the handler is detached and the host is taken out of Controls so it
 * can be reparented. CloseWithoutRedock closes with SuppressRedock already set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FenlaLor.Services;

namespace FenlaLor.TaskPanes
{
    /// <summary>
    /// Fenêtre flottante "always-on-top" qui héberge l'AI Assistant. Le host est
    /// passé en paramètre du constructeur — pas de recréation, donc la
    /// conversation reste intacte après un aller-retour floater <-> panel.
    /// </summary>
    public sealed class AIAssistantWindow : Form
    {
        public AIAssistantTaskPaneHost Host { get; }
        public bool SuppressRedock { get; private set; }

        public AIAssistantWindow(AIAssistantTaskPaneHost host)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));

            Text = Tr.Get("Pane.AI.window.title");
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(620, 900);
            MinimumSize = new Size(380, 320);
            ShowInTaskbar = true;
            ShowIcon = false;

            host.Dock = DockStyle.Fill;
            Controls.Add(host);
            host.SetFloatingChrome(true);
            host.AlwaysOnTopToggled += Host_AlwaysOnTopToggled;
        }

        private void Host_AlwaysOnTopToggled(object sender, bool on)
        {
            try { TopMost = on; } catch { /* Ignore. */ }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Another FormClosing handler may have cancelled the close, and the host must then
            // stay attached and subscribed.
            if (e.Cancel) return;
            try { Host.AlwaysOnTopToggled -= Host_AlwaysOnTopToggled; } catch { /* Ignore. */ }
            try
            {
                if (Controls.Contains(Host))
                {
                    // Disposing a form disposes its child controls, so removing the host here
                    // keeps it usable after the window is gone.
                    Controls.Remove(Host);
                }
            }
            catch { /* Ignore. */ }
        }

        public void CloseWithoutRedock()
        {
            // The flag is set before Close so it is already true while the closing events run.
            SuppressRedock = true;
            try { Close(); } catch { /* Ignore. */ }
        }
    }
}
