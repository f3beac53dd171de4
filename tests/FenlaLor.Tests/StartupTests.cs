/*
 * Starts the add-in in the host and checks that Globals, the settings and the two seeded shortcut
 * bindings are in place. It then checks the ribbon XML against Ribbon. Each on* or get* attribute
 * value must name a public instance method. Each button with getImage must get a Bitmap from the
 * GetImage callback.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using FenlaLor.Services;
using Xunit;

namespace FenlaLor.Tests
{
    public class StartupTests
    {
        [Fact]
        public void AddInStartsInTheHostAndBindsItsRibbonAndShortcuts()
        {
            var loader = TestHost.Start();

            Assert.Same(loader.AddIn, Globals.ThisAddIn);
            Assert.Same(loader.Excel, Globals.ThisAddIn.Application);
            Assert.NotNull(Globals.Factory);
            Assert.NotNull(SettingsState.Current);
            Assert.Equal("'ApplyInterior \"FFEE00\"'", loader.Excel.KeyBindings["^+j"]);
            Assert.Equal("MaMacro", loader.Excel.KeyBindings["^+k"]);

            // Every callback the ribbon names exists on Ribbon.
            XElement ui = XElement.Parse(loader.RibbonXml);
            // Attributes whose names start with "on" or "get" hold callback method names;
            // duplicates are dropped before checking.
            var callbacks = ui.DescendantsAndSelf().SelectMany(e => e.Attributes())
                .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get"))
                .Select(a => a.Value).Distinct().ToList();
            Assert.NotEmpty(callbacks);
            foreach (string cb in callbacks)
                Assert.NotNull(typeof(Ribbon).GetMethod(cb, BindingFlags.Public | BindingFlags.Instance));
            // Every icon the ribbon names comes from the add-in's resources.
            foreach (XElement button in ui.Descendants().Where(e => e.Attribute("getImage") != null))
                Assert.IsType<System.Drawing.Bitmap>(loader.Call("GetImage", new ExcelHost.HostRibbonControl((string)button.Attribute("id"), (string)button.Attribute("tag"), null)));
        }
    }
}
