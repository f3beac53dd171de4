/*
 * Hosts a WPF HelpTaskPaneView inside a WinForms user control through an ElementHost that fills
 * the control and resizes with it.
 */
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using FenlaLor.Interfaces;

namespace FenlaLor.TaskPanes
{
    public sealed class HelpTaskPaneHost : UserControl
    {
        public HelpTaskPaneHost()
        {
            var host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = new HelpTaskPaneView()
            };
            Controls.Add(host);
        }
    }
}
