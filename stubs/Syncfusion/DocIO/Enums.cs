// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.DocIO enums). Word files are
// read and written by this replacement itself: .docx as Office Open XML parts, .rtf as RTF text.
namespace Syncfusion.DocIO
{
    /// <summary>
    /// Word file formats. Doc is written as RTF text (which Word opens under a .doc name); AutoDetect reads
    /// the format from the file's first bytes.
    /// </summary>
    public enum FormatType { Docx, Doc, Rtf, AutoDetect }
}

namespace Syncfusion.DocIO.DLS
{
    /// <summary>Kinds of document entity.</summary>
    public enum EntityType { TextBody, Paragraph, Table, TableRow, TableCell, TextRange, BookmarkStart, BookmarkEnd, Picture, XmlParagraphItem, XmlBodyItem }

    /// <summary>Kinds of item a bookmarks navigator can insert.</summary>
    public enum ParagraphItemType { Picture }
}
