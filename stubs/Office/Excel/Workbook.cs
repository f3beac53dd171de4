// Stand-in of Excel's Workbooks, Workbook, Sheets and Names: plain in-memory collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbooks : IEnumerable
    {
        internal readonly List<Workbook> List = new List<Workbook>();
        private readonly Application _app;
        internal Workbooks(Application app) { _app = app; }
        /// <summary>A new workbook with one empty sheet, made active.</summary>
        public Workbook Add(object Template = null)
        {
            // The Template argument is ignored here, so the workbook always starts with one empty
            // sheet; Excel uses Template as a file to copy or as a sheet type for the new
            // workbook.
            var wb = new Workbook(_app, "Classeur" + (List.Count + 1));
            wb.Sheets.Add();
            List.Add(wb);
            wb.Activate();
            return wb;
        }
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class Workbook
    {
        internal readonly List<Worksheet> SheetList = new List<Worksheet>();
        internal Worksheet ActiveSheetRef;

        internal Workbook(Application app, string name)
        {
            Application = app; Name = name;
            Sheets = new Sheets(this);
            Names = new Names(this);
            VBProject = new Microsoft.Vbe.Interop.VBProject(this);
        }

        public Application Application { get; }
        public string Name { get; set; }
        public bool Saved { get; set; } = true;
        public Sheets Sheets { get; }
        public Sheets Worksheets => Sheets;
        public Names Names { get; }
        /// <summary>51 = .xlsx (no macros), 52 = .xlsm.</summary>
        public dynamic FileFormat { get; set; } = 51;
        public PivotCaches PivotCaches() => new PivotCaches(this);
        public Microsoft.Vbe.Interop.VBProject VBProject { get; }
        public Microsoft.Office.Core.CustomXMLParts CustomXMLParts { get; } = new Microsoft.Office.Core.CustomXMLParts();

        public void Activate() { Application.ActiveWorkbookRef = this; if (ActiveSheetRef != null) ActiveSheetRef.Activate(); }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        internal Sheets(Workbook wb) { _wb = wb; }
        public int Count => _wb.SheetList.Count;
        /// <summary>
        /// A sheet name that no sheet has throws ArgumentException in this stub, while Excel raises
        /// a COM error; a number outside 1..Count throws the list's ArgumentOutOfRangeException.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public dynamic this[object index] => index is string s
            ? _wb.SheetList.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Feuille introuvable : " + s)
            : _wb.SheetList[Convert.ToInt32(index) - 1];

        /// <summary>Adds a sheet before/after the given one (default: before the active sheet) and activates it.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so exactly one worksheet is added; Excel adds Count
            // sheets of the given Type.
            int n = 1;
            string name;
            do name = "Feuil" + n++; while (_wb.SheetList.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)));
            var ws = new Worksheet(_wb, name);
            int at = Before is Worksheet b ? _wb.SheetList.IndexOf(b)
                   : After is Worksheet a ? _wb.SheetList.IndexOf(a) + 1
                   : _wb.ActiveSheetRef != null ? _wb.SheetList.IndexOf(_wb.ActiveSheetRef) : _wb.SheetList.Count;
            _wb.SheetList.Insert(Math.Max(0, Math.Min(at, _wb.SheetList.Count)), ws);
            _wb.ActiveSheetRef = ws;
            return ws;
        }
        public IEnumerator GetEnumerator() => _wb.SheetList.ToList().GetEnumerator();
    }

    public class Names : IEnumerable
    {
        private readonly List<Name> _list = new List<Name>();
        private readonly Workbook _wb;
        internal Names(Workbook wb) { _wb = wb; }
        public int Count => _list.Count;
        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
            => Index is string s ? Find(s) ?? throw new ArgumentException("Nom introuvable : " + s) : _list[Convert.ToInt32(Index) - 1];
        internal Name Find(string name) => _list.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds or replaces a name; RefersTo is "=Sheet!$A$1" style.</summary>
        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null,
                        object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            // MacroType, ShortcutKey, Category and both R1C1 arguments are ignored here; Excel
            // uses them, and takes the address from RefersToR1C1 when RefersTo is omitted.
            string n = Convert.ToString(Name ?? NameLocal);
            Find(n)?.Delete();
            string target = RefersTo is Range r ? "=" + r.Sheet.Name + "!" + r.get_Address() : Convert.ToString(RefersTo ?? RefersToLocal);
            var nm = new NameItem(this, _wb) { Name = n, RefersTo = target, Visible = Visible == null || Visible is System.Reflection.Missing || Convert.ToBoolean(Visible) };
            _list.Add(nm);
            return nm;
        }
        internal void Remove(Name n) => _list.Remove(n);
        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    public interface Name
    {
        string Name { get; set; }
        string RefersToLocal { get; set; }
        string RefersTo { get; set; }
        bool Visible { get; set; }
        Range RefersToRange { get; }
        void Delete();
    }

    internal class NameItem : Name
    {
        private readonly Names _owner;
        private readonly Workbook _wb;
        internal NameItem(Names owner, Workbook wb) { _owner = owner; _wb = wb; }
        public string Name { get; set; }
        /// <summary>
        /// This stub gives the same text as RefersTo, while Excel returns the formula in the user's
        /// language.
        /// </summary>
        public string RefersToLocal { get => RefersTo; set => RefersTo = value; }
        public string RefersTo { get; set; }
        public bool Visible { get; set; } = true;
        public Range RefersToRange
        {
            get
            {
                string t = (RefersTo ?? "").TrimStart('=');
                var sheet = _wb.ActiveSheetRef ?? _wb.SheetList[0];
                return sheet.Parse(t);
            }
        }
        public void Delete() => _owner.Remove(this);
    }
}
