using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelHost;
using FenlaLor.Interfaces;
using FenlaLor.Models;
using FenlaLor.Services;
using Server;
using Xunit;

namespace FenlaLor.Tests
{
    /// <summary>Login, logout and settings as the ribbon runs them, against the servers' stand-in.</summary>
    public class AccountTests
    {
        private static HostRibbonControl Control(string id) => new HostRibbonControl(id, null, null);
        private static object Call(string callback, string id) => TestHost.Start().Call(callback, Control(id));

        [Theory]
        [InlineData("ACME", "« ACME » inconnu")]
        [InlineData("  ", "manquant")]
        public void LoginIsRefusedWithTheServersMessageAndNoSession(string code, string message)
        {
            using (var d = Dialogs.Answer(DialogResult.Cancel))
            {
                Call("OnAction", "BtnLogin");
                Assert.Contains(d.Shown, s => s.StartsWith(Tr.Get("Dlg.Login.title")));
            }
            var form = new LoginForm { Code = code };
            Task<bool> login = form.SubmitAsync();
            while (!login.IsCompleted) Application.DoEvents(); // its end runs on the form's thread
            Assert.False(login.Result);
            Assert.Contains(message, form.Error);
            Assert.False(SessionState.IsLoggedIn);
            Assert.True((bool)Call("GetVisible", "BtnLogin"));
        }

        [Fact]
        public void LogoutClearsTheSessionAndTheRibbonShowsLoginAgain()
        {
            var loader = TestHost.Start();
            SessionState.Set(new SessionData { Token = "t", ExpiresAt = DateTime.UtcNow.AddHours(1) });
            string stored = (string)typeof(SessionStore).GetField("FilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            File.WriteAllText(stored, "x");
            Assert.Equal(new object[] { false, true }, new[] { Call("GetVisible", "BtnLogin"), Call("GetVisible", "BtnLogout") });

            int redraws = 0;
            Action redraw = () => redraws++;
            loader.RibbonUI.Invalidated += redraw;
            try { Call("OnAction", "BtnLogout"); }
            finally { loader.RibbonUI.Invalidated -= redraw; }

            Assert.Null(SessionState.Current);
            Assert.False(File.Exists(stored));
            Assert.Equal(1, redraws);
            Assert.Equal(new object[] { true, false }, new[] { Call("GetVisible", "BtnLogin"), Call("GetVisible", "BtnLogout") });
        }

        [Fact]
        public void SettingsAreSavedReloadedAndTheRibbonFollowsTheLanguage()
        {
            TestHost.Start();
            AppSettings before = SettingsState.Current.Clone();
            try
            {
                using (var d = Dialogs.Answer(DialogResult.Cancel))
                {
                    Call("OnAction", "BtnSettings");
                    Assert.Contains(d.Shown, s => s.StartsWith(Tr.Get("Dlg.Settings.title")));
                }
                var form = new SettingsForm();
                ((ComboBox)form.Controls["language"]).SelectedIndex = 1;
                ((ComboBox)form.Controls["updateChannel"]).SelectedIndex = 1;
                form.Controls["userFirstName"].Text = "Anne";
                form.Save();

                AppSettings saved = SettingsStore.Load();
                Assert.Equal(("en", "beta", "Anne", PdfPreviewTrigger.ViaPreviewButton), (saved.Language, saved.UpdateChannel, saved.UserFirstName, saved.PdfPreviewTrigger));
                Assert.Equal("Settings", Call("GetLabel", "BtnSettings"));
            }
            finally { SettingsState.Apply(before); }
            Assert.Equal("Paramètres", Call("GetLabel", "BtnSettings"));
        }

        /// <summary>LicensingClient: 5xx retried with backoff (3 attempts), 4xx final, its body's code or http_{status}.</summary>
        [Theory]
        [InlineData(new[] { 503, 503, 503 }, "server_error", 503)]
        [InlineData(new[] { 502, 401 }, "refused", 401)]
        [InlineData(new[] { 429 }, "http_429", 429)]
        public async Task LoginRetriesServerErrorsOnly(int[] replies, string errorCode, int lastStatus)
        {
            var script = new Queue<int>(replies);
            TestHost.Server.Map("POST", "/api/v1/login", ctx =>
            {
                int status = script.Dequeue();
                ServerHost.Send(ctx.Response, status, "application/json", Encoding.UTF8.GetBytes(status == 401 ? "{\"code\":\"refused\",\"message\":\"Refusé\"}" : "<html/>"));
            });
            try
            {
                LoginResult r = await LicensingClient.LoginAsync("ACME", "fp");
                Assert.Equal((false, errorCode, lastStatus, 0), (r.Success, r.ErrorCode, r.HttpStatus, script.Count));
            }
            finally { LicensingRoutes.Map(TestHost.Server); }
        }
    }
}
