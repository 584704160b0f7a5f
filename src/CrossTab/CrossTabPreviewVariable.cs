/*
 * A preview variable that only carries a name. Evaluating it directly throws, so its value must
 * come from a provider's GetValue lookup.
 */
using System;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	class CrossTabPreviewVariable : CellVariable
	{
		public CrossTabPreviewVariable(PageInfo pageInfo, String name) : base(pageInfo, name, "")
		{
		}

		public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
		{
			throw new NotSupportedException();
		}
	}
}
