using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// Parent class for dynamic filters
	/// </summary>
	public abstract class ReportDynamicFilter
	{
		/// <summary>
		/// Column names used in the filter data table; Save and Load must use the same set.
		/// </summary>
		private const string C_ID = "id";
		private const string C_TITLE = "title";
		private const string C_TEXT = "text";
		private const string C_SORTDIR = "sortdirection";
		private const string C_OPERATION = "operation";
		private const string C_BREAK = "break";
		private const string C_VALUE = "value";

		private const string C_TYPE = "type";
		private const string C_SHOULDDISP = "shoulddisplay";

		/// <summary>The DynamicFilter Type</summary>
		public abstract wrFilterType FilterType { get; }

		public abstract wrFilterOperator FilterOperator { get; }

		/// <summary>A unique identifier</summary>
		public string Id { get; set; }
		/// <summary>The label for the dynamic filter displayed to the end user</summary>
		public string Title { get; set; }
		/// <summary>The text used in the lookup query</summary>
		public string Text { get; set; }
		/// <summary>The sort direction for the lookup query</summary>
		public wrSortDirection SortDirection { get; set; }
		/// <summary>The filter operation for the lookup query</summary>
		public wrFilterOperator Operation { get; set; }
		/// <summary>The break/sort for the lookup query</summary>
		public string Break { get; set; }
		/// <summary>Values for a filter to be used when displaying the filter</summary>
		public List<string> Values 
		{ 
			get { return values; } 
			set { values = value; }
		}
		/// <summary>Formatting for the dynamic filter list</summary>
		public CellFormat Format { get; set; }
		/// <summary>Whether or not to display the filter</summary>
		public bool ShouldDisplay { get; set; }

		private List<string> values = new List<string>();

		public ReportDynamicFilter()
		{
			Id = Utilities.GetGuid();
		}

		/// <summary>
		/// This method validates the dynamic filter data
		/// </summary>
		/// <param name="pageInfo">
		/// A reference to the PageInfo Object for the Web App Instance that this API call originated from.
		/// This enables us to know Which session the Report is in and so on. 
		/// Needed because the API is stateless, and we need it to maintain a state, which the PageInfo Object provides.
		/// </param>
		/// <returns>Report Validation Error that describes why the report failed to validate. If no Report Validation Error, NO problems with validation.</returns>
		public ReportValidationErrorType Validate(PageInfo pageInfo)
		{
			// Check that the report actualy has this column
			if (!Text.StartsWith("="))
			{
				if (pageInfo.Report.Entities.EntityColumns.GetColumn(Text, null) == null) // this is an unqualified column name
					return ReportValidationErrorType.FilterDataFieldNotFound;
			}

			// Cleans Title, Text and each Value in place, so the filter itself is changed.
			Title = Utilities.RemoveScriptAttacks(Title);
			Text = Utilities.RemoveScriptAttacks(Text);

			for (int i = 0; i < Values.Count; i++)
				Values[i] = Utilities.RemoveScriptAttacks(Values[i]);

			return ReportValidationErrorType.None;
		}

		/// <summary>
		/// Adds one row for this filter to the named table in ds and links it to dr as its parent
		/// row. The table must already have the columns named above.
		/// </summary>
		public virtual void Save(PageInfo pageInfo, DataSet ds, string table, DataRow dr)
		{
			DataTable dt = ds.Tables[table];
			DataRow drdf = dt.NewRow();

			drdf[C_ID] = Id;
			drdf[C_TITLE] = Title;
			// Aliases are stored as ids and turned back into aliases on Load.
			drdf[C_TEXT] = Utilities.ConvertAliasToId(pageInfo, Text);
			drdf[C_OPERATION] = Operation;
			drdf[C_SORTDIR] = SortDirection;
			drdf[C_SHOULDDISP] = ShouldDisplay;

			if (Format != null)
				Format.Save(drdf);

			// Break and Value are only written when present, so Load must allow for them being
			// missing or DBNull.
			if(!string.IsNullOrWhiteSpace(Break))
				drdf[C_BREAK] = Utilities.ConvertAliasToId(pageInfo, Break);

			if (Values.Count > 0)
				drdf[C_VALUE] = Utilities.CombineStrings(Values.ToArray(), "|~|");

			// The type is stored so Load can pick the right subclass.
			drdf[C_TYPE] = FilterType;

			SaveSpecific(drdf);

			dt.Rows.Add(drdf);
			drdf.SetParentRow(dr);
		}

		/**
		 * Converts a filter's formula's values to those usable by the client.
		 * This is necessary because calculations in functions are no longer converted.
		 * Empty values are not affected (ex: title and address)
		 */
		public void ConvertFilterFunctionValues(PageInfo pageInfo)
		{
			for (int i = 0; i < Values.Count; i++)
			{
				string value = Values[i];

				// Only convert function values. Will be set through the UE for formulas
				if (value.StartsWith("="))
				{
					// Will retrieve from cache
					UdfFunction foundFunc = pageInfo.SetupData.Functions.GetItem(value.Substring(1, value.Length - 3));
					if(foundFunc != null)
					{
						switch(foundFunc.FilterReturnType)
						{
							case "Date":
								DateTime dateTimeVal = (DateTime)foundFunc.EvaluateFunction("Date");
								Values[i] = dateTimeVal.ToString("yyyy-MM-dd HH:mm:ss.fff");
								break;
							case "Integer":
								Values[i] = ((int)foundFunc.EvaluateFunction("Integer")).ToString();
								break;
							case "Decimal":
								Values[i] = Convert.ToDouble(foundFunc.EvaluateFunction("Decimal")).ToString();
								break;
							case "String":
								Values[i] = (string)foundFunc.EvaluateFunction("String");
								break;
							default:
								// A function whose return type is not one of these four throws,
								// stopping conversion of the remaining values.
								throw new Exception("Unknown filter return type: " + foundFunc.FilterReturnType);
						}
					}
				}
			}
		}

		protected virtual void SaveSpecific(DataRow headerDr) { }

		/// <summary>
		/// Builds the subclass from the stored type (matched case-insensitively), then fills the
		/// shared fields. An unknown type, operation, sort direction or ShouldDisplay value throws.
		/// </summary>
		public static ReportDynamicFilter Load(PageInfo pageInfo, DataRow dr)
		{
			ReportDynamicFilter ret;

			// Use respective inheritor's load on type
			switch ((wrFilterType)Enum.Parse(typeof(wrFilterType), dr[C_TYPE].ToString(), true))
			{
				case wrFilterType.SingleChoice:
					ret = ReportSingleChoiceDynamicFilter.LoadSpecific(dr);
					break;
				case wrFilterType.MultiChoice:
					ret = ReportMultiChoiceDynamicFilter.LoadSpecific(dr);
					break;
				case wrFilterType.RangeSlider:
					ret = ReportRangeSliderDynamicFilter.LoadSpecific(dr);
					break;
				case wrFilterType.SingleSlider:
					ret = ReportSingleSliderDynamicFilter.LoadSpecific(dr);
					break;
				case wrFilterType.Docked:
					ret = ReportDockedDynamicFilter.LoadSpecific(dr);
					break;
				default:
					throw new Exception("Unrecognized dynamic filter type");
			}

			ret.Id = dr[C_ID].ToString();
			ret.Title = dr[C_TITLE].ToString();
			ret.Text = Utilities.ConvertIdToAlias(pageInfo, dr[C_TEXT].ToString());
			ret.Operation = (wrFilterOperator)Enum.Parse(typeof(wrFilterOperator), dr[C_OPERATION].ToString(), true);
			ret.SortDirection = (wrSortDirection)Enum.Parse(typeof(wrSortDirection), dr[C_SORTDIR].ToString(), true);
			ret.Format = CellFormat.Load(pageInfo, dr);
			ret.ShouldDisplay = Boolean.Parse(dr[C_SHOULDDISP].ToString());

			if (dr.Table.Columns.Contains(C_BREAK) && !string.IsNullOrWhiteSpace(dr[C_BREAK].ToString()))
				ret.Break = Utilities.ConvertIdToAlias(pageInfo, dr[C_BREAK].ToString());

			if (dr.Table.Columns.Contains(C_VALUE) && dr[C_VALUE] != null && dr[C_VALUE] != DBNull.Value)
				ret.Values = new List<string>(Utilities.SplitString(dr[C_VALUE].ToString(), "|~|"));

			return ret;
		}

		/// <summary>
		/// Gets a list of entity ids that the dynamic filter row or column uses
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <returns></returns>
		public List<string> GetEntityIds(PageInfo pageInfo)
		{
			if (!Text.StartsWith("="))
			{
				return new List<string> { Utilities.ConvertAliasToId(pageInfo, Utilities.GetEntityName(Text)) };
			}
			else
			{
				// Copies the string but does not modify it unless the dynamic filter is using the latest function
				string formula = FormulaDataTypeParser.FlattenFormulaFilterText(pageInfo, Text);

				// Use a hash set to avoid wasting space for duplicate entity ids
				HashSet<string> entityIds = new HashSet<string>();

				// Loop through matched data fields
				foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(formula))
				{
					// Convert to ids
					string entityId = Utilities.ConvertAliasToId(pageInfo, Utilities.GetEntityName(match.Value));
					if (!entityIds.Contains(entityId))
						entityIds.Add(entityId);
				}

				// Return list
				return entityIds.ToList();
			}
		}
	}

	/// <summary>
	/// A SingleChoice, singleselect dynamic filter
	/// </summary>
	public class ReportSingleChoiceDynamicFilter : ReportDynamicFilter
	{
		public override wrFilterType FilterType
		{
			get { return wrFilterType.SingleChoice; }
		}

		public override wrFilterOperator FilterOperator
		{
			get { return wrFilterOperator.EqualTo; }
		}

		internal static ReportSingleChoiceDynamicFilter LoadSpecific(DataRow dr)
		{
			return new ReportSingleChoiceDynamicFilter();
		}
	}

	/// <summary>
	/// A MultiChoice, multiselect dynamic filter
	/// </summary>
	public class ReportMultiChoiceDynamicFilter : ReportDynamicFilter
	{
		public override wrFilterType FilterType
		{
			get { return wrFilterType.MultiChoice; }
		}

		public override wrFilterOperator FilterOperator
		{
			get { return wrFilterOperator.OneOf; }
		}

		internal static ReportMultiChoiceDynamicFilter LoadSpecific(DataRow dr)
		{
			return new ReportMultiChoiceDynamicFilter();
		}
	}

	/// <summary>
	/// A RangeSlider dynamic filter
	/// </summary>
	public class ReportRangeSliderDynamicFilter : ReportDynamicFilter
	{
		public override wrFilterType FilterType
		{
			get { return wrFilterType.RangeSlider; }
		}

		public override wrFilterOperator FilterOperator
		{
			get { return wrFilterOperator.Between; }
		}

		internal static ReportRangeSliderDynamicFilter LoadSpecific(DataRow dr)
		{
			return new ReportRangeSliderDynamicFilter();
		}
	}
}
