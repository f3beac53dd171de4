/*
 * Reads the current Excel selection into a header row and a data matrix, picks the invoice-number,
 * amount, date and vendor columns from header keywords, and turns each data row into a match row.
 * ReadSelection runs first: it takes the selection's first area, widens or trims it against the
 * sheet's used range, copies its Value2 matrix into a SampleRange and releases the ranges and
 * worksheet it obtained in a finally block. AutoDetect then builds a ColumnMapping from that
 * range's headers, and BuildRows uses the range and mapping to parse text, amounts and dates
 * leniently, skipping fully empty rows. Failures come back as a result carrying a message key
 * rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Exc = Microsoft.Office.Interop.Excel;
using FenlaLor.Services;

namespace FenlaLor.Fonctions.Matching
{
    // Lit l'echantillon = la selection Excel. Etend la
    // selection au bloc Utilise (autofiltre/tableau) ; la ligne 1 de l'etendue
    // est traitee comme les EN-TETES (pas comme des donnees).

    public static class SampleReader
    {
        // Synonymes FR pour chaque role : la premiere colonne dont l'en-tete
        // CONTIENT (apres normalisation) un mot gagne. Dans l'ordre des roles :
        //   1. N piece / facture (cle principale)
        //   2. Montant (TTC prefere, puis simple "Montant")
        //   3. Date facture
        //   4. Fournisseur (optionnel)
        private static readonly string[] KwNumber = new[]
        {
            "N FACTURE", "NUM FACTURE", "NUMERO FACTURE", "NO FACTURE",
            "FACTURE", "N PIECE", "NUM PIECE", "PIECE", "JUSTIFICATIF",
            "REFERENCE"
        };

        /// <summary>
        /// Order sets priority, not column position: with headers "Montant HT" then "Montant TTC",
        /// the keyword "MONTANT TTC" is tried first and takes the second column. Because matching
        /// is a substring test, "TTC" also matches "MONTANT TTC".
        /// </summary>
        private static readonly string[] KwAmount = new[]
        {
            "MONTANT TTC", "TOTAL TTC", "TTC", "MONTANT", "TOTAL",
            "MNT", "DEBIT", "CREDIT"
        };

        /// <summary>
        /// "DATE" comes last and catches any remaining header containing it once the specific forms
        /// fail.
        /// </summary>
        private static readonly string[] KwDate = new[]
        {
            "DATE FACTURE", "DATE PIECE", "DATE COMPTA", "DATE"
        };

        /// <summary>
        /// Vendor is detected last, so it only gets columns the other roles left free. Generic
        /// words such as "NOM" also match longer headers that contain them.
        /// </summary>
        private static readonly string[] KwVendor = new[]
        {
            "FOURNISSEUR", "TIERS", "RAISON SOCIALE", "BENEFICIAIRE",
            "LIBELLE", "COMPTE", "NOM"
        };

        /// <summary>
        /// Returns a failure key when there is no Excel, no range selection, no sheet, fewer than
        /// two rows, no columns or a read error; on success the range holds headers and data.
        /// </summary>
        public static SampleReadResult ReadSelection()
        {
            Exc.Application app = SafeApp();
            if (app == null) return Fail("Matching.Read.noExcel");

            // When firstArea or ws_used is reused as block, that variable is set to null so the
            // finally block releases the object only once, through block.
            Exc.Range selection = null, firstArea = null, ws_used = null, block = null;
            Exc.Worksheet ws = null;
            try
            {
                // Selection can be a shape or chart rather than a Range, in which case the cast
                // yields null.
                try { selection = app.Selection as Exc.Range; }
                catch { selection = null; }
                if (selection == null) return Fail("Matching.Read.noSelection");

                // Etendue = 1ere zone de la selection non-contigue
                try { firstArea = selection.Areas[1]; }
                catch { firstArea = selection; }

                // If the area's sheet can't be read, the active sheet is used instead.
                try { ws = firstArea.Worksheet; }
                catch { ws = app.ActiveSheet as Exc.Worksheet; }
                if (ws == null) return Fail("Matching.Read.noSheet");

                // On n'etend au bloc utilise que si la selection est degeneree
                // (moins de 2 lignes ou aucune colonne) ; sinon on la restreint
                // a son intersection avec l'utilise.
                try { ws_used = ws.UsedRange; }
                catch { ws_used = null; }

                // A single selected cell (1 row) is widened to the whole used range; a selection
                // of whole columns A:C is trimmed by the intersection to the used rows only.
                if ((SafeCount(firstArea, true) < 2 || SafeCount(firstArea, false) < 1) && ws_used != null)
                {
                    block = ws_used;
                    ws_used = null;
                }
                else if (ws_used != null)
                {
                    // Intersect gives null when the selection lies entirely outside the used
                    // range; the selection is then taken as it stands.
                    try { block = app.Intersect(firstArea, ws_used); }
                    catch { block = null; }
                    if (block == null) { block = firstArea; firstArea = null; }
                }
                else
                {
                    block = firstArea;
                    firstArea = null;
                }

                int rowCount = SafeCount(block, rows: true);
                int colCount = SafeCount(block, rows: false);
                // A single row would be headers only, with no data.
                if (rowCount < 2) return Fail("Matching.Read.tooFewRows");
                if (colCount < 1) return Fail("Matching.Read.noColumns");

                object raw;
                object[,] arr;
                // Value2 yields raw values (dates as serial doubles) and, for a multi-cell range,
                // a two-dimensional array; a single cell comes back as a scalar.
                try { raw = block.Value2; }
                catch (Exception ex) { Logger.Warn("SampleReader Value2 : " + ex.Message); return Fail("Matching.Read.readError"); }

                arr = raw as object[,];
                // A scalar Value2 fails the cast and is reported as too few rows.
                if (arr == null) return Fail("Matching.Read.tooFewRows");

                // HeaderRow and FirstColumn are the sheet coordinates of the block's top-left cell
                // and default to 1 if unreadable; DataRowCount excludes the header row.
                var range = new SampleRange
                {
                    SheetName   = SafeName(ws),
                    HeaderRow   = SafeProp(() => block.Row, fallback: 1),
                    FirstColumn = SafeProp(() => block.Column, fallback: 1),
                    ColumnCount = colCount,
                    DataRowCount = rowCount - 1
                };

                // Adresse Excel A1-style absolue de l'etendue
                try { range.Address = block.get_Address(true, true,
                    Exc.XlReferenceStyle.xlA1, Type.Missing, Type.Missing); }
                catch { /* cosmetique */ }

                FillColumnsAndData(arr, range);
                return new SampleReadResult { Success = true, Range = range };
            }
            catch (Exception ex)
            {
                Logger.Error("SampleReader.ReadSelection failed :: " + ex, null);
                return Fail("Matching.Read.readError");
            }
            finally
            {
                // Only objects obtained here are released; the Application itself is left alone.
                ReleaseCom(block);
                ReleaseCom(ws_used);
                ReleaseCom(firstArea);
                ReleaseCom(ws);
                ReleaseCom(selection);
            }
        }

        // =================================================================
        // Lecture des en-tetes + donnees depuis la matrice 2D Excel
        // =================================================================
        private static void FillColumnsAndData(object[,] matrix, SampleRange range)
        {
            // Value2 arrays are 1-based, so the bounds are read instead of being assumed to be 0.
            int rLow = matrix.GetLowerBound(0);
            int cLow = matrix.GetLowerBound(1);
            int nRows = matrix.GetLength(0); // = DataRowCount + 1 (header)
            int nCols = matrix.GetLength(1);

            // En-tetes : ligne 1 de l'etendue
            for (int c = 0; c < nCols; c++)
            {
                // Headers go through ToText, so a numeric header becomes text and a blank one
                // null; Offset is 0-based from the block's first column.
                string hdr = ToText(matrix[rLow, cLow + c]);
                range.Columns.Add(new SampleColumn { Offset = c, Header = hdr });
            }

            // Donnees : toutes les lignes a partir de la 2
            var data = new object[nRows - 1, nCols];
            // The copy is 0-based: data[0, c] is the first row under the header. nRows is at least
            // 2 here because ReadSelection rejects fewer rows.
            for (int r = 1; r < nRows; r++)
            {
                for (int c = 0; c < nCols; c++)
                {
                    data[r - 1, c] = matrix[rLow + r, cLow + c];
                }
            }
            range.Data = data;
        }

        // =================================================================
        // Detection automatique des colonnes par mot-cle d'en-tete
        // =================================================================
        public static ColumnMapping AutoDetect(SampleRange range)
        {
            // Without columns, the mapping is returned with no detection done.
            var mapping = new ColumnMapping();
            if (range?.Columns == null) return mapping;

            // The shared set stops a column claimed by an earlier role from being reused; roles
            // run in the fixed order number, amount, date, vendor.
            var used = new HashSet<int>();
            mapping.InvoiceNumberOffset = DetectFirst(range, used, KwNumber);
            mapping.AmountOffset        = DetectFirst(range, used, KwAmount);
            mapping.DateOffset          = DetectFirst(range, used, KwDate);
            mapping.VendorOffset        = DetectFirst(range, used, KwVendor);
            return mapping;
        }

        /// <summary>
        /// Returns the chosen 0-based offset, or null when no keyword matches any free, non-blank
        /// header. With headers "Facture" and "N facture", "N FACTURE" is tried first and matches
        /// the second column, even though "Facture" comes earlier.
        /// </summary>
        private static int? DetectFirst(SampleRange range, HashSet<int> usedOffsets, string[] keywords)
        {
            // keywords est trie par ordre de priorite : le PREMIER keyword qui
            // matche gagne (donc "N FACTURE" sera preferee sur "FACTURE" seul
            // ailleurs). Pour chaque keyword, on prend la premiere colonne libre.
            foreach (string kw in keywords)
            {
                foreach (var col in range.Columns)
                {
                    if (usedOffsets.Contains(col.Offset)) continue; // deja pris
                    string h = Norm(col.Header);
                    if (h.Length == 0) continue;
                    // Une colonne « Date facture » / « Date piece » est la date : le numero ne la
                    // prend pas par son mot generique (FACTURE, PIECE).
                    if (keywords == KwNumber && h.StartsWith("DATE", StringComparison.Ordinal)) continue;
                    // A plain substring test, so a keyword matches anywhere within the normalized
                    // header.
                    if (h.Contains(kw))
                    {
                        usedOffsets.Add(col.Offset);
                        return col.Offset;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Trims and upper-cases with the invariant culture so matching ignores case; null or
        /// whitespace-only headers become empty and are skipped.
        /// </summary>
        private static string Norm(string s)
        {
            return string.IsNullOrWhiteSpace(s)
                ? string.Empty
                : TextNormalizer.RemoveDiacritics(s.Trim()).ToUpperInvariant();
        }

        // =================================================================
        // Construit la matrice de lignes (1 par ligne de donnees)
        // =================================================================
        public static List<MatchRow> BuildRows(SampleRange range, ColumnMapping map)
        {
            // Empty list when either the data or the mapping is missing.
            var rows = new List<MatchRow>();
            if (range?.Data == null || map == null) return rows;

            int count = range.Data.GetLength(0);
            int cols = range.Data.GetLength(1);

            for (int i = 0; i < count; i++)
            {
                // ExcelRow is the sheet row: with HeaderRow 3, data index 0 is row 4.
                var r = new MatchRow
                {
                    ExcelRow = range.HeaderRow + 1 + i, // 1-based
                    InvoiceNumber = ToText(Cell(range.Data, i, cols, map.InvoiceNumberOffset)),
                    Amount = ToAmount(Cell(range.Data, i, cols, map.AmountOffset)),
                    Date = ToDate(Cell(range.Data, i, cols, map.DateOffset)),
                    Vendor = ToText(Cell(range.Data, i, cols, map.VendorOffset))
                };

                // Ref cellule absolue : premiere colonne de l'etendue, ligne
                // Excel de la donnee.
                r.RowAddress = "$" + ColumnLetter(range.FirstColumn)
                             + "$" + r.ExcelRow;
                // The label is built before the empty-row test, so skipped rows also get one,
                // though it is then discarded.
                r.Label = BuildLabel(r);

                // Ligne vide totale -> skip
                if (r.Amount == null && r.Date == null
                    && string.IsNullOrWhiteSpace(r.InvoiceNumber)
                    && string.IsNullOrWhiteSpace(r.Vendor)) continue;

                // A row is kept when any of the four fields has a value.
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>
        /// A null, negative or out-of-range offset yields null, which each parser treats as a
        /// missing value.
        /// </summary>
        private static object Cell(object[,] data, int row, int cols, int? offset)
        {
            if (offset == null || offset.Value < 0 || offset.Value >= cols) return null;
            return data[row, offset.Value];
        }

        // =================================================================
        // Parsers tolerants
        // =================================================================
        private static string ToText(object v)
        {
            // Strings are trimmed and become null when empty.
            if (v == null) return null;
            if (v is string s)
            {
                s = s.Trim();
                return s.Length == 0 ? null : s;
            }
            // Integral doubles print without decimals, e.g. 12345.0 gives "12345"; the 1e15 bound
            // keeps the long cast in range, and 12.5 prints as "12.5".
            if (v is double d)
            {
                // Evite "12345,0" pour les nombres entiers (N piece numerique)
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
                    return ((long)d).ToString(CultureInfo.InvariantCulture);
                return d.ToString(CultureInfo.InvariantCulture);
            }
            // Booleans become the French Excel words.
            if (v is bool b) return b ? "VRAI" : "FAUX";
            try
            {
                string t = Convert.ToString(v, CultureInfo.InvariantCulture);
                return string.IsNullOrWhiteSpace(t) ? null : t.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Value2 normally gives doubles; the integer and decimal cases cover other callers'
        /// values.
        /// </summary>
        private static double? ToAmount(object v)
        {
            if (v == null) return null;
            if (v is double d) return d;
            if (v is int i) return i;
            if (v is long l) return l;
            if (v is decimal dcm) return (double)dcm;

            string s = v as string;
            if (s != null)
            {
                // Nettoyage : espaces insecables -> espaces.
                s = s.Replace('\u00A0', ' ').Replace('\u202F', ' ').Trim();
                // Only non-breaking and narrow no-break spaces become plain spaces; an empty
                // string after trimming is no amount.
                if (s.Length == 0) return null;
                // fr-FR d'abord (1 234,56), puis invariant (1,234.56 ou 1234.56).
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.GetCultureInfo("fr-FR"), out double fr))
                    return fr;
                // The fallback strips every space and turns commas into dots, so "1234,56" is
                // parsed as 1234.56 under the invariant culture; commas before the last dot are
                // thousands separators and are dropped, so "1,234.56" gives 1234.56.
                if (double.TryParse(s.Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace(",", s.LastIndexOf('.') > s.LastIndexOf(',') ? "" : "."),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double iv))
                    return iv;
            }
            // Any other type, such as a boolean, yields no amount.
            return null;
        }

        private static DateTime? ToDate(object v)
        {
            // Date serielle Excel : double
            if (v is DateTime dt) return dt;
            // Value2 gives dates as serial doubles: 1.0 becomes 31 December 1899. Values outside
            // the OLE Automation range make FromOADate throw, giving null; any number in the date
            // column is read as a date.
            if (v is double d)
            {
                try { return DateTime.FromOADate(d); }
                catch { return null; }
            }
            string s = v as string;
            if (s != null)
            {
                s = s.Trim();
                if (s.Length == 0) return null;
                // fr-FR is tried first, so an ambiguous "03/04" is read day first; the invariant
                // culture is only used when the French parse fails.
                if (DateTime.TryParse(s, CultureInfo.GetCultureInfo("fr-FR"),
                    DateTimeStyles.None, out var fr)) return fr;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var iv)) return iv;
            }
            return null;
        }

        // Libelle humain d'une ligne, utilise pour les annotations de commentaire
        // PDF. Format compact : "L5 · F487 · 1234,00 · 14/11/2025 · ACME".
        private static string BuildLabel(MatchRow row)
        {
            // Example: row 5, invoice F487, amount 1234 gives "L5 · F487 · 1234,00"; with no
            // fields set it is just "L5". The "/" in the date format is the current culture's date
            // separator.
            var parts = new List<string>(4);
            if (!string.IsNullOrWhiteSpace(row.InvoiceNumber)) parts.Add(row.InvoiceNumber);
            if (row.Amount != null)
                parts.Add(row.Amount.Value.ToString("0.00", CultureInfo.GetCultureInfo("fr-FR")));
            if (row.Date != null) parts.Add(row.Date.Value.ToString("dd/MM/yyyy"));
            if (!string.IsNullOrWhiteSpace(row.Vendor)) parts.Add(row.Vendor);
            string core = string.Join(" · ", parts);
            return "L" + row.ExcelRow + (core.Length > 0 ? " · " + core : string.Empty);
        }

        // =================================================================
        // COM / natif defensifs
        // =================================================================
        private static Exc.Application SafeApp()
        {
            // Null when the add-in or its Application is unavailable.
            try { return Globals.ThisAddIn?.Application; }
            catch { return null; }
        }

        /// <summary>
        /// The Rows or Columns collection is itself a COM object and is released after counting;
        /// any failure counts as 0, which callers treat as too small.
        /// </summary>
        private static int SafeCount(Exc.Range r, bool rows)
        {
            if (r == null) return 0;
            Exc.Range col = null;
            try
            {
                col = rows ? r.Rows : r.Columns;
                return col.Count;
            }
            catch { return 0; }
            finally { ReleaseCom(col); }
        }

        private static string SafeName(Exc.Worksheet ws)
        {
            try { return ws != null ? ws.Name : null; }
            catch { return null; }
        }

        /// <summary>
        /// Wraps a COM property read so a failure returns the fallback instead of throwing.
        /// </summary>
        private static T SafeProp<T>(Func<T> get, T fallback)
        {
            try { return get(); } catch { return fallback; }
        }

        // A=1, B=2, ..., Z=26, AA=27
        private static string ColumnLetter(int col)
        {
            // Bijective base 26: for 28, rem 1 gives 'B' and col becomes 1, then rem 0 gives 'A',
            // so "AB". Values below 1 are clamped to "A".
            if (col < 1) col = 1;
            string letters = string.Empty;
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                letters = ((char)('A' + rem)).ToString() + letters;
                col = (col - 1) / 26;
            }
            return letters;
        }

        private static SampleReadResult Fail(string key) =>
            new SampleReadResult { Success = false, ErrorKey = key };

        /// <summary>
        /// FinalReleaseComObject drops every reference on the wrapper, so the object must not be
        /// used afterwards; null and non-COM values are ignored and release errors are swallowed.
        /// </summary>
        private static void ReleaseCom(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try { Marshal.FinalReleaseComObject(o); } catch { }
            }
        }
    }
}
