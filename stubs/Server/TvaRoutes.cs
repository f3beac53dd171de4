// Stand-in of the VAT extraction API (/api/v1/ai-tva-extract), an LLM-backed service in reality: it reads the text
// layer of the posted PDF with PdfPig and answers the declaration's flat JSON from what the page says, the
// period (first "mois année" or "mm/aaaa") and the amounts written after their CA3 labels. Not the real service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Server
{
    public static class TvaRoutes
    {
        /// <summary>Field of the answer for each label (compared without accents or case), as a CA3 names its lines.</summary>
        private static readonly (string label, string field)[] Labels =
        {
            ("exportations hors ue", "tva_0_export"),
            ("autres operations non imposables", "tva_0"),
            ("taux normal 20 %", "tva_20"),
            ("taux reduit 5,5 %", "tva_5_5"),
            ("taux reduit 10 %", "tva_10"),
            ("taux particulier 2,1 %", "tva_2_1"),
            ("tva anterieurement deduite a reverser", "tva_anterieur"),
            ("total tva deductible", "tva_a_ded"),
            ("biens constituant des immobilisations", "tva_s_immobilisations"),
            ("autres biens et services", "tva_s_autres_biens_et_services"),
            ("report du credit", "credit_tva_anterieur"),
            ("taxe sur la diffusion en video", "tva_video"),
            ("taxe sur la publicite", "tva_pub"),
            ("taxe sur les vehicules de societe", "tva_tvs"),
            ("acquisitions intracommunautaires", "intracom"),
            ("tva nette due", "solde_tva"),
        };

        private static readonly string[] Months = { "janvier", "fevrier", "mars", "avril", "mai", "juin", "juillet", "aout", "septembre", "octobre", "novembre", "decembre" };
        private static readonly Regex PeriodRx = new Regex(@"\b(" + string.Join("|", Months) + @")\s+(\d{4})\b|\b(0[1-9]|1[0-2])/(\d{4})\b");

        public static void Map(ServerHost server)
        {
            server.Map("POST", "/api/v1/ai-tva-extract", ctx => ServerHost.Json(ctx.Response, 200, Extract(PdfText.Body(ctx.Request))));
        }

        /// <summary>The declaration's fields read from the PDF's text: amounts as written, absent when not found.</summary>
        public static Dictionary<string, object> Extract(byte[] pdf)
        {
            List<string> lines = PdfText.Read(pdf).SelectMany(page => PdfText.Lines(page.words))
                .Select(l => Plain(string.Join(" ", l.Select(w => w.Text)))).ToList();

            var answer = new Dictionary<string, object>();
            Match period = lines.Select(l => PeriodRx.Match(l)).FirstOrDefault(m => m.Success);
            answer["periode"] = period == null ? "" : new DateTime(
                int.Parse(period.Groups[2].Success ? period.Groups[2].Value : period.Groups[4].Value),
                period.Groups[1].Success ? Array.IndexOf(Months, period.Groups[1].Value) + 1 : int.Parse(period.Groups[3].Value), 1)
                .ToString("MMM-yyyy", CultureInfo.InvariantCulture);
            foreach (string line in lines)
                foreach (var (label, field) in Labels)
                {
                    int at = line.IndexOf(label, StringComparison.Ordinal);
                    if (at >= 0 && !answer.ContainsKey(field))
                        answer[field] = line.Substring(at + label.Length).Trim(' ', ':', '€');
                }
            return answer;
        }

        /// <summary>Lower case without accents, so "Période" and "periode" read alike.</summary>
        private static string Plain(string s)
            => new string(s.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant().Trim();
    }
}
