/*
 * Sends SQL through an externally configured method named by the DataCloudService setting.
 * IsInvokeSql is true only when that setting is non-blank and the method object exposes
 * "InvokeSQL". InvokeSql passes the connection string and SQL to it.
 */
using System;

using System.Data;

using QuaneVo.Api.Common;

namespace QuaneVo.Api.Data
{
    public class DataCloudService
    {
        public static bool IsInvokeSql(PageInfo pageInfo)
        {
            return !String.IsNullOrWhiteSpace(pageInfo.SetupData.General.DataCloudService) &&
                MethodObject.GetMethod(pageInfo, pageInfo.SetupData.General.DataCloudService).IsMethod("InvokeSQL");
        }

        public static DataSet InvokeSql(PageInfo pageInfo, DataSource dataSource, string sql)
        {
            MethodObject methodObject = MethodObject.GetMethod(pageInfo, pageInfo.SetupData.General.DataCloudService);

            object outObj = methodObject.Invoke("InvokeSQL", new object[] { dataSource.DataConnStr, sql }, true);
            // A string result is deserialized through Serialize.FromMemory and a DataSet is
            // returned as is; null or any other type throws.
            if (outObj == null)
            {
                throw new Exception("Return data is null");
            }
            else if (outObj is string)
            {
                Serialize serialize = new Serialize(pageInfo);
                return serialize.FromMemory(outObj as string, false, false);
            }
            else if (outObj is DataSet)
            {
                return outObj as DataSet;
            }
            else
            {
                throw new Exception(string.Format("Return data type not supported: {0}", outObj.GetType()));
            }
        }
    }
}
