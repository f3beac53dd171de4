/*
 * Runs one assistant turn against the workbook as a bounded series of legs that share the request
 * object, the running token totals and the tool transcript. Tool calls within a leg run strictly
 * in order, so approval, undo capture and dispatch happen one call at a time, and the next leg is
 * sent only when all results exist. Chat history, last turn id, usage and both undo journals
 * persist between turns, and UndoLastTurn reads the journals back by that turn id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenlaLor.Fonctions.Undo;
using FenlaLor.Models;
using FenlaLor.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace FenlaLor.Fonctions.AI
{
    internal enum ApprovalDecision { Apply, ApplyAllTurn, Refuse }

    /// <summary>
    /// Boucle d'un tour de l'assistant : chaque jambe envoie le prompt, l'historique, le contexte du
    /// classeur et les échanges d'outils déjà faits ; les appels d'outils renvoyés passent un par un
    /// par l'approbation (outils d'écriture), le journal d'annulation puis AIToolDispatcher, et leurs
    /// résultats repartent dans la jambe suivante, jusqu'à la fin du tour ou une erreur.
    /// </summary>
    internal sealed class AgentService
    {
        /// <summary>
        /// After twelve tool-using legs without a final answer, the turn ends with an error and
        /// History is left unchanged.
        /// </summary>
        private const int MaxLegs = 12;
        private readonly Excel.Application _app;

        public AgentService(Excel.Application app) { _app = app; }

        public AIApprovalService Approvals { get; } = new AIApprovalService();
        public AIUndoJournal UndoJournal { get; } = new AIUndoJournal();
        public AIVbaUndoJournal VbaUndoJournal { get; } = new AIVbaUndoJournal();
        public List<ChatTurn> History { get; } = new List<ChatTurn>();
        /// <summary>null = conversation libre ; "code" ajoute l'inventaire VBA au contexte.</summary>
        public string Mode { get; set; }
        /// <summary>Projet dont la mémoire accompagne le tour (null en session libre).</summary>
        public string ActiveProjectId { get; set; }
        public TurnUsage LastUsage { get; private set; }
        public string LastTurnId { get; private set; }

        /// <summary>Texte de l'assistant, étape d'outil, carte d'approbation, usage, erreur, fin.</summary>
        public event Action<AgentTurnEvent> Event;

        private void Raise(string kind, string text = null, ToolCall call = null)
            => Event?.Invoke(new AgentTurnEvent { Kind = kind, Text = text, Call = call });

        /// <summary>Un tour complet ; renvoie le texte final, ou null en cas d'erreur (déjà signalée par l'événement "error").</summary>
        public async Task<string> RunTurnAsync(string prompt, CancellationToken ct)
        {
            string turnId = Guid.NewGuid().ToString("N");
            LastTurnId = turnId;
            Approvals.ResetTurn();
            var usage = new TurnUsage();
            var transcript = new List<ToolExchange>();
            // Built once per turn: History is copied, so the pair appended at the end of this turn
            // is not sent with it, and workbook context is serialized only here, not refreshed
            // after tool writes.
            var request = new AgentTurnRequest
            {
                TurnId = turnId,
                Prompt = prompt,
                Mode = Mode,
                History = History.Count == 0 ? null : new List<ChatTurn>(History),
                Context = AIContextSerializer.Serialize(_app),
                VbaContext = Mode == "code" ? AIVbaExplorer.BuildInventory(_app) : null,
                HasProject = ActiveProjectId != null,
                ProjectMemory = AIProjectStore.ReadMemory(ActiveProjectId),
            };

            for (int leg = 0; leg < MaxLegs; leg++)
            {
                request.Transcript = transcript.Count == 0 ? null : transcript;
                request.TurnUsage = usage;
                AgentLegResult r = await AgentClient.SendLegAsync(request, SessionState.Current?.Token, ct).ConfigureAwait(true);
                if (!r.Success)
                {
                    Raise("error", r.ErrorMessage);
                    return null;
                }
                // A fresh object carries the running sum, with missing leg usage counted as zero;
                // e.g. 1200/300 plus a leg of 800/150 gives 2000/450.
                usage = new TurnUsage { InputTokens = usage.InputTokens + (r.TurnUsage?.InputTokens ?? 0), OutputTokens = usage.OutputTokens + (r.TurnUsage?.OutputTokens ?? 0) };
                LastUsage = usage;
                Raise("usage", usage.InputTokens + " / " + usage.OutputTokens);
                // Only blocks typed text are joined. Other blocks are skipped, and empty or null
                // content yields an empty string, which suppresses the text event.
                string text = string.Join("\n", (r.AssistantContent ?? new JArray()).OfType<JObject>()
                    .Where(b => (string)b["type"] == "text").Select(b => (string)b["text"]));
                if (text.Length > 0) Raise("text", text);

                // The turn ends whenever the stop reason is not tool_use, even if calls were
                // returned.
                if (r.Calls == null || r.Calls.Count == 0 || r.StopReason != "tool_use")
                {
                    // History grows only on a finished turn and keeps the original prompt with the
                    // final leg's text, not intermediate text or tool exchanges.
                    History.Add(new ChatTurn { Role = "user", Content = prompt });
                    History.Add(new ChatTurn { Role = "assistant", Content = text });
                    Raise("done", text);
                    return text;
                }

                var results = new List<ToolResult>();
                foreach (ToolCall call in r.Calls)
                {
                    // Cancellation is checked between calls. Results already gathered in this leg
                    // are lost with the exception, and their workbook writes are not rolled back
                    // here.
                    ct.ThrowIfCancellationRequested();
                    results.Add(await RunToolAsync(call, turnId, ct).ConfigureAwait(true));
                }
                // The assistant content is kept with its calls so a later leg can resend those
                // blocks alongside the matching results.
                transcript.Add(new ToolExchange { Calls = r.Calls, Results = results, AssistantContent = r.AssistantContent });
            }
            Raise("error", "Tour interrompu : trop d'étapes d'outils.");
            return null;
        }

        /// <summary>Approbation (outils d'écriture), capture d'annulation, puis exécution.</summary>
        private async Task<ToolResult> RunToolAsync(ToolCall call, string turnId, CancellationToken ct)
        {
            Raise("tool", call.Tool, call);
            if (Approvals.RequiresApproval(call, turnId))
            {
                Raise("approval", call.Tool, call);
                if (await Approvals.WaitDecisionAsync(call.Id, turnId, ct).ConfigureAwait(true) == ApprovalDecision.Refuse)
                {
                    // A refusal is not an exception: it becomes an error result sent back on the
                    // next leg, and no undo snapshot is taken.
                    var refused = new ToolResult { Id = call.Id, Error = "refusé par l'utilisateur" };
                    Raise("result", refused.Error, call);
                    return refused;
                }
            }
            // Snapshots are taken after approval and before dispatch, so only approved writes are
            // journaled under this turn id. One tool may be captured by both journals.
            if (AIUndoJournal.IsSnapshotable(call.Tool)) UndoJournal.CaptureBeforeWrite(_app, call, turnId, call.Tool);
            if (AIVbaUndoJournal.IsSnapshotable(call.Tool)) VbaUndoJournal.CaptureBeforeWrite(_app, call, turnId, call.Tool);
            ToolResult result = AIToolDispatcher.DispatchOne(_app, call, ActiveProjectId);
            Raise("result", result.Error ?? result.Result?.ToString(Formatting.None), call);
            return result;
        }

        /// <summary>Annule les écritures du dernier tour (cellules puis VBA), comme leurs journaux le prévoient.</summary>
        public bool UndoLastTurn(out string error)
        {
            error = null;
            if (LastTurnId == null) { error = "Aucun tour à annuler."; return false; }
            // Both journals are keyed by LastTurnId, so only the most recent turn can be undone,
            // and a turn with no journaled writes is refused.
            if (UndoJournal.CountForTurn(LastTurnId) == 0 && VbaUndoJournal.CountForTurn(LastTurnId) == 0) { error = "Aucune modification à annuler."; return false; }
            bool ok = true;
            if (UndoJournal.CountForTurn(LastTurnId) > 0) ok &= UndoJournal.RevertTurn(_app, LastTurnId, out error);
            // Cells are reverted before VBA. ok stays false if either step fails, and the cell
            // error takes precedence over the VBA error.
            if (VbaUndoJournal.CountForTurn(LastTurnId) > 0) { ok &= VbaUndoJournal.RevertTurn(_app, LastTurnId, out string vbaError); error = error ?? vbaError; }
            return ok;
        }
    }
}
