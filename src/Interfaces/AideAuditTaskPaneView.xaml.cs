using System.Windows;
using System.Windows.Controls;
using FenlaLor.Fonctions.MainTools;
using FenlaLor.Services;

namespace FenlaLor.Interfaces
{
    /// <summary>Volet Aide &amp; Audit : l'aide des audits et leurs boutons, lancés comme depuis le ruban.</summary>
    public partial class AideAuditTaskPaneView : UserControl
    {
        public AideAuditTaskPaneView()
        {
            InitializeComponent();
            TitleText.Text = Tr.Get("Pane.AideAudit.title");
            HelpText.Text = Tr.Get("Pane.Help.audit");
            AuditBtn.Content = Tr.Get("Ribbon.BtnAudit");
            MagicNumbersBtn.Content = Tr.Get("Ribbon.BtnMagicNumbers");
        }

        // Un ExcelFunctions par clic : il capture la sélection à sa construction.
        private void OnAudit(object sender, RoutedEventArgs e) => new ExcelFunctions().AuditFormule();

        private void OnMagicNumbers(object sender, RoutedEventArgs e) => new ExcelFunctions().DetectMagicNumbers();
    }
}
