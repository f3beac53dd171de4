/*
 * Hosts the assistant conversation: a prompt goes through SendAsync into the AgentService this
 * control owns, and the service reports back through its Event. OnAgentEvent turns those events
 * into colored log lines, the usage label or an approval card. A card records the pending tool
 * call id, and Decide hands the user's choice back to the service's Approvals. While _cts is set,
 * further sends are ignored; the finally block of SendAsync clears it, re-enables sending and
 * hides the card. Floating and always-on-top requests are only raised as events for the owner to
 * act on.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FenlaLor.Fonctions.AI;
using FenlaLor.Services;

namespace FenlaLor.TaskPanes
{
    /// <summary>
    /// Volet de l'assistant IA : la conversation, la saisie, le mode (discussion ou code VBA), la
    /// mémoire du projet du classeur, les cartes d'approbation des outils d'écriture, l'usage des
    /// jetons et l'annulation du dernier tour. Il porte la conversation (AgentService), si bien
    /// qu'elle survit au passage du volet à la fenêtre flottante.
    /// </summary>
    public sealed class AIAssistantTaskPaneHost : UserControl
    {
        /// <summary>
        /// Colors passed to Append for errors, tool traffic and the user's own lines; assistant
        /// text uses the control's ForeColor.
        /// </summary>
        private static readonly Color ErrorFg = Color.FromArgb(225, 29, 72);
        private static readonly Color ToolFg = Color.FromArgb(100, 116, 139);
        private static readonly Color UserFg = Color.FromArgb(37, 99, 235);

        private readonly AgentService _service = new AgentService(Globals.ThisAddIn.Application);
        private readonly RichTextBox _log = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.None };
        private readonly TextBox _prompt = new TextBox { Dock = DockStyle.Fill, Multiline = true, Height = 60 };
        private readonly Button _send = new Button { Dock = DockStyle.Right, Width = 80 };
        private readonly ComboBox _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        private readonly CheckBox _project = new CheckBox { AutoSize = true };
        private readonly CheckBox _onTop = new CheckBox { AutoSize = true, Visible = false };
        private readonly Button _float = new Button { AutoSize = true };
        private readonly Button _undo = new Button { AutoSize = true };
        private readonly Label _usage = new Label { Dock = DockStyle.Bottom, Height = 18, ForeColor = ToolFg };
        private readonly Panel _approval = new Panel { Dock = DockStyle.Bottom, Height = 120, Visible = false, BackColor = Color.FromArgb(254, 243, 199) };
        private readonly Label _approvalText = new Label { Dock = DockStyle.Fill };
        /// <summary>
        /// Non-null only while a turn runs, which is what SendAsync checks to refuse a second send.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Id of the tool call whose approval card is shown; null when no decision is awaited.
        /// </summary>
        private string _pendingCallId;

        /// <summary>Demande de détacher le volet (ThisAddIn le déplace dans AIAssistantWindow) ou de le réancrer.</summary>
        public event EventHandler FloatToggled;
        public event EventHandler<bool> AlwaysOnTopToggled;

        public AIAssistantTaskPaneHost()
        {
            _send.Text = Tr.Get("Pane.AI.send");
            _mode.Items.AddRange(new object[] { Tr.Get("Pane.AI.mode.chat"), Tr.Get("Pane.AI.mode.code") });
            // Index 0 is chat and index 1 is code; SendAsync maps the index, so the order of these
            // items matters.
            _mode.SelectedIndex = 0;
            _project.Text = Tr.Get("Pane.AI.project");
            _onTop.Text = Tr.Get("Pane.Pdf.alwaysOnTop");
            _float.Text = Tr.Get("Pane.Pdf.float");
            _undo.Text = Tr.Get("Pane.AI.undoTurn");

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[] { _mode, _project, _undo, _float, _onTop });
            var input = new Panel { Dock = DockStyle.Bottom, Height = 64 };
            input.Controls.Add(_prompt);
            input.Controls.Add(_send);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
            // Each button closes over its own decision string, so apply, applyall and refuse reach
            // Decide unchanged.
            foreach (var (key, decision) in new[] { ("Pane.AI.apply", "apply"), ("Pane.AI.applyAll", "applyall"), ("Pane.AI.refuse", "refuse") })
            {
                var b = new Button { Text = Tr.Get(key), AutoSize = true };
                b.Click += (s, e) => Decide(decision);
                buttons.Controls.Add(b);
            }
            _approval.Controls.Add(_approvalText);
            _approval.Controls.Add(buttons);

            // The Fill log is added first so it gets only the space the bottom and top bars leave.
            Controls.Add(_log);
            Controls.Add(_approval);
            Controls.Add(_usage);
            Controls.Add(input);
            Controls.Add(top);

            _send.Click += async (s, e) => await SendAsync(_prompt.Text);
            _float.Click += (s, e) => FloatToggled?.Invoke(this, EventArgs.Empty);
            _onTop.CheckedChanged += (s, e) => AlwaysOnTopToggled?.Invoke(this, _onTop.Checked);
            _undo.Click += (s, e) => UndoLastTurn();
            _service.Event += OnAgentEvent;
        }

        internal AgentService Service => _service;

        /// <summary>Habillage de la fenêtre flottante : case « toujours au premier plan » visible.</summary>
        public void SetFloatingChrome(bool floating)
        {
            _onTop.Visible = floating;
            // Unchecking when docked raises CheckedChanged, so a pinned window also receives
            // AlwaysOnTopToggled(false).
            if (!floating) _onTop.Checked = false;
        }

        /// <summary>Texte de la conversation tel qu'affiché.</summary>
        public string Transcript => _log.Text;

        /// <summary>Un tour : sans session, le message de connexion ; sinon la boucle de l'agent.</summary>
        public async Task SendAsync(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt) || _cts != null) return;
            if (!SessionState.IsLoggedIn)
            {
                Append(Tr.Get("Pane.AI.loginRequired"), ErrorFg);
                return;
            }
            // The prompt box is cleared only once login is confirmed, so a refused send keeps the
            // typed text.
            _prompt.Clear();
            Append(Tr.Get("Pane.AI.you") + " " + prompt.Trim(), UserFg);
            // Mode and project are read at each send, so changing them affects the next turn only;
            // with the box checked but no active workbook, ActiveProjectId becomes null.
            _service.Mode = _mode.SelectedIndex == 1 ? "code" : null;
            _service.ActiveProjectId = _project.Checked ? ProjectId() : null;
            _send.Enabled = false;
            _cts = new CancellationTokenSource();
            // Cancellation shows the canceled line; any other exception is logged and its message
            // shown, so a failed turn never escapes the click handler.
            try { await _service.RunTurnAsync(prompt.Trim(), _cts.Token); }
            catch (OperationCanceledException) { Append(Tr.Get("Pane.AI.canceled"), ErrorFg); }
            catch (Exception ex)
            {
                Logger.Error("AIAssistant : tour en échec", ex);
                Append(ex.Message, ErrorFg);
            }
            finally
            {
                _cts = null;
                _send.Enabled = true;
                // Hides any unanswered card once the turn ends, whatever its outcome.
                _approval.Visible = false;
            }
        }

        // Le projet est le classeur actif.
        private static string ProjectId() => Globals.ThisAddIn.Application.ActiveWorkbook?.Name;

        private void OnAgentEvent(AgentTurnEvent e)
        {
            switch (e.Kind)
            {
                // Unknown kinds are ignored; a tool call shows its name and its arguments as
                // compact JSON, and a result at most 300 characters.
                case "text": Append(Tr.Get("Pane.AI.assistant") + " " + e.Text, ForeColor); break;
                case "tool": Append("→ " + e.Call?.Tool + " " + e.Call?.Args?.ToString(Formatting.None), ToolFg); break;
                case "result": Append("← " + TextSanitizer.CleanTruncate(e.Text, 300), ToolFg); break;
                case "usage": _usage.Text = Tr.Get("Pane.AI.usage", e.Text); break;
                case "error": Append(e.Text, ErrorFg); break;
                case "approval": ShowApproval(e.Call); break;
            }
        }

        /// <summary>Carte d'approbation d'un outil d'écriture : cible, aperçu, caractère destructif.</summary>
        private void ShowApproval(ToolCall call)
        {
            // The card text combines the title, an optional target, the destructive flag and the
            // first present of diff, codeDiff or details, cut to 400 characters; a missing
            // destructive field counts as false.
            JObject card = AIApprovalService.BuildCard(Globals.ThisAddIn.Application, call, call.Tool);
            _pendingCallId = call.Id;
            _approvalText.Text = (string)card["title"] + ((string)card["target"] is string t ? " — " + t : "")
                + ((bool?)card["destructive"] == true ? Environment.NewLine + Tr.Get("Pane.AI.destructive") : "")
                + Environment.NewLine + TextSanitizer.CleanTruncate((card["diff"] ?? card["codeDiff"] ?? card["details"])?.ToString(Formatting.None) ?? "", 400);
            _approval.Visible = true;
        }

        /// <summary>Réponse de l'utilisateur à la carte : "apply", "applyall" ou "refuse".</summary>
        public void Decide(string decision)
        {
            // The id is cleared and the card hidden before Resolve, so a second click on any
            // button finds no pending call and does nothing.
            if (_pendingCallId == null) return;
            string id = _pendingCallId;
            _pendingCallId = null;
            _approval.Visible = false;
            _service.Approvals.Resolve(id, decision);
        }

        private void UndoLastTurn()
        {
            // On failure the service's error text is shown as an error line.
            if (_service.UndoLastTurn(out string error)) Append(Tr.Get("Pane.AI.undone"), ToolFg);
            else Append(error, ErrorFg);
        }

        private void Append(string text, Color color)
        {
            // Moving the selection to the end and setting its color before AppendText makes only
            // the new line take that color.
            _log.SelectionStart = _log.TextLength;
            _log.SelectionColor = color;
            _log.AppendText(text + Environment.NewLine);
        }
    }
}
