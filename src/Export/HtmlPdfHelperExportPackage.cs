/*
 * Document holder with no output file: Open reports success without opening the Document.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Export
{
    public class HtmlPdfHelperExportPackage : PdfRtfBaseExportPackage
    {
        public HtmlPdfHelperExportPackage()
            : base(null)
        {
        }

        public override bool Open()
        {
            return true;
        }
    }

}
