using System.Windows.Forms;
using System.Windows.Forms.Integration;
using FenlaLor.Interfaces;

namespace FenlaLor.TaskPanes
{
    /// <summary>
    /// UserControl hôte du volet Aide & Audit : la vue WPF est intégrée via un ElementHost.
    /// </summary>
    public sealed class AideAuditTaskPaneHost : UserControl
    {
        public AideAuditTaskPaneHost()
        {
            // The WPF view fills the whole WinForms host through the ElementHost.
            var host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new AideAuditTaskPaneView()
            };

            Controls.Add(host);
        }
    }
}
