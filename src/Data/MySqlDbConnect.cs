/*
 * Sets up a DbConnect for MySQL: its setup section, "mysql" config, backtick-quoted identifiers
 * and a millisecond date format.
 */
using System.Data;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data {
    public class MySqlDbConnect : DbConnect {
        public MySqlDbConnect(PageInfo pageInfo, string connStr) : base(pageInfo, pageInfo.SetupData.General.MySql, connStr) {
            effectiveDbConfig = GetDbConfig("mysql");
            // MySQL quotes identifiers with backticks.
            SetColumnDelimiters("`");
        }
        public override string DbType { get { return "mysql"; } }
        public override string DefaultDateFormat { get { return "yyyy-MM-dd HH:mm:ss.fff"; } }
    }
}
