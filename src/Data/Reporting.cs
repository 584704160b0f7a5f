/*
 * Holds the inputs for one stored-procedure data call and for the database-specific SQL settings
 * used to build such calls. SqlProcedureInfo gets its column, filter, sort, category and object id
 * values in the constructor, optional range values through AddRangeData, and extra entries in
 * Parameters. GetParametersAsString pairs each value with the parameter name taken from a General
 * options object to produce a readable description. DbConfig holds SQL fragments and maps, and
 * turns its row range method string into an enum value on first read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    public class SqlProcedureInfo
    {
        /// <summary>
        /// -1 is the value these three fields keep until AddRangeData is called.
        /// </summary>
        public int RowLimit = -1;
        public int RangeStart = -1;
        public int RangeEnd = -1;
        public string ColumnString;
        public string FilterString;
        public string FullFilterString;
        public string SortString;
        public string CategoryName;
        public string ObjectId;
        public int DataType;
        /// <summary>
        /// Starts empty, so GetParametersAsString prints "Parameters: []" when nothing has been
        /// added.
        /// </summary>
        public List<Parameter> Parameters = new List<Parameter>();
        public bool CanRowLimit;
        public bool CanRangeLimit;

        public SqlProcedureInfo(string columnString, string filterString, string fullFilterString, string sortString, string categoryName, string objectId, int dataType)
        {
            ColumnString = columnString;
            FilterString = filterString;
            FullFilterString = fullFilterString;
            SortString = sortString;
            CategoryName = categoryName;
            ObjectId = objectId;
            DataType = dataType;
        }

        /// <summary>
        /// Sets all three range values at once and leaves CanRowLimit and CanRangeLimit as they
        /// were.
        /// </summary>
        public void AddRangeData(int rowLimit, int rangeStart, int rangeEnd)
        {
            RowLimit = rowLimit;
            RangeStart = rangeStart;
            RangeEnd = rangeEnd;
        }

        /// <returns>A string describing all of the parameters used in the data call, including values</returns>
        public string GetParametersAsString(General generalOptions)
        {
            // Names come from generalOptions and values from this instance, so a null
            // generalOptions throws on the first read. Each section ends in ", " except the last.
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Column Parameter Name:{0} Value:{1}, ", generalOptions.ColumnParamName, ColumnString);

            sb.AppendFormat("Filter Parameter Name:{0} Value:{1}, ", generalOptions.FilterParamName, FilterString);

            sb.AppendFormat("Full Filter Parameter Name:{0} Value:{1}, ", generalOptions.FullFilterParamName, FullFilterString);

            sb.AppendFormat("Sort Parameter Name:{0} Value:{1}, ", generalOptions.SortParamName, SortString);

            sb.AppendFormat("Data Category Parameter Name:{0} Value:{1}, ", generalOptions.DataCategoryParamName, CategoryName);

            sb.AppendFormat("Object Id Parameter Name:{0} Value:{1}, ", generalOptions.ObjectIdParamName, ObjectId);

            // string.Join uses each Parameter's ToString for its text.
            sb.AppendFormat("Parameters: [{0}]", string.Join(", ", Parameters));

            return sb.ToString();
        }
    }

    public class DbConfig
    {
        public string DateFormat { get; set; }
        public string PrimaryKeySql { get; set; }
        public string ForeignKeySql { get; set; }
        public string InitialRowLimitSql { get; set; }
        public string Top1RowLimitSql { get; set; }
        public string Top2RowLimitSql { get; set; }
        public string BottomRowLimitSql { get; set; }
        public string DateFormatMethodString { get; set; }
        public Dictionary<string, string[]> FormulaDictionary { get; set; }
        public Dictionary<string, EtlDataType> EtlDataTypes { get; set; }
        
        #region Instance
        public string RowRangeMethodString { get; set; } = "None";
        /// <summary>
        /// Null means the string has not been parsed yet.
        /// </summary>
        private DbConnect.WrRowRangeSqlMethod? rowRangeMethod;
        public DbConnect.WrRowRangeSqlMethod RowRangeMethod
        {
            get
            {
                if (rowRangeMethod == null)
                {
                    // The parse ignores case and throws if the string names no enum member. The
                    // result is cached, so changing RowRangeMethodString after the first read has
                    // no effect.
                    rowRangeMethod = (DbConnect.WrRowRangeSqlMethod)Enum.Parse(typeof(DbConnect.WrRowRangeSqlMethod), RowRangeMethodString, true);
                }
                return rowRangeMethod.Value;
            }
        }
        
        public string AvgSql { get; set; }
        public string CountSql { get; set; }
        public string DistinctCountSql { get; set; }
        public string MaxSql { get; set; }
        public string BitBoolMaxSql { get; set; }
        public string MinSql { get; set; }
        public string SumSql { get; set; }
        public string LikeOperator { get; set; }
        #endregion

    }

    public class EtlDataType
    {
        public string Title;
        public string Value;
        public bool Quoted;
        public List<string> MetadataDefaults;
    }
}
