/*
 * Built like SqlTable, but reports its ObjectType as "view"; each constructor forwards to
 * SqlObject with no extra work.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Xml.XPath;
using Newtonsoft.Json;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    // View Object
    class SqlView : SqlObject
    {
        public SqlView(PageInfo pageInfo, int dataSourceId) : base(pageInfo, dataSourceId)
        {
        }
        public SqlView(PageInfo pageInfo, String dbType, String dataConnStr) : base(pageInfo, dbType, dataConnStr)
        {
        }
        /// <summary>
        /// Returns "view" on every call.
        /// </summary>
        public override string ObjectType { get { return "view"; } }
    }
}
