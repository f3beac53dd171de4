// Stand-in of Excel's Worksheet: a named grid of cells in memory, addressed in A1 style.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Worksheet
    {
        string Name { get; set; }
        Indexer<Range> Range { get; }
        dynamic ChartObjects(object Index = null);
        dynamic PivotTables(object Index = null);
    }

    public class Worksheet : _Worksheet
    {
        public const int MaxRows = 1048576, MaxCols = 16384;
        private readonly Dictionary<(int, int), Cell> _cells = new Dictionary<(int, int), Cell>();
        internal Workbook Workbook;

        internal Worksheet(Workbook wb, string name) { Workbook = wb; Name = name; ListObjects = new ListObjects(this); ChartObjectList = new ChartObjects(this); }

        public string Name { get; set; }
        public Application Application => Workbook.Application;
        public dynamic Parent => Workbook;
        public int Index => Workbook.SheetList.IndexOf(this) + 1;
        public bool ProtectContents { get; private set; }
        public ListObjects ListObjects { get; }
        internal readonly ChartObjects ChartObjectList;
        internal readonly List<PivotTable> PivotTableList = new List<PivotTable>();
        internal readonly List<object> Conditions = new List<object>();
        public dynamic ChartObjects(object Index = null) => Index == null || Index is System.Reflection.Missing ? (object)ChartObjectList : ChartObjectList.Item(Index);
        public dynamic PivotTables(object Index = null) => Index == null || Index is System.Reflection.Missing ? (object)new PivotTables(PivotTableList) : new PivotTables(PivotTableList).Item(Index);
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;

        /// <summary>
        /// The password is not kept here, and Unprotect succeeds with any password; Excel refuses
        /// to unprotect a sheet when the password given does not match.
        /// </summary>
        public void Protect(object Password = null) { ProtectContents = true; }
        public void Unprotect(object Password = null) { ProtectContents = false; }
        internal Range LastSelection;
        internal readonly HashSet<int> HiddenRows = new HashSet<int>(), HiddenCols = new HashSet<int>();
        /// <summary>Makes the sheet active with the selection it had (A1 the first time).</summary>
        public void Activate() { Workbook.ActiveSheetRef = this; Application.SetSelection(LastSelection ?? new Range(this, 1, 1, 1, 1)); }
        /// <summary>
        /// Replace is ignored and the sheet is only activated; in Excel, Replace set to false adds
        /// the sheet to the current selection of sheets.
        /// </summary>
        public void Select(object Replace = null) => Activate();
        /// <summary>
        /// The sheet is removed even when it is the workbook's last one; Excel refuses to delete
        /// the only visible sheet and asks for confirmation unless DisplayAlerts is off.
        /// </summary>
        public void Delete() { Workbook.SheetList.Remove(this); if (Workbook.ActiveSheetRef == this) Workbook.ActiveSheetRef = Workbook.SheetList.FirstOrDefault(); }

        public Range Cells => new Range(this, 1, 1, MaxRows, MaxCols);
        public Range Rows => new Range(this, new[] { new Area(1, 1, MaxRows, MaxCols) }, Microsoft.Office.Interop.Excel.Range.Mode.Rows);
        public Range Columns => new Range(this, new[] { new Area(1, 1, MaxRows, MaxCols) }, Microsoft.Office.Interop.Excel.Range.Mode.Columns);

        /// <summary>The block from A1's corner to the last used cell, as Excel reports it from the used cells.</summary>
        public Range UsedRange
        {
            get
            {
                // Only cells with a value or a formula count here; Excel's UsedRange also covers
                // cells that carry nothing but formatting.
                var keys = _cells.Where(k => k.Value.Value != null || k.Value.Formula != null).Select(k => k.Key).ToList();
                if (keys.Count == 0) return new Range(this, 1, 1, 1, 1);
                return new Range(this, keys.Min(k => k.Item1), keys.Min(k => k.Item2), keys.Max(k => k.Item1), keys.Max(k => k.Item2));
            }
        }

        public Indexer<Range> Range => new Indexer<Range>(a => get_Range(a[0], a[1]));
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Range first = Cell1 as Range ?? Parse(Convert.ToString(Cell1));
            if (Microsoft.Office.Interop.Excel.Range.IsMissing(Cell2)) return first;
            Range second = Cell2 as Range ?? Parse(Convert.ToString(Cell2));
            var all = first.AreaList.Concat(second.AreaList).ToList();
            return new Range(this, all.Min(a => a.R1), all.Min(a => a.C1), all.Max(a => a.R2), all.Max(a => a.C2));
        }

        // ---- cell storage ----
        internal Cell Peek(int r, int c) => _cells.TryGetValue((r, c), out var cell) ? cell : null;
        internal Cell At(int r, int c)
        {
            // Every cell is blocked once the sheet is protected; Excel blocks only cells whose
            // Locked property is set, which is all of them by default.
            if (ProtectContents) throw new InvalidOperationException("La cellule ou le graphique se trouve sur une feuille protégée.");
            if (!_cells.TryGetValue((r, c), out var cell)) _cells[(r, c)] = cell = new Cell();
            return cell;
        }
        internal void Remove(int r, int c) => _cells.Remove((r, c));
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>(), ColumnWidths = new Dictionary<int, double>();
        internal readonly List<Area> Merged = new List<Area>();
        internal IEnumerable<(int r, int c)> Keys => _cells.Keys.ToList();

        /// <summary>Moves every stored cell that the predicate picks by (dr, dc).</summary>
        internal void Shift(Func<int, int, bool> pick, int dr, int dc)
        {
            var moving = _cells.Where(k => pick(k.Key.Item1, k.Key.Item2)).ToList();
            foreach (var k in moving) _cells.Remove(k.Key);
            foreach (var k in moving) _cells[(k.Key.Item1 + dr, k.Key.Item2 + dc)] = k.Value;
        }
        internal void Put(int r, int c, Cell cell) { if (cell == null) _cells.Remove((r, c)); else _cells[(r, c)] = cell; }

        // ---- A1 addresses ----
        private static readonly Regex Part = new Regex(@"^\$?([A-Za-z]{1,3})?\$?(\d+)?$");

        internal Range Parse(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) throw new ArgumentException("Adresse vide");
            var sheet = this;
            var areas = new List<Area>();
            foreach (var raw in address.Split(','))
            {
                string part = raw.Trim();
                int bang = part.LastIndexOf('!');
                if (bang >= 0)
                {
                    string sn = part.Substring(0, bang).Trim('\'');
                    int rb = sn.IndexOf(']');
                    if (rb >= 0) sn = sn.Substring(rb + 1);
                    sheet = Workbook.SheetList.FirstOrDefault(s => string.Equals(s.Name, sn, StringComparison.OrdinalIgnoreCase))
                            ?? throw new ArgumentException("Feuille introuvable : " + sn);
                    part = part.Substring(bang + 1);
                }
                if (!part.Contains(":") && !char.IsDigit(part.TrimStart('$').FirstOrDefault()) && !Regex.IsMatch(part, @"^\$?[A-Za-z]{1,3}\$?\d+$"))
                {
                    var named = Workbook.Names.Find(part);
                    if (named != null) { var rr = named.RefersToRange; areas.AddRange(rr.AreaList); sheet = rr.Sheet; continue; }
                }
                string[] ends = part.Split(':');
                var p1 = ParseEnd(ends[0]);
                var p2 = ends.Length > 1 ? ParseEnd(ends[1]) : p1;
                if (p1 == null || p2 == null) throw new ArgumentException("Adresse invalide : " + address);
                int r1 = p1.Value.r ?? 1, c1 = p1.Value.c ?? 1;
                int r2 = p2.Value.r ?? (p2.Value.c != null && ends.Length > 1 ? MaxRows : r1);
                int c2 = p2.Value.c ?? (p2.Value.r != null && ends.Length > 1 ? MaxCols : c1);
                if (p1.Value.r == null) r1 = 1;
                if (p1.Value.c == null) c1 = 1;
                areas.Add(new Area(r1, c1, r2, c2));
            }
            return new Range(sheet, areas);
        }

        private static (int? r, int? c)? ParseEnd(string s)
        {
            var m = Part.Match(s.Trim());
            if (!m.Success || (!m.Groups[1].Success && !m.Groups[2].Success)) return null;
            int? c = m.Groups[1].Success ? ColumnNumber(m.Groups[1].Value) : (int?)null;
            int? r = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : (int?)null;
            if (r == 0 || r > MaxRows || c > MaxCols) return null;
            return (r, c);
        }

        public static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        public static string ColumnLetters(int col)
        {
            var sb = new StringBuilder();
            while (col > 0) { int m = (col - 1) % 26; sb.Insert(0, (char)('A' + m)); col = (col - 1) / 26; }
            return sb.ToString();
        }

        internal static string FormatArea(Area a, bool rowAbs, bool colAbs)
        {
            string R(int r) => (rowAbs ? "$" : "") + r;
            string C(int c) => (colAbs ? "$" : "") + ColumnLetters(c);
            if (a.C1 == 1 && a.C2 == MaxCols) return R(a.R1) + ":" + R(a.R2);
            if (a.R1 == 1 && a.R2 == MaxRows) return C(a.C1) + ":" + C(a.C2);
            string one = C(a.C1) + R(a.R1);
            return a.R1 == a.R2 && a.C1 == a.C2 ? one : one + ":" + C(a.C2) + R(a.R2);
        }
    }
}
