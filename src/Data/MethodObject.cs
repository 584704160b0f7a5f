/*
 * Base for data objects whose rows come from calling a method. GetMethod returns WebServiceMethod
 * for a connection string with a "url" parameter, or AssemblyMethod or
 * AssemblyMethodExternalDomain for one with an "assembly" parameter. Every data, schema and
 * filter-list request passes through the eight-argument Invoke. It fills the target method's
 * argument array by matching parameter names against names configured in the general setup, fills
 * the rest in order from the entity's report parameters, calls the subclass's Invoke and converts
 * the result into a DataSet. Schemas go into the page's schema cache, and CompiledServices is a
 * static Hashtable emptied by UnloadCompiledServices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Runtime.Remoting;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Subclasses supply method discovery, the actual call and the expected return type. Request
    /// building and result conversion are shared here.
    /// </summary>
    public abstract class MethodObject : DataObjectBase
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        public MethodObject(PageInfo pageInfo, int dataSourceId) : base(pageInfo, dataSourceId) { }

        public MethodObject(PageInfo pageInfo, string dataConnStr) : base(pageInfo, (string)null, dataConnStr) { }

        /// <summary>
        /// Passes column, filter, full-filter and sort strings built from the current report state,
        /// along with Category, so the called method can do its own filtering. SortAndFilter then
        /// runs, with its flag set from the entity's SuppressSortAndFilter.
        /// </summary>
        public override DataSet Execute(ActiveLocalExecution execution, bool sortAndFilter = false, bool hasCartesianData = false)
        {
            Entity entity = pageInfo.SetupData.Entities.GetEntity(BaseDataObjectName, false, true);
            string tableName = GetTableName(BaseDataObjectName, false);
            string entityId = pageInfo.SetupData.Entities.GetEntity(BaseDataObjectName, false, true).Id;

            logger.DebugFormat("Execute: Start: {0}", tableName);
            DataSet ds = GetData(tableName, entityId, DataObjectCallType.Data, GetColumnString(false), GetFilterString(false, false, false, false, false, false, false, false), GetFullFilterString(false), GetSortString(false, false, false, false, false, true, false), Category);
            ds = SortAndFilter(ds, entity.SuppressSortAndFilter);
            logger.Debug("Execute: End");
            return ds;
        }

        public abstract MethodData GetMethodData(string methodName);
        protected abstract MethodData[] GetMethods();

        /// <summary>
        /// The subclass's call into the target method. The protected Invoke passes
        /// isDataObjectMethod as true only for Data calls.
        /// </summary>
        public abstract object Invoke(string methodName, object[] param, bool isDataObjectMethod = true);
        public abstract object Invoke2(string methodName, params object[] param);

        /// <summary>
        /// When this is string, Invoke deserializes the returned text into a DataSet; otherwise it
        /// casts the result to DataSet. When checkReturnType is set, GetObjectNames flags methods
        /// that return a different type.
        /// </summary>
        protected abstract Type MethodReturnType { get; }

        /// <summary>
        /// The cache key is objectId, or methodName when objectId is null or empty. For example,
        /// method GetOrders with id "" is cached as GetOrders. On a miss, the method is invoked in
        /// schema mode and its first table is detached before caching, because a DataTable can
        /// belong to only one DataSet.
        /// </summary>
        private DataTable GetSchema(string methodName, string objectId)
        {
            string tableName = string.IsNullOrEmpty(objectId) ? methodName : objectId;
            if (pageInfo.SchemaCache.ContainsSchema(tableName))
                return pageInfo.SchemaCache.GetSchema(tableName);

            DataSet ds = Invoke(methodName, objectId, DataObjectCallType.Schema, this.Category);
            DataTable table = ds.Tables[0];
            ds.Tables.RemoveAt(0);
            pageInfo.SchemaCache.AddSchema(tableName, table);
            return table;
        }

        /// <summary>
        /// Forwards straight to the full Invoke. A null sortString or category becomes an empty
        /// string there.
        /// </summary>
        private DataSet GetData(string methodName, string objectId, DataObjectCallType callType, string columnString, string filterString, string fullFilterString, string sortString = null, string category = null)
        {
            return Invoke(methodName, objectId, callType, columnString, filterString, fullFilterString, sortString, category);
        }

        /// <summary>
        /// Datasource reads the method's schema, keyed by the entity's id. Metadata uses stored
        /// metadata, and any other access type throws. Entity-name prefixing and validation follow
        /// either path.
        /// </summary>
        public override DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName, bool getActualNames = false)
        {
            Entity entity = GetEntity(entityName, isDbName);
            DataTable table;

            switch (entity.GetEffectiveSchemaAccessType(getActualNames))
            {
                case wrSchemaAccessType.Datasource:
                    {
                        string methodName = GetTableName(entity.Name, true);
                        table = GetSchema(methodName, entity.Id);
                        table = CreateSchemaTable(table, pageInfo.SetupData.General.IsDataMapping);
                        table = SetColumnMnemonicsAndSort(entity.Name, table, getActualNames);
                        break;
                    }
                case wrSchemaAccessType.Metadata:
                    {
                        table = GetSchemaFromMetadata(entity.Name, false);
                        break;
                    }
                default:
                    {
                        throw new Exception(string.Format("SchemaAccessType not implemented: {0}", entity.GetEffectiveSchemaAccessType(getActualNames)));
                    }
            }

            if (includeEntityName)
            {
                AddEntityNameToEntityColumns(entity.Name, table);
            }

            ValidateObject(entity.Name, table);
            return table;
        }

        public override PrimaryKeyInfoCollection GetPrimaryKeyColumnInfo()
        {
            return null;
        }

        public override ForeignKeyInfoCollection GetForeignKeyColumnInfo()
        {
            return null;
        }

        /// <summary>
        /// Writes the cached schema for the method named from entity.DbName as debug output,
        /// without CreateSchemaTable.
        /// </summary>
        public override void WriteXmlSchema(string entityName, bool includeEntityName, bool isDbName)
        {
            Entity entity = GetEntity(entityName, isDbName);
            string methodName = GetTableName(entity.DbName, true);
            DataTable table = GetSchema(methodName, entity.Id);
            WriteDebugData(table, true);
        }

        /// <summary>
        /// Calls the method named by the dropdown info with the base entity's id and the current
        /// column and filter strings, but with no sort or category. It returns distinct rows over
        /// the data columns.
        /// </summary>
        public override DataTable GetObjectData(string entityName)
        {
            try
            {
                CreateDropdownInfo(entityName);
                Entity entity = pageInfo.SetupData.Entities.GetEntity(BaseDataObjectName, false, true);

                return GetData(this.DropdownInfo.tableName, entity.Id, DataObjectCallType.Data, 
                       GetColumnString(false), GetFilterString(false, false, false, false, false, false, false, false),
                       GetFullFilterString(false), null, null).Tables[0]
                       .DefaultView.ToTable(true, GetDataColumnsArray(false));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Filtering is done by the called method, not in memory. It gets the FilterList call type,
        /// the dropdown column as the column string, the raw dropdown value as the filter string
        /// and the tenant string as the full filter.
        /// </summary>
        public override DataTable GetDropdownData(string columnName, string dropdownValue, int dataType, DropDownValueSearchDirection ddOptionSearchDirection, wrReportFilterSearchMode searchMode)
        {
            try
            {
                CreateDropdownInfo(columnName, dropdownValue, dataType, false, false, false, searchMode);
                DataSet ds = GetData(this.DropdownInfo.tableName, this.DropdownInfo.objectId, DataObjectCallType.FilterList, this.DropdownInfo.colName, dropdownValue, this.DropdownInfo.sqlTenantStr, null, this.Category);
                return FormatDataForFilterList(ds, dataType);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Used for schema calls. All string arguments are null, so the method receives empty
        /// strings for them.
        /// </summary>
        protected DataSet Invoke(string methodName, string objectId, DataObjectCallType callType, string category)
        {
            return Invoke(methodName, objectId, callType, null, null, null, null, category);
        }

        /// <summary>
        /// With "parameter" authentication and at least two method parameters, the first two
        /// receive the encrypted user id and password and the loop skips them. Each remaining
        /// parameter is compared, ignoring case, with the configured names in the order of the
        /// branches below, and the first match wins.
        /// </summary>
        protected DataSet Invoke(string methodName, string objectId, DataObjectCallType callType, string columnString, string filterString, string fullFilterString, string sortString, string category)
        {
            MethodData methodData = GetMethodData(methodName);
            object[] param = new object[methodData.Parameters.Count];
            int startParamPosition = 0;

            if (DataSource.Authentication == "parameter" && param.Length >= 2)
            {
                param[0] = DataSource.UserIdEncrypted;
                param[1] = DataSource.PasswordEncrypted;
                startParamPosition += 2;
            }

            Entity entity = pageInfo.SetupData.Entities.GetEntity(objectId, true, true);
            // Index into entity.Parameters. It starts at -1 because it is incremented before each
            // use.
            int startRelativeParameterPosition = -1;

            //Loop through each parameter; determine which parameters we want to populate with values 
            for (int i = startParamPosition; i < methodData.Parameters.Count; i++)
            {
                // Recognised by type before any name check, so a SessionInfo-typed parameter
                // always gets a new SessionInfo.
                if (methodData.Parameters[i].Type == typeof(SessionInfo))
                {
                    param[i] = new SessionInfo(pageInfo);
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.CallTypeParamName, true) == 0)
                {
                    param[i] = (int)callType;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.ColumnParamName, true) == 0)
                {
                    param[i] = (columnString == null) ? "" : columnString;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.FilterParamName, true) == 0)
                {
                    param[i] = (filterString == null) ? "" : filterString;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.FullFilterParamName, true) == 0)
                {
                    param[i] = (fullFilterString == null) ? "" : fullFilterString;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.SortParamName, true) == 0)
                {
                    param[i] = (sortString == null) ? "" : sortString;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.DataCategoryParamName, true) == 0)
                {
                    param[i] = (category == null) ? "" : category;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.ObjectIdParamName, true) == 0)
                {
                    param[i] = objectId;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.DbRowLimitParamName, true) == 0)
                {
                    // Filter dropdowns are capped at 100 rows. Other calls use the effective row
                    // limit from setup.
                    param[i] = IsFilterDropdown ? 100 : pageInfo.SetupData.General.EffectiveDbRowLimit;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.DbRowRangeStartParamName, true) == 0)
                {
                    // Both range bounds fall back to -1 when the active report object is not a
                    // Report.
                    param[i] = (pageInfo.ReportObjectFactory.Active as Report)?.RangeStart ?? -1;
                }
                else if (string.Compare(methodData.Parameters[i].Name, pageInfo.SetupData.General.DbRowRangeEndParamName, true) == 0)
                {
                    param[i] = (pageInfo.ReportObjectFactory.Active as Report)?.RangeEnd ?? -1;
                }
                else if ((startRelativeParameterPosition = startRelativeParameterPosition + 1) < entity.Parameters.Count)
                {
                    string parameterId = entity.Parameters[startRelativeParameterPosition].Id;
                    Parameter reportParam = pageInfo.SetupData.Parameters.GetItem(parameterId);
                    param[i] = (reportParam == null) ? null : reportParam.CastValue;
                }
            }

            // isDataObjectMethod is true only for Data calls. Schema and filter-list calls pass
            // false.
            object ret = Invoke(methodName, param, (callType == DataObjectCallType.Data));

            DataSet ds;
            if (MethodReturnType == typeof(string))
            {
                // A string result is deserialized by Serialize.FromMemory. Otherwise the object
                // must already be a DataSet, or the cast throws.
                Serialize serialize = new Serialize(pageInfo);
                ds = serialize.FromMemory((string)ret, false);
            }
            else
            {
                ds = (DataSet)ret;
            }

            // Every result, from either branch, passes through SetToInvariantCulture before it is
            // returned.
            return SetToInvariantCulture(ds);
        }



        public bool IsMethod(string methodName)
        {
            MethodData method = GetMethodData(methodName);
            return method.IsValid;
        }

        public override void TestConnection()
        {
            TestConnection(true);
        }

        /// <summary>
        /// Compiled services are cleared before method discovery and again in finally, so each test
        /// starts empty and leaves nothing loaded. On failure, the messages of the exception and
        /// every inner exception are joined with newlines; an outer "Load failed" wrapping "File
        /// missing" gives two lines.
        /// </summary>
        public void TestConnection(bool isDataSource)
        {
            try
            {
                UnloadCompiledServices();  //always compile methods when testing 
                GetMethods();
            }
            catch (Exception ex)
            {
                string innerMessage = ex.Message;
                while (ex.InnerException != null)
                {
                    innerMessage += Environment.NewLine + ex.InnerException.Message;
                    ex = ex.InnerException;
                }
                throw new WrUserMessage(innerMessage, WrUserMessageType.Text, null);
            }
            finally
            {
                UnloadCompiledServices();
            }
        }

        /// <summary>
        /// With checkReturnType, a method must return MethodReturnType and have an Int32 parameter
        /// whose name matches the configured call-type name, ignoring case. A method that fails
        /// either check is listed as an "Invalid Method: name;  reason" entry rather than left out.
        /// Without checkReturnType, every method name is returned. Exceptions become an "_error_:"
        /// entry instead of being thrown.
        /// </summary>
        public override string[] GetObjectNames(bool checkReturnType = true, bool useSchemaNames = false)
        {
            List<string> names = new List<string>();
            try
            {
                MethodData[] methods = GetMethods();
                foreach (MethodData method in methods)
                {
                    if (checkReturnType && method.ReturnType != MethodReturnType)
                    {
                        names.Add(GetInvalidMethod(method.Name, "method should return a " + MethodReturnType.Name + " object type."));
                        continue;
                    }

                    bool foundCallTypeParameter = false;
                    string callTypeParamName = pageInfo.SetupData.General.CallTypeParamName;
                    foreach (MethodDataParam param in method.Parameters)
                    {
                        if ((param.Type == typeof(Int32)) && (string.Compare(param.Name, callTypeParamName, true) == 0))
                            foundCallTypeParameter = true;
                    }

                    if (checkReturnType && !foundCallTypeParameter)
                    {
                        names.Add(GetInvalidMethod(method.Name, "method must contain an integer parameter with the name: " + callTypeParamName));
                        continue;
                    }

                    names.Add(method.Name);
                }
            }
            catch (Exception ex)
            {
                names.Add("_error_:" + ex.Message);
            }
            return names.ToArray();
        }

        private string GetInvalidMethod(string methodName, string errorMsg)
        {
            return "Invalid Method: " + methodName + ";  " + errorMsg;
        }

        /// <summary>
        /// Static, so it is shared by every MethodObject instance and subclass.
        /// </summary>
        protected static Hashtable CompiledServices = new Hashtable();
        public override String DateFormat { get { return "yyyy-MM-dd  HH:mm:ss"; } }

        /// <summary>
        /// Unloads the app domains held by AssemblyMethodExternalDomain and then empties
        /// CompiledServices.
        /// </summary>
        public static void UnloadCompiledServices()
        {
            AssemblyMethodExternalDomain.UnloadAppDomains();
            CompiledServices.Clear();
        }

        /// <summary>
        /// The connection string is parsed as a ParameterString. "url" is checked first, so a
        /// string with both url and assembly yields a WebServiceMethod. For "assembly", the flag
        /// picks between loading in process and loading in an external app domain. Anything else
        /// throws.
        /// </summary>
        public static MethodObject GetMethod(PageInfo pageInfo, string host, bool LoadAssemblyInExternalDomain)
        {
            ParameterString attributeString = new ParameterString(host);
            if (attributeString.IsParam("url"))
            {
                return new WebServiceMethod(pageInfo, host);
            }
            else if (attributeString.IsParam("assembly"))
            {
                return LoadAssemblyInExternalDomain == false ? new AssemblyMethod(pageInfo, host) : new AssemblyMethodExternalDomain(pageInfo, host);
            }

            throw new Exception("Invalid connection string: " + host);
        }
        /// <summary>
        /// Takes the app-domain choice from SystemConfiguration.LoadAssemblyInExternalDomain.
        /// </summary>
        public static MethodObject GetMethod(PageInfo pageInfo, string host)
        {
            return GetMethod(pageInfo, host, SystemConfiguration.LoadAssemblyInExternalDomain);
        }
    }

}
