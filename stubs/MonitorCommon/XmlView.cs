// Stand-in for MonitorCommon.Xml from the MonitorCommon library, which no registry serves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

namespace MonitorCommon.Xml {
    /// <summary>
    /// A view over one element of a document: each property reads and writes the attribute of its
    /// own name, so whatever else the element holds stays as it is. A missing attribute reads as
    /// empty.
    /// </summary>
    public abstract class XmlView {
        protected XmlView(XmlElement element) {
            Element = element;
        }

        public XmlElement Element { get; private set; }

        protected string Get([CallerMemberName] string name = null) {
            return Element.GetAttribute(name);
        }

        protected void Set(string value, [CallerMemberName] string name = null) {
            Element.SetAttribute(name, value);
        }

        protected DateTime GetTime(XmlDateTimeSerializationMode mode, [CallerMemberName] string name = null) {
            return XmlConvert.ToDateTime(Get(name), mode);
        }

        protected void SetTime(DateTime value, XmlDateTimeSerializationMode mode, [CallerMemberName] string name = null) {
            Set(XmlConvert.ToString(value, mode), name);
        }

        /// <summary>
        /// The child element of that name, made when missing.
        /// </summary>
        protected XmlElement Child(string name) {
            return Element[name] ?? (XmlElement)Element.AppendChild(Element.OwnerDocument.CreateElement(name));
        }

        protected List<T> Records<T>(string name, Func<XmlElement, T> view) {
            return Element.SelectNodes(name).Cast<XmlElement>().Select(view).ToList();
        }

        /// <summary>
        /// Replaces the child elements of that name with copies of the records' elements, which may
        /// come from another document.
        /// </summary>
        protected void Replace(string name, IEnumerable<XmlView> records) {
            var elements = records.Select(record => Element.OwnerDocument.ImportNode(record.Element, true)).ToList();
            foreach (XmlNode node in Element.SelectNodes(name)) {
                Element.RemoveChild(node);
            }
            elements.ForEach(element => Element.AppendChild(element));
        }
    }
}
