using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FenlaLor.Fonctions.Invoice;
using FenlaLor.Fonctions.Matching;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace FenlaLor.Fonctions.Matching
{
    /// <summary>Outcome of matching an item to a row.</summary>
    public enum MatchStatus { Matched, Ambiguous, Unmatched }

    /// <summary>Criteria used by the matcher.</summary>
    public enum MatchCriterion { InvoiceNumber, Amount, Date, Vendor }

    /// <summary>
    /// Moteur du rapprochement : chaque ligne de l'échantillon est notée contre chaque facture
    /// extraite. Le score (0..1) est la part des poids des critères renseignés sur la ligne qui
    /// concordent avec la facture ; un critère vide sur la ligne ne compte pas.
    /// </summary>
    public static class InvoiceMatcher
    {
        private static readonly Dictionary<MatchCriterion, double> Weights = new Dictionary<MatchCriterion, double>
        {
            [MatchCriterion.InvoiceNumber] = 0.4,
            [MatchCriterion.Amount] = 0.3,
            [MatchCriterion.Date] = 0.2,
            [MatchCriterion.Vendor] = 0.1,
        };

        // Apparié : score >= 0,7 et au moins 0,1 d'avance sur le 2e candidat ; sinon à vérifier
        // dès 0,4 ; en dessous, non trouvé.
        public const double MatchedThreshold = 0.7;
        public const double AmbiguousThreshold = 0.4;
        public const double Margin = 0.1;
        // Écart toléré : 1 centime sur le TTC, une semaine sur la date (demi-point).
        private const double AmountTolerance = 0.01;
        private const int DateToleranceDays = 7;

        /// <summary>Une issue par ligne ; seules les factures extraites sans erreur sont candidates.</summary>
        public static List<MatchOutcome> Match(IEnumerable<MatchRow> rows, IEnumerable<InvoiceDocument> invoices)
        {
            var candidates = (invoices ?? Enumerable.Empty<InvoiceDocument>())
                .Where(d => d != null && d.Success)
                .Select(d => new MatchCandidate { Source = d, FileName = d.SourceFileName })
                .ToList();
            return (rows ?? Enumerable.Empty<MatchRow>()).Select(r => MatchOne(r, candidates)).ToList();
        }

        public static MatchOutcome MatchOne(MatchRow row, IReadOnlyList<MatchCandidate> candidates)
        {
            var ranked = candidates.Select(c => Score(row, c)).OrderByDescending(a => a.Score).ToList();
            var outcome = new MatchOutcome { Row = row, Status = MatchStatus.Unmatched };
            var best = ranked.FirstOrDefault();
            if (best == null || best.Score < AmbiguousThreshold) return outcome;
            // Deux candidats au coude-à-coude : la ligne est à vérifier, le meilleur est proposé.
            bool tie = ranked.Count > 1 && best.Score - ranked[1].Score < Margin;
            outcome.Status = best.Score >= MatchedThreshold && !tie ? MatchStatus.Matched : MatchStatus.Ambiguous;
            outcome.Assigned = best;
            return outcome;
        }

        public static MatchAssignment Score(MatchRow row, MatchCandidate candidate)
        {
            var a = new MatchAssignment { Candidate = candidate };
            var doc = candidate.Source;
            double total = 0, got = 0;
            void Rate(MatchCriterion c, bool onRow, double similarity)
            {
                if (!onRow) return;
                total += Weights[c];
                got += Weights[c] * similarity;
                if (similarity > 0) a.MatchedOn.Add(c);
            }

            string number = Key(row.InvoiceNumber);
            Rate(MatchCriterion.InvoiceNumber, number.Length > 0, number == Key(doc.InvoiceId) ? 1 : 0);
            // Débit ou crédit : le signe de la ligne est ignoré.
            Rate(MatchCriterion.Amount, row.Amount != null,
                doc.InvoiceTotal != null && Math.Abs(Math.Abs(row.Amount ?? 0) - Math.Abs(doc.InvoiceTotal.Value)) <= AmountTolerance ? 1 : 0);
            double days = row.Date != null && doc.InvoiceDateValue != null ? Math.Abs((row.Date.Value.Date - doc.InvoiceDateValue.Value.Date).TotalDays) : double.MaxValue;
            Rate(MatchCriterion.Date, row.Date != null, days == 0 ? 1 : days <= DateToleranceDays ? 0.5 : 0);
            // "ACME" rapproche "ACME SARL" : l'un contient l'autre.
            string vendor = Key(row.Vendor), docVendor = Key(doc.VendorName);
            Rate(MatchCriterion.Vendor, vendor.Length > 0, docVendor.Length > 0 && (docVendor.Contains(vendor) || vendor.Contains(docVendor)) ? 1 : 0);

            a.Score = total > 0 ? Math.Round(got / total, 4) : 0;
            return a;
        }

        /// <summary>Clé de comparaison : sans accents, majuscules, lettres et chiffres seuls ("F-001" = "f 001").</summary>
        private static string Key(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var sb = new StringBuilder();
            foreach (char ch in TextNormalizer.RemoveDiacritics(s).ToUpperInvariant())
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }
    }
}
