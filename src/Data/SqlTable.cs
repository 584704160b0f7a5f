/*
 * Gives SqlObject the "table" object type; both constructors hand their arguments unchanged to the
 * base class.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Xml.XPath;
using Newtonsoft.Json;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    // Table Object
    class SqlTable : SqlObject
    {
        public SqlTable(PageInfo pageInfo, int dataSourceId) : base(pageInfo, dataSourceId)
        {
        }
        public SqlTable(PageInfo pageInfo, String dbType, String dataConnStr) : base(pageInfo, dbType, dataConnStr)
        {
        }
        /// <summary>
        /// The literal "table" is all that sets this class apart from SqlView.
        /// </summary>
        public override string ObjectType { get { return "table"; } }
    }
}
