// Stand-in of the VBA editor's object model (Microsoft.Vbe.Interop): each workbook has a VBA
// project of components whose code modules are lines of text in memory. Nothing is compiled or run.
// Access needs Application.VbaProjectAccessTrusted, as Excel's trust setting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType { vbext_ct_StdModule = 1, vbext_ct_ClassModule = 2, vbext_ct_MSForm = 3, vbext_ct_Document = 100 }
    public enum vbext_ProcKind { vbext_pk_Proc = 0, vbext_pk_Let = 1, vbext_pk_Set = 2, vbext_pk_Get = 3 }

    public class VBE
    {
        private readonly Excel.Application _app;
        internal VBE(Excel.Application app) { _app = app; }
        /// <summary>The project of the active workbook (the editor follows it).</summary>
        public VBProject ActiveVBProject => _app.ActiveWorkbook?.VBProject;
    }

    public class VBProject
    {
        private readonly Excel.Workbook _wb;
        private readonly VBComponents _components;
        public VBProject(Excel.Workbook wb) { _wb = wb; _components = new VBComponents(); }
        public string Name { get; set; } = "VBAProject";
        internal void Check()
        {
            if (!_wb.Application.VbaProjectAccessTrusted)
                throw new COMException("L'accès par programme au projet Visual Basic n'est pas fiable.", unchecked((int)0x800A03EC));
        }
        public VBComponents VBComponents { get { Check(); return _components; } }
    }

    public class VBComponents : IEnumerable
    {
        /// <summary>
        /// At first it holds only the ThisWorkbook module; Excel's project also has one document
        /// module for each worksheet.
        /// </summary>
        private readonly List<VBComponent> _list = new List<VBComponent>();
        /// <summary>A new project holds the workbook's document module, as Excel's do.</summary>
        internal VBComponents() { _list.Add(new VBComponent(this, vbext_ComponentType.vbext_ct_Document) { Name = "ThisWorkbook" }); }
        public int Count => _list.Count;
        public VBComponent Add(vbext_ComponentType ComponentType)
        {
            string prefix = ComponentType == vbext_ComponentType.vbext_ct_ClassModule ? "Classe" : ComponentType == vbext_ComponentType.vbext_ct_MSForm ? "UserForm" : "Module";
            int n = 1;
            while (_list.Any(c => c.Name == prefix + n)) n++;
            var comp = new VBComponent(this, ComponentType) { Name = prefix + n };
            _list.Add(comp);
            return comp;
        }
        public void Remove(VBComponent VBComponent)
        {
            if (VBComponent.Type == vbext_ComponentType.vbext_ct_Document) throw new COMException("Un module de document ne peut pas être supprimé.");
            _list.Remove(VBComponent);
        }
        internal bool NameTaken(string name, VBComponent self) => _list.Any(c => c != self && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    public class VBComponent
    {
        private readonly VBComponents _owner;
        private string _name;
        internal VBComponent(VBComponents owner, vbext_ComponentType type) { _owner = owner; Type = type; CodeModule = new CodeModule(); }
        public vbext_ComponentType Type { get; }
        public string Name
        {
            get => _name;
            set { if (_owner.NameTaken(value, this)) throw new COMException("Nom déjà utilisé : " + value); _name = value; }
        }
        public CodeModule CodeModule { get; }
    }

    /// <summary>The module's code as lines (1-based), with procedures found by their Sub/Function/Property lines.</summary>
    public class CodeModule
    {
        private readonly List<string> _lines = new List<string>();
        public int CountOfLines => _lines.Count;
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public string this[int StartLine, int Count] => string.Join("\r\n", _lines.Skip(StartLine - 1).Take(Count));
        public void AddFromString(string String) => InsertLines(_lines.Count + 1, String);
        public void InsertLines(int Line, string String)
            => _lines.InsertRange(Math.Min(Math.Max(0, Line - 1), _lines.Count), (String ?? "").Replace("\r\n", "\n").Split('\n'));
        public void DeleteLines(int StartLine, int Count = 1) => _lines.RemoveRange(StartLine - 1, Math.Min(Count, _lines.Count - StartLine + 1));

        private static readonly Regex ProcHeader = new Regex(@"^\s*(Public\s+|Private\s+|Friend\s+)?(Static\s+)?(Sub|Function|Property\s+(Get|Let|Set))\s+(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex ProcEnd = new Regex(@"^\s*End\s+(Sub|Function|Property)\b", RegexOptions.IgnoreCase);

        private (int start, int count)? Find(string name)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                var m = ProcHeader.Match(_lines[i]);
                if (!m.Success || !string.Equals(m.Groups[5].Value, name, StringComparison.OrdinalIgnoreCase)) continue;
                int end = i;
                while (end < _lines.Count && !ProcEnd.IsMatch(_lines[end])) end++;
                return (i + 1, Math.Min(end, _lines.Count - 1) - i + 1);
            }
            return null;
        }
        /// <summary>
        /// ProcKind is ignored, so the first procedure with that name is found whatever its kind;
        /// Excel tells apart Property Get, Let and Set with the same name. Here the start is the
        /// Sub, Function or Property line itself, while Excel's ProcStartLine also takes in the
        /// comments and blank lines above it.
        /// </summary>
        public int get_ProcStartLine(string ProcName, vbext_ProcKind ProcKind) => (Find(ProcName) ?? throw new COMException("Procédure introuvable : " + ProcName)).start;
        /// <summary>
        /// The count runs from the header to the End line; Excel's ProcCountLines also counts the
        /// comments and blank lines above the procedure.
        /// </summary>
        public int get_ProcCountLines(string ProcName, vbext_ProcKind ProcKind) => (Find(ProcName) ?? throw new COMException("Procédure introuvable : " + ProcName)).count;
    }
}
