/*
 * Data shapes for one agent turn. AgentTurnRequest is serialized by Newtonsoft.Json under the
 * camelCase names in its attributes, with ChatTurn, ToolExchange and TurnUsage nested inside it.
 * AgentTurnEvent and AgentLegResult carry no JSON attributes and hold results in memory.
 * Properties marked NullValueHandling.Ignore are left out of the JSON when null, and all the
 * others are always written.
 */
using Newtonsoft.Json;

namespace FenlaLor.Services
{
    internal sealed class AgentTurnRequest
    {
        /// <summary>
        /// TurnId and Prompt have no null handling set, so an unset value is still written as a
        /// JSON null.
        /// </summary>
        [JsonProperty("turnId")] public string TurnId { get; set; }
        [JsonProperty("prompt")] public string Prompt { get; set; }
        [JsonProperty("mode", NullValueHandling = NullValueHandling.Ignore)]
        public string Mode { get; set; }
        [JsonProperty("history", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<ChatTurn> History { get; set; }
        [JsonProperty("context", NullValueHandling = NullValueHandling.Ignore)]
        public string Context { get; set; }
        [JsonProperty("vbaContext", NullValueHandling = NullValueHandling.Ignore)]
        public string VbaContext { get; set; }
        [JsonProperty("transcript", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<ToolExchange> Transcript { get; set; }
        /// <summary>
        /// NullValueHandling cannot omit a bool, so hasProject is always written, as false when
        /// unset.
        /// </summary>
        [JsonProperty("hasProject", NullValueHandling = NullValueHandling.Ignore)]
        public bool HasProject { get; set; }
        [JsonProperty("projectMemory", NullValueHandling = NullValueHandling.Ignore)]
        public string ProjectMemory { get; set; }
        [JsonProperty("turnUsage", NullValueHandling = NullValueHandling.Ignore)]
        public TurnUsage TurnUsage { get; set; }
    }

    internal sealed class ChatTurn
    {
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
    }

    internal sealed class ToolExchange
    {
        /// <summary>
        /// Calls and Results are always written, as null when unset. AssistantContent is a raw
        /// JArray, so its elements pass through serialization without a typed model.
        /// </summary>
        [JsonProperty("calls")] public System.Collections.Generic.List<Fonctions.AI.ToolCall> Calls { get; set; }
        [JsonProperty("results")] public System.Collections.Generic.List<Fonctions.AI.ToolResult> Results { get; set; }
        [JsonProperty("assistantContent", NullValueHandling = NullValueHandling.Ignore)]
        public Newtonsoft.Json.Linq.JArray AssistantContent { get; set; }
    }

    internal sealed class TurnUsage
    {
        /// <summary>
        /// Counts are long, so totals past the int limit of 2,147,483,647 still fit.
        /// </summary>
        [JsonProperty("inputTokens")] public long InputTokens { get; set; }
        [JsonProperty("outputTokens")] public long OutputTokens { get; set; }
    }

    internal sealed class AgentTurnEvent
    {
        public string Kind { get; set; }
        public string Text { get; set; }
        public Fonctions.AI.ToolCall Call { get; set; }
    }

    /// <summary>Résultat d'une jambe de boucle de l'agent.</summary>
    internal sealed class AgentLegResult
    {
        /// <summary>
        /// Success, ErrorCode, ErrorMessage and HttpStatus follow the same pattern as OcrResult and
        /// InvoiceExtractionResult. Calls, AssistantContent and TurnUsage carry what the leg
        /// produced.
        /// </summary>
        public bool Success { get; set; }
        public string StopReason { get; set; }
        public System.Collections.Generic.List<Fonctions.AI.ToolCall> Calls { get; set; }
        public Newtonsoft.Json.Linq.JArray AssistantContent { get; set; }
        public TurnUsage TurnUsage { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int HttpStatus { get; set; }
    }
}
