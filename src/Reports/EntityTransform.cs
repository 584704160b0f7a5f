using System;
using System.Web;
using System.Data;
using System.Text;
using QuaneVo.Api.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// Summary description for Transform.
	/// </summary>
	public class EntityTransform
	{
        private PageInfo pageInfo => PageInfoCache.GetPageInfo(true);
        private string entityName;
		private string columnName;
		private string valueName;
		private string dataTypeName;
	    private NonTransformColumnCollection nonTransformColumnCollection = new NonTransformColumnCollection();

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <remarks>
        /// This class constructor used to have a first
        /// parameter of type PageInfo, but it is unnecessary. This
        /// constructor is an overload that forces a compiler error if
        /// pageInfo is not omitted, effectively deprecating this constructor.
        /// </remarks>
        [Obsolete("PageInfo parameter is no longer required")]
        public EntityTransform(PageInfo pageInfo, string entityName, string columnName, string valueName) : this(entityName, columnName, valueName) { }

        /// <summary>
        /// Class constructor
        /// </summary>
        public EntityTransform(string entityName, string columnName, string valueName)
		{
			this.EntityName = entityName;
			this.ColumnName = columnName;
			this.ValueName = valueName;
		}

		/// <summary>
		/// Gets or sets the EntityName
		/// </summary>
		public string EntityName
		{
			get
			{
				return entityName;
			}
			set
			{
				entityName = value;
			}
		}

		/// <summary>
		/// Gets or sets the ColumnName
		/// </summary>
		public string ColumnName
		{
			get
			{
				return columnName;
			}
			set
			{
				// Empty strings are stored as null, so the getters never return "".
				columnName = (value == "" || value == null) ? null : value;
			}
		}

		/// <summary>
		/// Gets or sets the ValueName
		/// </summary>
		public string ValueName
		{
			get
			{
				return valueName;
			}
			set
			{
				valueName = (value == "" || value == null) ? null : value;
			}
		}

		/// <summary>
		/// Gets or sets the DataTypeName
		/// </summary>
		public string DataTypeName
		{
			get
			{
				return dataTypeName;
			}
			set
			{
				dataTypeName = (value == "" || value == null) ? null : value;
			}
		}

		/// <summary>
		/// Gets the FullColumnName
		/// </summary>
		public string FullColumnName
		{
			get
			{
				// A null ColumnName gives "Entity." with a trailing dot.
				return EntityName + "." + ColumnName;
			}
		}

		/// <summary>
		/// Gets the FullValueName
		/// </summary>
		public string FullValueName
		{
			get
			{
				return EntityName + "." + ValueName;
			}
		}

		/// <summary>
		/// Gets the DataType
		/// </summary>
		public string GetDataType(DataRow dr)
		{
			// A null DataTypeName means type code 0 is used; otherwise the row value must convert
			// to an int, or this throws.
			return EntityColumn.GetDataType((DataTypeName != null) ? Convert.ToInt32(dr[DataTypeName]) : 0);
		}

	    public NonTransformColumnCollection NonTransformColumns
	    {
	        get { return nonTransformColumnCollection; }
	    }

	    public EntityTransform Clone()
	    {
	        // DataTypeName is carried over to the clone.
	        return new EntityTransform(EntityName, ColumnName, ValueName) {DataTypeName = DataTypeName, nonTransformColumnCollection = NonTransformColumns.Clone() };
	    }

		public string DelimitedString
		{
			get
			{
				StringBuilder returnString = new StringBuilder("");
				returnString.Append(ColumnName);
				returnString.Append("|^|");
				returnString.Append(ValueName);
				returnString.Append("|^|");
				// The first segment is column|^|value|^|type, followed by one "|~|column|^|type"
				// segment for each non-transform column.
				returnString.Append(DataTypeName == null ? "" : DataTypeName);

			    foreach (NonTransformColumn nonTransformCol in NonTransformColumns.Items)
			    {
			        returnString.Append("|~|");
			        returnString.Append(nonTransformCol.ColumnName);
			        returnString.Append("|^|");
			        returnString.Append(nonTransformCol.DataType);
			    }

				return returnString.ToString();
			}
			set
			{
			    // Only the non-transform list is cleared; a null or empty value leaves the name
			    // fields as they were.
			    NonTransformColumns.Clear();
				if (!string.IsNullOrEmpty(value))
				{
					string[] others = Utilities.SplitString(value, "|~|");

				    string[] data = Utilities.SplitString(others[0], "|^|");
				    // Column and value fields are written directly, so empty parts stay as "" rather than becoming
				    // null as the setters would make them; the data type goes through its setter. Fewer than three parts throws.
				    this.columnName = data[0];
				    this.valueName = data[1];
				    this.DataTypeName = data[2];

				    for (int i = 1; i < others.Length; i++)
				    {
                        string[] nonData = Utilities.SplitString(others[i], "|^|");
						// The entity comes from this transform's current EntityName, and a data
						// type that is not an integer throws FormatException.
						NonTransformColumns.Add(entityName, nonData[0], Int32.Parse(nonData[1]));
					}
				}
			}
		}

        /// <summary>
        /// Returns the translated mnemonic for transforming the data model, assume the id exists
        /// </summary>
        public string GetTransformTableColumnMnemonicName(string colName)
        {
            return DataTransform.GetObject(pageInfo, entityName).GetTransformTableColumnMnemonicName(colName);
        }
	}
}
