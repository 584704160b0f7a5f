using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Common
{
	/// <summary>
	/// Represents data about a report parameter.
	/// </summary>
	public class Parameter : ConfigObj
	{
		private string id;
		private string value;
		private string displayValue;
		private int dataType = -1;
		private int displayDataType = -1;
		private Nullable<Boolean> prompt;
		private bool isHidden = true;
		private string promptText = "";
		private bool isEnabled = true;
		private bool isInternal;
		private bool isFromParent;
		private string dropdownSqlStmt = "";
		private int dropdownDataSourceId = -1;
		private string dropdownDbName;
		private string dropdownSchemaName;
		private string dropdownObjectType = "table";
		private string dropdownValueField;
		private string dropdownDisplayValueField;
		private string storedProcParams;

        public List<string> DependencyList = new List<string>();

        /// <summary>
        /// The Parameter object represents data about a singular Report Parameter.
        /// </summary>
        public Parameter()
		{
		}

		/// <summary>
		/// Constructs a new Parameter object with the given parameter data.
		/// </summary>
		/// <param name="id">The internal name of the parameter.</param>
		/// <param name="value">The internal value of the parameter.</param>
		/// <param name="isInternal">If the parameter is internal (read-only)</param>
		/// <param name="isHidden">If the parameter is hidden from the report</param>
		/// <param name="displayValue">The display value of the parameter.</param>
		public Parameter(string id, string value, bool isInternal = false, bool isHidden = false, string displayValue = null)
		{
			// The check uses the incoming id because the field is not assigned yet. A value
			// containing "@id@" would expand into itself during placeholder substitution.
			if (IsSelfReferenced(value, id))
			{
				throw new Exception("A parameter cannot reference itself");
			}

			this.id = id;
			this.value = value;
			this.displayValue = displayValue;
			this.isInternal = isInternal;
			this.isHidden = isHidden;
		}

		/// <summary>
		/// Constructs a new Parameter object
		/// </summary>
		/// <param name="dataType"></param>
		/// <param name="value"></param>
		/// <param name="Id"></param>
		public Parameter(int dataType, string value, string Id)
		{
			// This rejects a value that embeds "@Id@" before anything is stored.
			if (IsSelfReferenced(value, Id))
			{
				throw new Exception("A parameter cannot reference itself");
			}

			this.id = Id;
			this.dataType = dataType;
			// Setting this through the property makes the display type equal the data type. While
			// the field is -1, DisplayDataType would fall back to DataType anyway.
			this.DisplayDataType = dataType;
			this.value = value;
		}

		public static string ParamEntityName
		{
			get
			{
				// Every read returns a new name made of the fixed prefix and a fresh GUID. Callers
				// that need the same name twice must keep the first result.
				var guid = System.Guid.NewGuid();
				return "wrParameterDropdownEntity" + guid.ToString();
			}
		}

		/// <summary>
		/// Creates a new Parameter object as a copy of the given parameter.
		/// </summary>
		/// <param name="param">The parameter to copy from.</param>
		public Parameter(Parameter param)
		{
			// The nullable prompt override and DependencyList are not copied. The copy's Prompt is
			// therefore derived from the internal flag, the hidden flag and the prompt text.
			// IsFromParent is copied as is; the loader sets it afterwards for inherited copies.
			if (IsSelfReferenced(param.value, param.id))
			{
				throw new Exception("A parameter cannot reference itself");
			}
			
			id = param.id;
			value = param.value;
			displayValue = param.displayValue;
			dataType = param.dataType;
			displayDataType = param.displayDataType;
			isHidden = param.isHidden;
			promptText = param.promptText;
			isInternal = param.isInternal;
			isEnabled = param.isEnabled;
			storedProcParams = param.storedProcParams;
			isFromParent = param.isFromParent;
			dropdownDbName = param.dropdownDbName;
			dropdownSchemaName = param.dropdownSchemaName;
			dropdownSqlStmt = param.dropdownSqlStmt;
			dropdownDataSourceId = param.dropdownDataSourceId;
			dropdownObjectType = param.dropdownObjectType;
			dropdownValueField = param.dropdownValueField;
			dropdownDisplayValueField = param.dropdownDisplayValueField;
			storedProcParams = param.storedProcParams;
		}

		[Obsolete("PageInfo is no longer required")]
		public Parameter(PageInfo pageInfo) 
		{
		}

		[Obsolete("PageInfo is no longer required")]
		public Parameter(PageInfo pageInfo, string id, string value, bool isInternal, bool isHidden, string displayValue = null) : this(id, value, isInternal, isHidden, displayValue)
		{
		}

		[Obsolete("PageInfo is no longer required")]
		public Parameter(PageInfo pageInfo, int dataType, string value, string Id) : this(dataType, value, Id)
		{

		}

		[Obsolete("PageInfo is no longer required")]
		public Parameter(PageInfo pageInfo, Parameter param) : this(param)
		{
		}

		#region Identity

		public override string ObjectIdentity
		{
			get
			{
				// The collection identifies items by this id.
				return this.id;
			}
		}

		/// <summary>
		/// Gets or sets the parameter's internal name.
		/// This value cannot be null.
		/// </summary>
		public string Id
		{
			get
			{
				return this.id;
			}
			set
			{
				if (this.id != value)
				{
					// The old identity is captured before the assignment so the delegate receives
					// the previous key.
					var orig = ObjectIdentity;
					this.id = value;
					IdentityChangeDelegate?.Invoke(this, orig);
					// no longer from parent if id changed
					isFromParent = false;
				}
			}
		}

		public string StoredProcParams
		{
			get
			{
				return storedProcParams;
			}
			set
			{
				if (storedProcParams != value)
				{
					storedProcParams = value;
					// no longer from parent if value changed
					isFromParent = false;
				}
			}
		}

        #region Sorting

        /// <summary>
        /// Only direct dependencies are considered. A parameter whose DependencyList holds p sorts
        /// after p. Pairs with no link compare as equal.
        /// </summary>
        public int CompareTo(Parameter p)
        {
            if (DependencyList.IndexOf(p.Id) != -1)
            {
                return 1;
            }
            if (p.DependencyList.IndexOf(this.Id) != -1)
            {
                return -1;
            }
            return 0;
        }

        #endregion

        #endregion

        /// <summary>
        /// Gets or sets the parameter's internal value.
        /// If no value is set, the internal value is returned.
        /// </summary>
        public string Value
		{
			get
			{
				// A stored null stays null rather than being formatted.
				if (value == null)
				{
					return null;
				}
				else
				{
					// Non-null values are normalized through DataValue, with dates rendered as
					// yyyy-MM-dd.
					return GetValue("yyyy-MM-dd");
				}
			}
			set
			{
				// The check uses the current id. Id must therefore be assigned before Value for
				// the check to see the right name.
				if (IsSelfReferenced(value))
				{
					throw new Exception("A parameter cannot reference itself");
				}

				// Assigning an equal value leaves IsFromParent untouched, so re-applying an
				// inherited value does not detach it.
				if (this.value != value)
				{
					this.value = value;
					// no longer from parent if value changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// The display value of the parameter.
		/// </summary>
		public string DisplayValue
		{
			get
			{
				if(displayValue == null)
				{
					// With no display value set, a boolean shows localized True text for a stored
					// "1" and localized False text for anything else.
					if (this.DataType == DataValue.BOOLEAN)
					{
						pageInfo.LoadLanguageDict();
						return Value == "1" ? pageInfo.LanguageDict.GetInfo("True", false).Html : pageInfo.LanguageDict.GetInfo("False", false).Html;
					}
					return Value;
				}
				else
				{
					return GetDisplayValue("yyyy-MM-dd");
				}
			}
			set
			{
				if (this.displayValue != value)
				{
					this.displayValue = value;
					// no longer from parent if displayValue changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// The saved display value of the parameter. This will return null if the display value is not set.
		/// </summary>
		public string SaveDisplayValue
		{
			get { return this.displayValue; }
		}

		/// <summary>
		/// If a display value is set for this parameter.
		/// </summary>
		public bool HasDisplayValue
		{
			get { return this.displayValue != null; }
		}

		#region GetValue, GetDisplayValue

		/// <summary>
		/// Gets the value of the parameter in the specified date format.
		/// </summary>
		/// <param name="dateFormat">The date format to return the value in.</param>
		public string GetValue(string dateFormat)
		{
			DataValue dataValue = new DataValue(this.pageInfo, this.DataType) { Value = this.value };
			return dataValue.GetActualValue(dateFormat, true);
		}

		/// <summary>
		/// Gets the display value of the parameter in the specified date format.
		/// </summary>
		/// <param name="dateFormat">The date format to return the value in.</param>
		public string GetDisplayValue(string dateFormat)
		{
			// exceptional case for the display value of a date
			if (DataType == DataValue.DATE && displayValue == value)
			{
				// we allow date display values to be set as a specifier such as "startOfQuarter"
				// in this case we simply return the specifier to allow the UI to format it appropriately
				return UIValue;
			}
			// This formats the stored display value, not Value.
			DataValue dataValue = new DataValue(pageInfo, DataType) { Value = displayValue };
			return dataValue.GetActualValue(dateFormat, true);
		}

		#endregion

		/// <summary>
		/// An internal use property
		/// </summary>
		public string SaveValue
		{
			get
			{
				return value;
			}
		}

		/// <summary>
		/// Gets or sets if the parameter prompt appears on the Prompts panel at the
		/// report level.
		/// </summary>
		public bool Prompt
		{
			get
			{
				// An explicit setting wins. Otherwise the parameter prompts only when it is
				// neither internal nor hidden and has non-empty prompt text.
				if (prompt.HasValue)
				{
					return prompt.Value;
				}
				else
				{
					return (!isInternal && !isHidden && !String.IsNullOrEmpty(PromptText));
				}
			}
			set { prompt = value; }
		}

		#region Casting

		/// <summary>
		/// Returns the internal value casted into its system data type.
		/// </summary>
		public object CastValue
		{
			get
			{
				try
				{
					// The normalized value is written back to the field, so reading CastValue can
					// change what SaveValue returns.
					this.value = this.Value;
					// The text "{null}", in any letter case, casts to null.
					if (String.Equals(this.value, "{null}", StringComparison.OrdinalIgnoreCase))
					{
						return null;
					}
					// An empty value casts to null for every type except string, where "" is
					// returned.
					if (this.DataType != DataValue.STRING && String.IsNullOrEmpty(this.value))
					{
						return null;
					}

					switch (this.DataType)
					{
						case DataValue.STRING:
							return this.value;
						case DataValue.DATE:
							// The Parse calls below use the current culture.
							return DateTime.Parse(this.Value);
						case DataValue.INTEGER:
							return int.Parse(this.Value);
						case DataValue.DECIMAL:
							// Decimal parameters come back as float, not decimal.
							return float.Parse(this.Value);
						case DataValue.BOOLEAN:
							// A stored "1" or "0" is true or false, as DisplayValue reads it; other
							// text goes to bool.Parse, which accepts only "true" or "false".
							return this.value == "1" || (this.value != "0" && bool.Parse(this.value));
						default:
							return this.Value;
					}
				}
				catch (Exception e)
				{
					// Only the inner message is kept; the original exception type and stack are
					// not carried over.
					throw new Exception("Error in Parameter.CastValue; Unable to cast data type.\n\n" + e.Message);
				}
			}
		}

		#endregion

		/// <summary>
		/// Gets or sets if the parameter is hidden from the report.
		/// </summary>
		public bool IsHidden
		{
			get { return this.isHidden; }
			set
			{
				if (this.isHidden != value)
				{
					this.isHidden = value;
					// no longer from parent if isHidden changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets if the parameter is enabled in the report.
		/// </summary>
		public bool IsEnabled
		{
			get { return isEnabled; }
			set
			{
				if (isEnabled != value)
				{
					isEnabled = value;
					// no longer from parent if isEnabled changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets if the parameter has been set from a parent report.
		/// This parameter will not be saved to the database and should only be manipulated within the session.
		/// </summary>
		public bool IsFromParent
		{
			get { return this.isFromParent; }
			set { this.isFromParent = value; }
		}

		/// <summary>
		/// A read-only property which indicates if this parameter has been specified at the report level.
		/// </summary>
		public bool IsReportLevelParameter
		{
			// This is true only once Prompt has been set explicitly.
			get { return this.prompt.HasValue; }
		}

		/// <summary>
		/// Gets or sets the display text of the parameter in the prompts panel.
		/// </summary>
		public string PromptText
		{
			get { return this.promptText; }
			set
			{
				if (this.promptText != value)
				{
					this.promptText = value;
					// no longer from parent if promptText changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets the data type of the parameter as a string.
		/// The data type can be one of the following: String, Date, Integer, Decimal, or Boolean.
		/// </summary>
		public string DataTypeStr
		{
			get
			{
				switch (this.DataType)
				{
					case DataValue.STRING:
						return "string";
					case DataValue.DATE:
						return "date";
					case DataValue.INTEGER:
						return "integer";
					case DataValue.DECIMAL:
						return "decimal";
					case DataValue.BOOLEAN:
						return "boolean";
					default:
						// Unrecognized type codes, including the initial -1, read as "string".
						return "string";
				}
			}
			set
			{
				// Names are matched case-insensitively, and unknown names become string. A null
				// value throws on ToLower.
				switch (value.ToLower())
				{
					case "string":
						this.DataType = DataValue.STRING;
						break;
					case "date":
						this.DataType = DataValue.DATE;
						break;
					case "integer":
						this.DataType = DataValue.INTEGER;
						break;
					case "decimal":
						this.DataType = DataValue.DECIMAL;
						break;
					case "boolean":
						this.DataType = DataValue.BOOLEAN;
						break;
					default:
						this.DataType = DataValue.STRING;
						break;
				}
			}
		}

		/// <summary>
		/// Gets or sets the actual data type of the parameter.
		/// Data types map to DataValue data types. They can be any one of the following:
		/// <list type="bullet">
		/// <item><term>DataValue.String</term></item>
		/// <item><term>DataValue.Boolean</term></item>
		/// <item><term>DataValue.Date</term></item>
		/// <item><term>DataValue.DateTime</term></item>
		/// <item><term>DataValue.Decimal</term></item>
		/// <item><term>DataValue.Currency</term></item>
		/// <item><term>DataValue.Integer</term></item>
		/// <item><term>DataValue.File</term></item>
		/// <item><term>DataValue.Null</term></item>
		/// <item><term>DataValue.ToBeAnalyzed</term></item>
		/// </list>
		/// </summary>
		public int DataType
		{
			get { return this.dataType; }
			set
			{
				if (this.dataType != value)
				{
					this.dataType = value;
					// no longer from parent if Datatype changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets the display data type of the parameter as a string.
		/// The display data type can be one of the following: String, Date, Integer, Decimal, or Boolean.
		/// </summary>
		public string DisplayDataTypeStr
		{
			get
			{
				switch (this.DisplayDataType)
				{
					case DataValue.STRING:
						return "string";
					case DataValue.DATE:
						return "date";
					case DataValue.INTEGER:
						return "integer";
					case DataValue.DECIMAL:
						return "decimal";
					case DataValue.BOOLEAN:
						return "boolean";
					default:
						return "string";
				}
			}
			set
			{
				switch (value.ToLower())
				{
					case "string":
						this.DisplayDataType = DataValue.STRING;
						break;
					case "date":
						this.DisplayDataType = DataValue.DATE;
						break;
					case "integer":
						this.DisplayDataType = DataValue.INTEGER;
						break;
					case "decimal":
						this.DisplayDataType = DataValue.DECIMAL;
						break;
					case "boolean":
						this.DisplayDataType = DataValue.BOOLEAN;
						break;
					default:
						this.DisplayDataType = DataValue.STRING;
						break;
				}
			}
		}

		/// <summary>
		/// Gets or sets the actual display data type of the parameter.
		/// Data types map to DataValue data types. They can be any one of the following:
		/// <list type="bullet">
		/// <item><term>DataValue.String</term></item>
		/// <item><term>DataValue.Boolean</term></item>
		/// <item><term>DataValue.Date</term></item>
		/// <item><term>DataValue.DateTime</term></item>
		/// <item><term>DataValue.Decimal</term></item>
		/// <item><term>DataValue.Currency</term></item>
		/// <item><term>DataValue.Integer</term></item>
		/// <item><term>DataValue.File</term></item>
		/// <item><term>DataValue.Null</term></item>
		/// <item><term>DataValue.ToBeAnalyzed</term></item>
		/// </list>
		/// </summary>
		public int DisplayDataType
		{
			// A value of -1 means unset, and the display type then follows DataType.
			get { return (this.displayDataType == -1) ? this.dataType : this.displayDataType; }
			set
			{
				if (this.displayDataType != value)
				{
					this.displayDataType = value;
					// no longer from parent if Datatype changed
					this.IsFromParent = false;
				}
			}
		}

		public string UIValue
		{
			get
			{
				// The value is built from the formatted Value, so a null value flows into
				// DataValue.
				DataValue dataValue = new DataValue(this.pageInfo, this.DataType) { Value = this.Value };
				return dataValue.GetUIValue(DataValue.ValueType.UIExecuteFormattedValue);
			}
			set
			{
				DataValue dataValue = new DataValue(this.pageInfo, this.DataType);
				dataValue.SetUIValue(value);
				// Assigning through Value applies the self-reference check and the IsFromParent
				// rule.
				this.Value = dataValue.StoredValue(true);
				// no longer from parent if UI Value changed
				this.IsFromParent = false;
			}
		}

		/// <summary>
		/// Gets or sets the culture-invariant string value of this parameter.
		/// For example, the extended format value of an integer parameter would be "45 Units"
		/// whereas the culture invariant form of the same parameter would be "45".
		/// </summary>
		public string CultureInvariantValue
		{
			get
			{
				DataValue dataValue = new DataValue(this.pageInfo, this.DataType) { Value = this.Value };
				return dataValue.GetCultureInvariantValue(this.Value);
			}
			set
			{
				DataValue dataValue = new DataValue(this.pageInfo, this.DataType);
				dataValue.SetUIValue(value);
				this.Value = dataValue.StoredValue(true);
				// no longer from parent if UI Value changed
				this.IsFromParent = false;
			}
		}

		/// <summary>
		/// Gets or sets the culture-invariant string value of this parameter or formula.
		/// For example, the extended format value of an integer parameter would be "45 Units"
		/// whereas the culture invariant form of the same parameter would be "45".
		/// </summary>
		public string CultureInvariantValueOrFormula
		{
			get
			{
				// Values starting with "=" are formulas and are returned raw, without culture
				// conversion.
				if (!String.IsNullOrEmpty(value) && value.StartsWith("="))
				{
					return value;
				}

				DataValue dataValue = new DataValue(this.pageInfo, this.DataType) { Value = Value };
				return dataValue.GetCultureInvariantValue(this.Value);
			}
			set
			{
				DataValue dataValue = new DataValue(this.pageInfo, this.DataType);
				dataValue.SetUIValue(value);
				this.Value = dataValue.StoredValue(true);
				// no longer from parent if UI Value changed
				this.IsFromParent = false;
			}
		}

		/// <summary>
		/// A read-only property that fetches if the parameter is internally used.
		/// </summary>
		public bool IsInternal
		{
			get { return isInternal; }
		}

		/// <summary>
		/// Gets or sets the name of the OLAP connection to use when loading dropdown data.
		/// </summary>
		public string DropdownDbName
		{
			get
			{
				return this.dropdownDbName;
			}
			set
			{
				if (this.dropdownDbName != value)
				{
					this.dropdownDbName = value;
					// no longer from parent if dropdownDbName changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets the schema name to use when loading dropdown data
		/// </summary>
		public string DropdownSchemaName
		{
			get
			{
				return this.dropdownSchemaName;
			}
			set
			{
				if (this.dropdownSchemaName != value)
				{
					this.dropdownSchemaName = value;
					// no longer from parent if dropdownSchemaName changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets the SQL string to use when loading dropdown data
		/// </summary>
		public string DropdownSqlStmt
		{
			get
			{
				return this.dropdownSqlStmt;
			}
			set
			{
				if (this.dropdownSqlStmt != value)
				{
					this.dropdownSqlStmt = value;
					// no longer from parent if dropdownSqlStmt changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets the data source id of the datasource to use when loading dropdown data.
		/// </summary>
		public int DropdownDataSourceId
		{
			get
			{
				return this.dropdownDataSourceId;
			}
			set
			{
				if (this.dropdownDataSourceId != value)
				{
					this.dropdownDataSourceId = value;
					// no longer from parent if dropdownDataSourceId changed
					this.IsFromParent = false;
				}
			}
		}


		/// <summary>
		/// Gets or sets the object type of the dropdown data.
		/// </summary>
		public string DropdownObjectType
		{
			get
			{
				return this.dropdownObjectType;
			}
			set
			{
				// Null or empty input becomes "table", and input is stored lower-case. Unlike the
				// other setters, this one clears IsFromParent even when the value is unchanged.
				this.dropdownObjectType = String.IsNullOrEmpty(value) ? "table" : value.ToLower();
				// no longer from parent if dropdownObjectType set
				this.IsFromParent = false;
			}
		}

		/// <summary>
		/// Gets or sets the value field mapping 
		/// </summary>
		public string DropdownValueField
		{
			get
			{
				return this.dropdownValueField;
			}
			set
			{
				if (this.dropdownValueField != value)
				{
					this.dropdownValueField = value;
					// no longer from parent if dropdownValueField changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// Gets or sets the display value field mapping 
		/// </summary>
		public string DropdownDisplayValueField
		{
			get
			{
				return this.dropdownDisplayValueField;
			}
			set
			{
				if (this.dropdownDisplayValueField != value)
				{
					this.dropdownDisplayValueField = value;
					// no longer from parent if dropdownDisplayValueField changed
					this.IsFromParent = false;
				}
			}
		}

		/// <summary>
		/// A read-only property to assert if this parameter has an online dataset attached to it.
		/// </summary>
		public bool HasDropdownData
		{
			// A dropdown counts as present only when the db name is non-blank. SaveData decides
			// whether to write the dropdown row on this alone.
			get { return !String.IsNullOrWhiteSpace(this.dropdownDbName); }
		}

		#region Matching

		/// <summary>
		/// Internal helper function to check if a self reference exists in a parameter or not
		/// </summary>
		private bool IsSelfReferenced(string value, string id = null)
		{
			// Placeholders have the form "@id@". For example, id "region" rejects the value "x
			// @region@ y".
			var paramName = "@" + (id ?? this.id) + "@";
			if (value != null && value.Contains(paramName))
			{
				return true;
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Formats a string detailing the current parameter
		/// </summary>
		public override string ToString()
		{
			return String.Format("Parameter Id:{0} IsFromParent:{1} Value:{2}", this.id, this.IsFromParent, this.value);
		}
	}
}
