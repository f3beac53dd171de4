// Stand-in of Microsoft.Office.Core (Office's shared object model): the ribbon interfaces, COM add-ins, task pane docking.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    public interface IRibbonUI { void Invalidate(); }
    public interface IRibbonControl { string Id { get; } object Context { get; } string Tag { get; } }


    /// <summary>The loaded COM add-ins; Object is what the add-in handed out as its automation service.</summary>
    public class COMAddIns : IEnumerable
    {
        private readonly List<COMAddIn> _list = new List<COMAddIn>();
        public COMAddIn Add(object automationObject)
        {
            var a = new COMAddIn { Object = automationObject, Connect = true };
            _list.Add(a);
            return a;
        }
        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    /// <summary>Custom XML parts a document carries: XML texts kept with the workbook.</summary>
    public class CustomXMLParts : IEnumerable
    {
        private readonly List<CustomXMLPart> _list;
        public CustomXMLParts() : this(new List<CustomXMLPart>()) { }
        private CustomXMLParts(List<CustomXMLPart> list) { _list = list; }
        public CustomXMLPart Add(string XML = "", object SchemaCollection = null)
        {
            var part = new CustomXMLPart(this, XML);
            _list.Add(part);
            return part;
        }
        /// <summary>The parts whose root element is in the namespace (a snapshot, as Office returns).</summary>
        public CustomXMLParts SelectByNamespace(string NamespaceURI)
            => new CustomXMLParts(_list.Where(p => p.NamespaceURI == NamespaceURI).ToList());
        internal void Remove(CustomXMLPart part) => _list.Remove(part);
        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    public class CustomXMLPart
    {
        internal readonly CustomXMLParts Owner;
        internal CustomXMLPart(CustomXMLParts owner, string xml) { Owner = owner; XML = xml; }
        public string XML { get; private set; }
        public string NamespaceURI => System.Xml.Linq.XElement.Parse(XML).Name.NamespaceName;
        public void Delete() => Owner.Remove(this);
    }

    public class CommandBars
    {
        /// <summary>Runs an Office command by its id: the host has no Office dialog to show.</summary>
        public void ExecuteMso(string idMso) { }
    }

    public class COMAddIn
    {
        public bool Connect { get; set; }
        public dynamic Object { get; set; }
    }
}
