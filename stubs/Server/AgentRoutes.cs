// Stand-in of the assistant's model (/api/v1/ai-agent-turn): it answers from the request alone.
// Lines of the prompt written "tool_name {json arguments}" come back as tool calls; once their
// results are in the transcript the turn ends with a text built from them; any other prompt gets a
// text reply built from the prompt and the workbook context. Not a language model.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class AgentRoutes
    {
        private static readonly Regex ToolLine = new Regex(@"^\s*([a-z_]+)\s+(\{.*\})\s*$", RegexOptions.Multiline);

        public static void Map(ServerHost server)
        {
            server.Map("POST", "/api/v1/ai-agent-turn", ctx =>
            {
                string body = ServerHost.ReadBody(ctx.Request);
                var request = JObject.Parse(body);
                string prompt = (string)request["prompt"] ?? "";
                var transcript = request["transcript"] as JArray;
                var content = new JArray();
                string stop = "end_turn";

                var calls = ToolLine.Matches(prompt).Cast<Match>().ToList();
                if (calls.Count > 0 && (transcript == null || transcript.Count == 0))
                {
                    stop = "tool_use";
                    for (int i = 0; i < calls.Count; i++)
                        content.Add(new JObject { ["type"] = "tool_use", ["id"] = "call_" + (i + 1), ["name"] = calls[i].Groups[1].Value, ["input"] = JObject.Parse(calls[i].Groups[2].Value) });
                }
                else if (transcript != null && transcript.Count > 0)
                {
                    var lines = new List<string>();
                    foreach (JObject exchange in transcript)
                    {
                        // The add-in writes its calls and results with their C# names (Id, Tool, Result, Error).
                        var results = (exchange["results"] as JArray ?? new JArray()).OfType<JObject>().ToDictionary(r => (string)r["Id"] ?? "");
                        foreach (JObject call in exchange["calls"] as JArray ?? new JArray())
                        {
                            results.TryGetValue((string)call["Id"] ?? "", out var r);
                            string outcome = r == null ? "sans résultat" : (string)r["Error"] ?? r["Result"]?.ToString(Newtonsoft.Json.Formatting.None);
                            lines.Add((string)call["Tool"] + " : " + outcome);
                        }
                    }
                    content.Add(new JObject { ["type"] = "text", ["text"] = "Résultats des outils :\n" + string.Join("\n", lines) });
                }
                else
                {
                    string context = (string)request["context"] ?? "";
                    string firstLine = context.Split('\n').FirstOrDefault()?.Trim() ?? "";
                    content.Add(new JObject { ["type"] = "text", ["text"] = "Vous demandez : « " + prompt.Trim() + " ». " + firstLine });
                }

                ServerHost.Json(ctx.Response, 200, new JObject
                {
                    ["stopReason"] = stop,
                    ["content"] = content,
                    ["usage"] = new JObject { ["inputTokens"] = body.Length / 4, ["outputTokens"] = content.ToString().Length / 4 },
                });
            });
        }
    }
}
