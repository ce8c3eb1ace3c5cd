/*
 * Static helpers that read text and integers from XPath-selected child nodes or from attributes,
 * returning null or a caller-given fallback when the node, text or parse is missing.
 */
using System.Xml;
using System;

namespace appupdatercore.utility
{
    public class XmlUtility
    {
        /// <summary>
        /// Returns only the first child's value, and only when it is a text node. For example, a
        /// comment or CDATA section placed first gives null.
        /// </summary>
        public static string GetXmlChildNodeText(XmlNode node, string path, XmlNamespaceManager ns)
        {
            XmlNode child = node.SelectSingleNode(path, ns);
            if (child == null) return null;

            if (!child.HasChildNodes) return null;

            if (child.FirstChild.NodeType != XmlNodeType.Text) return null;

            return child.FirstChild.Value;
        }

        /// <summary>
        /// Parses through the Int64 reader and then casts the result down to int.
        /// </summary>
        public static int GetXmlChildNodeInt32(XmlNode node, string path, XmlNamespaceManager ns, int otherwise)
        {
            return (int)GetXmlChildNodeInt64(node, path, ns, otherwise);
        }

        /// <summary>
        /// Null, empty or unparsable text returns otherwise.
        /// </summary>
        public static long GetXmlChildNodeInt64(XmlNode node, string path, XmlNamespaceManager ns, long otherwise)
        {
            string text = GetXmlChildNodeText(node, path, ns);
            if (text == "" || text == null) return otherwise;
            long result = 0;
            if (!Int64.TryParse(text, out result)) return otherwise;
            return result;
        }

        /// <summary>
        /// XPath paths using this prefix need this manager passed in, or SelectSingleNode cannot
        /// resolve them.
        /// </summary>
        public static XmlNamespaceManager CreateXmlNamespaceManager(XmlDocument xml)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("meldanix", "http://www.pelvimex.com");
            return ns;
        }

        /// <summary>
        /// A null node, no attributes, a missing attribute or an empty value all return otherwise.
        /// </summary>
        public static string GetXmlAttributeText(XmlNode node, string name, string otherwise)
        {
            if (node == null) return otherwise;
            if (node.Attributes == null) return otherwise;
            XmlAttribute a = node.Attributes[name];
            if (a == null) return otherwise;
            if (string.IsNullOrEmpty(a.Value)) return otherwise;
            return a.Value;
        }

        /// <summary>
        /// Parses as Int32 directly, so text outside the int range also falls back to otherwise.
        /// </summary>
        public static int GetXmlAttributeInt32(XmlNode node, string name, int otherwise)
        {
            string text = GetXmlAttributeText(node, name, null);
            if (string.IsNullOrEmpty(text)) return otherwise;
            int result = 0;
            if (!Int32.TryParse(text, out result)) return otherwise;
            return result;
        }

        public static long GetXmlAttributeInt64(XmlNode node, string name, long otherwise)
        {
            string text = GetXmlAttributeText(node, name, null);
            if (string.IsNullOrEmpty(text)) return otherwise;
            long result = 0;
            if (!Int64.TryParse(text, out result)) return otherwise;
            return result;
        }
    }
}
