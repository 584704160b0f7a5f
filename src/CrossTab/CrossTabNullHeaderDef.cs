/*
 * A header definition built with null arguments that yields the empty string for every record, so
 * every record maps to one key.
 */
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
    internal class CrossTabNullHeaderDef : CrossTabProcessHeaderDefinition
    {
        public CrossTabNullHeaderDef()
            : base(null, null)
        {
        }

        public override object GetValue(ICellVariableValueProvider cellVariableDataProvider)
        {
            return "";
        }
    }
}
