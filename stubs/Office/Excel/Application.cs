// Stand-in of Excel's Application: workbooks, selection, calculation flags, OnKey/OnUndo bindings,
// macros (Run), the selection event and the active window. The host stand-in (stubs/ExcelHost) drives it; no COM.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public interface _Application
    {
        void OnKey(string Key, object Procedure = null);
        void OnUndo(string Text, string Procedure);
        dynamic Run(object Macro, params object[] args);
    }

    public class Application : _Application
    {
        public Application() { Workbooks = new Workbooks(this); }

        public Workbooks Workbooks { get; }
        internal Workbook ActiveWorkbookRef;
        private Range _selection;

        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public dynamic CutCopyMode { get; set; } = 0;
        /// <summary>Nothing is calculated in the stand-in.</summary>
        public void CalculateFull() { }

        /// <summary>Set by the host while a cell is being edited: Excel then refuses writes to most properties.</summary>
        public bool InEditMode { get; set; }
        private XlReferenceStyle _refStyle = XlReferenceStyle.xlA1;
        public XlReferenceStyle ReferenceStyle
        {
            get => _refStyle;
            set { if (InEditMode) throw new InvalidOperationException("Excel est en mode édition."); _refStyle = value; }
        }

        public Workbook ActiveWorkbook => ActiveWorkbookRef;
        public dynamic ActiveSheet => ActiveWorkbookRef?.ActiveSheetRef;
        public dynamic Selection => _selection;
        public Window ActiveWindow => ActiveWorkbookRef == null ? null : new Window();
        public Range ActiveCell => _selection == null ? null : new Range(_selection.Sheet, _selection.Row, _selection.Column, _selection.Row, _selection.Column);

        /// <summary>Selects a range (as a click in the grid does) and raises SheetSelectionChange.</summary>
        public void SetSelection(Range r)
        {
            _selection = r;
            if (r != null)
            {
                r.Sheet.Workbook.ActiveSheetRef = r.Sheet;
                r.Sheet.LastSelection = r;
                ActiveWorkbookRef = r.Sheet.Workbook;
                if (EnableEvents) SheetSelectionChange?.Invoke(r.Sheet, r);
            }
        }

        public Range Intersect(Range Arg1, Range Arg2, params object[] more)
        {
            var ranges = new[] { Arg1, Arg2 }.Concat(more.OfType<Range>()).ToList();
            if (ranges.Any(r => r == null) || ranges.Select(r => r.Sheet).Distinct().Count() > 1) return null;
            List<Area> acc = Arg1.AreaList;
            foreach (var other in ranges.Skip(1))
            {
                var next = new List<Area>();
                foreach (var a in acc)
                    foreach (var b in other.AreaList)
                    {
                        int r1 = Math.Max(a.R1, b.R1), c1 = Math.Max(a.C1, b.C1), r2 = Math.Min(a.R2, b.R2), c2 = Math.Min(a.C2, b.C2);
                        if (r1 <= r2 && c1 <= c2) next.Add(new Area(r1, c1, r2, c2));
                    }
                acc = next;
            }
            return acc.Count == 0 ? null : new Range(Arg1.Sheet, acc);
        }

        public Range Union(Range Arg1, Range Arg2, params object[] more)
            => new Range(Arg1.Sheet, Arg1.AreaList.Concat(Arg2.AreaList).Concat(more.OfType<Range>().SelectMany(r => r.AreaList)));

        // ---- keys, undo and macros ----
        /// <summary>Key bindings made with OnKey (key in Excel's notation → procedure), run by the host.</summary>
        public Dictionary<string, string> KeyBindings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string UndoProcedure { get; private set; }
        /// <summary>Macros that Run can call, by name (the host registers its stand-ins of VBA macros here).</summary>
        public Dictionary<string, Func<object[], object>> Macros { get; } = new Dictionary<string, Func<object[], object>>(StringComparer.OrdinalIgnoreCase);

        public void OnKey(string Key, object Procedure = null)
        {
            if (Procedure == null || Procedure is System.Reflection.Missing) KeyBindings.Remove(Key);
            else KeyBindings[Key] = Convert.ToString(Procedure);
        }

        public void OnUndo(string Text, string Procedure) => UndoProcedure = Procedure;

        /// <summary>Runs a macro by name; "'book.xlam'!Module.Macro" is looked up by its "Module.Macro" part, then by the macro alone.</summary>
        public dynamic Run(object Macro, params object[] args)
        {
            string name = Convert.ToString(Macro);
            int bang = name.LastIndexOf('!');
            if (bang >= 0) name = name.Substring(bang + 1);
            if (Macros.TryGetValue(name, out var m)) return m(args);
            int dot = name.LastIndexOf('.');
            if (dot >= 0 && Macros.TryGetValue(name.Substring(dot + 1), out m)) return m(args);
            throw new InvalidOperationException("Impossible d'exécuter la macro '" + Macro + "'.");
        }

        /// <summary>"Trust access to the VBA project object model" (off by default, as in Excel).</summary>
        public bool VbaProjectAccessTrusted { get; set; }
        public Microsoft.Vbe.Interop.VBE VBE => new Microsoft.Vbe.Interop.VBE(this);
        public Microsoft.Office.Core.CommandBars CommandBars { get; } = new Microsoft.Office.Core.CommandBars();
        public Microsoft.Office.Core.COMAddIns COMAddIns { get; } = new Microsoft.Office.Core.COMAddIns();

        // ---- events ----
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
    }

    /// <summary>A workbook window: Activate gives it the keyboard, which holds no state in memory.</summary>
    public class Window
    {
        public dynamic Activate() => true;
    }
}
