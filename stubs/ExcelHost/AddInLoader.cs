// Stand-in of the VSTO loader and of complement.xlam: loads the add-in into the Excel stand-in,
// hands it the host objects, exposes its ribbon and automation object, and runs the VBA macros the
// add-in binds (UndoStack_Div.UndoFromCtrlZ, ApplyInterior, ApplyFont).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public sealed class AddInLoader : IServiceProvider
    {
        public Excel.Application Excel { get; }
        public Microsoft.Office.Tools.Excel.ApplicationFactory Factory { get; } = new Microsoft.Office.Tools.Excel.ApplicationFactory();
        public AddInBase AddIn { get; private set; }
        public object RibbonObject { get; private set; }
        public string RibbonXml { get; private set; }
        public HostRibbonUI RibbonUI { get; } = new HostRibbonUI();

        public AddInLoader(Excel.Application excel)
        {
            Excel = excel;
            RegisterComplementMacros(excel);
        }

        public object GetService(Type serviceType) => serviceType == typeof(Excel.Application) ? Excel : null;

        /// <summary>Loads the add-in assembly, starts it, then reads its ribbon and calls the ribbon's onLoad.</summary>
        public void Load(string assemblyPath)
        {
            Assembly asm = Assembly.LoadFrom(assemblyPath);
            Type[] types;
            // Types that cannot load here (WPF under Mono) are left aside, as only the add-in class is looked for.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            Type type = types.First(t => typeof(AddInBase).IsAssignableFrom(t) && !t.IsAbstract);
            AddIn = (AddInBase)Activator.CreateInstance(type, Factory, (IServiceProvider)this);
            AddIn.HostLoad();
            Excel.COMAddIns.Add(AddIn.HostGetAutomationObject());
            IRibbonExtensibility ribbon = AddIn.HostGetRibbon();
            RibbonObject = ribbon;
            if (ribbon == null) return;
            RibbonXml = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
            string onLoad = System.Xml.Linq.XElement.Parse(RibbonXml).Attribute("onLoad")?.Value;
            if (onLoad != null) Call(onLoad, RibbonUI);
        }

        public void Unload() => AddIn?.HostUnload();

        /// <summary>Calls a ribbon callback by name, as Office does (by reflection on the ribbon object).</summary>
        public object Call(string method, params object[] args)
        {
            MethodInfo m = RibbonObject.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance)
                           ?? throw new MissingMethodException(RibbonObject.GetType().Name, method);
            try { return m.Invoke(RibbonObject, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private void RegisterComplementMacros(Excel.Application excel)
        {
            // UndoStack_Div.UndoFromCtrlZ: asks the add-in's automation object to undo its last step.
            excel.Macros["UndoStack_Div.UndoFromCtrlZ"] = a =>
            {
                foreach (COMAddIn addIn in excel.COMAddIns)
                    if (addIn.Connect && addIn.Object != null) return addIn.Object.PopAndRestoreFromCtrlZ();
                return false;
            };
            excel.Macros["ApplyInterior"] = a => { var s = Selection(); if (s != null) s.Interior.Color = HexToBgr(a); return null; };
            excel.Macros["ApplyFont"] = a => { var s = Selection(); if (s != null) s.Font.Color = HexToBgr(a); return null; };
        }

        /// <summary>Runs what OnKey bound: a macro name, or "'Macro "arg"'" with quoted arguments.</summary>
        public object RunKeyProcedure(string procedure)
        {
            string p = procedure.Trim();
            if (p.Length > 1 && p[0] == '\'' && p[p.Length - 1] == '\'') p = p.Substring(1, p.Length - 2);
            int space = p.IndexOf(' ');
            if (space < 0) return Excel.Run(p);
            var args = System.Text.RegularExpressions.Regex.Matches(p.Substring(space), "\"([^\"]*)\"").Cast<System.Text.RegularExpressions.Match>().Select(m => (object)m.Groups[1].Value).ToArray();
            return Excel.Run(p.Substring(0, space), args);
        }

        private Excel.Range Selection() => Excel.Selection as Excel.Range;

        /// <summary>"RRGGBB" → Excel colour (BGR integer).</summary>
        private static int HexToBgr(object[] args)
        {
            string hex = Convert.ToString(args.FirstOrDefault()).TrimStart('#');
            int rgb = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return ColorTranslator.ToOle(Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255));
        }
    }

    /// <summary>The IRibbonUI handed to onLoad: Invalidate asks the host to redraw the ribbon.</summary>
    public sealed class HostRibbonUI : IRibbonUI
    {
        public event Action Invalidated;
        public void Invalidate() => Invalidated?.Invoke();
    }

    /// <summary>The control passed to a ribbon callback.</summary>
    public sealed class HostRibbonControl : IRibbonControl
    {
        public HostRibbonControl(string id, string tag, object context) { Id = id; Tag = tag; Context = context; }
        public string Id { get; }
        public object Context { get; }
        public string Tag { get; }
    }
}
