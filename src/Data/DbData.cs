/*
 * DbConnect subclasses for SQL Server and Oracle. Each picks its config section, identifier
 * delimiters and date format, and overrides parts of the SQL generation.
 */
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using System.Text.RegularExpressions;

namespace QuaneVo.Api.Data
{
    public class MicrosoftDbConnect : DbConnect
    {
        public MicrosoftDbConnect(PageInfo pageInfo, string connStr) : base(pageInfo, pageInfo.SetupData.General.MsSql, connStr)
        {            
            effectiveDbConfig = GetDbConfig("mssql");
            // SQL Server identifiers are wrapped in square brackets, while Oracle below uses
            // double quotes.
            SetColumnDelimiters("[]");
        }

        public override string DbType { get { return "mssql"; } }
        public override string DefaultDateFormat { get { return "yyyy-MM-dd HH:mm:ss.fff"; } }
        /// <summary>
        /// Matches %, _, [, ] and ^, the characters treated as special in LIKE patterns. Each read
        /// builds a new Regex.
        /// </summary>
        public override Regex LikeOperatorSpecialCharacterRegex { get { return new Regex("([%_\\[\\]^])", RegexOptions.Compiled | RegexOptions.IgnoreCase); } }
        public override bool AddNToFilterValue { get { return true; } }
    }

    public class OracleDbConnect : DbConnect
    {
        public OracleDbConnect(PageInfo pageInfo, string connStr) : base(pageInfo, pageInfo.SetupData.General.Oracle, connStr)
        {            
            effectiveDbConfig = GetDbConfig("oracle");
            SetColumnDelimiters("\"");
        }

        public override string DbType { get { return "oracle"; } }
        public override string DefaultDateFormat { get { return "yyyy-MM-dd HH:mm:ss"; } }
        public override string GetDateValue(string value, bool isInMemory = false)
        {
            // In memory the value is only quoted. Otherwise TO_DATE parses it with a mask matching
            // DefaultDateFormat.
            return isInMemory
                ? string.Format("'{0}'", value)
                : string.Format("TO_DATE('{0}', 'YYYY-MM-DD HH24:MI:SS')", value);
        }
        /// <summary>
        /// dataType is not used here, and the result depends only on isNull.
        /// </summary>
        public override string GetNullWhereClause(string colName, int dataType, bool isNull)
        {
            return (isNull) ? colName + " IS NULL" : colName + " IS NOT NULL";
        }
    }
}
