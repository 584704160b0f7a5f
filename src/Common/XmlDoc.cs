using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace QuaneVo.Api.Common
{
    /// <summary>
    /// An XmlDocument with helpers for the flat documents the library passes around (job files,
    /// schedule requests, execute data). Paths are XPath expressions read from the document
    /// element, so "schedule/jobType" is a child of the root; absolute paths such as
    /// "/quanevo/config" work too. External entities are never resolved.
    /// </summary>
    public class XmlDoc : XmlDocument
    {
        /// <summary>
        /// Creates an empty document; load it with LoadXml.
        /// </summary>
        public XmlDoc()
        {
            XmlResolver = null;
        }

        /// <summary>
        /// Creates a document holding only an empty root element of the given name.
        /// </summary>
        /// <param name="rootName">Name of the document element</param>
        public XmlDoc(string rootName) : this()
        {
            AppendChild(CreateElement(rootName));
        }

        /// <summary>
        /// Adds an empty element of the given name under the document element and returns it.
        /// </summary>
        public XmlNode AddDocumentElement(string name)
        {
            return DocumentElement.AppendChild(CreateElement(name));
        }

        /// <summary>
        /// Removes every element of the given name directly under the document element.
        /// </summary>
        public void RemoveDocumentElement(string name)
        {
            if (DocumentElement == null)
            {
                return;
            }
            foreach (XmlNode node in new List<XmlNode>(ToList(DocumentElement.SelectNodes(name))))
            {
                DocumentElement.RemoveChild(node);
            }
        }

        /// <summary>
        /// Adds an element with the given text under the document element and returns it. The
        /// value is written as text (escaped); bools, dates and numbers in their XML form.
        /// </summary>
        public XmlNode AddNode(string name, object value)
        {
            XmlNode node = AddDocumentElement(name);
            node.InnerText = ToXmlText(value);
            return node;
        }

        /// <summary>
        /// Sets the text of the node at the path, creating the missing elements of a plain
        /// child path ("a/b") first.
        /// </summary>
        public void SetValue(string path, object value)
        {
            XmlNode node = GetNode(path);
            if (node == null)
            {
                node = DocumentElement;
                foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    XmlNode child = node.SelectSingleNode(part);
                    node = child ?? node.AppendChild(CreateElement(part));
                }
            }
            node.InnerText = ToXmlText(value);
        }

        /// <summary>
        /// The first node at the path, or null.
        /// </summary>
        public XmlNode GetNode(string path)
        {
            return DocumentElement == null ? null : DocumentElement.SelectSingleNode(path);
        }

        /// <summary>
        /// All nodes at the path.
        /// </summary>
        public XmlNodeList GetNodes(string path)
        {
            return DocumentElement == null ? CreateElement("none").ChildNodes : DocumentElement.SelectNodes(path);
        }

        /// <summary>
        /// True when a node exists at the path.
        /// </summary>
        public bool HasNode(string path)
        {
            return GetNode(path) != null;
        }

        /// <summary>
        /// Text of the first node at the path, or null when there is none.
        /// </summary>
        public string GetString(string path)
        {
            XmlNode node = GetNode(path);
            return node == null ? null : node.InnerText;
        }

        /// <summary>
        /// Texts of all nodes at the path, in document order.
        /// </summary>
        public List<string> GetStrings(string path)
        {
            List<string> values = new List<string>();
            foreach (XmlNode node in GetNodes(path))
            {
                values.Add(node.InnerText);
            }
            return values;
        }

        /// <summary>
        /// Integer value of the node at the path; 0 when there is no node or it is empty.
        /// </summary>
        public int GetInteger(string path)
        {
            string text = GetString(path);
            return string.IsNullOrWhiteSpace(text) ? 0 : int.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Boolean value of the node at the path ("true"/"false" in any case, or "1"/"0"); the
        /// default when there is no node or its text is neither.
        /// </summary>
        public bool GetBoolean(string path, bool defaultValue)
        {
            string text = GetString(path);
            if (text == null)
            {
                return defaultValue;
            }
            text = text.Trim();
            bool value;
            if (bool.TryParse(text, out value))
            {
                return value;
            }
            if (text == "1")
            {
                return true;
            }
            if (text == "0")
            {
                return false;
            }
            return defaultValue;
        }

        /// <summary>
        /// Date value of the node at the path as written by AddNode; DateTime.MinValue when there
        /// is no node or it is empty.
        /// </summary>
        public DateTime GetDateTime(string path)
        {
            string text = GetString(path);
            if (string.IsNullOrWhiteSpace(text))
            {
                return DateTime.MinValue;
            }
            return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
        }

        /// <summary>
        /// Outer XML of the element of the given name under the document element, or null when
        /// there is none.
        /// </summary>
        /// <param name="name">Element name (or path)</param>
        /// <param name="indent">True to return the element indented</param>
        public string GetXmlFragment(string name, bool indent = false)
        {
            XmlNode node = GetNode(name);
            if (node == null)
            {
                return null;
            }
            if (!indent)
            {
                return node.OuterXml;
            }
            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlWriter writer = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment }))
                {
                    node.WriteTo(writer);
                }
                return sw.ToString();
            }
        }

        /// <summary>
        /// Replaces the element of the given name under the document element with the given XML
        /// (one element), or adds it when there is none yet. Null or empty XML removes it.
        /// </summary>
        public void SetXmlFragment(string name, string xml)
        {
            XmlNode existing = GetNode(name);
            if (string.IsNullOrEmpty(xml))
            {
                if (existing != null)
                {
                    existing.ParentNode.RemoveChild(existing);
                }
                return;
            }
            XmlDocument fragmentDoc = new XmlDocument();
            fragmentDoc.XmlResolver = null;
            fragmentDoc.LoadXml(xml);
            XmlNode imported = ImportNode(fragmentDoc.DocumentElement, true);
            if (existing != null)
            {
                existing.ParentNode.ReplaceChild(imported, existing);
            }
            else
            {
                DocumentElement.AppendChild(imported);
            }
        }

        private static IEnumerable<XmlNode> ToList(XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                yield return node;
            }
        }

        private static string ToXmlText(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is bool)
            {
                return XmlConvert.ToString((bool)value);
            }
            if (value is DateTime)
            {
                return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
            }
            IFormattable formattable = value as IFormattable;
            if (formattable != null)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }
    }
}
