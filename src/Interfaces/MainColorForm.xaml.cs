/*
 * Shows a color picker window that stores the chosen color as an "#RRGGBB" string in a static
 * field and then closes, so the caller reads the result after the window is gone.
 */
using System.Windows;
using System.Windows.Input;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>
    /// Logique d'interaction pour MainColorForm.xaml
    /// </summary>
    public partial class MainColorForm : Window
    {
        public MainColorForm()
        {
            InitializeComponent();
            // Runs after InitializeComponent, because the named labels and button exist only once
            // the XAML is loaded.
            LocalizeStrings();
        }
        private void LocalizeStrings()
        {
            Title                = Tr.Get("Dlg.MainColor.title");
            ThemeColorsLabel.Content   = Tr.Get("Dlg.MainColor.themeColors");
            StandardColorsLabel.Content = Tr.Get("Dlg.MainColor.standardColors");
            NoFillLabel.Content        = Tr.Get("Dlg.MainColor.noFill");
            MoreColorsButton.Content   = Tr.Get("Dlg.MainColor.moreColors");
        }


        /// <summary>
        /// Shared across all instances and never reset here, so it keeps the previous value when no
        /// new color is chosen.
        /// </summary>
        public static string HtmlSelection;

        private void ColorClick(object sender, RoutedEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border?.Background is System.Windows.Media.SolidColorBrush brush)
            {
                // Alpha is dropped; for example, R=255, G=128, B=0 gives "#FF8000".
                HtmlSelection = $"#{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}";
            }
            // Closes even when the sender has no solid brush, leaving HtmlSelection unchanged.
            Close();
        }

        private void MoreColorsButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.ColorDialog())
            {
                dlg.FullOpen = true;
                // If the dialog is cancelled, this window stays open.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = dlg.Color;
                    HtmlSelection = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    Close();
                }
            }
        }

        private void NoFill_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // "No fill" is stored as plain white rather than a separate value.
            HtmlSelection = "#FFFFFF";
            Close();
        }
    }
}
