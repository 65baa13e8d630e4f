using System;
using System.Globalization;
using System.Xml;

namespace LE.Model {
    /// <summary>
    /// Writes preferences into an XML document; values are written in the invariant culture.
    /// </summary>
    public static class XmlHelpers {

        public static XmlNode createChild(XmlNode node, string name) {
            XmlNode child = node.OwnerDocument.CreateElement(name);
            node.AppendChild(child);
            return child;
        }

        /// <summary>
        /// Writes the value into the first child element of that name, made if there is none.
        /// </summary>
        public static void setChildValue(XmlNode node, string name, object value) {
            XmlNode child = node[name] ?? createChild(node, name);
            child.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static void setAttribute(XmlNode node, string name, object value) {
            ((XmlElement)node).SetAttribute(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
