using Newtonsoft.Json.Linq;

namespace FenlaLor.Fonctions.AI
{
    /// <summary>
    /// Un appel d'outil émis par le modèle.
    /// </summary>
    internal sealed class ToolCall
    {
        /// <summary>
        /// The Id links a call to its ToolResult, which carries the same Id.
        /// </summary>
        public string  Id   { get; set; }
        public string  Tool { get; set; }
        public JObject Args { get; set; }
    }

    /// <summary>
    /// Résultat d'exécution d'un outil.
    /// </summary>
    internal sealed class ToolResult
    {
        public string  Id     { get; set; }
        public JObject Result { get; set; }
        /// <summary>
        /// Error is meant to be filled in when Result is not; callers should check it before
        /// reading Result.
        /// </summary>
        public string  Error  { get; set; }
    }
}
