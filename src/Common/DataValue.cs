using System;
using System.Text.RegularExpressions;
using System.Data.Odbc;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Globalization;
using System.Data.SqlClient;
using System.Collections.Generic;


namespace QuaneVo.Api.Common
{
	public class DataValue
	{
		private const string JavascriptDateObjectFormat = "MMM dd yyyy HH:mm:ss";

		/// <summary>Parameter data types, as Constants.DataType codes.</summary>
		public const int STRING = Constants.DataType.Character;
		/// <summary>Date parameter.</summary>
		public const int DATE = Constants.DataType.Date;
		/// <summary>Integer parameter.</summary>
		public const int INTEGER = Constants.DataType.Integer;
		/// <summary>Decimal parameter.</summary>
		public const int DECIMAL = Constants.DataType.Decimal;
		/// <summary>Boolean parameter.</summary>
		public const int BOOLEAN = Constants.DataType.Boolean;

		/// <summary>
		/// The data types of cell formats, as Constants.DataType codes.
		/// </summary>
		public static class DataValueType
		{
			/// <summary>Text.</summary>
			public const int String = Constants.DataType.Character;
			/// <summary>Number.</summary>
			public const int Float = Constants.DataType.Float;
			/// <summary>Date.</summary>
			public const int DateType = Constants.DataType.Date;
			/// <summary>Date and time.</summary>
			public const int DateTimeType = Constants.DataType.DateTimeType;
			/// <summary>Time.</summary>
			public const int TimeType = Constants.DataType.Time;
		}

		private int dataType = -1;
		private PageInfo pageInfo;
		private bool isValueError;
		private string dataValue;
		private Reports.Filter filter;

		public DataValue(PageInfo pageInfo, int dataType)
		{
			this.pageInfo = pageInfo;
			this.DataType = dataType;
		}

		public DataValue(PageInfo pageInfo, Reports.Filter filter)
		{
			this.pageInfo = pageInfo;
			this.filter = filter;
		}

		private int DataType
		{
			get
			{
				if(this.dataType < 0 && filter != null)
				{
					this.dataType = this.filter.DataType;
				}
				return this.dataType;
			}

			set { this.dataType = value; }
		}

		public string GetBooleanDisplayValue()
		{
			if(this.DataType != Constants.DataType.Boolean)
			{
				return this.FormattedDataValue;
			}
			else if(this.Value == "1")
			{
				return pageInfo.LanguageDict.GetInfo("True").Html;
			}
			else
			{
				return pageInfo.LanguageDict.GetInfo("False").Html;
			}
		}

		public bool AddMaxTime;

		private DateTime today = DateTime.MinValue;

		public Reports.Filter GetFilter()
		{
			return filter;
		}

		public string Value
		{
			get { return this.dataValue; }
			set { this.dataValue = value; }
		}

		public bool IsValueError
		{
			get { return this.isValueError; }
		}

		public string FormattedDataValue
		{
			get { return this.GetFormattedValue(this.Value); }
			set { this.SetValue(value, true); }
		}

		public void SetUIValue(string value)
		{
			this.SetValue(value, false);
		}

		private void SetValue(string value, bool isFormatted)
		{
			if(value == "")
			{
				this.dataValue = "";
				return;
			}

			if(this.IsParameterName(value))
			{
				this.dataValue = value;
				return;
			}

			isValueError = false;

			if(Utilities.IsNumberDataType(this.DataType))
			{

				if(Decimal.TryParse(value,
					System.Globalization.NumberStyles.Any,
					pageInfo.CultureInfo, out Decimal convertedValue))
				{
					this.dataValue = convertedValue.ToString();
				}
				else
				{
					if(value.StartsWith("="))
					{
						this.dataValue = value;
					}
					else
					{
						this.dataValue = "";
					}
				}
			}
			else if(this.IsDateTimeFormat)
			{
				if(value.StartsWith("="))
				{
					this.dataValue = value;
					return;
				}

				try
				{
					string formatString = Constants.DateTimeFormat.SqlDateTimeString;

					if(!pageInfo.DataValueCache.isDatePatternInitialized)
					{
						pageInfo.DataValueCache.strShortDatePattern = Regex.Replace(pageInfo.CultureInfo.DateTimeFormat.ShortDatePattern, "([\\/\\:])", "'$1'");
						pageInfo.DataValueCache.strFullDateTimePattern = Regex.Replace(pageInfo.CultureInfo.DateTimeFormat.FullDateTimePattern, "([\\/\\:])", "'$1'");
						pageInfo.DataValueCache.strShortTimePattern = Regex.Replace(pageInfo.CultureInfo.DateTimeFormat.ShortTimePattern, "([\\/\\:])", "'$1'");
						pageInfo.DataValueCache.isDatePatternInitialized = true;
					}

					Regex regSlash = new Regex("([\\/\\:])");
					switch(this.DataType)
					{
						case Constants.DataType.Date:
						{
							if(isFormatted)
								formatString = pageInfo.DataValueCache.strShortDatePattern;

							this.dataValue = ParseDateTime(formatString, value).ToString("yyyy-MM-dd");
							break;
						}

						case Constants.DataType.DateTimeType:
						{
							if(isFormatted)
								formatString = pageInfo.DataValueCache.strFullDateTimePattern;

							this.dataValue = ParseDateTime(formatString, value).ToString(Constants.DateTimeFormat.SqlDateTimeString);

							break;
						}

						case Constants.DataType.Time:
						{
							if(isFormatted)
								formatString = pageInfo.DataValueCache.strShortTimePattern;

							this.dataValue = ParseDateTime(formatString, value).ToString("HH:mm:ss.fff");
							break;
						}
					}
				}
				catch(Exception)
				{
					this.isValueError = true;
					this.dataValue = "";
					return;
				}
			}
			else
			{
				this.dataValue = value;
			}
		}

		public string GetUIValue(ValueType valueType)
		{
			switch(valueType)
			{
				case ValueType.UIDesignValue:
					return this.GetJavascriptValue(this.dataValue);
				case ValueType.UIExecuteFormattedValue:
					return this.GetFormattedValue(this.GetActualValue());

				default:
					throw new Exception("DataValue.GetUIValue: Invalid valueType: " + valueType.ToString());
			}
		}

		private string GetJavascriptValue(string value)
		{
			if(!this.IsDateTimeFormat || this.Value.StartsWith("="))
			{
				return value;
			}

			if(this.IsParameterName(value))
			{
				return value;
			}

			try
			{
				// Javascript object maxlength supports MMM parameter for month
				DateTime valueTime = DateTime.Parse(value);
				return valueTime.ToString(JavascriptDateObjectFormat, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch
			{
				return "";
			}
		}

		public string GetCultureInvariantValue(string value)
		{
			if(!this.IsDateTimeFormat || this.Value.StartsWith("="))
			{
				return value;
			}

			if(this.IsParameterName(value))
			{
				return value;
			}
			// Try to match for short date pattern first.
			else if(DateTime.TryParseExact(value, pageInfo.CultureInfo.DateTimeFormat.ShortDatePattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime))
			{
				return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			}
			else if(DateTime.TryParse(value, out dateTime))
			{
				return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			}
			else
			{
				return "";
			}
		}

		public bool IsParameterName(string value)
		{
			return value != null && value.EndsWith("@") && ParameterCollection.BasicParameter.IsMatch(value);
		}

		public string DisplayValue
		{
			get { return "'" + this.GetFormattedValue(this.GetActualValue()) + "'"; }
		}

		public string CalculatedFormattedValue { get { return this.GetFormattedValue(this.GetActualValue());} }
		public string StoredValue(bool evaluate)
		{
			if (!evaluate)
			{
				if(dataValue.StartsWith("=") || IsParameterName(dataValue))
				{
					return dataValue;
				}
			}
			return GetSqlDataValue(Constants.DateTimeFormat.SqlDateTimeString);
		}

		public string GetSqlDataValue(string sqlDateFormat, Data.DbConnect dbConnect = null, bool isInMemory = false)
		{
			// Always get the values in non-Formatted/java script format
			string value = GetActualValue(Constants.DateTimeFormat.SqlDateTimeString);

			string dateTimeFormat = Constants.DateTimeFormat.SqlDateTimeString;
			switch(this.DataType)
			{
				case Constants.DataType.Date:
				{
					dateTimeFormat = Constants.DateTimeFormat.SqlDateString;
					break;
				}

				case Constants.DataType.DateTimeType:
				{
					dateTimeFormat = Constants.DateTimeFormat.SqlDateTimeString;
					break;
				}

				case Constants.DataType.Time:
				{
					dateTimeFormat = Constants.DateTimeFormat.SqlTimeString;
					break;
				}
			}

			if(string.IsNullOrEmpty(value))
			{
				return "";
			}

			// don't reformat so that the soft nulls remain
			if(value == Constants.ValueSubstitute.NullDisplayed)
			{
				return value;
			}

			string result;
			switch(this.DataType)
			{
				case Constants.DataType.Date:
				{
					try
					{
						DataValue dv = new DataValue(pageInfo, Constants.DataType.Date);
						dv.Value = value;
						DateTime dateTimeValue = dv.ParseDateTime(dateTimeFormat, value);
						if (AddMaxTime)
						{
							dateTimeValue = new DateTime(dateTimeValue.Year, dateTimeValue.Month, dateTimeValue.Day, 23, 59, 59, 997);
						}

						if(dbConnect != null)
						{
							result = dbConnect.GetDateValue(dateTimeValue.ToString(sqlDateFormat), isInMemory);
						}
						else
						{
							result = dateTimeValue.ToString(sqlDateFormat);
						}
					}
					catch (Exception ex)
					{
						throw GetSqlDataValueException(ex);
					}
					break;
				}
				case Constants.DataType.DateTimeType:
				case Constants.DataType.Time:
				{
					try
					{
						string stringResult = "";
						DataValue dv = new DataValue(pageInfo, Constants.DataType.Date);
						dv.Value = value;
						stringResult = dv.ParseDateTime(dateTimeFormat, value).ToString(sqlDateFormat);

						if(dbConnect != null)
						{
							result = dbConnect.GetDateValue(stringResult, isInMemory);
						}
						else
						{
							result = stringResult;
						}
					}
					catch(Exception ex)
					{
						throw GetSqlDataValueException(ex);
					}
					break;
				}

				case Constants.DataType.Integer:
				case Constants.DataType.Long:
				case Constants.DataType.Double:
				case Constants.DataType.Money:
				{
					if(Constants.DataType.IsNumeric(this.DataType))
					{
						// Handles wizard formulas
						if(ParameterCollection.SingleParamRegex.Match(value).Success)
							return value;

						try
						{
							decimal.Parse(value);
						}
						catch(Exception)
						{
							// it may be a float or decimal based on locale so try with the regional setup.
							try
							{
								// so just to handle a case like expect million throw an exception
								decimal.Parse(value, pageInfo.CultureInfo);
							}
							catch(Exception ex)
							{
								logger?.Error($"Invalid Decimal Value: {value}", ex);
								throw GetSqlDataValueException(ex);
							}
						}
					}
					return value;
				}
				case Constants.DataType.Boolean:
				{
					string booleanCheckValue = value.ToUpper();
					if(booleanCheckValue == "T" || booleanCheckValue == "TRUE" ||
						booleanCheckValue == "1" || booleanCheckValue == "YES" || booleanCheckValue == "Y")
					{
						return "1";
					}
					else
					{
						return "0";
					}
				}

				default:
				{
					return value;
				}
			}
			return result;
		}

		private Exception GetSqlDataValueException(Exception ex)
		{
			if(!PageInfo.IsSchedulerService)
			{
				return new WrInvalidValue();
			}
			return ex;
		}

		public string GetFormattedValue(string value)
		{
			return GetFormattedValue(value, pageInfo.CultureInfo);
		}

		public string GetFormattedValue(object value, CultureInfo cultureInfo)
		{
			switch(this.DataType)
			{
				case Constants.DataType.Integer:
				case Constants.DataType.Long:
				case Constants.DataType.Double:
				case Constants.DataType.Money:
				{
					string strValue;
					try
					{

						double doubleValue = Convert.ToDouble(value);
						decimal decimalPoint = (decimal)doubleValue - (Int64)doubleValue;

						int decCount = decimalPoint == 0 ? 0 : Math.Abs(decimalPoint).ToString().Length - 2;

						NumberFormatInfo numberInfo = (NumberFormatInfo)cultureInfo.NumberFormat.Clone();

						numberInfo.NumberDecimalDigits = decCount;
						// Always format as float, not as double since we don't show all the double precision.  Also, this is necessary
						// to not show the results in scientific notation.

						strValue = doubleValue.ToString("F", numberInfo);
					}
					catch
					{
						strValue = value.ToString();
					}
					return strValue;
				}

				case Constants.DataType.Date:
				{
					return GetDateTimeValue(value, cultureInfo.DateTimeFormat.ShortDatePattern);
				}

				case Constants.DataType.DateTimeType:
				{
					return GetDateTimeValue(value, cultureInfo.DateTimeFormat.FullDateTimePattern);
				}
				
				case Constants.DataType.Time:
				{
					return GetDateTimeValue(value, cultureInfo.DateTimeFormat.ShortTimePattern);
				}

				default:
				{
					return value.ToString();
				}
			}
		}

		private string GetDateTimeValue(object value, string dateTimePattern)
		{
			string dataValue = value.ToString();
			try
			{
				if (dataValue.StartsWith("=") || IsParameterName(dataValue))
				{
					return dataValue;
				}

				DateTime parsedDateTime = DateTime.Parse(dataValue);
				return parsedDateTime.ToString(dateTimePattern, CultureInfo.InvariantCulture);
			}
			catch
			{
				return dataValue;
			}
		}

		private string GetActualValue()
		{
			return GetActualValue(DataValue.JavascriptDateObjectFormat);
		}

		public string GetActualValue(string dateFormat, bool alwaysUseDateFormat = false)
		{
			if(this.dataValue.StartsWith("="))
			{
				UdfFunction udf = this.pageInfo.SetupData.Functions.GetItem(this.dataValue.Substring(1, dataValue.Length - 3));
				if(udf != null)
				{
					object UdfResult = udf.EvaluateFunction(udf.FilterReturnType);
					string valueFormattedString = (UdfResult is DateTime?) ? ((DateTime)UdfResult).ToString(dateFormat) : UdfResult.ToString();
					if((this.DataType == Common.Constants.DataType.Date || this.DataType == Common.Constants.DataType.DateTimeType))
					{
						if(DateTime.TryParse(valueFormattedString, out DateTime dateTimeValue))
						{
							return dateTimeValue.ToString(dateFormat);
						}
					}
					return valueFormattedString;
				}

				Reports.CellFormula cellFormula = QuaneVo.Api.Reports.CellFormula.CreateFormula(this.pageInfo, this.dataValue,
					Reports.CellVariableCollectionFilter.Parameter);
				if(!cellFormula.HasSyntaxError)
				{
					string valueFormattedString = cellFormula.Evaluate(null, convertNullToBlank: true).ToString();
					if(DateTime.TryParse(valueFormattedString, out DateTime dateTimeValue))
					{
						return dateTimeValue.ToString(dateFormat);
					}
					return valueFormattedString;
				}
			}
			string value = this.pageInfo.SetupData.Parameters.SetValues(this.dataValue, false, dateFormat);
			if (alwaysUseDateFormat)
			{
				if (this.DataType == Common.Constants.DataType.Date || this.DataType == Common.Constants.DataType.DateTimeType)
				{
					if (DateTime.TryParse(value, out DateTime tempValue))
					{
						// Always deliver the date in the requested format
						value = tempValue.ToString(dateFormat);
					}
				}
			}
			return value;
		}

		private DateTime Today
		{
			get
			{
				if(this.today == DateTime.MinValue)
				{
					DateTime dt = Utilities.ConvertToClientDateTime(pageInfo, DateTime.Now);
					this.today = new DateTime(dt.Year, dt.Month, dt.Day);
				}
				return this.today;
			}
		}

		private int CurQuarter
		{
			get { return (this.Today.Month - 1) / 3; }
		}

		private bool IsDateTimeFormat
		{
			get
			{
				return Utilities.IsDateTimeDataType(DataType);
			}
		}

		public int Compare(PageInfo pageInfo, string value1, string value2)
		{
			return DataValue.Compare(pageInfo, this.dataType, value1, value2);
		}

		public static int Compare(int compareDataType, object value1, object value2)
		{
			if(value1 == null || value2 == null)
			{
				if(value1 == value2)
					return 0;
				else
					return value1 == null ? -1 : 1;
			}
			switch(compareDataType)
			{
				case Constants.DataType.Date:
					{
						DateTime dt = (DateTime)value1;
						return dt.Date.CompareTo(((DateTime)value2).Date);
					}
				case Constants.DataType.DateTimeType:
					{
						DateTime dt = (DateTime)value1;
						return dt.CompareTo((DateTime)value2);
					}
				case Constants.DataType.Time:
					{
						return ((TimeSpan)value1).CompareTo((TimeSpan)value2);
					}
				case Constants.DataType.Integer:
					{
						if(value1 is Int64)
							return ((Int64)value1).CompareTo((Int64)value2);
						else if(value1 is Int16)
							return ((Int16)value1).CompareTo((Int16)value2);
						else
							return ((int)value1).CompareTo((int)value2);
					}
				case Constants.DataType.Double:
					{
						if(value1 is float)
							return ((float)value1).CompareTo((float)value2);
						else
							return ((double)value1).CompareTo((double)value2);
					}
				case Constants.DataType.Money:
					{
						return ((decimal)value1).CompareTo((decimal)value2);
					}
				case Constants.DataType.Boolean:
					{
						return ((bool)value1).CompareTo((bool)value2);
					}
				case Constants.DataType.Float:
					{
						if(value1 is float)
							return ((float)value1).CompareTo((float)value2);
						else
							return ((double)value1).CompareTo((double)value2);
					}

				default:
					{
						return string.Compare((string)value1, (string)value2);
					}
			}
		}

		public static object GetCompareValue(int dbDataType, int compareDataType, object value)
		{
			switch(compareDataType)
			{
				case Constants.DataType.Date:
					{
						if(value == null)
							value = DateTime.MinValue;
						if(dbDataType != Constants.DataType.Date)
							value = Convert.ToDateTime(value);
						value = ((DateTime)value).Date;
						break;
					}
				case Constants.DataType.DateTimeType:
					{
						if(value == null)
							value = DateTime.MinValue;
						if(dbDataType != Constants.DataType.Date)
							value = Convert.ToDateTime(value);
						break;
					}
				case Constants.DataType.Time:
					{
						if(value == null)
							value = DateTime.MinValue;
						if(dbDataType != Constants.DataType.Date)
							value = Convert.ToDateTime(value);
						value = ((DateTime)value).TimeOfDay;
						break;
					}
				case Constants.DataType.Integer:
					{
						if(dbDataType != Constants.DataType.Integer)
							value = Convert.ToInt32(value);
						break;
					}
				case Constants.DataType.Double:
					{
						// Decimal columns share the Double type code but arrive as decimal values.
						if(dbDataType != Constants.DataType.Double || value is decimal)
							value = Convert.ToDouble(value);
						break;
					}
				case Constants.DataType.Money:
					{
						if(dbDataType != Constants.DataType.Money)
							value = Convert.ToDecimal(value);
						break;
					}
				case Constants.DataType.Boolean:
					{
						if(dbDataType != Constants.DataType.Boolean)
							value = Convert.ToBoolean(value);
						break;
					}
			}

			return value;
		}

		public static int Compare(PageInfo pageInfo, int dataType, string value1, string value2, bool descending = false)
		{
			switch(dataType)
			{
				case Constants.DataType.Date:
				case Constants.DataType.DateTimeType:
				case Constants.DataType.Time:
				{
					if(string.IsNullOrEmpty(value1))
					{
						value1 = DateTime.MinValue.ToString(pageInfo.SetupData.General.DateTimeFormat, pageInfo.CultureInfo);
					}

					if(string.IsNullOrEmpty(value2))
					{
						value2 = DateTime.MinValue.ToString(pageInfo.SetupData.General.DateTimeFormat, pageInfo.CultureInfo);
					}

					return (descending ? -1 : 1) * DateTime.ParseExact(value1, Constants.DateTimeFormat.SqlDateTimeString, pageInfo.CultureInfo).CompareTo(
						DateTime.ParseExact(value2, Constants.DateTimeFormat.SqlDateTimeString, pageInfo.CultureInfo));

				}
				case Constants.DataType.Integer:
				{
					int iValue1 = Int32.Parse(value1, pageInfo.CultureInfo);
					int iValue2 = Int32.Parse(value2, pageInfo.CultureInfo);

					if(iValue1 > iValue2)
						return 1;
					else if(iValue1 < iValue2)
						return -1;
					else
						return 0;
				}

				case Constants.DataType.Long:
				case Constants.DataType.Double:
				case Constants.DataType.Money:
				{
					decimal dValue1 = decimal.Parse(value1, pageInfo.CultureInfo);
					decimal dValue2 = decimal.Parse(value2, pageInfo.CultureInfo);

					if(dValue1 > dValue2)
						return 1;
					else if(dValue1 < dValue2)
						return -1;
					else
						return 0;
				}

				case Constants.DataType.Boolean:
				{
					bool bValue1 = bool.Parse(value1);
					bool bValue2 = bool.Parse(value2);

					if(bValue1 && !bValue2)
						return 1;
					else if(!bValue1 && bValue2)
						return -1;
					else
						return 0;
				}

				default:
				{
					return string.Compare(value1, value2);
				}
			}
		}

		public static string GetFormattedValue(int dataType, object value, CultureInfo cultureInfo)
		{
			DataValue dataValue = new DataValue(null, dataType);
			return dataValue.GetFormattedValue(value == null ? null : value, cultureInfo);
		}

		public static (int, bool) TestGetNumber(int minDigits, int maxDigits, string testString, int startPos)
		{
			int num = getNumber(minDigits, maxDigits, testString, ref startPos, out bool res);
			return (num, res);
		}

		private static int getNumber(int minDigits, int maxDigits, string value, ref int valuePos, out bool failedToMatch)
		{
			if(value.Length < valuePos + minDigits)
			{
				failedToMatch = true;
				return -1;
			}

			int maxPos = Math.Min(valuePos + maxDigits, value.Length);
			int i;
			for (i = valuePos; i < maxPos; i++)
			{
				char ch = value[i];
				if(ch < '0' || ch > '9')
				{
					break;
				}
			}
			if(i < valuePos + minDigits)
			{
				failedToMatch = true;
				return -1;
			}
			failedToMatch = false;
			string str = value.Substring(valuePos, i - valuePos);
			valuePos += str.Length;
			return Convert.ToInt32(str);
		}

		private static string repeatChar(char c, int times)
		{
			string res = "";
			for(; res.Length < times; res += c)
			{
			}
			return res;
		}

		private static int lookAhead(string value, char formatChar, int maxRepeats, string format, ref int valuePos, ref int formatPos)
		{
			int repeats;
			for (repeats = 0; formatPos < format.Length && format[formatPos] == formatChar; formatPos++, repeats++)
			{
			}
			if(repeats > maxRepeats)
			{
				throw new Exception($"Unrecognized format specifier:  {repeatChar(formatChar, repeats)}");
			}
			else
			{
				return repeats;
			}
		}

		private static int matchName(List<string> names, string value, ref int valuePos)
		{
			int i;
			for (i = 0; i < names.Count; i++)
			{
				if(value.Substring(valuePos, names[i].Length).ToLower() == names[i].ToLower())
				{
					break;
				}
			}
			if(i == names.Count)
			{
				throw new Exception($"Invalid day name at position :  {valuePos}");
			}
			valuePos += names[i].Length;
			return i;
		}

		public DateTime ParseDateTime(string format, string value)
		{
			int formatPos = 0;
			int valuePos = 0;
			int repeats = 0;
			bool isPm = false;
			bool twentyFour = false;
			bool hasHour = false;
			bool hasMinute = false;
			bool failedToMatch = false;
			int resDay = 1;
			int resMonth = 1;
			int resYear = 1;
			int resHour = 0;
			int resMin = 0;
			int resSec = 0;
			int resMil = 0;
			if(pageInfo.LanguageDict == null)
			{
				pageInfo.LanguageDict = new LanguageDictionary(pageInfo.SetupData.General.LanguageFile, pageInfo.SetupData.RawData.configPath);
			}
			while(formatPos < format.Length && !failedToMatch)
			{
				char cur = format[formatPos];
				switch(cur)
				{
					// yyyy-MM-dd HH:mm:ss.fff
					case 'd':
					{
						repeats = lookAhead(value, cur, 4, format, ref valuePos, ref formatPos);
						if(repeats < 3)
						{
							resDay = getNumber(1, 2, value, ref valuePos, out failedToMatch);
						}
						else
						{
							List<string> names = new List<string>();
							for (int i = 1; i <= 7; i++) {
								names.Add((repeats == 3) ? pageInfo.LanguageDict.GetInfo($"CalendarShortDayOfWeek{i}").Html : pageInfo.LanguageDict.GetInfo($"CalendarDayOfWeek{i}").Html);
							}
							matchName(names, value, ref valuePos);
						}
						break;
					}
					case 'M':
					{
						repeats = lookAhead(value, cur, 4, format, ref valuePos, ref formatPos);
						if(repeats < 3)
						{
							resMonth = getNumber(1, 2, value, ref valuePos, out failedToMatch);
						}
						else
						{
							List<string> names = new List<string>();
							for (int i = 1; i <= 12; i++)
							{
								names.Add((repeats == 3) ? pageInfo.LanguageDict.GetInfo($"CalendarShortMonth{i}").Html : pageInfo.LanguageDict.GetInfo($"CalendarMonth{i}").Html);
							}
							resMonth = matchName(names, value, ref valuePos) + 1;
						}
						break;
					}
					case 'y':
					{
						int year = getNumber(2, 5, value, ref valuePos, out failedToMatch);
						if(!failedToMatch)
						{
							repeats = lookAhead(value, cur, 5, format, ref valuePos, ref formatPos);
							if(year < 100)
							{
								int curYear = DateTime.Today.Year;
								resYear = year + (int)(Math.Floor(curYear / 100.0) * 100 - (year > (curYear % 100) + 30 ? 100 : 0));
							}
							else
							{
								resYear = year;
							}

						}
						break;
					}
					case 'H':
					{
						twentyFour = true;
						repeats = lookAhead(value, cur, 2, format, ref valuePos, ref formatPos);
						resHour = getNumber(1, 2, value, ref valuePos, out failedToMatch);
						if(!failedToMatch)
						{
							hasHour = true;
						}
						break;
					}
					case 'h':
					{
						repeats = lookAhead(value, cur, 2, format, ref valuePos, ref formatPos);
						resHour = getNumber(1, 2, value, ref valuePos, out failedToMatch);
						if(!failedToMatch)
						{
							hasHour = true;
						}
						break;
					}
					case 'm':
					{
						repeats = lookAhead(value, cur, 2, format, ref valuePos, ref formatPos);
						resMin = getNumber(repeats, 2, value, ref valuePos, out failedToMatch);
						if(!failedToMatch)
						{
							hasMinute = true;
						}
						break;
					}
					case 's':
					{
						repeats = lookAhead(value, cur, 2, format, ref valuePos, ref formatPos);
						resSec = getNumber(repeats, 2, value, ref valuePos, out failedToMatch);
						break;
					}

					case 'F':
					case 'f':
					{
						repeats = lookAhead(value, cur, 7, format, ref valuePos, ref formatPos);
						if(cur == 'f')
						{
							resMil = getNumber(repeats, repeats, value, ref valuePos, out failedToMatch);
						}
						else
						{
							resMil = getNumber(1, repeats, value, ref valuePos, out failedToMatch);
						}
						break;
					}

					case 't':
					{
						repeats = lookAhead(value, cur, 2, format, ref valuePos, ref formatPos);
						string strCode = value.Substring(valuePos, repeats).ToLower();
						if(strCode == "pm".Substring(0, repeats))
						{
							isPm = true;
						}
						else if(strCode != "am".Substring(0, repeats))
						{
							failedToMatch = true;
							break;
						}
						valuePos++;
						break;
					}
					case '"':
					case '\'':
					{
						formatPos++;
						while(format[formatPos] != cur)
						{
							if(formatPos >= format.Length || valuePos >= value.Length)
							{
								failedToMatch = true;
								break;
							}
							if(format[formatPos] != value[valuePos])
							{
								failedToMatch = true;
								break;
							}
							++formatPos;
							++valuePos;
						}
						formatPos++;
						break;
					}
					default:
					{
						if(value[valuePos] != format[formatPos])
						{
							failedToMatch = true;
						}
						else
						{
							valuePos++;
							formatPos++;
						}
						break;
					}
				}
			}
			if(failedToMatch)
			{
				DateTime failedDT = DateTime.MinValue;
				if(!DateTime.TryParse(value, out failedDT) && (!hasHour || !hasMinute))
				{
					return DateTime.MinValue;
				}
				return failedDT;
			}
			if(!twentyFour)
			{
				if(isPm && resHour < 12)
				{
					resHour += 12;
				}
				else if(!isPm && resHour == 12)
				{
					resHour = 0;
				}
			}

			DateTime res;
			try
			{
				res = new DateTime(resYear, resMonth, resDay, resHour, resMin, resSec, resMil);
			}
			catch(Exception)
			{
				res = DateTime.MinValue;
			}
			return res;
		}

		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

		public enum ValueType
		{
			Value,
			FormattedValue,
			UIDesignValue,
			UIExecuteFormattedValue,
			ExecuteValue
		}
	}
}
