/*
 * Tests the user shortcut file through the manager form, the index form, JsonReader, JsonEdit and
 * Shortcuts. Shortcuts turns each entry into an OnKey procedure string kept in the host's
 * KeyBindings. Every test starts from the file TestHost.Start writes: ^+J colours the interior
 * #FFEE00 and ^+K runs MaMacro. Dispose writes that text back, makes the reader reload and rebinds
 * all keys. It also closes the shortcut forms, so each test sees the same starting bindings.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenlaLor.Fonctions.JSON;
using FenlaLor.Fonctions.Shortcuts;
using FenlaLor.Interfaces;
using FenlaLor.Services;
using ExcelHost;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>User shortcuts: the manager, their OnKey bindings run by the host, and the index.
    /// Each test puts the user's shortcut file back as TestHost.Start wrote it.</summary>
    public class ShortcutTests : IDisposable
    {
        private readonly AddInLoader _host = TestHost.Start();
        /// <summary>
        /// Taken when xUnit builds the instance for each test, before the test changes the file.
        /// </summary>
        private readonly string _saved = File.ReadAllText(TestHost.ShortcutsFile);

        public void Dispose()
        {
            File.WriteAllText(TestHost.ShortcutsFile, _saved);
            // Invalidate is needed so the next read reloads the restored file rather than what the
            // test left.
            JsonReader.Invalidate();
            Shortcuts.RebindAll();
            // The forms are listed before closing, since closing changes Application.OpenForms.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f is ShortcutManagerForm || f is ShortcutIndexForm).ToList()) f.Close();
        }

        private static T Open<T>(string button) where T : Form
        {
            TestHost.Start().Call("OnAction", new HostRibbonControl(button, null, null));
            return Application.OpenForms.OfType<T>().Single();
        }

        /// <summary>
        /// Excel colours are OLE integers, in blue-green-red order, so expected values go through
        /// ColorTranslator.ToOle.
        /// </summary>
        private static int Ole(string html) => System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml(html));

        [Fact]
        public void ManagerAddsABindingThatColoursTheSelectionThenDeletesIt()
        {
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "1" });
            ws.Range["A1"].Select();
            var manager = Open<ShortcutManagerForm>("BtnShortcutManager");
            manager.Combinaison = "^+M";
            // Genre 2 gives a font-colour binding, as the procedure checked below shows.
            manager.Genre = 2;
            manager.Valeur = "#ff0000";
            manager.PickColor(); // WPF picker cannot open under Mono: the typed colour stays
            Assert.True(manager.Add());

            // Lookup takes lowercase keys, and the colour is stored upper-cased.
            Assert.Equal("#FF0000", JsonReader.FindByKeys("^+m").Color);
            string proc = TestHost.Excel.KeyBindings["^+m"];
            Assert.Equal("'ApplyFont \"FF0000\"'", proc);
            // Runs the bound procedure as the key press would, on the selected A1.
            _host.RunKeyProcedure(proc);
            // Font.Color comes back as a double and is compared as an int.
            Assert.Equal(Ole("#FF0000"), (int)(double)ws.Range["A1"].Font.Color);

            // The seeded ^+j binding still works next to the new one.
            _host.RunKeyProcedure(TestHost.Excel.KeyBindings["^+j"]);
            Assert.Equal(Ole("#FFEE00"), (int)(double)ws.Range["A1"].Interior.Color);

            manager.DeleteShortcut("^+M");
            Assert.Null(JsonReader.FindByKeys("^+m"));
            // Deleting removes only its own binding; ^+j stays bound.
            Assert.False(TestHost.Excel.KeyBindings.ContainsKey("^+m"));
            Assert.True(TestHost.Excel.KeyBindings.ContainsKey("^+j"));
        }

        [Theory]
        [InlineData("^C", 1, "#FFEE00", "Dlg.Shortcuts.reserved", "^C")]
        [InlineData("^+j", 0, "AutreMacro", "Dlg.Shortcuts.duplicate", "^+j")] // case ignored
        [InlineData("^+q", 1, "#12345", "Dlg.Shortcuts.badColor", "#12345")]
        public void ManagerRefusesWithAMessage(string keys, int genre, string value, string message, string arg)
        {
            var manager = Open<ShortcutManagerForm>("BtnShortcutManager");
            manager.Combinaison = keys;
            manager.Genre = genre;
            manager.Valeur = value;
            using (var d = Dialogs.Answer(DialogResult.OK))
            {
                Assert.False(manager.Add());
                Assert.Contains(d.Shown, s => s.Contains(Tr.Get(message, arg)));
            }
            // A refused add leaves the file byte for byte as saved.
            Assert.Equal(_saved, File.ReadAllText(TestHost.ShortcutsFile));
        }

        [Fact]
        public void IndexListsTheCatalogueWithTranslatedTypes()
        {
            var index = Open<ShortcutIndexForm>("BtnShortcutIndex");
            // The index is the form's only ListView, with one row per catalogue entry.
            var rows = index.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().ToList();
            var catalogue = ShortcutCatalog.Load();
            Assert.NotEmpty(catalogue);
            Assert.Equal(catalogue.Count, rows.Count);
            // Each entry's Type is the translation of its Catalog.<id>.type key.
            Assert.All(catalogue, s => Assert.Equal(Tr.Get("Catalog." + s.Id + ".type"), s.Type));
            Assert.All(rows, r => Assert.All(r.SubItems.Cast<ListViewItem.ListViewSubItem>(), c => Assert.False(string.IsNullOrWhiteSpace(c.Text))));
        }

        [Theory]
        [InlineData(null, 0)]               // missing file
        [InlineData("{ pas du json", 0)]    // bad JSON
        [InlineData("null", 0)]
        [InlineData("[{\"type\":\"POL\",\"keys\":\"^+B\",\"color\":\"#00ff00\"}]", 1)]
        public void ReaderTurnsAnyFileIntoAList(string content, int count)
        {
            // Deleting the file covers the missing-file case.
            if (content == null) File.Delete(TestHost.ShortcutsFile);
            else File.WriteAllText(TestHost.ShortcutsFile, content);
            JsonReader.Invalidate();
            Assert.Equal(count, JsonReader.Reader.Read().Count);
            Shortcuts.RebindAll();
            Assert.Equal(count == 1, TestHost.Excel.KeyBindings.ContainsKey("^+b"));
        }

        [Theory]
        [InlineData("INT", "#00ff7f", "'ApplyInterior \"00FF7F\"'")]
        [InlineData("pol", "ABCDEF", "'ApplyFont \"ABCDEF\"'")]
        [InlineData("INT", "#FFF", null)]   // not six characters: not bound
        [InlineData("MaMacro", null, "MaMacro")]
        public void ColoursAreNormalisedIntoTheBoundProcedure(string type, string color, string procedure)
        {
            Assert.Equal(procedure, Shortcuts.BuildOnKeyProcedure(new JsonReader.ShortCut { Type = type, Keys = "^+x", Color = color }));
        }

        [Fact]
        public void DeleteRemovesEveryEntryOfTheKeysWhateverTheirCase()
        {
            // Together with the seeded two entries; the entry with an empty type is not added.
            JsonEdit.JsonAdd("MaMacro", "^+k", null);
            JsonEdit.JsonAdd("", "^+w", null); // empty type: ignored
            Assert.Equal(3, JsonReader.GetAll().Count);
            // Delete ignores case, so "^+K" removes the seeded "^+K" entry, leaving only "^+J".
            JsonEdit.JsonDelete("^+K");
            Assert.Equal(new[] { "^+J" }, JsonReader.GetAll().Select(s => s.Keys));
        }
    }
}
