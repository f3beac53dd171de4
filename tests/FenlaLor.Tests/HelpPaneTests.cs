using System;
using ExcelHost;
using Xunit;

namespace FenlaLor.Tests
{
    /// <summary>The help panes' ribbon buttons. WPF does not load under Mono: the click reaches the pane's host,
    /// whose ElementHost fails to load, and the host reports the callback's exception.</summary>
    public class HelpPaneTests
    {
        [Theory]
        [InlineData("BtnHelp")]
        [InlineData("BtnAideAudit")]
        public void ButtonReachesItsPaneHost(string id)
        {
            var ex = Assert.ThrowsAny<Exception>(() => TestHost.Start().Call("OnAction", new HostRibbonControl(id, null, null)));
            Assert.Contains("WindowsFormsIntegration", ex.Message);
        }
    }
}
