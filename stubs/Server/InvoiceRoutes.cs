// Stand-in of the AI invoice extraction (/api/v1/ai-invoice-extract): no model behind it. It reads the
// uploaded PDF's text layer (PdfText, PdfPig) and answers the invoice fields found after their labels
// ("Facture No", "Date", "Total TTC"...), each with the box of its words, in the reply shape of the
// real service ({ invoices: [...] }). A file without a text layer gives no invoice. Not the real service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Server
{
    public static class InvoiceRoutes
    {
        private const string Text = @"(?<v>.+)";
        private const string Amount = @"(?<v>-?\d[\d\u00A0\u202F .]*(,\d+)?)\s*(€|EUR)?";
        private const string Date = @"(?<v>\d{1,2}/\d{1,2}/\d{4}|\d{4}-\d{2}-\d{2})";

        // (reply key, region key, line pattern, reply value): a text line gives the first field whose
        // label starts it; amounts are numbers, dates ISO "yyyy-MM-dd".
        private static readonly (string Key, string Region, Regex Line, Func<string, object> Parse)[] Labels =
        {
            Field("vendorTaxId", "VendorTaxId", @"(n°|no)?\s*tva( intracom\w*)?|vat (number|no)", @"(?<v>[A-Z]{2}\s?[0-9A-Z]{2,})", v => v),
            Field("vendorName", "VendorName", @"fournisseur|vendeur|vendor|émetteur", Text, v => v),
            Field("customerName", "CustomerName", @"client|customer|factur[ée] à|bill to", Text, v => v),
            Field("invoiceId", "InvoiceId", @"(facture|invoice)\s*(n°|no\.?|num[ée]ro|number|#)?", @"(?<v>[^\s:]+)", v => v),
            Field("dueDate", "DueDate", @"(date d'|date de )?[ée]ch[ée]ance|due date", Date, ParseDate),
            Field("invoiceDate", "InvoiceDate", @"date( de (la )?facture| facture)?|invoice date", Date, ParseDate),
            Field("subTotal", "SubTotal", @"total ht|sous-total|subtotal|montant ht", Amount, ParseAmount),
            Field("totalTax", "TotalTax", @"total tva|montant tva|tva|tax", Amount, ParseAmount),
            Field("invoiceTotal", "InvoiceTotal", @"total ttc|montant ttc|net à payer|total", Amount, ParseAmount),
        };

        private static (string, string, Regex, Func<string, object>) Field(string key, string region, string label, string value, Func<string, object> parse)
            => (key, region, new Regex(@"^(" + label + @")\s*:?\s*" + value + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), parse);

        public static void Map(ServerHost server)
        {
            server.Map("POST", "/api/v1/ai-invoice-extract", ctx =>
            {
                List<(int page, float width, float height, List<PdfWord> words)> pages;
                try { pages = PdfText.Read(PdfText.Body(ctx.Request)); }
                catch (Exception ex)
                {
                    ServerHost.Json(ctx.Response, 400, new { code = "unreadable_document", message = "Document illisible : " + ex.Message });
                    return;
                }
                var invoice = Extract(pages);
                // "regions" is always there: with no field beside it, the file holds no invoice.
                ServerHost.Json(ctx.Response, 200, new { invoices = invoice.Count > 1 ? new[] { invoice } : new object[0] });
            });
        }

        /// <summary>The fields found on the lines of every page (first occurrence wins), with the box of their words.</summary>
        private static Dictionary<string, object> Extract(List<(int page, float width, float height, List<PdfWord> words)> pages)
        {
            var regions = new Dictionary<string, object>();
            var invoice = new Dictionary<string, object> { ["regions"] = regions };
            foreach (var p in pages)
                foreach (List<PdfWord> line in PdfText.Lines(p.words))
                {
                    string text = string.Join(" ", line.Select(w => w.Text));
                    foreach (var (key, region, pattern, parse) in Labels)
                    {
                        Match m = pattern.Match(text);
                        if (!m.Success) continue;
                        if (!invoice.ContainsKey(key))
                        {
                            invoice[key] = parse(m.Groups["v"].Value.Trim());
                            // The value's words are the line's last ones, from where the value starts.
                            int count = text.Substring(m.Groups["v"].Index).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
                            var words = line.Skip(line.Count - count).ToList();
                            float x = words.Min(w => w.X), y = words.Min(w => w.Y);
                            regions[region] = new { page = p.page, pageWidth = p.width, pageHeight = p.height, x, y, w = words.Max(w => w.X + w.W) - x, h = words.Max(w => w.Y + w.H) - y, unit = "inch" };
                        }
                        break;
                    }
                }
            return invoice;
        }

        /// <summary>"1 200,50", "1.200,50" or "1200.50" → 1200.5.</summary>
        private static object ParseAmount(string s)
        {
            s = Regex.Replace(s, @"[\s\u00A0\u202F]", "");
            if (s.Contains(",")) s = s.Replace(".", "").Replace(",", ".");
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>ISO "yyyy-MM-dd"; "14/03/2025" is read day first.</summary>
        private static object ParseDate(string s)
            => DateTime.ParseExact(s, new[] { "d/M/yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None).ToString("yyyy-MM-dd");
    }
}
