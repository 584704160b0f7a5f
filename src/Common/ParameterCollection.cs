using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using QuaneVo.Api.Reports;
using Cache = System.Web.Caching.Cache;

namespace QuaneVo.Api.Common
{
	/// <summary>
	/// Represents a collection of Parameter objects.
	/// </summary>
	public class ParameterCollection : ConfigCollection<Parameter>
	{
		public static Regex ParamRegex = new Regex(@"(?<=@)[^@]+(?=@)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// This matches a string that is exactly one placeholder and captures the name.
		/// </summary>
		public static Regex SingleParamRegex = new Regex(@"^@(?<name>[^@]+)@$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		public static Regex BasicParameter = new Regex(@"@[^@]+@$", RegexOptions.Compiled);
		private static Logger logger = Log.GetLogger("Lanvalin Logger");
		public object FusionChartModifyLock = new object();
		public object GoogleMapModifyLock = new object();
		protected PageInfo pageInfo
		{
			get
			{
				// PageInfo is resolved on each access rather than held by the collection.
				return PageInfoCache.GetPageInfo(true);
			}
		}

		/// <summary>
		/// Initializes a new instance of the ParameterCollection class.
		/// </summary>
		/// <param name="pageInfo">The associated PageInfo object.</param>
		[Obsolete("PageInfo parameter is no longer required")]
		public ParameterCollection(PageInfo pageInfo) : this()
		{
		}

		public ParameterCollection() : base(true)
		{
			// Clear re-adds pageNumber, so a new collection always holds that parameter.
			Clear();
		}

		/// <summary>
		/// Initializes a new instance of the ParameterCollection class
		/// that will be initialized with data from the given Data Table.
		/// </summary>
		/// <param name="pageInfo">The associated PageInfo object.</param>
		/// <param name="dt">The Data Table to initialize the collection.</param>
		public ParameterCollection(PageInfo pageInfo, DataTable dt, bool isStatic = false) : this()
		{
			LoadData(pageInfo, dt, isStatic);
		}

		/// <summary>
		/// Initializes a new instance of the ParameterCollection class
		/// with data from a saved Data Set.
		/// </summary>
		/// <param name="pageInfo">The associated PageInfo object.</param>
		/// <param name="ds">A Data Set object containing data for *this*</param>
		public void LoadData(PageInfo pageInfo, DataSet ds, bool isStatic = false)
		{
			LoadData(pageInfo, ds.Tables["parameter"], isStatic);
		}

		/// <summary>
		/// Initializes a new instance of the ParameterCollection class from
		/// a previously saved Data Table.
		/// </summary>
		/// <param name="pageInfo">The associated PageInfo object.</param>
		/// <param name="dt">A Data Table object containing data for *this*</param>
		public void LoadData(PageInfo pageInfo, DataTable dt, bool isStatic = false)
		{
			// This resets the collection to pageNumber only before loading.
			Clear();
			IsStatic = isStatic;
			if (dt != null)
			{
				// The table must belong to a DataSet, because its sibling dropdown table is looked
				// up through it.
				var dropdownTable = dt.DataSet.Tables["parameter_dropdown"];
				if (dropdownTable != null)
				{
					// These calls make sure the columns exist, so the reads below find them.
					Utilities.VerifyColumnName(dropdownTable, "db_name");
					Utilities.VerifyColumnName(dropdownTable, "sql_stmt");
					Utilities.VerifyColumnName(dropdownTable, "datasource_id");
					Utilities.VerifyColumnName(dropdownTable, "object_type");
					Utilities.VerifyColumnName(dropdownTable, "schema_access_type");
					Utilities.VerifyColumnName(dropdownTable, "schema");
					Utilities.VerifyColumnName(dropdownTable, "value_field");
					Utilities.VerifyColumnName(dropdownTable, "display_value_field");
					Utilities.VerifyColumnName(dropdownTable, "display_data_type");
					Utilities.VerifyColumnName(dropdownTable, "display_value");
				}

				foreach (DataRow row in dt.Rows)
				{
					var p = new Parameter() { IsStatic = isStatic };

					// details
					p.Id = row["id"].ToString();
					try
					{
						// Id was assigned just above, so the self-reference check sees the right
						// name. A failing value is logged, and the parameter is still added
						// without it.
						p.Value = row["value"].ToString();
					}
					catch (Exception ex)
					{
						logger.Error("Exception", ex);
					}
					try { p.IsHidden = Convert.ToBoolean(row["hidden"]); }
					catch { }
					try { p.DataTypeStr = row["data_type"].ToString(); }
					catch { }
					try { p.PromptText = row["prompt_text"].ToString(); }
					catch { }

					// load dropdown stuff here
					var ddRows = row.GetChildRows("parameter_parameter_dropdown");

					if (ddRows.Length > 0)
					{
						// Only the first dropdown child row is used.
						var ddRow = ddRows[0];
						// Empty cells hold DBNull rather than null, so the string checks pass. ToString
						// on DBNull gives "".
						p.DropdownDataSourceId = ddRow["datasource_id"] != null && ddRow["datasource_id"] != DBNull.Value ? Int32.Parse(ddRow["datasource_id"].ToString()) : -1;
						p.DropdownDbName = ddRow["db_name"] != null ? ddRow["db_name"].ToString() : null;
						p.DropdownSqlStmt = ddRow["sql_stmt"] != null ? ddRow["sql_stmt"].ToString() : null;
						p.DropdownObjectType = ddRow["object_type"] != null ? ddRow["object_type"].ToString() : null;
						p.DropdownSchemaName = ddRow["schema"] != null ? ddRow["schema"].ToString() : null;
						p.DropdownValueField = ddRow["value_field"] != null ? ddRow["value_field"].ToString() : null;
						p.DropdownDisplayValueField = ddRow["display_value_field"] != null ? ddRow["display_value_field"].ToString() : null;
						p.DisplayDataTypeStr = ddRow["display_data_type"] != null ? ddRow["display_data_type"].ToString() : null;
						try
						{
							p.StoredProcParams = ddRow["sp_params"].ToString();
						}
						catch { }
						try
						{
							p.DisplayValue = ddRow["display_value"].ToString();
						}
						catch { }
					}

					// The first row with a given id wins, and later duplicates are dropped.
					if (GetObjectById(p.Id, true) == null)
					{
						Add(p);
					}
				}
			}

			// add parent configuration parameters
			if (pageInfo.SetupData.ParentConfig?.Parameters is ParameterCollection parentParams)
			{
				foreach (var p in parentParams)
				{
					// Parent parameters fill only ids not already loaded. The copies are marked
					// IsFromParent so that SaveData skips them.
					if (GetObjectById(p.Id, true) == null)
					{
						Add(new Parameter(p)
						{
							IsFromParent = true
						});
					}
				}
			}
			// add the session level parameters
			if (this.GetItem("companyId", true) == null) { Add(new Parameter("companyId", string.Empty, false, false)); }
			// Session parameters are guaranteed to exist, with empty values when nothing was
			// loaded.
			if (this.GetItem("userId", true) == null) { Add(new Parameter("userId", string.Empty, false, false)); }
			if (this.GetItem("userEmail", true) == null) { Add(new Parameter("userEmail", string.Empty, false, false)); }
		}

		/// <summary>
        /// Clears out the collection of parameters.
        /// </summary>
		public override void Clear()
		{
			base.Clear();
			// pageNumber is internal and starts at "1".
			Add(new Parameter("pageNumber", "1", true, false));
		}

		/// <summary>
		/// Gets a specific Parameter object from the collection
		/// with the given parameter ID.  This will return null if the
		/// parameter is not found.
		/// </summary>
		public Parameter GetItem(string paramId, bool checkReportLevel = true)
		{
			string newParamId = paramId;
			// A trailing suffix is stripped, matched case-insensitively. "region.value" drops 6
			// characters to give "region", and "region.displayValue" drops 13.
			string[] arr = paramId.Split('.');
			if (arr.Length > 1) {
				switch (arr[arr.Length - 1].ToLower()) {
					case "value":
						newParamId = paramId.Substring(0, paramId.Length - 6);
						break;
					case "displayvalue":
						newParamId = paramId.Substring(0, paramId.Length - 13);
						break;
				}
			}
			switch (newParamId)
			{
				// Report names are synthesized on each call and never stored in the collection.
				case "reportName":
					return new Parameter(newParamId, pageInfo.ReportObjectFactory.Active.BaseName, false, false);
				case "reportFullName":
					return new Parameter(newParamId, pageInfo.ReportObjectFactory.Active.Name, false, false);
			}
			Parameter param = null;
            // Lookup order is: the executing report's parameters, then ExtraLookup, then this
            // collection, then the active report's Parameters.
            if (pageInfo.ReportObjectFactory.Active is Report report)
			{
				// check at run time for report level params
				param = report.ExecParameters.RetrieveParameter(newParamId);
			}

			if (param == null && ExtraLookup != null)
			{
				param = ExtraLookup.RetrieveParameter(newParamId);
			}

			return param ?? RetrieveParameter(newParamId, checkReportLevel);
		}

		public ParameterCollection ExtraLookup { get; set; }

		protected Parameter RetrieveParameter(string paramId, bool checkReportLevel = false)
		{
			foreach (var p in this)
			{
				if (p.Id == paramId)
				{
					return p;
				}
			}

			return checkReportLevel ? RetrieveReportLevelParameter(paramId) : null;
		}

		private Parameter RetrieveReportLevelParameter(string paramId)
		{
			// only check for run-time Report params if the active report is "live"
			if (pageInfo.ReportObjectFactory.Active is Report report)
			{
				foreach (var p in report.Parameters)
				{
					if (p.Id == paramId)
					{
						return p;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Gets the Parameter object with the given Id.
		/// </summary>
		/// <param name="parameterId">The Id of the Parameter object.</param>
		public Parameter GetParameter(string parameterId, bool checkReportLevel = true)
		{
			return GetItem(parameterId, checkReportLevel);
		}

		/// <summary>
		/// Gets the internal value of the Parameter object with the given Id.
		/// </summary>
		/// <param name="parameterId">The Id of the Parameter object.</param>
		public string GetValue(string parameterId)
		{
			Parameter param = GetParameter(parameterId, true);
			if (param != null)
			{
				return param.Value;
			}
			return "";
		}

		/// <summary>
		/// Creates a new empty Parameter and returns it.
		/// </summary>
		[Obsolete("This method is no longer valid.  Please use the new NewParameter(string id) override instead.", true)]
		public Parameter NewParameter()
		{
			Parameter param = new Parameter();
			Add(param);
			return param;
		}

		public Parameter NewParameter(string Id)
		{
			Parameter param = new Parameter();
			param.Id = Id;
			Add(param);
			return param;
		}

		/// <summary>
		/// Sets all internal parameters of the text and returns it.
		/// </summary>
		/// <param name="text">The input string to have its internal parameters set.</param>
		public string SetInternalValues(string text)
		{
			foreach (Match m in GetParamMatches(text))
			{
				Parameter param = GetParameter(m.Value);
				if (param != null && param.IsInternal)
				{
					// Replace substitutes every occurrence at once, so later matches for the same
					// id find nothing left to replace.
					text = text.Replace("@" + m.Value + "@", param.Value);
				}
			}
			return text;
		}

		/// <summary>
		/// Sets all non-internal parameters of the given text and returns it.
		/// </summary>
		/// <param name="text">The input string to have its parameters set.</param>
		/// <param name="setHidden">If true, this will also set all hidden parameters.</param>
		public string SetValues(string text, bool setHidden)
		{
			foreach (Match m in GetParamMatches(text))
			{
				Parameter param = GetParameter(m.Value);
				// Because && binds tighter than ||, hidden parameters are skipped only when
				// setHidden is false.
				if (param == null || param.IsInternal || param.IsHidden && !setHidden)
				{
					continue;
				}
				var arr = m.Value.Split('.');
				if (arr.Length > 1)
				{
					switch (arr[arr.Length - 1].ToLower())
					{
						case "value":
							text = text.Replace("@" + m.Value + "@", param.Value);
							break;
						case "displayvalue":
							text = text.Replace("@" + m.Value + "@", param.DisplayValue);
							break;
						default:
							// An unknown suffix replaces the whole text with the localized error
							// message, not just the placeholder.
							text = pageInfo.LanguageDict.GetInfo("FormulaSyntaxErrorParmInvalid", false).Html;
							break;
					}
				}
				else
				{
					text = text.Replace("@" + m.Value + "@", param.Value);
				}
			}
			return text;
		}

		/// <summary>
		/// Sets all non-internal parameters of the given text and returns it.
		/// </summary>
		/// <param name="text">The input string to have its parameters set.</param>
		/// <param name="setHidden">If true, this will also set all hidden parameters.</param>
		/// <param name="dateFormat">The date format to set the string in.</param>
		public string SetValues(string text, bool setHidden, string dateFormat)
		{
			foreach (Match m in GetParamMatches(text))
			{
				Parameter param = GetParameter(m.Value);
				if (param == null || param.IsInternal || param.IsHidden && !setHidden)
				{
					continue;
				}
				var arr = m.Value.Split('.');
				if (arr.Length > 1)
				{
					switch (arr[arr.Length - 1].ToLower())
					{
						case "value":
							text = text.Replace("@" + m.Value + "@", param.GetValue(dateFormat));
							break;
						case "displayvalue":
							text = text.Replace("@" + m.Value + "@", param.GetDisplayValue(dateFormat));
							break;
						default:
							text = pageInfo.LanguageDict.GetInfo("FormulaSyntaxErrorParmInvalid", false).Html;
							break;
					}
				}
				else
				{
					text = text.Replace("@" + m.Value + "@", param.GetValue(dateFormat));
				}
			}
			return text;
		}

		/// <summary>
		/// Returns all embedded parameter IDs within the given text.
		/// </summary>
		/// <param name="text">The input string to have its embedded parameters checked.</param>
		public string[] GetEmbeddedParameterIds(string text)
		{
			var retList = new List<String>();
			foreach (Match m in GetParamMatches(text))
			{
				if (GetParameter(m.Value) == null)
				{
					continue;
				}
				// The matched text is added as written, so it may carry a suffix such as ".value".
				retList.Add(m.Value);
			}
			return retList.ToArray();
		}

		/// <summary>
		/// Returns all internal parameter IDs within the given text.
		/// </summary>
		/// <param name="text">The input string to have its internal parameters checked.</param>
		public string[] GetInternalParams(string text)
		{
			var retList = new List<String>();
			foreach (Match m in GetParamMatches(text))
			{
				Parameter param = GetParameter(m.Value);
				if (param == null || !param.IsInternal)
				{
					continue;
				}
				// Unlike GetEmbeddedParameterIds, this adds the resolved Id without any suffix.
				retList.Add(param.Id);
			}
			return retList.ToArray();
		}

		/// <summary>
		/// A convenience method to get all non-hidden parameter names in a string array.
		/// </summary>
		/// <param name="sort">If the data should be sorted first by parameter ID</param>
		public string[] GetNonHiddenParameterIds(bool sort = false)
		{
			var retList = new List<String>();
			foreach (Parameter p in this)
			{
				if (p.IsInternal || p.IsHidden)
				{
					continue;
				}
				retList.Add(p.Id);
			}
			if (sort)
			{
				retList.Sort();
			}
					
			return retList.ToArray();
		}

		/// <summary>
		/// A convenience method to get all splitable parameter references.
		/// </summary>
		private MatchCollection GetParamMatches(string text)
		{
			return ParamRegex.Matches(text);
		}

		/// <summary>
		/// Returns true if the given text contains any internal parameters.
		/// </summary>
		/// <param name="text">The input string to search against.</param>
		public bool HasInternalParams(string text)
		{
			return GetInternalParams(text).Length > 0;
		}

		/// <summary>
		/// A convenience method to obtain the value of the "CompanyId" parameter.
		/// </summary>
		public string CompanyId
		{
			get
			{
				Parameter param = GetParameter("companyId", true);
				return param == null ? "" : param.Value;
			}
		}

		/// <summary>
		/// A convenience method to obtain the value of the "UserId" parameter.
		/// </summary>
		public string UserId
		{
			get
			{
				Parameter param = GetParameter("userId", true);
				return param == null ? "" : param.Value;
			}
		}

		#region Report Paging Support

		public void IncrementPageNumber(int increment = 1)
		{
			// only inc the page number if we are on an actual page number and not a named page
			if (Int32.TryParse(this.PageNumberStr, out var pageNumber))
			{
				this.PageNumberStr = (pageNumber + increment).ToString();
			}
		}

		/// <summary>
		/// A convenience method to set and return the "pageNumber" parameter.
		/// </summary>
		public int PageNumber
		{
			get
			{
				Parameter param = GetParameter("pageNumber", true);
				// This throws when pageNumber holds a named page rather than a number.
				return Int32.Parse(param.Value);
			}
			set
			{
				Parameter param = GetParameter("pageNumber", true);
				param.Value = value.ToString();
				param.DisplayValue = value.ToString();	
			}
		}

		public string PageNumberStr
		{
			get
			{
				Parameter param = GetParameter("pageNumber", true);
				return param.Value;
			}
			set
			{
				Parameter param = GetParameter("pageNumber", true);
				param.Value = value;
				param.DisplayValue = value;
			}
		}

		#endregion

		/// <summary>
		/// Writes all parameters of this collection that are not hidden or embedded
		/// in the report.
		/// </summary>
		/// <param name="ds">The Data Set to be written to.</param>
		public void SaveData(DataSet ds)
		{
			DataTable dataTable = ds.Tables["parameter"];
			DataTable dataTable2 = ds.Tables["parameter_dropdown"];
			// Rows are written from SetupData's parameters, sorted by id for a stable order, not
			// from this instance.
			foreach (var parameter in pageInfo.SetupData.Parameters.GetListSortedById())
			{
				// Internal and inherited parameters are not persisted.
				if (parameter.IsInternal || parameter.IsFromParent)
				{
					continue;
				}
				DataRow newRow = dataTable.NewRow();
				dataTable.Rows.Add(newRow);
				newRow["id"] = parameter.Id;
				newRow["value"] = parameter.SaveValue;
				newRow["hidden"] = parameter.IsHidden;
				newRow["data_type"] = parameter.DataTypeStr;
				newRow["prompt_text"] = parameter.PromptText;
				// save dropdown stuff here
				if (parameter.HasDropdownData)
				{
					DataRow ddRow = dataTable2.NewRow();
					dataTable2.Rows.Add(ddRow);
					ddRow["datasource_id"] = parameter.DropdownDataSourceId;
					ddRow["db_name"] = parameter.DropdownDbName;
					ddRow["sql_stmt"] = parameter.DropdownSqlStmt;
					ddRow["object_type"] = parameter.DropdownObjectType;
					ddRow["schema"] = (string.IsNullOrWhiteSpace(parameter.DropdownSchemaName) ? null : parameter.DropdownSchemaName);
					ddRow["value_field"] = parameter.DropdownValueField;
					ddRow["display_value_field"] = parameter.DropdownDisplayValueField;
					ddRow["display_data_type"] = parameter.DisplayDataTypeStr;
					ddRow["display_value"] = parameter.HasDisplayValue ? parameter.DisplayValue : null;
					ddRow["sp_params"] = parameter.StoredProcParams;
					// Linking to the parent row lets LoadData find it through the
					// parameter_parameter_dropdown relation.
					ddRow.SetParentRow(newRow);
				}
			}
		}

		/// <summary>
		/// Copies the non-internally used parameters over to this collection.
		/// </summary>
		/// <param name="parameters">The parameter collection to copy.</param>
		public void Copy(ParameterCollection parameters)
		{
			// Clear re-adds pageNumber, and internal source parameters are skipped, so the local
			// page number is kept.
			Clear();

			foreach (Parameter toCopy in parameters)
			{
				if (toCopy.IsInternal)
				{
					continue;
				}
				Add(new Parameter(toCopy));
			}
		}

		public void CopyValues(ParameterCollection parameters)
		{
			foreach (Parameter toCopy in this)
			{
				if (toCopy.IsInternal)
				{
					continue;
				}
				// Only the source collection's own items are searched, not report-level or extra
				// lookups.
				var param = parameters.RetrieveParameter(toCopy.Id);
				if (param != null)
				{ // copy the values over
					toCopy.Value = param.Value;
					toCopy.DisplayValue = param.DisplayValue;
				}
			}
		}

		#region Add Overrides

		public void Add(string paramId, string paramValue, string displayValue = null)
		{
			// GetItem may return a report-level or ExtraLookup parameter, which is then updated in
			// place instead of being added here.
			Parameter param = GetItem(paramId);
			if (param == null)
			{
				Add(new Parameter(paramId, paramValue, false, false, displayValue));
			}
			else
			{
				param.Value = paramValue;
				// A null displayValue clears any existing display value.
				param.DisplayValue = displayValue;
			}
		}

		public List<Parameter> GetListSortedById()
		{
			List<Parameter> parameters = ToList();
			parameters.Sort(delegate (Parameter x, Parameter y)
			{
				return x.Id.CompareTo(y.Id);
			});
			return parameters;
		}

		public void AddOrUpdateDisplay(Parameter param)
		{
			var oldParam = GetParameter(param.Id);
			if (oldParam == null)
			{
				Add(param);
			}
			else
			{
				// The incoming Value becomes both the value formulas read and the display value.
				oldParam.Value = param.Value;
				oldParam.DisplayValue = param.Value;
			}
		}

		/// <summary>
		/// A convenience method to add parameters that have conflicts in the collection.
		/// </summary>
		public void AddOrReplace(Parameter param)
		{
			var oldParam = GetParameter(param.Id);
			if (oldParam != null)
			{
				Remove(oldParam);
			}
			Add(param);
		}

		/// <summary>
		/// A convenience method to add a whole collection of data into this
		/// </summary>
		public void AddRange(ParameterCollection collection)
		{
			foreach (var p in collection)
			{
				AddOrReplace(p);
			}
		}

		#endregion

        public bool AddOrUpdateVisible(string id, string value, string promptText, string type)
        {
            var param = GetParameter(id);
            if (param != null)
            {
                if (param.IsHidden)
                {
                    // Hidden parameters are never overwritten here, and the caller gets false.
                    return false;
                }
				// set the value
                param.Value = value;
            }
            else
            {
                Add(id, value);
                // The parameter is fetched again because Add(string, ...) does not return the
                // parameter it creates.
                param = GetParameter(id);
            }

            param.DataTypeStr = type;
            param.PromptText = promptText;
            return true;
        }
	}
}
