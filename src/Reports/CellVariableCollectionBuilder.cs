/*
 * Base for builders that scan cell text, replace recognized variables with tokens and store them.
 * Each builder stamps its tokens with its own prefix and a running counter. AddVariablesAndPrepare
 * rewrites the cell's execute text, linked report condition and conditional formulas through
 * AddVariablesFromText.
 */
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	public abstract class CellVariableCollectionBuilder : CellVariableCollection
	{
		int tokenNum;
		string tokenPrepend;

		public delegate string AddVariablesFromTextDelegate(string text, Cell cell = null);

		public abstract string AddVariablesFromText(string text, Cell cell = null);
		public abstract void FinalizeCollection();

		protected CellVariableCollectionBuilder(PageInfo pageInfo, string tokenPrepend)
			: base(pageInfo)
		{
			this.tokenPrepend = tokenPrepend;
		}


		protected virtual bool CheckForCellFormulaFlag
		{
			get { return true; }
		}

		public virtual void AddVariablesAndPrepare(Cell cell)
		{
			// By default only text starting with = or recognized as an Excel formula is rewritten;
			// builders returning false here rewrite all text.
			if(CheckForCellFormulaFlag == false || ((cell.ExecuteText.StartsWith("=") || Cell.IsExcelFormula(pageInfo, cell.ExecuteText))))//replace in cell formulas and non formulas
			{
				cell.ExecuteText = this.AddVariablesFromText(cell.ExecuteText, cell);
			}
			// Add the variables that may be used in the linked report condition.
			if (cell.LinkedReportData.HasLinkedReportCondition)
			{
				cell.LinkedReportData.ExecuteLinkedReportCondition = AddVariablesFromText(cell.LinkedReportData.ExecuteLinkedReportCondition, cell);
			}
			cell.Conditionals.ProcessForBuildCollection(AddVariablesFromText, cell);
		}

		protected string UniqueToken
		{
			get
			{
				// Each read consumes a number, so prefix ptok!: gives ptok!:0, then ptok!:1.
				return string.Format("{0}{1}", tokenPrepend, tokenNum++);
			}
		}

		protected CellVariable GetFirstByName(string name)
		{
			foreach (CellVariable variable in variables.Values)
			{
				if (variable.Name == name)
				{
					return variable;
				}
			}
			return null;
		}
	}
}
