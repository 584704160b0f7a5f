using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace QuaneVo.Api.XmlDiffPatch
{
    /// <summary>
    /// Records the changes between two versions of an XML document as a diffgram and applies
    /// them again. Used to keep a session's configuration changes as the difference from the
    /// configuration file. The children of the document element are compared as units (a
    /// DataSet row per child in the configuration XML): the diffgram says which of the original
    /// children to keep, which to remove and which new ones to add, in order.
    /// </summary>
    public static class DiffPatch
    {
        private const string DiffGramElement = "xmldiffgram";
        // Above this many cells the middle of the two child lists is replaced as a whole rather
        // than matched child by child.
        private const long MaxMatchCells = 4000000;

        /// <summary>
        /// Returns the diffgram that turns originalXml into changedXml.
        /// </summary>
        public static string GetDiffGram(string originalXml, string changedXml)
        {
            XmlDocument original = Load(originalXml);
            XmlDocument changed = Load(changedXml);

            XmlDocument diff = new XmlDocument();
            XmlElement diffRoot = diff.CreateElement(DiffGramElement);
            diff.AppendChild(diffRoot);

            if (StartTag(original.DocumentElement) != StartTag(changed.DocumentElement))
            {
                // The document element itself changed: the diffgram holds the whole new document.
                diffRoot.SetAttribute("replace", "true");
                diffRoot.AppendChild(diff.ImportNode(changed.DocumentElement, true));
                return diff.OuterXml;
            }

            List<XmlNode> a = Children(original.DocumentElement);
            List<XmlNode> b = Children(changed.DocumentElement);
            diffRoot.SetAttribute("count", a.Count.ToString(CultureInfo.InvariantCulture));

            int prefix = 0;
            while (prefix < a.Count && prefix < b.Count && a[prefix].OuterXml == b[prefix].OuterXml)
            {
                prefix++;
            }
            int suffix = 0;
            while (suffix < a.Count - prefix && suffix < b.Count - prefix && a[a.Count - 1 - suffix].OuterXml == b[b.Count - 1 - suffix].OuterXml)
            {
                suffix++;
            }

            DiffWriter writer = new DiffWriter(diff, diffRoot);
            writer.Keep(prefix);
            MatchMiddle(a, b, prefix, a.Count - suffix, prefix, b.Count - suffix, writer);
            writer.Keep(suffix);
            writer.Flush();
            return diff.OuterXml;
        }

        /// <summary>
        /// Applies a diffgram made by GetDiffGram to the original XML and returns the changed XML.
        /// </summary>
        public static string PatchXmlNode(string originalXml, string diffGram)
        {
            XmlDocument diff = Load(diffGram);
            XmlElement diffRoot = diff.DocumentElement;
            if (diffRoot.Name != DiffGramElement)
            {
                throw new ArgumentException("Not a diffgram", "diffGram");
            }
            if (diffRoot.GetAttribute("replace") == "true")
            {
                return FirstElement(diffRoot).OuterXml;
            }

            XmlDocument original = Load(originalXml);
            XmlElement root = original.DocumentElement;
            List<XmlNode> children = Children(root);
            if (children.Count != int.Parse(diffRoot.GetAttribute("count"), CultureInfo.InvariantCulture))
            {
                throw new InvalidOperationException("The diffgram does not belong to this document");
            }

            int pos = 0;
            foreach (XmlNode op in diffRoot.ChildNodes)
            {
                switch (op.Name)
                {
                    case "keep":
                        pos += Count(op);
                        break;
                    case "remove":
                        int count = Count(op);
                        for (int i = 0; i < count; i++)
                        {
                            root.RemoveChild(children[pos + i]);
                        }
                        pos += count;
                        break;
                    case "add":
                        XmlNode before = pos < children.Count ? children[pos] : null;
                        foreach (XmlNode added in op.ChildNodes)
                        {
                            XmlNode imported = original.ImportNode(added, true);
                            if (before != null && before.ParentNode == root)
                            {
                                root.InsertBefore(imported, before);
                            }
                            else
                            {
                                InsertAfterKept(root, children, pos, imported);
                            }
                        }
                        break;
                }
            }
            if (pos > children.Count)
            {
                throw new InvalidOperationException("The diffgram does not belong to this document");
            }
            return original.OuterXml;
        }

        /// <summary>
        /// Inserts a node where original child pos stood when that child (and those after it up
        /// to the end) have been removed: after the last earlier child still present, or first.
        /// </summary>
        private static void InsertAfterKept(XmlElement root, List<XmlNode> children, int pos, XmlNode node)
        {
            for (int i = pos; i < children.Count; i++)
            {
                if (children[i].ParentNode == root)
                {
                    root.InsertBefore(node, children[i]);
                    return;
                }
            }
            root.AppendChild(node);
        }

        /// <summary>
        /// Writes keep/remove/add operations for a[aStart..aEnd) against b[bStart..bEnd) from their
        /// longest common subsequence of children.
        /// </summary>
        private static void MatchMiddle(List<XmlNode> a, List<XmlNode> b, int aStart, int aEnd, int bStart, int bEnd, DiffWriter writer)
        {
            int n = aEnd - aStart;
            int m = bEnd - bStart;
            if (n == 0 || m == 0 || (long)n * m > MaxMatchCells)
            {
                writer.Remove(n);
                for (int j = bStart; j < bEnd; j++)
                {
                    writer.Add(b[j]);
                }
                return;
            }

            string[] av = new string[n];
            string[] bv = new string[m];
            for (int i = 0; i < n; i++)
            {
                av[i] = a[aStart + i].OuterXml;
            }
            for (int j = 0; j < m; j++)
            {
                bv[j] = b[bStart + j].OuterXml;
            }

            // lcs[i, j]: length of the longest common subsequence of av[i..] and bv[j..].
            int[,] lcs = new int[n + 1, m + 1];
            for (int i = n - 1; i >= 0; i--)
            {
                for (int j = m - 1; j >= 0; j--)
                {
                    lcs[i, j] = av[i] == bv[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                }
            }

            int x = 0, y = 0;
            while (x < n || y < m)
            {
                if (x < n && y < m && av[x] == bv[y])
                {
                    writer.Keep(1);
                    x++;
                    y++;
                }
                else if (y < m && (x == n || lcs[x, y + 1] >= lcs[x + 1, y]))
                {
                    writer.Add(b[bStart + y]);
                    y++;
                }
                else
                {
                    writer.Remove(1);
                    x++;
                }
            }
        }

        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return doc;
        }

        private static List<XmlNode> Children(XmlElement element)
        {
            List<XmlNode> list = new List<XmlNode>();
            foreach (XmlNode child in element.ChildNodes)
            {
                list.Add(child);
            }
            return list;
        }

        private static XmlElement FirstElement(XmlElement element)
        {
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement)
                {
                    return (XmlElement)child;
                }
            }
            throw new InvalidOperationException("The diffgram holds no document");
        }

        private static string StartTag(XmlElement element)
        {
            return element.CloneNode(false).OuterXml;
        }

        private static int Count(XmlNode op)
        {
            return int.Parse(op.Attributes["count"].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the operations, merging runs of the same kind.
        /// </summary>
        private class DiffWriter
        {
            private readonly XmlDocument doc;
            private readonly XmlElement root;
            private string kind;
            private int count;
            private XmlElement addElement;

            public DiffWriter(XmlDocument doc, XmlElement root)
            {
                this.doc = doc;
                this.root = root;
            }

            public void Keep(int n)
            {
                Counted("keep", n);
            }

            public void Remove(int n)
            {
                Counted("remove", n);
            }

            public void Add(XmlNode node)
            {
                if (kind != "add")
                {
                    Flush();
                    kind = "add";
                    addElement = doc.CreateElement("add");
                }
                addElement.AppendChild(doc.ImportNode(node, true));
            }

            private void Counted(string newKind, int n)
            {
                if (n <= 0)
                {
                    return;
                }
                if (kind != newKind)
                {
                    Flush();
                    kind = newKind;
                }
                count += n;
            }

            public void Flush()
            {
                if (kind == "add")
                {
                    root.AppendChild(addElement);
                }
                else if (kind != null)
                {
                    XmlElement op = doc.CreateElement(kind);
                    op.SetAttribute("count", count.ToString(CultureInfo.InvariantCulture));
                    root.AppendChild(op);
                }
                kind = null;
                count = 0;
                addElement = null;
            }
        }
    }
}
