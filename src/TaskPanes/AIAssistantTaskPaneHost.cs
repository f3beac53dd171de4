using System;
using System.Windows.Forms;
namespace FenlaLor.TaskPanes
{
    public sealed class AIAssistantTaskPaneHost : UserControl
    {
        public event EventHandler<bool> AlwaysOnTopToggled;
        public void SetFloatingChrome(bool floating) { }
    }
}
