/*
 * Defines JSON data shapes with no logic of their own, each property mapped to a camelCase key
 * through Newtonsoft attributes. OcrPage holds one page's size, unit and angle, along with lists
 * of OcrWord and OcrLine entries that each carry text and a polygon. PdfClip describes a rectangle
 * on a page, given both as percentages and in inches. It also carries a type, review state, a
 * target sheet and cell, table separators and counts, further rectangles and comments. PdfClipRect
 * repeats the clip's page and position fields under the same keys.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.Web.WebView2.WinForms;

namespace FenlaLor.Fonctions.Pdf
{
    internal sealed class OcrPage
    {
        [JsonProperty("index")] public int Index { get; set; }
        [JsonProperty("width")] public float Width { get; set; }
        [JsonProperty("height")] public float Height { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("angle")] public float Angle { get; set; }
        /// <summary>
        /// Both lists start empty, so a page read from JSON that lacks "words" or "lines" still
        /// yields empty lists. An explicit null in the JSON replaces them with null.
        /// </summary>
        [JsonProperty("words")] public List<OcrWord> Words { get; set; } = new List<OcrWord>();
        [JsonProperty("lines")] public List<OcrLine> Lines { get; set; } = new List<OcrLine>();
    }

    internal sealed class OcrWord
    {
        [JsonProperty("text")] public string Text { get; set; }
        /// <summary>
        /// Polygon stays null when the JSON omits it, so readers need to check it before indexing.
        /// </summary>
        [JsonProperty("polygon")] public float[] Polygon { get; set; }
        [JsonProperty("confidence")] public float Confidence { get; set; }
    }

    internal sealed class OcrLine
    {
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("polygon")] public float[] Polygon { get; set; }
    }

    internal sealed class PdfClip
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("pageIndex")] public int PageIndex { get; set; }
        [JsonProperty("pageWidthIn")] public float PageWidthIn { get; set; }
        [JsonProperty("pageHeightIn")] public float PageHeightIn { get; set; }
        /// <summary>
        /// The percentage and inch fields are independent properties: nothing here computes one set
        /// from the other, so changing one leaves the other as it was.
        /// </summary>
        [JsonProperty("xPct")] public float XPct { get; set; }
        [JsonProperty("yPct")] public float YPct { get; set; }
        [JsonProperty("wPct")] public float WPct { get; set; }
        [JsonProperty("hPct")] public float HPct { get; set; }
        [JsonProperty("xIn")] public float XIn { get; set; }
        [JsonProperty("yIn")] public float YIn { get; set; }
        [JsonProperty("wIn")] public float WIn { get; set; }
        [JsonProperty("hIn")] public float HIn { get; set; }
        /// <summary>
        /// Type and Unit keep these defaults whenever the JSON has no such key.
        /// </summary>
        [JsonProperty("type")] public string Type { get; set; } = "text";
        [JsonProperty("unit")] public string Unit { get; set; } = "inch";
        /// <summary>
        /// CreatedUtc is not nullable, so a missing key leaves DateTime.MinValue, while ReviewedUtc
        /// below stays null until a review time is set.
        /// </summary>
        [JsonProperty("createdUtc")] public DateTime CreatedUtc { get; set; }
        [JsonProperty("createdBy")] public string CreatedBy { get; set; }
        [JsonProperty("reviewStatus")] public string ReviewStatus { get; set; }
        [JsonProperty("reviewedBy")] public string ReviewedBy { get; set; }
        [JsonProperty("reviewedUtc")] public DateTime? ReviewedUtc { get; set; }
        [JsonProperty("sheetName")] public string SheetName { get; set; }
        [JsonProperty("cellAddress")] public string CellAddress { get; set; }
        /// <summary>
        /// Unlike the OcrPage lists, these lists and ExtraRects and Comments start as null, so code
        /// reading a clip has to handle an absent list.
        /// </summary>
        [JsonProperty("colSeparators")] public List<float> ColSeparators { get; set; }
        [JsonProperty("rowSeparators")] public List<float> RowSeparators { get; set; }
        [JsonProperty("tableRows")] public int TableRows { get; set; }
        [JsonProperty("tableCols")] public int TableCols { get; set; }

        [JsonProperty("extraRects")] public List<PdfClipRect> ExtraRects { get; set; }

        [JsonProperty("comments")] public List<PdfClipComment> Comments { get; set; }
    }

    internal sealed class PdfClipComment
    {
        [JsonProperty("author")] public string Author { get; set; }
        [JsonProperty("utc")] public DateTime Utc { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
    }

    /// <summary>
    /// Uses the same key names as the position fields of PdfClip, for each extra rectangle a clip
    /// lists in ExtraRects. It has no id, type or review data of its own.
    /// </summary>
    internal sealed class PdfClipRect
    {
        [JsonProperty("pageIndex")] public int PageIndex { get; set; }
        [JsonProperty("pageWidthIn")] public float PageWidthIn { get; set; }
        [JsonProperty("pageHeightIn")] public float PageHeightIn { get; set; }
        [JsonProperty("xPct")] public float XPct { get; set; }
        [JsonProperty("yPct")] public float YPct { get; set; }
        [JsonProperty("wPct")] public float WPct { get; set; }
        [JsonProperty("hPct")] public float HPct { get; set; }
        [JsonProperty("xIn")] public float XIn { get; set; }
        [JsonProperty("yIn")] public float YIn { get; set; }
        [JsonProperty("wIn")] public float WIn { get; set; }
        [JsonProperty("hIn")] public float HIn { get; set; }
    }
}
