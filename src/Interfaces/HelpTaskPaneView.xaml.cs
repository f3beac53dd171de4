/*
 * Fills the help pane in code: a bold translated title, then four wrapped paragraphs, each the
 * translation of one key, stacked into the Sections panel that the XAML declares.
 */
using System.Windows;
using System.Windows.Controls;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>Volet d'aide : un paragraphe par famille d'outils du ruban.</summary>
    public partial class HelpTaskPaneView : UserControl
    {
        public HelpTaskPaneView()
        {
            InitializeComponent();

            Sections.Children.Add(new TextBlock { Text = Tr.Get("Pane.Help.title"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            // The order of this array is the order of the paragraphs on screen.
            foreach (string key in new[] { "Pane.Help.cellTools", "Pane.Help.audit", "Pane.Help.pdf", "Pane.Help.more" })
                Sections.Children.Add(new TextBlock { Text = Tr.Get(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        }
    }
}
