/*
 * Wraps one column row of an entity's metadata and derives names, data types, lengths and formula
 * details from it, resolving the owning entity lazily from the page's setup data. Data type text
 * from the row is mapped through several static tables: from text to a DataType code, from a code
 * back to a canonical name, to a SQL type name and to a .NET Type. FormatDataType and ColumnData
 * combine the row with the entity's per-column metadata and the page's date setting, and
 * ColumnData packs the results into one delimited string. An entity-only instance has no row and
 * answers only with its entity name.
 */
using System;
using System.Data;
using QuaneVo.Api.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Reports
{
    #region EntityColumn

    /// <summary>
    /// Class the represents a column in an entity.
    /// </summary>
    public class EntityColumn
    {
        /// <summary>
        /// Used in place of numeric_scale when that field is empty, both as the decimal length and
        /// as the amount subtracted in IntegerLength.
        /// </summary>
        public const int DefaultDecimalLen = 8;

        #region Member Variables
        private string entityName;
        /// <summary>
        /// The metadata row read by most properties; it is null for an entity-only instance, so
        /// only Name, FullName, EntityName, IsEntityOnly and GetEntity work without it.
        /// </summary>
        private DataRow dr;
        private PageInfo pageInfo;
        /// <summary>
        /// Cache filled by GetEntity on its first successful lookup.
        /// </summary>
        private Entity entity;
        private bool isEntityOnly;
        #endregion

        #region Constructors

        public EntityColumn(PageInfo pageInfo, string entityName, DataRow dr)
        {
            this.pageInfo = pageInfo;
            this.entityName = entityName;
            this.dr = dr;
        }

        /// <summary>
        /// Chains to the row constructor with a null row; even when isEntityOnly is false, an
        /// instance built this way still has no row.
        /// </summary>
        public EntityColumn(PageInfo pageInfo, string entityName, bool isEntityOnly) : this(pageInfo, entityName, null)
        {
            this.isEntityOnly = isEntityOnly;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The name of the column without the entity prepended.
        /// </summary>
        public string Name
        {
            get
            {
                // For an entity-only instance, both Name and FullName fall back to the bare entity
                // name with no period added.
                if (!isEntityOnly)
                {
                    return dr["column_name"].ToString();
                }                
                return entityName;
            }
        }

        /// <summary>
        /// Returns the entity name prepended to the column name, seperated with a period.
        /// </summary>
        public string FullName
        {
            get
            {
                if (!isEntityOnly)
                {
                    return entityName + "." + Name;
                }
                return entityName;
            }
        }


        /// <summary>
        /// The name of the column without the entity prepended.
        /// </summary>
        public string ActualName
        {
            get
            {
                return dr["actual_name"].ToString();
            }
        }


        /// <summary>
        /// Built like FullName but from actual_name, so entity Orders with actual name total gives
        /// Orders.total; unlike FullName, it has no entity-only branch.
        /// </summary>
        public string ActualFullName
        {
            get
            {
                return entityName + "." + ActualName;
            }
        }

        /// <summary>
        /// Returns the entity name prepended to the column name, seperated with a period.
        /// </summary>
        public string FullDbName
        {
            // Unlike ActualFullName, this uses the entity's DbName rather than the entity name,
            // and it depends on GetEntity finding the entity.
            get
            {
                return string.Format("{0}.{1}", GetEntity().DbName, ActualName);
            }
        }

        public bool IsEntityOnly
        {
            get { return isEntityOnly; }
        }

        /// <summary>
        /// The name of the entity.
        /// </summary>
        public string EntityName
        {
            get
            {
                return entityName;
            }
        }

        public Entity GetEntity()
        {
            // Looks the entity up in the page's setup data rather than the active report; a null
            // result is not cached, so later calls repeat the lookup.
            if (entity == null)
            {
                entity = pageInfo.SetupData.Entities.GetEntity(entityName, false, true);
            }

            return entity;
        }

        /// <summary>
        /// Returns the data type from the database.
        /// </summary>
        public int DataType
        {
            get
            {
                // The raw data_type text goes through the lenient string parser, so unknown text
                // yields String rather than an error.
                return GetDataType(dr["data_type"].ToString());
            }
        }

        public EntityColumnType ColumnType
        {
            get
            {
                // Rows from tables without a type column, or with a database null in it, count as
                // Normal.
                if (dr.Table.Columns.Contains("type"))
                {
                    if(dr["type"] != DBNull.Value)
                    {
                        return (EntityColumnType)dr["type"];
                    }
                }
                return EntityColumnType.Normal;
            }
        }

        /// <summary>
        /// Returns the data type from the database as a string.
        /// </summary>
        public string DataTypeString
        {
            get
            {
                // Round-trips through the integer code to normalise the text: integer becomes int,
                // bit becomes boolean, and unknown text becomes string.
                return GetDataType(GetDataType(dr["data_type"].ToString()));
            }
        }

        /// <summary>
        /// Returns the data type from the database as an enum.
        /// </summary>
        public QuaneVo.Api.DataType DataTypeEnum
        {
            get
            {
                // Unlike GetDataType(string), this match is case-sensitive and keeps bit,
                // bitstring and bitarray as Bit rather than Boolean; numeric, ambiguousformula and
                // any other text throw.
                switch (dr["data_type"].ToString())
                {
                    case "string": return QuaneVo.Api.DataType.String;
                    case "date": return QuaneVo.Api.DataType.Date;
                    case "datetime": return QuaneVo.Api.DataType.DateTime;
                    case "time": return QuaneVo.Api.DataType.Time;
                    case "int": return QuaneVo.Api.DataType.Integer;
                    case "integer": return QuaneVo.Api.DataType.Integer;
                    case "decimal": return QuaneVo.Api.DataType.Decimal;
                    case "float": return QuaneVo.Api.DataType.Float;
                    case "boolean": return QuaneVo.Api.DataType.Boolean;
                    case "bit": return QuaneVo.Api.DataType.Bit;
                    case "bitstring": return QuaneVo.Api.DataType.Bit;
                    case "bitarray": return QuaneVo.Api.DataType.Bit;
                    case "guid": return QuaneVo.Api.DataType.Guid;
                    case "image": return QuaneVo.Api.DataType.Image;
                    case "currency": return QuaneVo.Api.DataType.Currency;
                    default: throw new Exception(string.Format("EntityColumn:{0} Invalid dataType:'{1}'", FullName, dr["data_type"]));
                }
            }
        }

        /// <summary>
        /// Returns the .net data type.
        /// </summary>
        public Type ColumnDataType
        {
            get
            {
                return GetColumnDataType(DataType);
            }
        }

        /// <summary>
        /// Returns the data type used for formatting.
        /// </summary>
        public int FormatDataType
        {
            get
            {
                string dataType = dr["data_type"].ToString();
                //Check to see if date is treated as datetime
                if (DataType == (int)QuaneVo.Api.DataType.Date)
                {
                    // The setup data's date setting replaces the row's text, so a date column is
                    // formatted as whatever type that setting names.
                    dataType = pageInfo.SetupData.General.DateTimeTreatedAs.ToString();
                }

                // The entity's per-column metadata, keyed by actual name, has the final say and
                // receives the current text as its fallback.
                dataType = GetEntity().ColumnMetadatas.GetDataType(ActualName, dataType);
                return GetDataType(dataType);
            }
        }

        /// <summary>
        /// Returns DataLength, or DataLength for integers.
        /// </summary>
        public int DataLength
        {
            get
            {
                // An empty field reads as zero, and this includes a database null, since DBNull
                // converts to an empty string.
                if (dr["data_length"].ToString() == "")
                {
                    return 0;
                }
                else
                {
                    return Convert.ToInt32(dr["data_length"]);
                }
            }
        }

        /// <summary>
        /// Returns IntegerLength, or DataLength for integers.
        /// </summary>
        public int IntegerLength
        {
            get
            {
                // Precision minus scale, with data_length standing in for an empty precision and 8
                // for an empty scale; precision 18 and scale 4 give 14, while an empty precision
                // with data_length 10 and an empty scale give 10 minus 8, which is 2.
                return (dr["numeric_precision"].ToString() == "" ? DataLength : Convert.ToInt32(dr["numeric_precision"])) - (dr["numeric_scale"].ToString() == "" ? DefaultDecimalLen : Convert.ToInt32(dr["numeric_scale"]));
            }
        }

        /// <summary>
        /// Returns NumericScale, or DefaultDecimalLen (8) for integers.
        /// </summary>
        public int DecimalLength
        {
            get
            {
                if (dr["numeric_scale"].ToString() == "")
                {
                    return DefaultDecimalLen;
                }
                else
                {
                    return Convert.ToInt32(dr["numeric_scale"]);
                }
            }
        }


        public bool IsLanvalinFormula
        {
            get
            {
                // No metadata collection means no formula; otherwise a null column source also
                // compares unequal to LanvalinFormula and gives false.
                if (GetEntity().ColumnMetadatas == null)
                {
                    return false;
                }
                EntityColumnSource? colSource = GetEntity().ColumnMetadatas.GetColumnSource(this.ActualName);

                return colSource == EntityColumnSource.LanvalinFormula;
            }
        }
        
        public string GetColumnValue()
        {
            // Falls back to an empty string when there is no metadata for the actual name or when
            // its value is null.
            return GetEntity().ColumnMetadatas.GetMetadata(ActualName, false)?.ColumnValue ?? string.Empty;
        }

        /// <summary>
        /// Returns FilterCompareName for this column.  If there is no FilterCompareName, null is returned.
        /// </summary>
        public string FilterCompareColumnName
        {
            get
            {
                // Looked up by Name rather than ActualName, unlike the other metadata reads in
                // this class.
                return GetEntity().ColumnMetadatas.GetFilterColumnName(Name);
            }
        }

        #endregion


        /// <summary>
        /// Converts the column info into a string.
        /// The string will be in the form of:
        /// datatype|~|datalength|~|integerlength|~|decimallength|~|hasfiltercompare|~|isformula|~|canformulatranslate
        /// </summary>
        public string ColumnData
        {
            get
            {
                // Holds the last field: true for any non-formula column, and for a formula column
                // whatever the Filter built from its column value reports about translating it to
                // SQL.
                bool isFormulaEmb;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(FormatDataType);
                sb.Append("|~|");
                sb.Append(this.DataLength);
                sb.Append("|~|");
                sb.Append(this.IntegerLength);
                sb.Append("|~|");
                sb.Append(this.DecimalLength);
                sb.Append("|~|");
                // Booleans are appended as True or False, so a non-formula column with no filter
                // compare name ends in False|~|False|~|True.
                sb.Append(!string.IsNullOrEmpty(this.FilterCompareColumnName));
                sb.Append("|~|");
                sb.Append(this.IsLanvalinFormula);
                sb.Append("|~|");
                isFormulaEmb = true;
                if (this.IsLanvalinFormula)
                {
                    Filter filterTemp = new Filter(pageInfo, this.GetColumnValue());
                    isFormulaEmb = filterTemp.CanTranslateFormulaToSql();
                }
                sb.Append(isFormulaEmb.ToString());

                return sb.ToString();
            }
        }

        /// <summary>
        /// Turns the string dataType from the report xml into our DataType
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static int GetDataType(string dataType)
        {
            // Lower-cases the text first, so matching is case-insensitive, and a null argument
            // throws from ToLower; bit, bitstring and bitarray all map to Boolean here, not Bit.
            switch (dataType.ToLower())
            {
                case "string": return (int)QuaneVo.Api.DataType.String;
                case "date": return (int)QuaneVo.Api.DataType.Date;
                case "datetime": return (int)QuaneVo.Api.DataType.DateTime;
                case "time": return (int)QuaneVo.Api.DataType.Time;
                case "int": return (int)QuaneVo.Api.DataType.Integer;
                case "integer": return (int)QuaneVo.Api.DataType.Integer;
                case "decimal": return (int)QuaneVo.Api.DataType.Decimal;
                case "float": return (int)QuaneVo.Api.DataType.Float;
                case "boolean": return (int)QuaneVo.Api.DataType.Boolean;
                case "bit": return (int)QuaneVo.Api.DataType.Boolean;
                case "bitstring": return (int)QuaneVo.Api.DataType.Boolean;
                case "bitarray": return (int)QuaneVo.Api.DataType.Boolean;
                case "guid": return (int)QuaneVo.Api.DataType.Guid;
                case "image": return (int)QuaneVo.Api.DataType.Image;
                case "currency": return (int)QuaneVo.Api.DataType.Currency;
                case "numeric": return (int)QuaneVo.Api.DataType.Numeric;
                case "ambiguousformula": return (int)QuaneVo.Api.DataType.AmbiguousFormula;
                // Unknown text is logged at debug level and treated as String instead of failing.
                default:
                    Logger.Instance("Lanvalin Logger").DebugFormat("EntityColumn: Invalid dataType: {0}", dataType);
                    return (int)QuaneVo.Api.DataType.String;
            }
        }

        /// <summary>
        /// Turns our DataType into a string.
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static string GetDataType(int dataType)
        {
            // Inverse of the string parser, giving one canonical name per code: Integer gives int,
            // and both Boolean and Bit give boolean; codes not listed throw.
            switch (dataType)
            {
                case (int)QuaneVo.Api.DataType.String: return "string";
                case (int)QuaneVo.Api.DataType.Date: return "date";
                case (int)QuaneVo.Api.DataType.DateTime: return "datetime";
                case (int)QuaneVo.Api.DataType.Time: return "time";
                case (int)QuaneVo.Api.DataType.Integer: return "int";
                case (int)QuaneVo.Api.DataType.Decimal: return "decimal";
                case (int)QuaneVo.Api.DataType.Float: return "float";
                case (int)QuaneVo.Api.DataType.Boolean: return "boolean";
                case (int)QuaneVo.Api.DataType.Bit: return "boolean";
                case (int)QuaneVo.Api.DataType.Guid: return "guid";
                case (int)QuaneVo.Api.DataType.Image: return "image";
                case (int)QuaneVo.Api.DataType.Currency: return "currency";
                case (int)QuaneVo.Api.DataType.Numeric: return "numeric";
                case (int)QuaneVo.Api.DataType.AmbiguousFormula: return "ambiguousformula";
                default: throw new Exception(string.Format("Invalid dataType '{0}'", dataType));
            }
        }

        public static string GetSqlDataType(int dataType)
        {
            // Returns null for String, Boolean, Guid and Image, and float for Decimal, Float and
            // Currency; Numeric, Bit and any code not listed throw.
            switch (dataType)
            {
                case (int)QuaneVo.Api.DataType.String: return null;
                case (int)QuaneVo.Api.DataType.Date: return "date";
                case (int)QuaneVo.Api.DataType.DateTime: return "datetime";
                case (int)QuaneVo.Api.DataType.Time: return "time";
                case (int)QuaneVo.Api.DataType.Integer: return "int";
                case (int)QuaneVo.Api.DataType.Decimal: return "float";
                case (int)QuaneVo.Api.DataType.Float: return "float";
                case (int)QuaneVo.Api.DataType.Boolean: return null;
                case (int)QuaneVo.Api.DataType.Guid: return null;
                case (int)QuaneVo.Api.DataType.Image: return null;
                case (int)QuaneVo.Api.DataType.Currency: return "float";
                default: throw new Exception("EntityColumn: Invalid dataType: " + dataType);
            }
        }

        /// <summary>
        /// Gets the .net type of the column as a Type.
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static Type GetColumnDataType(int dataType)
        {
            // Date, DateTime and Time all map to DateTime, and Numeric maps to double just like
            // Float; codes not listed here throw.
            switch (dataType)
            {
                case (int)QuaneVo.Api.DataType.String: return typeof(string);
                case (int)QuaneVo.Api.DataType.Date: return typeof(DateTime);
                case (int)QuaneVo.Api.DataType.DateTime: return typeof(DateTime);
                case (int)QuaneVo.Api.DataType.Time: return typeof(DateTime);
                case (int)QuaneVo.Api.DataType.Integer: return typeof(int);
                case (int)QuaneVo.Api.DataType.Decimal: return typeof(decimal);
                case (int)QuaneVo.Api.DataType.Float: return typeof(double);
                case (int)QuaneVo.Api.DataType.Boolean: return typeof(bool);
                case (int)QuaneVo.Api.DataType.Guid: return typeof(Guid);
                case (int)QuaneVo.Api.DataType.Image: return typeof(System.Drawing.Image);
                case (int)QuaneVo.Api.DataType.Numeric: return typeof(double);

                default:
                    throw new Exception("EntityColumn: Invalid dataType: " + dataType);
            }
        }
    }
    #endregion
}
