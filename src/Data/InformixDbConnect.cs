/*
 * Informix connection settings: uses the informix database configuration and picks the column
 * delimiter from the configured provider. It also supplies Informix's date format and
 * stored-procedure schema reading, and widens WHERE columns with EXTEND.
 */
using System;
using System.Data.OleDb;
using System.Data;
using QuaneVo.Api.Common;
using System.Data.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    public class InformixDbConnect : DbConnect
    {
        public InformixDbConnect(PageInfo pageInfo, string connStr) : base(pageInfo, pageInfo.SetupData.General.Informix, connStr)
        {

            effectiveDbConfig = GetDbConfig("informix");
            // The ODBC provider gets a space as column delimiter, and any other provider gets a
            // double quote.
            if (pageInfo.SetupData.General.Informix.Provider.Equals("System.Data.Odbc"))
            {
                SetColumnDelimiters(" ");
            }
            else
            {
                SetColumnDelimiters("\"");
            }
        }
        public override string DbType
        {
            get { return "informix"; }
        }
        public override string DefaultDateFormat
        {
            get { return "yyyy-MM-dd HH:mm:ss.fff"; }
        }

        protected override DataTable GetStoredProcSchema(DbCommand cmnd, bool reMap) 
        {
            return this.GetSchemaProcess2(cmnd, reMap);
        }

        public override string GetWhereColumnName(string colName)
        {
            // For a column d this yields EXTEND(d, YEAR TO FRACTION), widening the value to
            // year-through-fraction precision before it is compared.
            return string.Format("EXTEND({0}, YEAR TO FRACTION)", colName);
        }
    }
}
