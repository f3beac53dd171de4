using System;
using System.Collections.Generic;
using FenlaLor.Fonctions.Invoice;

namespace FenlaLor.Fonctions.Matching
{
    /// <summary>
    /// L'échantillon lu dans la sélection : ligne d'en-tête (HeaderRow), colonnes à partir de
    /// FirstColumn, et les DataRowCount lignes de données sous l'en-tête (Data, base 0).
    /// </summary>
    public sealed class SampleRange
    {
        public string SheetName { get; set; }
        public string Address { get; set; }
        public int HeaderRow { get; set; }
        public int FirstColumn { get; set; }
        public int ColumnCount { get; set; }
        public int DataRowCount { get; set; }
        public List<SampleColumn> Columns { get; } = new List<SampleColumn>();
        public object[,] Data { get; set; }
    }

    /// <summary>Une colonne de l'échantillon : son rang dans l'étendue (0 = première) et son en-tête.</summary>
    public sealed class SampleColumn
    {
        public int Offset { get; set; }
        public string Header { get; set; }
    }

    /// <summary>Résultat de SampleReader.ReadSelection : l'étendue, ou la clé Tr de l'erreur.</summary>
    public sealed class SampleReadResult
    {
        public bool Success { get; set; }
        public SampleRange Range { get; set; }
        public string ErrorKey { get; set; }
    }

    /// <summary>Colonne (Offset) de chaque rôle ; null = rôle absent de l'échantillon.</summary>
    public sealed class ColumnMapping
    {
        public int? InvoiceNumberOffset { get; set; }
        public int? AmountOffset { get; set; }
        public int? DateOffset { get; set; }
        public int? VendorOffset { get; set; }
    }

    /// <summary>Une ligne de l'échantillon à rapprocher, avec ses valeurs lues.</summary>
    public sealed class MatchRow
    {
        public int ExcelRow { get; set; }
        public string RowAddress { get; set; }
        public string Label { get; set; }
        public string InvoiceNumber { get; set; }
        public double? Amount { get; set; }
        public DateTime? Date { get; set; }
        public string Vendor { get; set; }
    }

    /// <summary>Une facture extraite candidate au rapprochement.</summary>
    public sealed class MatchCandidate
    {
        public InvoiceDocument Source { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>Un candidat noté pour une ligne : score 0..1 et critères concordants.</summary>
    public sealed class MatchAssignment
    {
        public MatchCandidate Candidate { get; set; }
        public double Score { get; set; }
        public List<MatchCriterion> MatchedOn { get; set; } = new List<MatchCriterion>();
    }

    /// <summary>Issue du rapprochement d'une ligne : statut et candidat retenu (aucun si non trouvé).</summary>
    public sealed class MatchOutcome
    {
        public MatchRow Row { get; set; }
        public MatchStatus Status { get; set; }
        public MatchAssignment Assigned { get; set; }
        public bool ManuallyResolved { get; set; }
    }
}
