/*
 * Maps unique tokens to the cell variables they stand for. BuildCollection returns narrower
 * collections holding only the variables whose quoted tokens appear in some text, optionally
 * filtered by variable kind. Builders fill the map while tokenizing cell text; later
 * BuildCollection calls pick out what one cell or formula depends on. Adding never replaces an
 * entry already stored under the same token.
 */
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using System.Text;

namespace QuaneVo.Api.Reports
{
	// Holds the ICellVariable objects that a cell depends on as non-dependent variables.  Eg. data fields, constants
	public class CellVariableCollection
	{
		protected PageInfo pageInfo;
		protected Dictionary<string, CellVariable> variables=new Dictionary<string, CellVariable>();

		public CellVariableCollection(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		public CellVariable[] Variables
		{
			get { return variables.Values.ToArray(); }
		}

		public CellVariableCollection BuildCollection(Cell cell, CellVariableCollectionFilter includeFilter=CellVariableCollectionFilter.All)
		{
			// Combine all the text into a single string so we don't have to call BuildCollection multiple times
			StringBuilder sb = new StringBuilder(cell.ExecuteText);
			foreach (string textFormula in cell.Conditionals.GetTokenizedFormulas())
			{
				sb.Append(textFormula);
			}
			CellLinkedReport linkedReportVar = cell.LinkedReportVariable;
			// The linked report condition is scanned only when the filter asks for linked reports.
			if (includeFilter.HasFlag(CellVariableCollectionFilter.LinkedReport) && linkedReportVar != null && linkedReportVar.HasCondition)
			{
				sb.Append(linkedReportVar.Condition);
			}

			CellVariableCollection collection = BuildCollection(sb.ToString(), includeFilter);
			if (includeFilter.HasFlag(CellVariableCollectionFilter.LinkedReport) && linkedReportVar != null)
			{
				// The linked report variable is copied over even when its token never appears in
				// the scanned text, provided this collection holds it.
				if (variables.ContainsKey(linkedReportVar.Token) && !collection.variables.ContainsKey(linkedReportVar.Token))
				{
					collection.variables.Add(linkedReportVar.Token, variables[linkedReportVar.Token]);
				}
				if (linkedReportVar.HasCondition)
				{
					// The condition formula is built from the narrowed collection. The later Add
					// leaves any entry already stored under that token in place.
					linkedReportVar.CreateConditionFormula(collection);
					collection.Add(linkedReportVar);
				}
			}
			return collection;
		}

		public CellVariableCollection BuildCollection(string text, CellVariableCollectionFilter includeFilter = CellVariableCollectionFilter.All)
		{
			CellVariableCollection collection=new CellVariableCollection(pageInfo);
			foreach (string token in variables.Keys)
			{
				// Tokens are matched with surrounding single quotes, so 'ltok!:1' is not found
				// inside text holding only 'ltok!:10'.
				string searchToken = string.Format("'{0}'", token);
				if (text.IndexOf(searchToken)!=-1 && !collection.variables.ContainsKey(token))
				{
					CellVariable var = variables[token];
					// With All, every matched variable is kept; otherwise the variable's type must
					// match a set flag. A variable of none of the listed types is kept only under
					// All.
					if (includeFilter == CellVariableCollectionFilter.All ||
					    var is CellDataField && includeFilter.HasFlag(CellVariableCollectionFilter.DataField) ||
					    var is CellAggFunction && includeFilter.HasFlag(CellVariableCollectionFilter.AggFunction) ||
						var is CellReference && includeFilter.HasFlag(CellVariableCollectionFilter.CellReference) ||
						var is WidgetCellReference && includeFilter.HasFlag(CellVariableCollectionFilter.WidgetCellReference) ||
						var is CellLinkedReport && includeFilter.HasFlag(CellVariableCollectionFilter.LinkedReport) ||
						var is CellParameter && includeFilter.HasFlag(CellVariableCollectionFilter.Parameter))
					{
						collection.variables.Add(token, variables[token]);
					}
				}
			}
			return collection;
		}

		/// <summary>
		/// Linear scan with exact string equality; returns null when no token matches.
		/// </summary>
		public CellVariable GetByToken(string token)
		{
			foreach (string finalToken in variables.Keys)
			{
				if (finalToken.Equals(token))
				{
					return variables[finalToken];
				}
			}
			return null;
		}

		public void Add(CellVariable variable)
		{
			if (!variables.ContainsKey(variable.Token))
			{
				variables.Add(variable.Token, variable);
			}
		}

		public void AddAll(CellVariableCollection collection)
		{
			foreach (string token in collection.variables.Keys)
			{
				if (!variables.ContainsKey(token))
				{
					variables.Add(token, collection.variables[token]);
				}
			}
		}
	}
}
