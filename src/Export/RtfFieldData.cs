using QuaneVo.Api.Export;
using QuaneVo.Api.Reports;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace QuaneVo.Api.Export
{
    /// <summary>
    /// RtfFieldData contains the field data type used for RTF fields
    /// This class also inherits from FieldData to get access to base data accross classes that use this base type
    /// </summary>
    public class RtfFieldData : FieldData
    {
        /// <summary>
        /// Holds the RTF-specific field type on top of the shared FieldData values.
        /// </summary>
        public RtfFieldDataType FieldDataType;

        public RtfFieldData()
            : base()
        {
        }
    }
}
