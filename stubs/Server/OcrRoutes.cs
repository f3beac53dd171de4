// Stand-in of the document analysis service (/api/v1/analyze-document): it answers the words of
// the uploaded PDF's text layer (PdfPig), page by page, in the OCR document shape the add-in reads.
// It reads no image, so a scanned page comes back without words. Not the real service.
using System.Linq;

namespace Server
{
    public static class OcrRoutes
    {
        public static void Map(ServerHost server)
        {
            server.Map("POST", "/api/v1/analyze-document", ctx =>
            {
                byte[] pdf = PdfText.Body(ctx.Request);
                if (pdf.Length == 0) { ServerHost.Json(ctx.Response, 400, new { code = "empty", message = "PDF vide." }); return; }
                var pages = PdfText.Read(pdf).Select(p => new
                {
                    index = p.page,
                    width = p.width,
                    height = p.height,
                    unit = "inch",
                    angle = 0,
                    words = p.words.Select(w => new { text = w.Text, polygon = w.Polygon, confidence = 0.99 }),
                    lines = PdfText.Lines(p.words).Select(g => new
                    {
                        text = string.Join(" ", g.Select(w => w.Text)),
                        polygon = new[] { g.Min(w => w.X), g.Min(w => w.Y), g.Max(w => w.X + w.W), g.Min(w => w.Y), g.Max(w => w.X + w.W), g.Max(w => w.Y + w.H), g.Min(w => w.X), g.Max(w => w.Y + w.H) },
                    }),
                });
                ServerHost.Json(ctx.Response, 200, new { schemaVersion = 1, modelId = "stand-in-text-layer", pages });
            });
        }
    }
}
