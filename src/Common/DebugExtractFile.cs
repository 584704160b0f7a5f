namespace QuaneVo.Api.Common
{
    using System.Xml;

    /// <summary>
    /// Builds an XML debug package document.
    /// </summary>
    public class DebugExtractFile
    {
        private XmlDocument xmlDoc;
        private XmlNode packageNode;

        /// <summary>
        /// The document always holds an XML declaration and a single debugpackage root element.
        /// Every file node goes under that root.
        /// </summary>
        public DebugExtractFile()
        {
            xmlDoc = new XmlDocument();

            XmlNode xmlDec = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(xmlDec);

            packageNode = xmlDoc.CreateElement("debugpackage");
            xmlDoc.AppendChild(packageNode);
        }

        /// <summary>
        /// Adds the child elements in the order filestyle, filetype, filename, filecontents.
        /// </summary>
        public void AddFileNode(string fileName, string fileStyle, string fileType, string fileContents)
        {
            XmlNode fileNode = xmlDoc.CreateElement("file");
            packageNode.AppendChild(fileNode);

            fileNode.AppendChild(AddFileElement("filestyle", fileStyle));
            fileNode.AppendChild(AddFileElement("filetype", fileType));
            fileNode.AppendChild(AddFileElement("filename", fileName));
            // Wrap file contents in CDATA block to preserve XML structure, prevent junk from being interpreted as XML
            XmlNode contentsNode = xmlDoc.CreateElement("filecontents");
            // A "]]>" in the contents would end the section, so it is split over two sections.
            string[] parts = (fileContents ?? "").Split(new string[] { "]]>" }, System.StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                contentsNode.AppendChild(xmlDoc.CreateCDataSection((i == 0 ? "" : ">") + parts[i] + (i == parts.Length - 1 ? "" : "]]")));
            }
            fileNode.AppendChild(contentsNode);
        }

        private XmlNode AddFileElement(string elementName, string elementText)
        {
            XmlElement newNode = xmlDoc.CreateElement(elementName);
            newNode.AppendChild(xmlDoc.CreateTextNode(elementText));

            return newNode;
        }

        public XmlDocument XmlDoc
        {
            get { return xmlDoc; }
        }

        public override string ToString()
        {
            // InnerXml of the document includes the XML declaration.
            return xmlDoc.InnerXml.ToString();
        }
    }
}
