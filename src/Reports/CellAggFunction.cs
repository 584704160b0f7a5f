using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// An aggregate call in a cell formula, such as aggsum({Orders.Amount}): it adds up rows through
	/// its CellAggMethod as the data is read, and its value is the aggregate so far.
	/// </summary>
	public class CellAggFunction : CellVariable
	{
		/// <summary>
		/// The aggregation methods. None means no aggregation; Unknown and Uninitialized mark a method
		/// that could not be read or is not set yet.
		/// </summary>
		public enum AggMethod
		{
			None,
			Unknown,
			Uninitialized,
			Sum,
			Count,
			DistinctCount,
			Average,
			Min,
			Max,
			Variance,
			StandardDeviation,
			Median,
			Mode
		}

		private CellAggMethod method;
		private string cellTextFragment;
		private List<CellDataField> dataFields;
		private List<Entity> entities;

		/// <param name="name">The aggregate call as written in the tokenized text, e.g. "aggsum('vtok!:0')".</param>
		/// <param name="cellTextFragment">The call as written in the cell text, or null.</param>
		public CellAggFunction(PageInfo pageInfo, string name, string token, CellAggMethod method, string cellTextFragment)
			: base(pageInfo, name, token)
		{
			this.method = method;
			this.cellTextFragment = cellTextFragment;
			this.dataFields = method.VariableCollection.Variables.OfType<CellDataField>().ToList();
			this.entities = new List<Entity>();
			foreach (CellDataField dataField in dataFields)
			{
				if (dataField.Entity != null && !entities.Contains(dataField.Entity))
				{
					entities.Add(dataField.Entity);
				}
			}
		}

		/// <summary>
		/// The method that does the aggregation.
		/// </summary>
		public CellAggMethod Method
		{
			get { return method; }
		}

		/// <summary>
		/// The aggregate kind of the method.
		/// </summary>
		public AggMethod AggMethodType
		{
			get { return method.AggMethodType; }
		}

		/// <summary>
		/// The function name as written in Name, e.g. "aggsum" or "AggSum".
		/// </summary>
		public string AggMethodText
		{
			get
			{
				int paren = Name.IndexOf('(');
				return paren < 0 ? Name : Name.Substring(0, paren).Trim();
			}
		}

		/// <summary>
		/// True for an aggregate that a user-defined function computes.
		/// </summary>
		public bool IsCustomAggregate
		{
			get { return method is CellAggMethod_UDF; }
		}

		/// <summary>
		/// The aggregate call as written in the cell text, or null.
		/// </summary>
		public string CellTextFragment
		{
			get { return cellTextFragment; }
		}

		/// <summary>
		/// The data fields the aggregated expression reads.
		/// </summary>
		public List<CellDataField> DataFields
		{
			get { return dataFields; }
		}

		/// <summary>
		/// The entities of the data fields, each once.
		/// </summary>
		public List<Entity> Entities
		{
			get { return entities; }
		}

		/// <summary>
		/// Adds the current row to the aggregate when the row is a new record of one of the aggregated
		/// entities (a break in their keys), or on every row for a record-level (key free) aggregate or
		/// one without entities. Returns true when the row was added.
		/// </summary>
		public bool AggregateIfBreak(ExecuteDataTable executeDt)
		{
			if (method.HasKeyFreeAggregate || entities.Count == 0 || entities.Any(e => e.IsExecuteValueBreak(executeDt)))
			{
				method.Aggregate(executeDt);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Starts the aggregate again from empty.
		/// </summary>
		public void ClearAggregate()
		{
			method.Clear();
		}

		/// <summary>
		/// While data is read (an ExecuteDataTable or no provider) the aggregate so far; otherwise the
		/// value the provider holds for this variable. Null when a data field's column is hidden and
		/// hidden columns are not allowed.
		/// </summary>
		public override string GetValue(ICellVariableValueProvider cellVariableDataProvider, bool convertNullToBlank = true, bool allowHiddenColumns = false)
		{
			if (!allowHiddenColumns && dataFields.Any(f => f.Entity != null && !f.Entity.IsVisibleColumn(f.FieldName, true)))
			{
				return null;
			}
			if (cellVariableDataProvider == null || cellVariableDataProvider is ExecuteDataTable)
			{
				return method.Value;
			}
			return cellVariableDataProvider.GetValue(this, convertNullToBlank);
		}

		/// <summary>
		/// The formula function name of a method, e.g. "aggsum"; "aggnone" for None and the other
		/// values without a function.
		/// </summary>
		public static string GetAggMethodNameFromEnum(AggMethod aggMethod)
		{
			switch (aggMethod)
			{
				case AggMethod.Sum: return "aggsum";
				case AggMethod.Count: return "aggcount";
				case AggMethod.DistinctCount: return "aggdistinctcount";
				case AggMethod.Average: return "aggavg";
				case AggMethod.Min: return "aggmin";
				case AggMethod.Max: return "aggmax";
				case AggMethod.Variance: return "aggvariance";
				case AggMethod.StandardDeviation: return "aggstandarddeviation";
				case AggMethod.Median: return "aggmedian";
				case AggMethod.Mode: return "aggmode";
				default: return "aggnone";
			}
		}

		/// <summary>
		/// The label of an aggregate function name, e.g. "Sum" for "aggsum"; "" for other names.
		/// </summary>
		public static string GetAggDescription(string aggMethodName)
		{
			switch ((aggMethodName ?? "").ToLower())
			{
				case "aggsum": return "Sum";
				case "aggcount": return "Count";
				case "aggdistinctcount": return "Distinct Count";
				case "aggavg": return "Average";
				case "aggmin": return "Min";
				case "aggmax": return "Max";
				case "aggvariance": return "Variance";
				case "aggstandarddeviation": return "Standard Deviation";
				case "aggmedian": return "Median";
				case "aggmode": return "Mode";
				default: return "";
			}
		}

		/// <summary>
		/// True for the methods whose result is a number whatever the type of the data (the counts).
		/// </summary>
		public static bool AggAlwaysReturnsNumeric(AggMethod aggMethod)
		{
			return aggMethod == AggMethod.Count || aggMethod == AggMethod.DistinctCount;
		}
	}
}
