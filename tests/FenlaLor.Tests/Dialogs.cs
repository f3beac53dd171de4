/*
 * Closes the modal windows a test opens, in the order they appear, by setting each one's
 * DialogResult from a queue of answers given up front. A WinForms timer checks the open forms; its
 * ticks run on the UI thread while a modal loop pumps messages, so a blocked ShowDialog can still
 * be answered. Each answered window's title and all nested control texts are recorded for
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace FenlaLor.Tests
{
    /// <summary>
    /// Answers the modal dialogs a job opens, in order, so no test blocks on one. Records the
    /// texts each dialog showed.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly Queue<DialogResult> _answers;
        /// <summary>
        /// 30 ms between checks of the open forms.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 30 };
        public List<string> Shown { get; } = new List<string>();

        private Dialogs(DialogResult[] answers)
        {
            _answers = new Queue<DialogResult>(answers);
            _timer.Tick += (s, e) =>
            {
                // Copies the list first, since closing a form changes Application.OpenForms during
                // the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Skips forms already answered; once the queue is empty, later dialogs stay
                    // open.
                    if (!f.Modal || !f.Visible || _answers.Count == 0 || f.DialogResult != DialogResult.None) continue;
                    Shown.Add(f.Text + " " + string.Join(" ", AllTexts(f)));
                    // Setting DialogResult on a modal form closes it and ends its ShowDialog.
                    f.DialogResult = _answers.Dequeue();
                }
            };
            _timer.Start();
        }

        public static Dialogs Answer(params DialogResult[] answers) => new Dialogs(answers);

        private static IEnumerable<string> AllTexts(Control c)
        {
            foreach (Control child in c.Controls)
            {
                if (!string.IsNullOrEmpty(child.Text)) yield return child.Text;
                foreach (string t in AllTexts(child)) yield return t;
            }
        }

        /// <summary>
        /// Answers not used are dropped.
        /// </summary>
        public void Dispose() { _timer.Stop(); _timer.Dispose(); }
    }
}
