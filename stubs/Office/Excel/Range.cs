// Stand-in of Excel's Range: a set of rectangular areas on one in-memory Worksheet.
// Reads and writes the sheet's cells; no formula is evaluated. Multi-cell values are 1-based object[,].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    public struct Area
    {
        public int R1, C1, R2, C2;
        public Area(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
    }

    /// <summary>A parameterized property used as X[...]: calls back with the arguments.</summary>
    public sealed class Indexer<T>
    {
        private readonly Func<object[], T> _get;
        private readonly Action<object[], T> _set;
        internal Indexer(Func<object[], T> get, Action<object[], T> set = null) { _get = get; _set = set; }
        public T this[object a = null, object b = null, object c = null, object d = null, object e = null]
        {
            get => _get(new[] { a, b, c, d, e });
            set => _set(new[] { a, b, c, d, e }, value);
        }
        public static implicit operator T(Indexer<T> i) => i._get(new object[5]);
        public override string ToString() => Convert.ToString(_get(new object[5]), CultureInfo.InvariantCulture);
    }

    public class Range : IEnumerable
    {
        internal enum Mode { Cells, Rows, Columns }
        internal readonly Worksheet Sheet;
        internal readonly List<Area> AreaList;
        internal readonly Mode Kind;

        internal Range(Worksheet ws, IEnumerable<Area> areas, Mode kind = Mode.Cells)
        {
            Sheet = ws; AreaList = areas.ToList(); Kind = kind;
        }
        internal Range(Worksheet ws, int r1, int c1, int r2, int c2) : this(ws, new[] { new Area(r1, c1, r2, c2) }) { }

        private Area First => AreaList[0];
        internal IEnumerable<(int r, int c)> Positions()
        {
            foreach (var a in AreaList)
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        yield return (r, c);
        }

        public Application Application => Sheet.Application;
        public Worksheet Worksheet => Sheet;
        public int Row => First.R1;
        public int Column => First.C1;
        public int Count => Kind == Mode.Rows ? AreaList.Sum(a => a.Rows) : Kind == Mode.Columns ? AreaList.Sum(a => a.Cols) : checked((int)CountLarge); // Excel overflows past int: CountLarge is its answer
        public long CountLarge => AreaList.Sum(a => (long)a.Rows * a.Cols);

        public Range Cells => new Range(Sheet, AreaList);
        public Range Rows => new Range(Sheet, AreaList, Mode.Rows);
        public Range Columns => new Range(Sheet, AreaList, Mode.Columns);
        public Range EntireRow => new Range(Sheet, AreaList.Select(a => new Area(a.R1, 1, a.R2, Worksheet.MaxCols)));
        public Range EntireColumn => new Range(Sheet, AreaList.Select(a => new Area(1, a.C1, Worksheet.MaxRows, a.C2)));
        /// <summary>Rows (for whole rows) or columns (for whole columns) hidden; other ranges read their rows.</summary>
        public dynamic Hidden
        {
            get
            {
                var a = First;
                if (a.R1 == 1 && a.R2 == Worksheet.MaxRows) return Enumerable.Range(a.C1, a.Cols).All(Sheet.HiddenCols.Contains);
                return Enumerable.Range(a.R1, a.Rows).All(Sheet.HiddenRows.Contains);
            }
            set
            {
                bool h = Convert.ToBoolean(value);
                foreach (var a in AreaList)
                {
                    bool cols = a.R1 == 1 && a.R2 == Worksheet.MaxRows;
                    var set = cols ? Sheet.HiddenCols : Sheet.HiddenRows;
                    for (int i = cols ? a.C1 : a.R1; i <= (cols ? a.C2 : a.R2); i++) { if (h) set.Add(i); else set.Remove(i); }
                }
            }
        }
        public Areas Areas => new Areas(AreaList.Select(a => new Range(Sheet, new[] { a })).ToList());

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        /// <summary>Cells[row, col] relative to the first area; Rows[i] / Columns[i] in those modes; Cells[i] row-major; an address ("5:7", "C:D") in any mode.</summary>
        public dynamic this[object row, object col = null]
        {
            get
            {
                var a = First;
                if (row is string s && IsMissing(col)) return get_Range(s);
                if (Kind == Mode.Rows && IsMissing(col)) { int i = Convert.ToInt32(row); return new Range(Sheet, a.R1 + i - 1, a.C1, a.R1 + i - 1, a.C2); }
                if (Kind == Mode.Columns && IsMissing(col)) { int i = Convert.ToInt32(row); return new Range(Sheet, a.R1, a.C1 + i - 1, a.R2, a.C1 + i - 1); }
                if (IsMissing(col))
                {
                    int i = Convert.ToInt32(row) - 1;
                    return new Range(Sheet, a.R1 + i / a.Cols, a.C1 + i % a.Cols, a.R1 + i / a.Cols, a.C1 + i % a.Cols);
                }
                int r = a.R1 + Convert.ToInt32(row) - 1;
                int c = col is string cs ? Worksheet.ColumnNumber(cs) : a.C1 + Convert.ToInt32(col) - 1;
                return new Range(Sheet, r, c, r, c);
            }
        }
        public Range Item(object row, object col = null) => this[row, col];

        public Range get_Range(object cell1, object cell2 = null)
        {
            var inner = Sheet.get_Range(cell1, cell2);
            return new Range(Sheet, inner.AreaList.Select(x => new Area(x.R1 + Row - 1, x.C1 + Column - 1, x.R2 + Row - 1, x.C2 + Column - 1)));
        }
        public Indexer<Range> Offset => new Indexer<Range>(a => get_Offset(a[0], a[1]));
        public Range get_Offset(object rowOffset = null, object columnOffset = null)
        {
            int dr = IsMissing(rowOffset) ? 0 : Convert.ToInt32(rowOffset), dc = IsMissing(columnOffset) ? 0 : Convert.ToInt32(columnOffset);
            return new Range(Sheet, AreaList.Select(a => new Area(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc)));
        }
        public Indexer<Range> Resize => new Indexer<Range>(a => get_Resize(a[0], a[1]));
        public Range get_Resize(object rowSize = null, object columnSize = null)
        {
            var a = First;
            int rows = IsMissing(rowSize) ? a.Rows : Convert.ToInt32(rowSize), cols = IsMissing(columnSize) ? a.Cols : Convert.ToInt32(columnSize);
            return new Range(Sheet, a.R1, a.C1, a.R1 + rows - 1, a.C1 + cols - 1);
        }

        public Indexer<string> Address => new Indexer<string>(a => get_Address(a[0], a[1], a[2], a[3], a[4]));
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null)
        {
            bool ra = IsMissing(RowAbsolute) || Convert.ToBoolean(RowAbsolute);
            bool ca = IsMissing(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute);
            string body = string.Join(",", AreaList.Select(a => Worksheet.FormatArea(a, ra, ca)));
            if (!IsMissing(External) && Convert.ToBoolean(External))
                return "[" + Sheet.Workbook.Name + "]" + Sheet.Name + "!" + body;
            return body;
        }

        // ---- values ----
        public dynamic Value2 { get => Read(c => c?.Value); set => Write((object)value, (c, v) => c.SetInput(v)); }
        public object Value { get => Value2; set => Value2 = value; }
        /// <summary>
        /// Unlike Excel, where Value turns date cells into DateTime and the type argument selects
        /// the form, Value and get_Value here give the same data as Value2 and the argument is
        /// ignored.
        /// </summary>
        public dynamic get_Value(object type = null) => Value2;
        public dynamic Formula { get => Read(c => c == null ? "" : c.FormulaText); set => Write((object)value, (c, v) => c.SetInput(v)); }
        /// <summary>
        /// FormulaLocal returns the same text as Formula here, while Excel writes it in the user's
        /// language.
        /// </summary>
        public dynamic FormulaLocal { get => Formula; set => Formula = value; }
        /// <summary>As in Excel: the format shared by every cell, or null when the cells differ.</summary>
        public dynamic NumberFormat
        {
            get
            {
                var inside = Sheet.Keys.Where(k => AreaList.Any(a => k.r >= a.R1 && k.r <= a.R2 && k.c >= a.C1 && k.c <= a.C2)).ToList();
                var formats = inside.Select(k => Sheet.Peek(k.r, k.c).NumberFormat);
                if (inside.Count < CountLarge) formats = formats.Concat(new[] { "General" });
                var distinct = formats.Distinct().Take(2).ToList();
                return distinct.Count == 1 ? distinct[0] : null;
            }
            set => Write((object)value, (c, v) => c.NumberFormat = Convert.ToString(v, CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Only the first cell's text is read here, even for a larger range, while Excel gives null
        /// when the cells' texts differ.
        /// </summary>
        public dynamic Text => Read(c => c?.Text ?? "", scalarOnly: true);
        public dynamic HasFormula
        {
            get
            {
                var flags = Positions().Select(p => Sheet.Peek(p.r, p.c)?.Formula != null).Distinct().ToList();
                return flags.Count == 1 ? (object)flags[0] : DBNull.Value;
            }
        }

        private object Read(Func<Cell, object> f, bool scalarOnly = false)
        {
            var a = First;
            if ((a.Rows == 1 && a.Cols == 1) || scalarOnly) return f(Sheet.Peek(a.R1, a.C1));
            var m = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
            for (int r = 0; r < a.Rows; r++)
                for (int c = 0; c < a.Cols; c++)
                    m[r + 1, c + 1] = f(Sheet.Peek(a.R1 + r, a.C1 + c));
            return m;
        }

        private void Write(object value, Action<Cell, object> set)
        {
            if (value is Array arr && arr.Rank == 2)
            {
                int lr = arr.GetLowerBound(0), lc = arr.GetLowerBound(1);
                foreach (var a in AreaList)
                    for (int r = 0; r < a.Rows; r++)
                        for (int c = 0; c < a.Cols; c++)
                        {
                            bool inside = r < arr.GetLength(0) && c < arr.GetLength(1);
                            set(Sheet.At(a.R1 + r, a.C1 + c), inside ? arr.GetValue(lr + r, lc + c) : "#N/A");
                        }
                return;
            }
            if (value is Array row1 && row1.Rank == 1)
            {
                foreach (var a in AreaList)
                    for (int r = 0; r < a.Rows; r++)
                        for (int c = 0; c < a.Cols; c++)
                            set(Sheet.At(a.R1 + r, a.C1 + c), c < row1.Length ? row1.GetValue(row1.GetLowerBound(0) + c) : "#N/A");
                return;
            }
            foreach (var p in Positions()) set(Sheet.At(p.r, p.c), value);
        }

        public object Clear() { foreach (var p in Sheet.Keys.Where(k => AreaList.Any(a => k.r >= a.R1 && k.r <= a.R2 && k.c >= a.C1 && k.c <= a.C2)).ToList()) Sheet.Remove(p.r, p.c); return true; }
        public object ClearContents() { foreach (var p in Positions()) { var c = Sheet.Peek(p.r, p.c); if (c != null) { c.Value = null; c.Formula = null; } } return true; }
        public object ClearFormats() { foreach (var p in Positions()) Sheet.Peek(p.r, p.c)?.ResetFormats(); return true; }

        // ---- formats ----
        public Interior Interior => new Interior(this);
        public Font Font => new Font(this);
        public Borders Borders => new Borders(this);
        internal IEnumerable<Cell> TouchCells() => Positions().Select(p => Sheet.At(p.r, p.c)).ToList();
        internal Cell FirstCell => Sheet.Peek(First.R1, First.C1) ?? Cell.Blank;

        /// <summary>Text is not measured in the stand-in: widths and heights stay as they are.</summary>
        public object AutoFit() => true;
        public object Select() { Sheet.Application.SetSelection(this); return true; }
        public object Activate() { Sheet.Application.SetSelection(this); return true; }

        public IEnumerator GetEnumerator()
        {
            if (Kind == Mode.Rows) { foreach (var a in AreaList) for (int r = a.R1; r <= a.R2; r++) yield return new Range(Sheet, r, a.C1, r, a.C2); yield break; }
            if (Kind == Mode.Columns) { foreach (var a in AreaList) for (int c = a.C1; c <= a.C2; c++) yield return new Range(Sheet, a.R1, c, a.R2, c); yield break; }
            foreach (var p in Positions()) yield return new Range(Sheet, p.r, p.c, p.r, p.c);
        }

        // ---------- layout ----------
        public dynamic HorizontalAlignment { get => FirstCell.HAlign; set { foreach (var c in TouchCells()) c.HAlign = Convert.ToInt32(value); } }
        /// <summary>
        /// Like HorizontalAlignment above and WrapText below, the getter reports only the first
        /// cell, where Excel gives null for mixed cells.
        /// </summary>
        public dynamic VerticalAlignment { get => FirstCell.VAlign; set { foreach (var c in TouchCells()) c.VAlign = Convert.ToInt32(value); } }
        public dynamic WrapText { get => FirstCell.Wrap; set { foreach (var c in TouchCells()) c.Wrap = Convert.ToBoolean(value); } }
        public dynamic MergeCells => Sheet.Merged.Any(m => m.R1 <= First.R1 && First.R1 <= m.R2 && m.C1 <= First.C1 && First.C1 <= m.C2);
        /// <summary>
        /// Across is ignored here: each area merges as one block, while Excel with Across true
        /// merges each row separately.
        /// </summary>
        public void Merge(object Across = null) => Sheet.Merged.AddRange(AreaList);
        public void UnMerge() => Sheet.Merged.RemoveAll(m => AreaList.Any(a => !(m.R2 < a.R1 || m.R1 > a.R2 || m.C2 < a.C1 || m.C1 > a.C2)));
        public dynamic ColumnWidth
        {
            // Only the first column's width is read; Excel gives null when the columns' widths
            // differ.
            get => Sheet.ColumnWidths.TryGetValue(First.C1, out var w) ? w : 8.43;
            set { for (int c = First.C1; c <= First.C2; c++) Sheet.ColumnWidths[c] = Convert.ToDouble(value); }
        }
        public dynamic RowHeight
        {
            get => Sheet.RowHeights.TryGetValue(First.R1, out var h) ? h : 15.0;
            set { for (int r = First.R1; r <= First.R2; r++) Sheet.RowHeights[r] = Convert.ToDouble(value); }
        }
        /// <summary>Position in points from the sheet's corner (default widths and heights).</summary>
        public dynamic Left => Enumerable.Range(1, First.C1 - 1).Sum(c => Sheet.ColumnWidths.TryGetValue(c, out var w) ? w * 5.25 : 48.0);
        public dynamic Top => Enumerable.Range(1, First.R1 - 1).Sum(r => Sheet.RowHeights.TryGetValue(r, out var h) ? h : 15.0);
        /// <summary>
        /// The A1 formula text is returned here and cannot be set, while Excel's FormulaR1C1 uses
        /// R1C1 notation and is writable.
        /// </summary>
        public dynamic FormulaR1C1 => Formula;
        public Validation Validation => new Validation(this);
        public FormatConditions FormatConditions => new FormatConditions(this);
        /// <summary>
        /// No formula is recalculated here, unlike Excel.
        /// </summary>
        public dynamic Calculate() => true;

        // ---------- insert, delete ----------
        /// <summary>Inserts blank cells in the range's place and pushes the others down or right (whole rows/columns push everything).</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            // CopyOrigin is ignored, so inserted cells stay blank, while Excel copies formats from
            // above or from the left by default.
            var a = First;
            bool down = IsWhole(a, rows: true) || (!IsWhole(a, rows: false) && (IsMissing(Shift) || Convert.ToInt32(Shift) == (int)XlInsertShiftDirection.xlShiftDown));
            if (down) Sheet.Shift((r, c) => r >= a.R1 && c >= a.C1 && c <= a.C2, a.Rows, 0);
            else Sheet.Shift((r, c) => c >= a.C1 && r >= a.R1 && r <= a.R2, 0, a.Cols);
            return true;
        }

        /// <summary>Removes the range's cells and pulls the others up or left.</summary>
        public dynamic Delete(object Shift = null)
        {
            var a = First;
            bool up = IsWhole(a, rows: true) || (!IsWhole(a, rows: false) && (IsMissing(Shift) || Convert.ToInt32(Shift) == (int)XlDeleteShiftDirection.xlShiftUp));
            foreach (var p in Positions().ToList()) Sheet.Remove(p.r, p.c);
            if (up) Sheet.Shift((r, c) => r > a.R2 && c >= a.C1 && c <= a.C2, -a.Rows, 0);
            else Sheet.Shift((r, c) => c > a.C2 && r >= a.R1 && r <= a.R2, 0, -a.Cols);
            return true;
        }

        private static bool IsWhole(Area a, bool rows) => rows ? a.C1 == 1 && a.C2 == Worksheet.MaxCols : a.R1 == 1 && a.R2 == Worksheet.MaxRows;

        /// <summary>Copies the first row (or column) of this range over the destination, shifting relative references.</summary>
        public dynamic AutoFill(Range Destination, XlAutoFillType Type = XlAutoFillType.xlFillDefault)
        {
            // The Type argument is ignored: values are copied, not extended as a series as Excel
            // does (1, 2 giving 3, 4).
            var src = First; var d = Destination.First;
            for (int r = d.R1; r <= d.R2; r++)
                for (int c = d.C1; c <= d.C2; c++)
                {
                    var from = Sheet.Peek(src.R1, c) ?? Cell.Blank;
                    var cell = Sheet.At(r, c);
                    cell.SetInput(from.Formula != null ? Refs.Shift(from.Formula, r - src.R1, 0) : from.Value);
                }
            return true;
        }

        // ---------- sort, duplicates ----------
        /// <summary>Sorts the rows of the range by up to three key columns (numbers before text, blanks last).</summary>
        public dynamic Sort(object Key1 = null, XlSortOrder Order1 = XlSortOrder.xlAscending, object Key2 = null, object Type = null, XlSortOrder Order2 = XlSortOrder.xlAscending,
                            object Key3 = null, XlSortOrder Order3 = XlSortOrder.xlAscending, XlYesNoGuess Header = XlYesNoGuess.xlNo, object OrderCustom = null, object MatchCase = null,
                            XlSortOrientation Orientation = XlSortOrientation.xlSortColumns, XlSortMethod SortMethod = XlSortMethod.xlPinYin,
                            XlSortDataOption DataOption1 = XlSortDataOption.xlSortNormal, XlSortDataOption DataOption2 = XlSortDataOption.xlSortNormal, XlSortDataOption DataOption3 = XlSortDataOption.xlSortNormal)
        {
            var a = First;
            // Only xlYes skips a header row here; Excel's xlGuess may detect one. Orientation,
            // MatchCase and OrderCustom are ignored.
            int top = a.R1 + (Header == XlYesNoGuess.xlYes ? 1 : 0);
            var keys = new[] { (Key1, Order1), (Key2, Order2), (Key3, Order3) }.Where(k => k.Item1 is Range).Select(k => (col: ((Range)k.Item1).Column, desc: k.Item2 == XlSortOrder.xlDescending)).ToList();
            var rows = Enumerable.Range(top, a.R2 - top + 1).Select(r => Enumerable.Range(a.C1, a.Cols).Select(c => Sheet.Peek(r, c)).ToArray()).ToList();
            IOrderedEnumerable<Cell[]> sorted = null;
            foreach (var k in keys)
            {
                Func<Cell[], Cell> key = row => row[k.col - a.C1];
                sorted = sorted == null
                    ? (k.desc ? rows.OrderByDescending(key, SortOrder.Instance) : rows.OrderBy(key, SortOrder.Instance))
                    : (k.desc ? sorted.ThenByDescending(key, SortOrder.Instance) : sorted.ThenBy(key, SortOrder.Instance));
            }
            var result = (sorted ?? rows.OrderBy(r => 0)).ToList();
            for (int i = 0; i < result.Count; i++)
                for (int c = 0; c < a.Cols; c++) Sheet.Put(top + i, a.C1 + c, result[i][c]);
            return true;
        }

        /// <summary>Removes the rows whose values in the given columns (1-based in the range) repeat an earlier row; rows below move up.</summary>
        public void RemoveDuplicates(object Columns, XlYesNoGuess Header = XlYesNoGuess.xlNo)
        {
            var a = First;
            int top = a.R1 + (Header == XlYesNoGuess.xlYes ? 1 : 0);
            var cols = (Columns is Array arr ? arr.Cast<object>() : new[] { Columns }).Select(Convert.ToInt32).ToList();
            var seen = new HashSet<string>();
            var keep = new List<Cell[]>();
            for (int r = top; r <= a.R2; r++)
            {
                var row = Enumerable.Range(a.C1, a.Cols).Select(c => Sheet.Peek(r, c)).ToArray();
                string key = string.Join("\u0001", cols.Select(c => Convert.ToString(row[c - 1]?.Value, System.Globalization.CultureInfo.InvariantCulture)?.ToLowerInvariant()));
                if (seen.Add(key)) keep.Add(row);
            }
            for (int r = top; r <= a.R2; r++)
                for (int c = 0; c < a.Cols; c++) Sheet.Put(r, a.C1 + c, r - top < keep.Count ? keep[r - top][c] : null);
        }

        // ---------- find, precedents, dependents ----------
        /// <summary>First cell after "After" (row by row, wrapping) whose value or formula contains or equals What.</summary>
        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
                          XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            // SearchDirection, SearchOrder and SearchFormat are ignored here: cells are always
            // scanned forward, row by row.
            _find = (Convert.ToString(What), LookIn is XlFindLookIn li ? li : XlFindLookIn.xlFormulas, LookAt is XlLookAt la && la == XlLookAt.xlWhole, MatchCase is bool mc && mc);
            return Next(After as Range ?? new Range(Sheet, First.R1, First.C1, First.R1, First.C1));
        }
        public Range FindNext(object After = null) => Next((Range)After);
        private (string what, XlFindLookIn lookIn, bool whole, bool matchCase) _find;
        private Range Next(Range after)
        {
            var cells = Positions().ToList();
            int start = cells.FindIndex(p => p.r == after.Row && p.c == after.Column);
            for (int i = 1; i <= cells.Count; i++)
            {
                var p = cells[(start + i) % cells.Count];
                var cell = Sheet.Peek(p.r, p.c);
                if (cell == null) continue;
                string text = _find.lookIn == XlFindLookIn.xlValues ? cell.Text : cell.FormulaText;
                var cmp = _find.matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                if (_find.whole ? string.Equals(text, _find.what, cmp) : text.IndexOf(_find.what, cmp) >= 0)
                {
                    var found = new Range(Sheet, p.r, p.c, p.r, p.c);
                    found._find = _find;
                    return found;
                }
            }
            return null;
        }

        /// <summary>Cells this cell's formula refers to on its sheet (read from the formula text).</summary>
        public Range Precedents
        {
            get
            {
                // Only references written directly in this cell's formula count here, while
                // Excel's Precedents also includes indirect ones.
                var f = FirstCell.Formula;
                var areas = f == null ? new List<Area>() : Refs.Areas(f).ToList();
                if (areas.Count == 0) throw new System.Runtime.InteropServices.COMException("Aucune cellule n'a été trouvée.");
                return new Range(Sheet, areas);
            }
        }

        /// <summary>Cells whose formulas refer to this cell.</summary>
        public Range Dependents
        {
            get
            {
                // Only direct references are found here, while Excel's Dependents also includes
                // indirect ones.
                var areas = Sheet.Keys.Where(k => Sheet.Peek(k.r, k.c).Formula is string f
                                                   && Refs.Areas(f).Any(x => x.R1 <= Row && Row <= x.R2 && x.C1 <= Column && Column <= x.C2))
                                      .Select(k => new Area(k.r, k.c, k.r, k.c)).ToList();
                if (areas.Count == 0) throw new System.Runtime.InteropServices.COMException("Aucune cellule n'a été trouvée.");
                return new Range(Sheet, areas);
            }
        }

        internal static bool IsMissing(object o) => o == null || o is System.Reflection.Missing;
        public override string ToString() => Sheet.Name + "!" + get_Address();
    }

    /// <summary>A1 references inside a formula's text (same sheet only, strings skipped).</summary>
    internal static class Refs
    {
        private static readonly System.Text.RegularExpressions.Regex Ref = new System.Text.RegularExpressions.Regex(@"(?<![A-Za-z0-9_!'""])(\$?)([A-Z]{1,3})(\$?)(\d+)(?::(\$?)([A-Z]{1,3})(\$?)(\d+))?(?![A-Za-z0-9_(])");
        private static string Unquoted(string f) => System.Text.RegularExpressions.Regex.Replace(f, "\"[^\"]*\"", m => new string(' ', m.Length));

        public static IEnumerable<Area> Areas(string formula)
        {
            foreach (System.Text.RegularExpressions.Match m in Ref.Matches(Unquoted(formula)))
            {
                int r1 = int.Parse(m.Groups[4].Value), c1 = Worksheet.ColumnNumber(m.Groups[2].Value);
                yield return m.Groups[6].Success ? new Area(r1, c1, int.Parse(m.Groups[8].Value), Worksheet.ColumnNumber(m.Groups[6].Value)) : new Area(r1, c1, r1, c1);
            }
        }

        /// <summary>The formula with its relative references moved by (dr, dc).</summary>
        public static string Shift(string formula, int dr, int dc)
            => Ref.Replace(formula, m => Part(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, dr, dc)
                                        + (m.Groups[6].Success ? ":" + Part(m.Groups[5].Value, m.Groups[6].Value, m.Groups[7].Value, m.Groups[8].Value, dr, dc) : ""));

        private static string Part(string colAbs, string col, string rowAbs, string row, int dr, int dc)
            => colAbs + (colAbs == "$" ? col : Worksheet.ColumnLetters(Worksheet.ColumnNumber(col) + dc)) + rowAbs + (rowAbs == "$" ? row : (int.Parse(row) + dr).ToString());
    }

    /// <summary>Excel's ascending order: numbers, then text (case-insensitive), then booleans, blanks last.</summary>
    internal sealed class SortOrder : IComparer<Cell>
    {
        public static readonly SortOrder Instance = new SortOrder();
        private static int Rank(object v) => v is double ? 0 : v is string ? 1 : v is bool ? 2 : 3;
        public int Compare(Cell x, Cell y)
        {
            object a = x?.Value, b = y?.Value;
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            if (a is double da) return da.CompareTo((double)b);
            if (a is string sa) return string.Compare(sa, (string)b, StringComparison.CurrentCultureIgnoreCase);
            if (a is bool ba) return ba.CompareTo((bool)b);
            return 0;
        }
    }

    public class Areas : IEnumerable
    {
        private readonly List<Range> _items;
        internal Areas(List<Range> items) { _items = items; }
        public int Count => _items.Count;
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[int index] => _items[index - 1];
        public Range Item(int index) => _items[index - 1];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Fill of the cells (Color is BGR as in Excel; ColorIndex -4142 = no fill).</summary>
    public class Interior
    {
        private readonly CellSet _r;
        internal Interior(Range r) { _r = new CellSet(r); }
        internal Interior(Cell c) { _r = new CellSet(c); }
        public dynamic Color
        {
            get => (double)(_r.FirstCell.InteriorColor ?? 16777215);
            set { foreach (var c in _r.TouchCells()) c.InteriorColor = Convert.ToInt32(value); }
        }
        public dynamic ColorIndex
        {
            // Any fill reads as index 1 here, while Excel gives the nearest palette index. The
            // setter only clears the fill, whereas Excel applies a palette color for other values.
            get => _r.FirstCell.InteriorColor == null ? -4142 : 1;
            set { if (Convert.ToInt32(value) == -4142 || Convert.ToInt32(value) == 0) foreach (var c in _r.TouchCells()) c.InteriorColor = null; }
        }
    }

    /// <summary>Font of the cells (Color BGR; ColorIndex -4105 = automatic).</summary>
    public class Font
    {
        private readonly CellSet _r;
        internal Font(Range r) { _r = new CellSet(r); }
        internal Font(Cell c) { _r = new CellSet(c); }
        public dynamic Color
        {
            get => (double)(_r.FirstCell.FontColor ?? 0);
            set { foreach (var c in _r.TouchCells()) c.FontColor = Convert.ToInt32(value); }
        }
        public dynamic ColorIndex
        {
            get => _r.FirstCell.FontColor == null ? -4105 : 1;
            // Only -4105 (automatic) is acted on; Excel would apply a palette color for other
            // values.
            set { if (Convert.ToInt32(value) == -4105) foreach (var c in _r.TouchCells()) c.FontColor = null; }
        }
        /// <summary>
        /// Bold, Italic, Size and Name report only the first cell, where Excel gives null for mixed
        /// cells.
        /// </summary>
        public dynamic Bold { get => _r.FirstCell.Bold; set { foreach (var c in _r.TouchCells()) c.Bold = Convert.ToBoolean(value); } }
        public dynamic Italic { get => _r.FirstCell.Italic; set { foreach (var c in _r.TouchCells()) c.Italic = Convert.ToBoolean(value); } }
        public dynamic Size { get => _r.FirstCell.FontSize; set { foreach (var c in _r.TouchCells()) c.FontSize = Convert.ToDouble(value); } }
        public dynamic Name { get => _r.FirstCell.FontName; set { foreach (var c in _r.TouchCells()) c.FontName = Convert.ToString(value); } }
    }

    /// <summary>The cells a format object writes: a range's cells, or one detached cell (a conditional format's look).</summary>
    internal sealed class CellSet
    {
        private readonly Range _range;
        private readonly Cell _cell;
        public CellSet(Range r) { _range = r; }
        public CellSet(Cell c) { _cell = c; }
        public Cell FirstCell => _cell ?? _range.FirstCell;
        public IEnumerable<Cell> TouchCells() => _cell != null ? new[] { _cell } : _range.TouchCells();
    }

    public class Borders : IEnumerable
    {
        private readonly Range _r;
        internal Borders(Range r) { _r = r; }
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Border this[XlBordersIndex index] => new Border(_r, index);
        public dynamic LineStyle
        {
            get => this[XlBordersIndex.xlEdgeTop].LineStyle;
            set { foreach (XlBordersIndex i in Edges) this[i].LineStyle = value; }
        }
        public dynamic Weight { get => this[XlBordersIndex.xlEdgeTop].Weight; set { foreach (XlBordersIndex i in Edges) this[i].Weight = value; } }
        public dynamic Color { get => this[XlBordersIndex.xlEdgeTop].Color; set { foreach (XlBordersIndex i in Edges) this[i].Color = value; } }
        private static readonly XlBordersIndex[] Edges = { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight };
        public IEnumerator GetEnumerator() => Edges.Select(i => this[i]).GetEnumerator();
    }

    public class Border
    {
        private readonly Range _r;
        private readonly XlBordersIndex _i;
        internal Border(Range r, XlBordersIndex i) { _r = r; _i = i; }
        private BorderState Get() { _r.FirstCell.Borders.TryGetValue(_i, out var b); return b ?? new BorderState(); }
        private void Set(Action<BorderState> f)
        {
            // Each cell in the range gets this edge, while Excel's xlEdgeTop and similar edges
            // cover only the range's outer border.
            foreach (var c in _r.TouchCells())
            {
                if (!c.Borders.TryGetValue(_i, out var b)) c.Borders[_i] = b = new BorderState();
                f(b);
            }
        }
        public dynamic LineStyle { get => Get().LineStyle; set => Set(b => b.LineStyle = Convert.ToInt32(value)); }
        public dynamic Weight { get => Get().Weight; set => Set(b => b.Weight = Convert.ToInt32(value)); }
        public dynamic Color { get => (double)Get().Color; set => Set(b => b.Color = Convert.ToInt32(value)); }
        /// <summary>
        /// ColorIndex is fixed here and setting it does nothing, unlike Excel.
        /// </summary>
        public dynamic ColorIndex { get => -4105; set { } }
    }

    internal class BorderState { public int LineStyle = -4142; public int Weight = 2; public int Color; }
}
