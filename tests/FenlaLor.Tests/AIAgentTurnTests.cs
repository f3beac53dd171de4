using System;
using System.Linq;
using System.Threading.Tasks;
using FenlaLor.Fonctions.AI;
using FenlaLor.Models;
using FenlaLor.Services;
using FenlaLor.TaskPanes;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Tests
{
    /// <summary>A turn of the assistant sent from its pane, against the model stand-in of the server.</summary>
    public class AIAgentTurnTests
    {
        private static void Run(Task t)
        {
            while (!t.IsCompleted) System.Windows.Forms.Application.DoEvents();
            t.GetAwaiter().GetResult();
        }

        [Fact]
        public void ATurnRunsTheReadToolsItAsksForAndEndsWithTheirResults()
        {
            TestHost.Start();
            Excel.Worksheet ws = TestHost.NewSheet(new object[] { "Loyer", "1250" }, new object[] { "Assurance", "300" });
            AIAssistantTaskPaneHost pane = Globals.ThisAddIn.ShowAIAssistant();
            SessionState.Set(new SessionData { Token = "jeton", ExpiresAt = DateTime.UtcNow.AddHours(1) });
            try
            {
                Run(pane.SendAsync("Lis ceci\nread_range {\"sheet\":\"" + ws.Name + "\",\"range\":\"A1:B2\"}\nsearch_workbook {\"query\":\"assurance\"}"));
            }
            finally { SessionState.Clear(); }

            Assert.Contains("→ read_range", pane.Transcript);
            Assert.Contains("→ search_workbook", pane.Transcript);
            Assert.Contains("Résultats des outils :", pane.Transcript);
            Assert.Contains("1250", pane.Transcript.Split('\n').Last(l => l.Contains("read_range :")));
            Assert.Contains("\"address\":\"A2\"", pane.Transcript);
            Assert.Equal(2, pane.Service.History.Count);
            Assert.True(pane.Service.LastUsage.InputTokens > 0);
        }

        [Fact]
        public void WithoutASessionThePaneShowsTheLoginMessage()
        {
            TestHost.Start();
            AIAssistantTaskPaneHost pane = Globals.ThisAddIn.ShowAIAssistant();
            SessionState.Clear();
            Run(pane.SendAsync("Bonjour"));
            Assert.EndsWith(Tr.Get("Pane.AI.loginRequired") + "\n", pane.Transcript.Replace("\r", ""));
        }

        [Theory]
        [InlineData(429, "Limite d'utilisation atteinte")]
        [InlineData(403, "abonnement inactif")]
        [InlineData(503, "HTTP 503")]
        public void ServerErrorsEndTheTurnWithTheirMessage(int status, string message)
        {
            TestHost.Start();
            var service = new AgentService(TestHost.Excel);
            string error = null;
            service.Event += e => { if (e.Kind == "error") error = e.Text; };
            TestHost.Server.Map("POST", "/api/v1/ai-agent-turn", ctx => Server.ServerHost.Json(ctx.Response, status, new { code = "x", message = "abonnement inactif" }));
            SessionState.Set(new SessionData { Token = "jeton", ExpiresAt = DateTime.UtcNow.AddHours(1) });
            try
            {
                Assert.Null(service.RunTurnAsync("Bonjour", default).GetAwaiter().GetResult());
            }
            finally
            {
                SessionState.Clear();
                Server.AgentRoutes.Map(TestHost.Server);
            }
            Assert.Contains(message, error);
        }
    }
}
