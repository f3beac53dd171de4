using Microsoft.Office.Interop.Excel;
using System;
using FenlaLor.Fonctions.Matching;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace FenlaLor.Fonctions.Matching
{
    /// <summary>Outcome of matching an item to a row.</summary>
    public enum MatchStatus { Matched, Ambiguous, Unmatched }

    /// <summary>Criteria used by the matcher.</summary>
    public enum MatchCriterion { InvoiceNumber, Amount, Date, Vendor }
}
