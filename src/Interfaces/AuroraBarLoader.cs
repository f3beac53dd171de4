/*
 * Loading panel built in code, with a label, a status line, a 0–100 progress bar and a cancel
 * button stacked vertically. The button only raises CancelRequested, so subscribers decide what
 * cancelling does.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Barre de chargement des traitements longs : libellé, état, progression (0 à 100) et un
    /// bouton d'annulation, masqué tant qu'EnableCancel n'est pas appelé, qui lève CancelRequested.
    /// </summary>
    public class AuroraBarLoader : UserControl
    {
        private readonly TextBlock _label = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        private readonly ProgressBar _bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8 };
        /// <summary>
        /// Collapsed, not Hidden, so the button takes no space until EnableCancel shows it.
        /// </summary>
        private readonly Button _cancel = new Button { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 10, 0, 0) };

        public event EventHandler CancelRequested;

        public AuroraBarLoader()
        {
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(_label);
            panel.Children.Add(_status);
            panel.Children.Add(_bar);
            panel.Children.Add(_cancel);
            Content = panel;
            // The null check makes a click with no subscriber do nothing.
            _cancel.Click += (s, e) => CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        public void SetLabel(string text) => _label.Text = text;

        public void SetStatus(string text) => _status.Text = text;

        /// <summary>
        /// The ProgressBar coerces values outside Minimum..Maximum, so 150 shows a full bar and -5
        /// an empty one.
        /// </summary>
        public void SetProgress(double percent) => _bar.Value = percent;

        /// <summary>Affiche le bouton d'annulation avec le texte donné.</summary>
        public void EnableCancel(string text)
        {
            _cancel.Content = text;
            _cancel.Visibility = Visibility.Visible;
        }
    }
}
