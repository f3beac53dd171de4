using System.IO;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace FenlaLor.Tests
{
    /// <summary>PDFs made by the tests: one page per entry, each line at (72, 720 - 20*i) points.</summary>
    public static class TestPdf
    {
        public static byte[] Make(params string[][] pages)
        {
            var b = new PdfDocumentBuilder();
            var font = b.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string[] lines in pages)
            {
                var page = b.AddPage(612, 792);
                for (int i = 0; i < lines.Length; i++)
                    page.AddText(lines[i], 12, new PdfPoint(72, 720 - 20 * i), font);
                if (lines.Length == 0) page.DrawRectangle(new PdfPoint(72, 600), 200, 100);
            }
            return b.Build();
        }

        /// <summary>Writes the PDF to a temporary file and returns its path.</summary>
        public static string File(string name, params string[][] pages)
        {
            string dir = Path.Combine(TestHost.DataDir, "pdfs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllBytes(path, Make(pages));
            return path;
        }
    }
}
