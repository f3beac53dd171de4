using System;
using ExcelHost;
using Xunit;

namespace FenlaLor.Tests
{
    /// <summary>The ribbon buttons of WPF windows and panes. WPF does not load under Mono: the click reaches the
    /// window or the pane's host, which fails to load, and the host reports the callback's exception.</summary>
    public class HelpPaneTests
    {
        [Theory]
        [InlineData("BtnHelp", "WindowsFormsIntegration")]
        [InlineData("BtnAideAudit", "WindowsFormsIntegration")]
        [InlineData("BtnFichiersLies", "PresentationFramework")]
        public void ButtonReachesItsWpfWindowOrPane(string id, string wpfAssembly)
        {
            var ex = Assert.ThrowsAny<Exception>(() => TestHost.Start().Call("OnAction", new HostRibbonControl(id, null, null)));
            Assert.Contains(wpfAssembly, ex.Message);
        }
    }
}
