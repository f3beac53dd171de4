using System;
using System.Collections.Generic;
using UglyToad.PdfPig;

namespace FenlaLor.Fonctions.Pdf.Ocr
{
    /// <summary>
    /// Extraction de texte vectoriel d’un PDF via PdfPig (managé, sans dépendance native).
    ///
    /// Pour les PDF natifs, le texte est directement dans le content stream : pas besoin d’OCR.
    ///
    /// Chaque <see cref="OcrWord"/> produit ici porte un polygone rectangulaire (4 coins en pouces).
    ///
    /// Retourne <c>false</c> si une page ne contient aucun mot vectoriel (PDF scanné / image-only)
    /// ou si son texte semble cassé ; l’appelant retombe alors sur l’OCR.
    /// </summary>
    internal static class NativeTextExtractor
    {
        /// <summary>
        /// At least 85 % of a page's characters must be plausible, or the page goes to OCR.
        /// </summary>
        private const double MinPlausibleCharRatio = 0.85;

        /// <summary>
        /// Extrait un <see cref="OcrDocument"/> à partir d’un PDF. Retourne <c>false</c> si une
        /// page n’a aucun texte vectoriel ou un texte jugé cassé, ou si la lecture échoue.
        /// </summary>
        public static bool TryExtract(byte[] pdfBytes, out OcrDocument document)
        {
            document = null;
            if (pdfBytes == null || pdfBytes.Length == 0) return false;

            try
            {
                // The document is disposed on every exit path, including the early returns inside
                // the loop.
                using (UglyToad.PdfPig.PdfDocument pdf = UglyToad.PdfPig.PdfDocument.Open(pdfBytes))
                {
                    int pages = pdf.NumberOfPages;
                    if (pages == 0) return false;

                    OcrDocument doc = new OcrDocument
                    {
                        SchemaVersion = 1,
                        ModelId = "native-pdfpig",
                        Pages = new List<OcrPage>(pages)
                    };

                    // PdfPig pages are numbered from 1, and that number is kept as the OcrPage
                    // index.
                    for (int p = 1; p <= pages; p++)
                    {
                        OcrPage page = TryExtractPage(pdf.GetPage(p), p);
                        // One page with no text or garbled text discards the whole document, so
                        // the result is never half native and half OCR.
                        if (page == null) return false;
                        doc.Pages.Add(page);
                    }

                    document = doc;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any reading error becomes a plain false so the caller falls back to OCR instead
                // of failing.
                Services.Logger.Warn("NativeTextExtractor : lecture PdfPig échouée → repli OCR : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Une page produit un <see cref="OcrPage"/> dont les <see cref="OcrWord"/> ont un polygone
        /// rectangulaire en pouces, au format <c>[x1,y1,x2,y1,x2,y2,x1,y2]</c>.
        ///
        /// On convertit la BoundingBox PdfPig (origine bas-gauche, unité PDF point) en pouces,
        /// origine haut-gauche.
        ///
        /// Garde-fou mojibake : on calcule le ratio de caractères plausibles sur l’ensemble de
        /// la page. Si le ratio tombe sous <c>MinPlausibleCharRatio</c>, la page est jugée
        /// cassée et on retourne <c>null</c>, ce qui déclenche le repli OCR dans l’appelant.
        /// </summary>
        private static OcrPage TryExtractPage(UglyToad.PdfPig.Content.Page page, int pageIndex1Based)
        {
            double pageW = page.Width;    // en points PDF
            double pageH = page.Height;
            // A zero or negative size would make the inch conversion meaningless, so the page is
            // sent to OCR.
            if (pageW <= 0 || pageH <= 0) return null;

            const double pointsPerInch = 72.0;
            // 72 points per inch: a 792-point-high page is 11 inches.
            double hInch = pageH / pointsPerInch;

            List<OcrWord> words = new List<OcrWord>();
            int totalChars = 0;
            int plausibleChars = 0;
            foreach (UglyToad.PdfPig.Content.Word w in page.GetWords())
            {
                string text = w?.Text;
                // Null or empty words count neither as characters nor as words.
                if (string.IsNullOrEmpty(text)) continue;

                foreach (char c in text)
                {
                    totalChars++;
                    if (IsPlausiblePrintable(c)) plausibleChars++;
                }

                // PdfPig renvoie des coordonnées en bas-gauche natif ; inversion bas-haut
                // pour rester aligné avec le sens de lecture humain (page vue de face).
                double left = w.BoundingBox.Left / pointsPerInch;
                double right = w.BoundingBox.Right / pointsPerInch;
                // Flipping Y: on an 11-inch page, a word top at 720 points (10 inches up) gives
                // top = 1 inch from the top edge.
                double top = hInch - (w.BoundingBox.Top / pointsPerInch);
                double bottom = hInch - (w.BoundingBox.Bottom / pointsPerInch);

                words.Add(new OcrWord
                {
                    Text = text,
                    // 4 coins UL-UR-BR-BL.
                    Polygon = new[] { (float)left, (float)top, (float)right, (float)top, (float)right, (float)bottom, (float)left, (float)bottom },
                    Confidence = 1.0f
                });
            }

            // A page with no vector words is treated as scanned and left to OCR.
            if (words.Count == 0) return null;

            // Garde-fou mojibake : si le ratio de caractères plausibles tombe sous le seuil,
            // on déclenche le repli OCR dans l’appelant.
            bool wasDegraded = totalChars > 0 && (double)plausibleChars / totalChars < MinPlausibleCharRatio;
            // A mostly private-use or U+FFFD page usually means an unmapped font encoding, whose
            // text would be wrong even if it looked complete.
            if (wasDegraded) return null;

            return new OcrPage
            {
                Index = pageIndex1Based,
                Width = (float)(pageW / pointsPerInch),
                Height = (float)hInch,
                Unit = "inch",
                Angle = 0f,
                Words = words,
                Lines = new List<OcrLine>()
            };
        }

        /// <summary>
        /// Vrai si <paramref name="c"/> est un caractère imprimé plausible. Faux sur les
        /// caractères de contrôle (hors tabulation et fins de ligne), sur la zone d’usage
        /// privé U+E000–U+F8FF et sur le caractère de remplacement U+FFFD.
        /// </summary>
        private static bool IsPlausiblePrintable(char c)
        {
            // PUA U+E000–U+F8FF (Private Use Area de BMP) : signature classique de mojibake.
            if (c >= '\uE000' && c <= '\uF8FF') return false;
            // Caractère de remplacement explicite.
            if (c == '\uFFFD') return false;
            // Caractères imprimables = plausible.
            if (c >= 0x20) return true;
            // Tabs et CR/LF toujours plausibles.
            if (c == '\t' || c == '\n' || c == '\r') return true;
            return false;
        }
    }
}
