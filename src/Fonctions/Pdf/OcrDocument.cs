/*
 * Holds OCR output read from JSON: a schema version that defaults to 1, a model identifier and a
 * list of pages.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenlaLor.Fonctions.Pdf
{
    internal sealed class OcrDocument
    {
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("modelId")]
        public string ModelId { get; set; }

        [JsonProperty("pages")]
        public List<OcrPage> Pages { get; set; } = new List<OcrPage>();
    }
}
