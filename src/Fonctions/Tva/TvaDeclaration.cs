/*
 * Data holders for a VAT summary read from a PDF and for the outcome of processing a batch of such
 * files.
 */
using System;
using System.Collections.Generic;

namespace FenlaLor.Fonctions.Tva
{
    /// <summary>
    /// Résumé d'une déclaration de TVA extraite de la page de résumé du PDF.
    /// </summary>
    public sealed class TvaDeclaration
    {
        public string SourceFileName { get; set; }
        /// <summary>
        /// Periode is nullable, and PeriodeRaw can hold the period text next to it when no date is
        /// set.
        /// </summary>
        public DateTime? Periode { get; set; }
        public string PeriodeRaw { get; set; }

        public decimal Tva0Export { get; set; }
        public decimal Tva0 { get; set; }
        public decimal Tva20 { get; set; }
        public decimal Tva55 { get; set; }
        public decimal Tva10 { get; set; }
        public decimal Tva21 { get; set; }

        public decimal TvaAnterieur { get; set; }
        public decimal TvaADed { get; set; }

        public decimal TvaSImmobilisations { get; set; }
        public decimal TvaSAutresBiensEtServices { get; set; }

        public decimal CreditTvaAnterieur { get; set; }

        public decimal TvaVideo { get; set; }
        public decimal TvaPub { get; set; }
        public decimal TvaTvs { get; set; }
        public decimal Intracom { get; set; }

        /// <summary>Solde de la déclaration.</summary>
        public decimal SoldeTva { get; set; }
    }

    public sealed class TvaRunResult
    {
        /// <summary>
        /// Declarations starts as an empty list, so callers can add to it without a null check.
        /// OkCount, FailedCount and Errors are set by the caller, and nothing here keeps them in
        /// step with the list.
        /// </summary>
        public List<TvaDeclaration> Declarations { get; set; } = new List<TvaDeclaration>();
        public int OkCount { get; set; }
        public int FailedCount { get; set; }
        public string Errors { get; set; }
    }
}
