// Part of the servers' stand-in: reads the words of a PDF's text layer with PdfPig, in inches from
// the page's top-left corner (the shape the add-in's OCR documents use). No image is read: a page
// without a text layer has no words.
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Server
{
    public sealed class PdfWord
    {
        public string Text;
        public float X, Y, W, H;         // inches, top-left origin
        public float[] Polygon => new[] { X, Y, X + W, Y, X + W, Y + H, X, Y + H };
    }

    public static class PdfText
    {
        public static List<(int page, float width, float height, List<PdfWord> words)> Read(byte[] pdf)
        {
            var pages = new List<(int, float, float, List<PdfWord>)>();
            using (var doc = PdfDocument.Open(pdf))
            {
                foreach (Page page in doc.GetPages())
                {
                    float w = (float)page.Width / 72f, h = (float)page.Height / 72f;
                    var words = page.GetWords().Where(x => !string.IsNullOrWhiteSpace(x.Text)).Select(x => new PdfWord
                    {
                        Text = x.Text,
                        X = (float)x.BoundingBox.Left / 72f,
                        Y = h - (float)x.BoundingBox.Top / 72f,
                        W = (float)x.BoundingBox.Width / 72f,
                        H = (float)x.BoundingBox.Height / 72f,
                    }).ToList();
                    pages.Add((page.Number, w, h, words));
                }
            }
            return pages;
        }

        /// <summary>
        /// Lines of a page's words: from top to bottom, a word less than half its height below the line's first
        /// word belongs to that line; words left to right.
        /// </summary>
        public static List<List<PdfWord>> Lines(IEnumerable<PdfWord> words)
        {
            var lines = new List<List<PdfWord>>();
            foreach (PdfWord w in words.OrderBy(w => w.Y))
            {
                List<PdfWord> last = lines.LastOrDefault();
                if (last != null && w.Y - last[0].Y < w.H / 2) last.Add(w);
                else lines.Add(new List<PdfWord> { w });
            }
            return lines.Select(l => l.OrderBy(w => w.X).ToList()).ToList();
        }

        /// <summary>The request body as bytes.</summary>
        public static byte[] Body(System.Net.HttpListenerRequest request)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
