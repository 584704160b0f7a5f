/*
 * Collects parameters embedded in text, creating one CellParameter per distinct parameter id and
 * rewriting the text to ptok!: tokens. It processes every cell, not just formulas.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	public class CellParameterCollectionBuilder:CellVariableCollectionBuilder
	{
		public CellParameterCollectionBuilder(PageInfo pageInfo)
			: base(pageInfo, "ptok!:")
		{}

		protected override bool CheckForCellFormulaFlag
		{
			get { return false; }
		}

		public override string AddVariablesFromText(string text, Cell cell = null)
		{
			foreach (string parameterId in pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(text))
			{
				string name = "@" + parameterId + "@";
				// Reusing an existing variable makes every occurrence of the same id share one
				// token.
				CellVariable variable = this.GetFirstByName(name);
				if (variable == null)
				{
					variable = new CellParameter(pageInfo, name, UniqueToken);
					this.Add(variable);
				}
				text = variable.Tokenize(text);
			}
			return text;
		}

		public override void FinalizeCollection() { }
	}
}
