// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.DocIO): reads and writes .docx
// packages. The document part's body becomes the model; every other part of the package is written back as
// it was read, with new pictures added as media parts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Syncfusion.DocIO.DLS
{
    internal static class DocxFormat
    {
        private static readonly XNamespace PackageRels = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string OfficeDocumentRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        private const string ImageRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image";

        private class ReadState
        {
            public readonly Dictionary<string, string> NamesById = new Dictionary<string, string>();
            public readonly List<ParagraphItem> PendingStarts = new List<ParagraphItem>();
            public WParagraph LastParagraph;
        }

        /// <summary>Reads the body of a .docx (or .docm) package into the document.</summary>
        public static void Read(WordDocument document, byte[] data)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
            {
                string mainPart = MainPartName(zip);
                XDocument xml;
                using (Stream s = zip.GetEntry(mainPart).Open())
                {
                    xml = XDocument.Load(s);
                }
                XElement root = xml.Root;
                XElement body = root.Element(Wml.W + "body");
                XElement sectPr = body.Element(Wml.W + "sectPr");
                document.SectionProperties = sectPr == null ? null : new XElement(sectPr);
                ReadState state = new ReadState();
                ReadBody(body, document.Body, state);
                if (state.LastParagraph != null)
                {
                    foreach (ParagraphItem start in state.PendingStarts)
                    {
                        state.LastParagraph.ChildEntities.Add(start);
                    }
                }
                body.Remove();
                document.DocumentElement = root;
                document.Package = data;
            }
        }

        private static string MainPartName(ZipArchive zip)
        {
            ZipArchiveEntry rels = zip.GetEntry("_rels/.rels");
            if (rels != null)
            {
                using (Stream s = rels.Open())
                {
                    XElement rel = XDocument.Load(s).Root.Elements(PackageRels + "Relationship")
                        .FirstOrDefault(r => (string)r.Attribute("Type") == OfficeDocumentRel);
                    if (rel != null)
                    {
                        return ((string)rel.Attribute("Target")).TrimStart('/');
                    }
                }
            }
            return "word/document.xml";
        }

        private static void ReadBody(XElement container, WTextBody target, ReadState state)
        {
            foreach (XElement child in container.Elements())
            {
                string name = child.Name.LocalName;
                if (child.Name.Namespace == Wml.W && name == "p")
                {
                    target.ChildEntities.Add(ReadParagraph(child, state));
                }
                else if (child.Name.Namespace == Wml.W && name == "tbl")
                {
                    target.ChildEntities.Add(ReadTable(child, state));
                }
                else if (child.Name.Namespace == Wml.W && (name == "sectPr" || name == "tcPr"))
                {
                    continue;
                }
                else if (!ReadLooseMarker(child, state))
                {
                    target.ChildEntities.Add(new XmlBodyItem(new XElement(child)));
                }
            }
        }

        /// <summary>A bookmark marker outside a paragraph joins the next paragraph (start) or the last one (end).</summary>
        private static bool ReadLooseMarker(XElement child, ReadState state)
        {
            if (child.Name == Wml.W + "bookmarkStart")
            {
                string name = (string)child.Attribute(Wml.W + "name");
                state.NamesById[(string)child.Attribute(Wml.W + "id")] = name;
                state.PendingStarts.Add(new BookmarkStart(null, name));
                return true;
            }
            if (child.Name == Wml.W + "bookmarkEnd")
            {
                string name;
                if (state.NamesById.TryGetValue((string)child.Attribute(Wml.W + "id"), out name))
                {
                    if (state.LastParagraph != null)
                    {
                        state.LastParagraph.ChildEntities.Add(new BookmarkEnd(null, name));
                    }
                }
                return true;
            }
            return false;
        }

        private static WParagraph ReadParagraph(XElement p, ReadState state)
        {
            WParagraph paragraph = new WParagraph();
            foreach (ParagraphItem start in state.PendingStarts)
            {
                paragraph.ChildEntities.Add(start);
            }
            state.PendingStarts.Clear();
            foreach (XElement child in p.Elements())
            {
                if (child.Name == Wml.W + "pPr")
                {
                    paragraph.Properties = new XElement(child);
                }
                else if (child.Name == Wml.W + "r")
                {
                    paragraph.ChildEntities.Add(new WTextRange(new XElement(child)));
                }
                else if (child.Name == Wml.W + "bookmarkStart")
                {
                    string name = (string)child.Attribute(Wml.W + "name");
                    state.NamesById[(string)child.Attribute(Wml.W + "id")] = name;
                    paragraph.ChildEntities.Add(new BookmarkStart(null, name));
                }
                else if (child.Name == Wml.W + "bookmarkEnd")
                {
                    string name;
                    if (state.NamesById.TryGetValue((string)child.Attribute(Wml.W + "id"), out name))
                    {
                        paragraph.ChildEntities.Add(new BookmarkEnd(null, name));
                    }
                }
                else if (child.Name != Wml.W + "proofErr")
                {
                    paragraph.ChildEntities.Add(new XmlParagraphItem(new XElement(child)));
                }
            }
            state.LastParagraph = paragraph;
            return paragraph;
        }

        private static WTable ReadTable(XElement tbl, ReadState state)
        {
            WTable table = new WTable();
            foreach (XElement child in tbl.Elements())
            {
                if (child.Name == Wml.W + "tblPr")
                {
                    table.Properties = new XElement(child);
                }
                else if (child.Name == Wml.W + "tblGrid")
                {
                    table.Grid = new XElement(child);
                }
                else if (child.Name == Wml.W + "tr")
                {
                    WTableRow row = new WTableRow();
                    foreach (XElement rowChild in child.Elements())
                    {
                        if (rowChild.Name == Wml.W + "trPr")
                        {
                            row.Properties = new XElement(rowChild);
                        }
                        else if (rowChild.Name == Wml.W + "tblPrEx")
                        {
                            row.PropertyExceptions = new XElement(rowChild);
                        }
                        else if (rowChild.Name == Wml.W + "tc")
                        {
                            WTableCell cell = new WTableCell();
                            XElement tcPr = rowChild.Element(Wml.W + "tcPr");
                            cell.Properties = tcPr == null ? null : new XElement(tcPr);
                            ReadBody(rowChild, cell, state);
                            row.Cells.Add(cell);
                        }
                        else
                        {
                            ReadLooseMarker(rowChild, state);
                        }
                    }
                    table.Rows.Add(row);
                }
                else
                {
                    ReadLooseMarker(child, state);
                }
            }
            return table;
        }

        private class WriteState
        {
            public Dictionary<ParagraphItem, int> MarkerIds;
            public readonly List<Tuple<string, string, byte[]>> Media = new List<Tuple<string, string, byte[]>>();
            public int DrawingId = 1;
        }

        /// <summary>Writes the document as a .docx package.</summary>
        public static void Write(WordDocument document, Stream stream)
        {
            WriteState state = new WriteState { MarkerIds = PairMarkers(document.AllParagraphItems()) };
            XElement root = document.DocumentElement != null
                ? new XElement(document.DocumentElement)
                : new XElement(Wml.W + "document",
                    new XAttribute(XNamespace.Xmlns + "w", Wml.W.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "r", Wml.R.NamespaceName));
            foreach (var ns in new[] { Tuple.Create("wp", Wml.WP), Tuple.Create("a", Wml.A), Tuple.Create("pic", Wml.Pic), Tuple.Create("r", Wml.R) })
            {
                if (root.GetPrefixOfNamespace(ns.Item2) == null && root.Attribute(XNamespace.Xmlns + ns.Item1) == null)
                {
                    root.Add(new XAttribute(XNamespace.Xmlns + ns.Item1, ns.Item2.NamespaceName));
                }
            }
            XElement body = new XElement(Wml.W + "body");
            WriteBody(document.Body, body, state);
            if (document.SectionProperties != null)
            {
                body.Add(new XElement(document.SectionProperties));
            }
            root.Add(body);
            byte[] mainXml = ToBytes(new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root));

            MemoryStream output = new MemoryStream();
            using (ZipArchive outZip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                if (document.Package != null)
                {
                    using (ZipArchive inZip = new ZipArchive(new MemoryStream(document.Package), ZipArchiveMode.Read))
                    {
                        string mainPart = MainPartName(inZip);
                        string relsPart = RelsPartName(mainPart);
                        bool relsWritten = false;
                        foreach (ZipArchiveEntry entry in inZip.Entries)
                        {
                            byte[] content;
                            using (Stream s = entry.Open())
                            {
                                MemoryStream m = new MemoryStream();
                                s.CopyTo(m);
                                content = m.ToArray();
                            }
                            if (entry.FullName == mainPart)
                            {
                                content = mainXml;
                            }
                            else if (entry.FullName == relsPart)
                            {
                                content = AddImageRels(XDocument.Load(new MemoryStream(content)), state, mainPart);
                                relsWritten = true;
                            }
                            else if (entry.FullName == "[Content_Types].xml")
                            {
                                content = AddImageTypes(XDocument.Load(new MemoryStream(content)), state);
                            }
                            AddEntry(outZip, entry.FullName, content);
                        }
                        if (!relsWritten && state.Media.Count > 0)
                        {
                            AddEntry(outZip, relsPart, AddImageRels(new XDocument(new XElement(PackageRels + "Relationships")), state, mainPart));
                        }
                        AddMedia(outZip, state, mainPart);
                    }
                }
                else
                {
                    XDocument types = new XDocument(new XElement(ContentTypes + "Types",
                        new XElement(ContentTypes + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                        new XElement(ContentTypes + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                        new XElement(ContentTypes + "Override", new XAttribute("PartName", "/word/document.xml"),
                            new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"))));
                    AddEntry(outZip, "[Content_Types].xml", AddImageTypes(types, state));
                    AddEntry(outZip, "_rels/.rels", ToBytes(new XDocument(new XElement(PackageRels + "Relationships",
                        new XElement(PackageRels + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", OfficeDocumentRel), new XAttribute("Target", "word/document.xml"))))));
                    AddEntry(outZip, "word/document.xml", mainXml);
                    AddEntry(outZip, "word/_rels/document.xml.rels", AddImageRels(new XDocument(new XElement(PackageRels + "Relationships")), state, "word/document.xml"));
                    AddMedia(outZip, state, "word/document.xml");
                }
            }
            output.Position = 0;
            output.CopyTo(stream);
        }

        /// <summary>
        /// Pairs bookmark markers in document order: each end closes the last open start of its name.
        /// Markers left without a partner are not written.
        /// </summary>
        internal static Dictionary<ParagraphItem, int> PairMarkers(IEnumerable<ParagraphItem> items)
        {
            Dictionary<ParagraphItem, int> ids = new Dictionary<ParagraphItem, int>();
            Dictionary<string, BookmarkStart> open = new Dictionary<string, BookmarkStart>();
            int next = 0;
            foreach (ParagraphItem item in items)
            {
                if (item is BookmarkStart)
                {
                    open[((BookmarkStart)item).Name] = (BookmarkStart)item;
                }
                else if (item is BookmarkEnd)
                {
                    BookmarkStart start;
                    string name = ((BookmarkEnd)item).Name;
                    if (open.TryGetValue(name, out start))
                    {
                        ids[start] = next;
                        ids[item] = next++;
                        open.Remove(name);
                    }
                }
            }
            return ids;
        }

        private static string RelsPartName(string part)
        {
            int slash = part.LastIndexOf('/');
            return part.Substring(0, slash + 1) + "_rels/" + part.Substring(slash + 1) + ".rels";
        }

        private static void AddEntry(ZipArchive zip, string name, byte[] content)
        {
            using (Stream s = zip.CreateEntry(name).Open())
            {
                s.Write(content, 0, content.Length);
            }
        }

        private static byte[] ToBytes(XDocument xml)
        {
            MemoryStream m = new MemoryStream();
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(m, new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) }))
            {
                xml.Save(writer);
            }
            return m.ToArray();
        }

        private static byte[] AddImageRels(XDocument rels, WriteState state, string mainPart)
        {
            foreach (Tuple<string, string, byte[]> media in state.Media)
            {
                rels.Root.Add(new XElement(PackageRels + "Relationship", new XAttribute("Id", media.Item1),
                    new XAttribute("Type", ImageRel), new XAttribute("Target", "media/" + media.Item2)));
            }
            return ToBytes(rels);
        }

        private static byte[] AddImageTypes(XDocument types, WriteState state)
        {
            foreach (string ext in state.Media.Select(m => Path.GetExtension(m.Item2).TrimStart('.')).Distinct())
            {
                if (!types.Root.Elements(ContentTypes + "Default").Any(d => string.Equals((string)d.Attribute("Extension"), ext, StringComparison.OrdinalIgnoreCase)))
                {
                    types.Root.AddFirst(new XElement(ContentTypes + "Default", new XAttribute("Extension", ext),
                        new XAttribute("ContentType", ext == "png" ? "image/png" : "image/jpeg")));
                }
            }
            return ToBytes(types);
        }

        private static void AddMedia(ZipArchive zip, WriteState state, string mainPart)
        {
            string folder = mainPart.Substring(0, mainPart.LastIndexOf('/') + 1);
            foreach (Tuple<string, string, byte[]> media in state.Media)
            {
                AddEntry(zip, folder + "media/" + media.Item2, media.Item3);
            }
        }

        private static void WriteBody(WTextBody body, XElement target, WriteState state)
        {
            foreach (Entity item in body.ChildEntities)
            {
                if (item is WParagraph)
                {
                    target.Add(WriteParagraph((WParagraph)item, state));
                }
                else if (item is WTable)
                {
                    WTable table = (WTable)item;
                    if (table.Rows.Count > 0)
                    {
                        target.Add(WriteTable(table, state));
                    }
                }
                else if (item is XmlBodyItem)
                {
                    target.Add(new XElement(((XmlBodyItem)item).Element));
                }
            }
        }

        private static XElement WriteParagraph(WParagraph paragraph, WriteState state)
        {
            XElement p = new XElement(Wml.W + "p");
            if (paragraph.Properties != null)
            {
                p.Add(new XElement(paragraph.Properties));
            }
            foreach (Entity item in paragraph.ChildEntities)
            {
                int id;
                if (item is WTextRange)
                {
                    p.Add(new XElement(((WTextRange)item).Run));
                }
                else if (item is BookmarkStart && state.MarkerIds.TryGetValue((ParagraphItem)item, out id))
                {
                    p.Add(new XElement(Wml.W + "bookmarkStart", new XAttribute(Wml.W + "id", id), new XAttribute(Wml.W + "name", ((BookmarkStart)item).Name)));
                }
                else if (item is BookmarkEnd && state.MarkerIds.TryGetValue((ParagraphItem)item, out id))
                {
                    p.Add(new XElement(Wml.W + "bookmarkEnd", new XAttribute(Wml.W + "id", id)));
                }
                else if (item is WPicture && ((WPicture)item).ImageBytes != null)
                {
                    p.Add(WritePicture((WPicture)item, state));
                }
                else if (item is XmlParagraphItem)
                {
                    p.Add(new XElement(((XmlParagraphItem)item).Element));
                }
            }
            return p;
        }

        private static XElement WritePicture(WPicture picture, WriteState state)
        {
            int n = state.DrawingId++;
            string relId = "rIdQvImg" + n;
            string file = "qvimage" + n + (picture.IsJpeg ? ".jpeg" : ".png");
            state.Media.Add(Tuple.Create(relId, file, picture.ImageBytes));
            long cx = (long)Math.Round(picture.Width * 12700);
            long cy = (long)Math.Round(picture.Height * 12700);
            return new XElement(Wml.W + "r",
                new XElement(Wml.W + "drawing",
                    new XElement(Wml.WP + "inline",
                        new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
                        new XElement(Wml.WP + "extent", new XAttribute("cx", cx), new XAttribute("cy", cy)),
                        new XElement(Wml.WP + "docPr", new XAttribute("id", 10000 + n), new XAttribute("name", "Picture " + n)),
                        new XElement(Wml.A + "graphic",
                            new XElement(Wml.A + "graphicData", new XAttribute("uri", Wml.Pic.NamespaceName),
                                new XElement(Wml.Pic + "pic",
                                    new XElement(Wml.Pic + "nvPicPr",
                                        new XElement(Wml.Pic + "cNvPr", new XAttribute("id", 10000 + n), new XAttribute("name", file)),
                                        new XElement(Wml.Pic + "cNvPicPr")),
                                    new XElement(Wml.Pic + "blipFill",
                                        new XElement(Wml.A + "blip", new XAttribute(Wml.R + "embed", relId)),
                                        new XElement(Wml.A + "stretch", new XElement(Wml.A + "fillRect"))),
                                    new XElement(Wml.Pic + "spPr",
                                        new XElement(Wml.A + "xfrm",
                                            new XElement(Wml.A + "off", new XAttribute("x", 0), new XAttribute("y", 0)),
                                            new XElement(Wml.A + "ext", new XAttribute("cx", cx), new XAttribute("cy", cy))),
                                        new XElement(Wml.A + "prstGeom", new XAttribute("prst", "rect"), new XElement(Wml.A + "avLst")))))))));
        }

        private static XElement WriteTable(WTable table, WriteState state)
        {
            XElement tbl = new XElement(Wml.W + "tbl");
            tbl.Add(table.Properties != null ? new XElement(table.Properties)
                : new XElement(Wml.W + "tblPr", new XElement(Wml.W + "tblW", new XAttribute(Wml.W + "w", 0), new XAttribute(Wml.W + "type", "auto"))));
            if (table.Grid != null)
            {
                tbl.Add(new XElement(table.Grid));
            }
            else
            {
                XElement grid = new XElement(Wml.W + "tblGrid");
                foreach (Entity cell in table.Rows[0].Cells)
                {
                    grid.Add(new XElement(Wml.W + "gridCol", new XAttribute(Wml.W + "w", CellWidth((WTableCell)cell))));
                }
                tbl.Add(grid);
            }
            foreach (Entity rowEntity in table.Rows)
            {
                WTableRow row = (WTableRow)rowEntity;
                XElement tr = new XElement(Wml.W + "tr");
                if (row.PropertyExceptions != null)
                {
                    tr.Add(new XElement(row.PropertyExceptions));
                }
                if (row.Properties != null)
                {
                    tr.Add(new XElement(row.Properties));
                }
                foreach (Entity cellEntity in row.Cells)
                {
                    WTableCell cell = (WTableCell)cellEntity;
                    XElement tc = new XElement(Wml.W + "tc");
                    if (cell.Properties != null)
                    {
                        tc.Add(new XElement(cell.Properties));
                    }
                    WriteBody(cell, tc, state);
                    if (!(tc.Elements().LastOrDefault() is XElement last && last.Name == Wml.W + "p"))
                    {
                        tc.Add(new XElement(Wml.W + "p"));
                    }
                    tr.Add(tc);
                }
                tbl.Add(tr);
            }
            return tbl;
        }

        /// <summary>A cell's width in twips from its w:tcW, or 2000 when it has none.</summary>
        internal static int CellWidth(WTableCell cell)
        {
            XElement width = cell.Properties == null ? null : cell.Properties.Element(Wml.W + "tcW");
            int w;
            if (width != null && (string)width.Attribute(Wml.W + "type") != "pct"
                && int.TryParse((string)width.Attribute(Wml.W + "w"), NumberStyles.Integer, CultureInfo.InvariantCulture, out w) && w > 0)
            {
                return w;
            }
            return 2000;
        }
    }
}
