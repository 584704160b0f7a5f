// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.DocIO.DLS): the document model
// (bodies, paragraphs, tables, text, bookmarks, pictures). Paragraph, run, table, row and cell properties
// are kept as WordprocessingML elements, so formatting read from a template is written back unchanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Syncfusion.DocIO.DLS
{
    /// <summary>A part of a document: it has an owner and may be copied.</summary>
    public abstract class Entity
    {
        /// <summary>The entity that holds this one (null when detached).</summary>
        public Entity Owner { get; internal set; }

        /// <summary>What kind of entity this is.</summary>
        public abstract EntityType EntityType { get; }

        /// <summary>A deep copy, detached.</summary>
        public abstract Entity Clone();

        internal EntityCollection OwnerCollection { get; set; }

        /// <summary>The entity before this one in its owner, or null.</summary>
        public Entity PreviousSibling
        {
            get
            {
                if (OwnerCollection == null)
                {
                    return null;
                }
                int index = OwnerCollection.IndexOf(this);
                return index > 0 ? OwnerCollection[index - 1] : null;
            }
        }

        /// <summary>The entity after this one in its owner, or null.</summary>
        public Entity NextSibling
        {
            get
            {
                if (OwnerCollection == null)
                {
                    return null;
                }
                int index = OwnerCollection.IndexOf(this);
                return index >= 0 && index < OwnerCollection.Count - 1 ? OwnerCollection[index + 1] : null;
            }
        }
    }

    /// <summary>
    /// The child entities of an entity. Inserting an entity that already has an owner moves it.
    /// </summary>
    public class EntityCollection : IEnumerable<Entity>
    {
        private readonly List<Entity> items = new List<Entity>();
        private readonly Entity owner;

        internal EntityCollection(Entity owner)
        {
            this.owner = owner;
        }

        /// <summary>Number of entities.</summary>
        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>The entity at an index.</summary>
        public Entity this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>The first entity, or null.</summary>
        public Entity FirstItem
        {
            get { return items.Count > 0 ? items[0] : null; }
        }

        /// <summary>The last entity, or null.</summary>
        public Entity LastItem
        {
            get { return items.Count > 0 ? items[items.Count - 1] : null; }
        }

        /// <summary>Index of an entity, or -1.</summary>
        public int IndexOf(Entity entity)
        {
            return items.IndexOf(entity);
        }

        /// <summary>Inserts an entity at an index (0..Count), taking it from its former owner.</summary>
        public void Insert(int index, Entity entity)
        {
            if (index < 0 || index > items.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            if (entity.OwnerCollection == this)
            {
                int old = items.IndexOf(entity);
                items.RemoveAt(old);
                if (old < index)
                {
                    index--;
                }
            }
            else if (entity.OwnerCollection != null)
            {
                entity.OwnerCollection.Remove(entity);
            }
            items.Insert(index, entity);
            entity.Owner = owner;
            entity.OwnerCollection = this;
        }

        /// <summary>Adds an entity at the end, taking it from its former owner.</summary>
        public int Add(Entity entity)
        {
            if (entity.OwnerCollection == this)
            {
                items.Remove(entity);
                items.Add(entity);
            }
            else
            {
                Insert(items.Count, entity);
            }
            return items.Count - 1;
        }

        /// <summary>Removes an entity.</summary>
        public void Remove(Entity entity)
        {
            if (items.Remove(entity))
            {
                entity.Owner = null;
                entity.OwnerCollection = null;
            }
        }

        /// <summary>Removes the entity at an index.</summary>
        public void RemoveAt(int index)
        {
            Remove(items[index]);
        }

        /// <summary>Enumerates the entities.</summary>
        public IEnumerator<Entity> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A body of paragraphs and tables (the document body, or a table cell's content).</summary>
    public class WTextBody : Entity
    {
        /// <summary>A new, empty body.</summary>
        public WTextBody()
        {
            ChildEntities = new EntityCollection(this);
        }

        /// <summary>The paragraphs and tables.</summary>
        public EntityCollection ChildEntities { get; private set; }

        /// <summary>A body.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.TextBody; }
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            WTextBody copy = new WTextBody();
            CopyChildrenTo(copy);
            return copy;
        }

        internal void CopyChildrenTo(WTextBody target)
        {
            foreach (Entity child in ChildEntities)
            {
                target.ChildEntities.Add(child.Clone());
            }
        }
    }

    /// <summary>Paragraph spacing as the callers set it; kept in the paragraph's w:pPr.</summary>
    public class WParagraphFormat
    {
        private readonly WParagraph paragraph;

        internal WParagraphFormat(WParagraph paragraph)
        {
            this.paragraph = paragraph;
        }

        /// <summary>Space after the paragraph in points.</summary>
        public float AfterSpacing
        {
            get
            {
                XElement spacing = paragraph.Properties == null ? null : paragraph.Properties.Element(Wml.W + "spacing");
                XAttribute after = spacing == null ? null : spacing.Attribute(Wml.W + "after");
                return after == null ? 0 : int.Parse(after.Value) / 20f;
            }
            set
            {
                if (paragraph.Properties == null)
                {
                    paragraph.Properties = new XElement(Wml.W + "pPr");
                }
                XElement spacing = paragraph.Properties.Element(Wml.W + "spacing");
                if (spacing == null)
                {
                    spacing = new XElement(Wml.W + "spacing");
                    paragraph.Properties.Add(spacing);
                }
                spacing.SetAttributeValue(Wml.W + "after", ((int)Math.Round(value * 20)).ToString());
            }
        }
    }

    /// <summary>A paragraph: text runs, bookmark markers, pictures and other inline items.</summary>
    public class WParagraph : Entity
    {
        /// <summary>A new, empty paragraph.</summary>
        public WParagraph()
        {
            ChildEntities = new EntityCollection(this);
        }

        /// <summary>The paragraph's w:pPr element, or null.</summary>
        internal XElement Properties { get; set; }

        /// <summary>The inline items.</summary>
        public EntityCollection ChildEntities { get; private set; }

        /// <summary>A paragraph.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.Paragraph; }
        }

        /// <summary>The body or cell holding the paragraph.</summary>
        public WTextBody OwnerTextBody
        {
            get { return Owner as WTextBody; }
        }

        /// <summary>Spacing settings.</summary>
        public WParagraphFormat ParagraphFormat
        {
            get { return new WParagraphFormat(this); }
        }

        /// <summary>Adds a bookmark start at the end of the paragraph.</summary>
        public BookmarkStart AppendBookmarkStart(string name)
        {
            BookmarkStart start = new BookmarkStart(null, name);
            ChildEntities.Add(start);
            return start;
        }

        /// <summary>Adds a bookmark end at the end of the paragraph.</summary>
        public BookmarkEnd AppendBookmarkEnd(string name)
        {
            BookmarkEnd end = new BookmarkEnd(null, name);
            ChildEntities.Add(end);
            return end;
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            WParagraph copy = new WParagraph();
            copy.Properties = Properties == null ? null : new XElement(Properties);
            foreach (Entity child in ChildEntities)
            {
                copy.ChildEntities.Add(child.Clone());
            }
            return copy;
        }

        /// <summary>A copy with the same properties and no items.</summary>
        internal WParagraph CloneEmpty()
        {
            WParagraph copy = new WParagraph();
            copy.Properties = Properties == null ? null : new XElement(Properties);
            return copy;
        }
    }

    /// <summary>An item inside a paragraph.</summary>
    public abstract class ParagraphItem : Entity
    {
        /// <summary>The paragraph holding the item.</summary>
        public WParagraph OwnerParagraph
        {
            get { return Owner as WParagraph; }
        }
    }

    /// <summary>A run of text, kept as its w:r element (with its w:rPr formatting).</summary>
    public class WTextRange : ParagraphItem
    {
        internal XElement Run { get; private set; }

        internal WTextRange(XElement run)
        {
            Run = run;
        }

        /// <summary>A run of text with the given w:rPr (or none); "\n" becomes a line break, "\t" a tab.</summary>
        internal static WTextRange Create(string text, XElement runProperties)
        {
            XElement run = new XElement(Wml.W + "r");
            if (runProperties != null)
            {
                run.Add(new XElement(runProperties));
            }
            StringBuilder part = new StringBuilder();
            foreach (char c in text.Replace("\r\n", "\n"))
            {
                if (c == '\n' || c == '\t' || c == '\r')
                {
                    if (part.Length > 0)
                    {
                        run.Add(Wml.Text(part.ToString()));
                        part.Clear();
                    }
                    run.Add(new XElement(Wml.W + (c == '\t' ? "tab" : "br")));
                }
                else
                {
                    part.Append(c);
                }
            }
            if (part.Length > 0)
            {
                run.Add(Wml.Text(part.ToString()));
            }
            return new WTextRange(run);
        }

        /// <summary>The run's w:rPr, or null.</summary>
        internal XElement RunProperties
        {
            get { return Run.Element(Wml.W + "rPr"); }
        }

        /// <summary>The run's text.</summary>
        public string Text
        {
            get { return string.Concat(Run.Elements(Wml.W + "t").Select(t => t.Value)); }
        }

        /// <summary>A text run.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.TextRange; }
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            return new WTextRange(new XElement(Run));
        }
    }

    /// <summary>Where a bookmark starts.</summary>
    public class BookmarkStart : ParagraphItem
    {
        /// <summary>A bookmark start named name (placed when added to a paragraph).</summary>
        public BookmarkStart(WordDocument document, string name)
        {
            Name = name;
        }

        /// <summary>The bookmark's name.</summary>
        public string Name { get; private set; }

        /// <summary>A bookmark start.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.BookmarkStart; }
        }

        /// <summary>A copy.</summary>
        public override Entity Clone()
        {
            return new BookmarkStart(null, Name);
        }
    }

    /// <summary>Where a bookmark ends.</summary>
    public class BookmarkEnd : ParagraphItem
    {
        /// <summary>A bookmark end named name (placed when added to a paragraph).</summary>
        public BookmarkEnd(WordDocument document, string name)
        {
            Name = name;
        }

        /// <summary>The bookmark's name.</summary>
        public string Name { get; private set; }

        /// <summary>A bookmark end.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.BookmarkEnd; }
        }

        /// <summary>A copy.</summary>
        public override Entity Clone()
        {
            return new BookmarkEnd(null, Name);
        }
    }

    /// <summary>A picture placed in a paragraph.</summary>
    public class WPicture : ParagraphItem
    {
        /// <summary>The encoded image (PNG or JPEG).</summary>
        internal byte[] ImageBytes { get; private set; }

        /// <summary>Natural size in points (pixels at the image's resolution).</summary>
        internal float NaturalWidth { get; private set; }
        internal float NaturalHeight { get; private set; }

        /// <summary>Width as a percentage of the natural width.</summary>
        public float WidthScale { get; set; } = 100;

        /// <summary>Height as a percentage of the natural height.</summary>
        public float HeightScale { get; set; } = 100;

        /// <summary>Shown width in points.</summary>
        internal float Width
        {
            get { return NaturalWidth * WidthScale / 100f; }
        }

        /// <summary>Shown height in points.</summary>
        internal float Height
        {
            get { return NaturalHeight * HeightScale / 100f; }
        }

        internal bool IsJpeg
        {
            get { return ImageBytes != null && ImageBytes.Length > 2 && ImageBytes[0] == 0xFF && ImageBytes[1] == 0xD8; }
        }

        /// <summary>Loads the image; formats other than PNG and JPEG are stored as PNG.</summary>
        public void LoadImage(byte[] imageBytes)
        {
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(imageBytes)))
            {
                float dpiX = image.HorizontalResolution > 0 ? image.HorizontalResolution : 96;
                float dpiY = image.VerticalResolution > 0 ? image.VerticalResolution : 96;
                NaturalWidth = image.Width * 72f / dpiX;
                NaturalHeight = image.Height * 72f / dpiY;
                PixelWidth = image.Width;
                PixelHeight = image.Height;
                bool png = imageBytes.Length > 4 && imageBytes[0] == 0x89 && imageBytes[1] == 0x50;
                bool jpeg = imageBytes.Length > 2 && imageBytes[0] == 0xFF && imageBytes[1] == 0xD8;
                if (png || jpeg)
                {
                    ImageBytes = imageBytes;
                }
                else
                {
                    System.IO.MemoryStream converted = new System.IO.MemoryStream();
                    image.Save(converted, System.Drawing.Imaging.ImageFormat.Png);
                    ImageBytes = converted.ToArray();
                }
            }
        }

        internal int PixelWidth { get; private set; }
        internal int PixelHeight { get; private set; }

        /// <summary>A picture.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.Picture; }
        }

        /// <summary>A copy.</summary>
        public override Entity Clone()
        {
            return (WPicture)MemberwiseClone();
        }
    }

    /// <summary>An inline item this model does not look into (a field, hyperlink, ...), kept as its element.</summary>
    public class XmlParagraphItem : ParagraphItem
    {
        internal XElement Element { get; private set; }

        internal XmlParagraphItem(XElement element)
        {
            Element = element;
        }

        /// <summary>An opaque inline item.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.XmlParagraphItem; }
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            return new XmlParagraphItem(new XElement(Element));
        }
    }

    /// <summary>A body item this model does not look into (a content control, ...), kept as its element.</summary>
    public class XmlBodyItem : Entity
    {
        internal XElement Element { get; private set; }

        internal XmlBodyItem(XElement element)
        {
            Element = element;
        }

        /// <summary>An opaque body item.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.XmlBodyItem; }
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            return new XmlBodyItem(new XElement(Element));
        }
    }

    /// <summary>A table.</summary>
    public class WTable : Entity
    {
        /// <summary>A new table without rows.</summary>
        public WTable()
        {
            Rows = new WRowCollection(this);
        }

        internal XElement Properties { get; set; }
        internal XElement Grid { get; set; }

        /// <summary>The rows.</summary>
        public WRowCollection Rows { get; private set; }

        /// <summary>A table.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.Table; }
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            WTable copy = new WTable();
            copy.Properties = Properties == null ? null : new XElement(Properties);
            copy.Grid = Grid == null ? null : new XElement(Grid);
            foreach (Entity row in Rows)
            {
                copy.Rows.Add((WTableRow)row.Clone());
            }
            return copy;
        }
    }

    /// <summary>The rows of a table.</summary>
    public class WRowCollection : EntityCollection
    {
        internal WRowCollection(WTable owner) : base(owner)
        {
        }

        /// <summary>The row at an index.</summary>
        public new WTableRow this[int index]
        {
            get { return (WTableRow)base[index]; }
        }
    }

    /// <summary>A table row.</summary>
    public class WTableRow : Entity
    {
        /// <summary>A new row without cells.</summary>
        public WTableRow()
        {
            Cells = new WCellCollection(this);
        }

        internal XElement Properties { get; set; }
        internal XElement PropertyExceptions { get; set; }

        /// <summary>The cells.</summary>
        public WCellCollection Cells { get; private set; }

        /// <summary>A table row.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.TableRow; }
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            WTableRow copy = new WTableRow();
            copy.Properties = Properties == null ? null : new XElement(Properties);
            copy.PropertyExceptions = PropertyExceptions == null ? null : new XElement(PropertyExceptions);
            foreach (Entity cell in Cells)
            {
                copy.Cells.Add(cell.Clone());
            }
            return copy;
        }
    }

    /// <summary>The cells of a row.</summary>
    public class WCellCollection : EntityCollection
    {
        internal WCellCollection(WTableRow owner) : base(owner)
        {
        }

        /// <summary>The cell at an index.</summary>
        public new WTableCell this[int index]
        {
            get { return (WTableCell)base[index]; }
        }
    }

    /// <summary>A table cell: a body of paragraphs and tables.</summary>
    public class WTableCell : WTextBody
    {
        internal XElement Properties { get; set; }

        /// <summary>The row holding the cell.</summary>
        public WTableRow OwnerRow
        {
            get { return Owner as WTableRow; }
        }

        /// <summary>A table cell.</summary>
        public override EntityType EntityType
        {
            get { return EntityType.TableCell; }
        }

        /// <summary>A deep copy.</summary>
        public override Entity Clone()
        {
            WTableCell copy = new WTableCell();
            copy.Properties = Properties == null ? null : new XElement(Properties);
            CopyChildrenTo(copy);
            return copy;
        }
    }

    /// <summary>A detached copy of part of a body (a bookmark's content).</summary>
    public class TextBodyPart
    {
        private readonly WTextBody body = new WTextBody();

        /// <summary>The copied paragraphs and tables.</summary>
        public EntityCollection BodyItems
        {
            get { return body.ChildEntities; }
        }
    }

    /// <summary>A bookmark: its name and its start and end markers.</summary>
    public class Bookmark
    {
        internal Bookmark(string name, BookmarkStart start, BookmarkEnd end)
        {
            Name = name;
            BookmarkStart = start;
            BookmarkEnd = end;
        }

        /// <summary>The name.</summary>
        public string Name { get; private set; }

        /// <summary>The start marker.</summary>
        public BookmarkStart BookmarkStart { get; private set; }

        /// <summary>The end marker, or null when there is none.</summary>
        public BookmarkEnd BookmarkEnd { get; private set; }
    }

    /// <summary>
    /// The bookmarks of a document, found from its markers. Where markers of one name occur more than once,
    /// the last start counts, with the first end of that name after it.
    /// </summary>
    public class BookmarkCollection : IEnumerable<Bookmark>
    {
        private readonly WordDocument document;

        internal BookmarkCollection(WordDocument document)
        {
            this.document = document;
        }

        /// <summary>The bookmark of that name, or null.</summary>
        public Bookmark this[string name]
        {
            get
            {
                List<ParagraphItem> items = document.AllParagraphItems().ToList();
                int startIndex = items.FindLastIndex(i => i is BookmarkStart && ((BookmarkStart)i).Name == name);
                if (startIndex < 0)
                {
                    return null;
                }
                BookmarkEnd end = (BookmarkEnd)items.Skip(startIndex + 1).FirstOrDefault(i => i is BookmarkEnd && ((BookmarkEnd)i).Name == name);
                return new Bookmark(name, (BookmarkStart)items[startIndex], end);
            }
        }

        /// <summary>Number of bookmarks.</summary>
        public int Count
        {
            get { return Names().Count; }
        }

        /// <summary>Removes the bookmark's markers (every marker of its name); the content stays.</summary>
        public void Remove(Bookmark bookmark)
        {
            foreach (ParagraphItem item in document.AllParagraphItems().ToList())
            {
                if ((item is BookmarkStart && ((BookmarkStart)item).Name == bookmark.Name)
                    || (item is BookmarkEnd && ((BookmarkEnd)item).Name == bookmark.Name))
                {
                    item.OwnerCollection.Remove(item);
                }
            }
        }

        private List<string> Names()
        {
            return document.AllParagraphItems().OfType<BookmarkStart>().Select(s => s.Name).Distinct().ToList();
        }

        /// <summary>The bookmarks in the order they start.</summary>
        public IEnumerator<Bookmark> GetEnumerator()
        {
            return Names().Select(n => this[n]).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>WordprocessingML names used by the model.</summary>
    internal static class Wml
    {
        public static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        public static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        public static readonly XNamespace Pic = "http://schemas.openxmlformats.org/drawingml/2006/picture";

        /// <summary>A w:t element keeping its spaces.</summary>
        public static XElement Text(string text)
        {
            return new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text);
        }
    }
}
