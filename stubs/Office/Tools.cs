// Stand-in of the VSTO runtime (Microsoft.Office.Tools*): the add-in base class the host loads,
// custom task panes and the ribbon factory types that Globals names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        private readonly IServiceProvider _services;
        protected AddInBase(Excel.ApplicationFactory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _services = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected T GetHostItem<T>(Type type, string cookie) => (T)_services.GetService(type);

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual object RequestComAddInAutomationService() => null;
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        // What the Office host calls on a loaded add-in.
        public void HostLoad() { Initialize(); FinishInitialization(); }
        public void HostUnload() => OnShutdown();
        public IRibbonExtensibility HostGetRibbon() => CreateRibbonExtensibilityObject();
        public object HostGetAutomationObject() => RequestComAddInAutomationService();
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> _list = new List<CustomTaskPane>();
        /// <summary>Raised on Add and Remove, so the host can dock or undock the pane.</summary>
        public event EventHandler Changed;
        public CustomTaskPane Add(UserControl control, string title)
        {
            // The title is dropped here; in VSTO the pane keeps it in its Title property and shows
            // it in the pane's header.
            var p = new CustomTaskPane(control);
            _list.Add(p);
            p.VisibleChanged += (s, e) => Changed?.Invoke(this, EventArgs.Empty);
            Changed?.Invoke(this, EventArgs.Empty);
            return p;
        }
        public bool Remove(CustomTaskPane pane) { bool ok = _list.Remove(pane); Changed?.Invoke(this, EventArgs.Empty); return ok; }
        public void Dispose() { }
        public IEnumerator<CustomTaskPane> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    public class CustomTaskPane : IDisposable
    {
        internal CustomTaskPane(UserControl control) { Control = control; }
        public UserControl Control { get; }
        public int Width { get; set; } = 320;
        private bool _visible;
        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; VisibleChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler VisibleChanged;
        /// <summary>
        /// Does nothing in this stub; in VSTO, disposing a pane releases the pane and its window.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory
    {
        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory() => new Microsoft.Office.Tools.Ribbon.RibbonFactory();
        /// <summary>The add-in's task panes, for the host to dock.</summary>
        public CustomTaskPaneCollection TaskPanes { get; private set; }
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection() => TaskPanes = new CustomTaskPaneCollection();
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory { }
    public abstract class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { }
    }
}
