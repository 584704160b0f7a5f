/*
 * Serves report data and schemas from the single file named by the data source, picking the reader
 * from the data source's file type. Every read goes through ReadFile, which returns the file's
 * contents as a DataSet. GetData then moves the one requested table into a fresh DataSet, and
 * GetSchema keeps that table's schema in the page's schema cache under its table name, so later
 * column lookups do not read the file again. Execute, GetObjectData and GetDropdownData sort,
 * filter and project the loaded table in memory with DataView. Key information is reported as
 * null.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Data
{
    /// <summary>
    /// Data object over a file data source. The object type it reports is the same for XML and
    /// spreadsheet file types.
    /// </summary>
    public class FileObject : DataObjectBase
    {
        /// <summary>
        /// Shared by all instances. Data and dropdown lookups log their exceptions here before
        /// rethrowing them.
        /// </summary>
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        public FileObject(PageInfo pageInfo, int dataSourceId) : base(pageInfo, dataSourceId) { }

        /// <summary>
        /// The null argument is cast to string so the call binds to the base constructor that takes
        /// a connection string instead of a data source id.
        /// </summary>
        public FileObject(PageInfo pageInfo, string dataConnStr) : base(pageInfo, (string)null, dataConnStr) { }
        /// <summary>
        /// Fixed to "xmltable" for every file type, including "excel" and "excelxml".
        /// </summary>
        public override String ObjectType { get { return "xmltable"; } }

 
        /// <summary>
        /// Always loads the whole base table and hands it to SortAndFilter with a false flag.
        /// MethodObject passes the entity's SuppressSortAndFilter in that position.
        /// </summary>
        public override DataSet Execute(ActiveLocalExecution execution, bool sortAndFilter = false, bool hasCartesianData = false)
        {
            DataSet ds = GetData(GetTableName(BaseDataObjectName, false), DataObjectCallType.Data);
            return SortAndFilter(ds, false); 
        }

        /// <summary>
        /// Returns the cached schema when one exists. On a miss, it reads the file in schema mode,
        /// takes its first table and stores it under tableName.
        /// </summary>
        private DataTable GetSchema(string tableName)
        {
            if (pageInfo.SchemaCache.ContainsSchema(tableName))
                return pageInfo.SchemaCache.GetSchema(tableName);
            DataSet ds = this.GetData(tableName, DataObjectCallType.Schema);
            DataTable table = ds.Tables[0];
            // A DataTable can belong to only one DataSet. It is detached here so that later
            // callers can add the cached table to another set.
            ds.Tables.RemoveAt(0);
            pageInfo.SchemaCache.AddSchema(tableName, table);
            return table;
        }

        /// <summary>
        /// Builds an entity's column table from the file's own schema or from stored metadata,
        /// depending on the entity's effective schema access type. Any other access type throws. On
        /// the Datasource path, the cached raw schema goes through CreateSchemaTable, using the
        /// data-mapping setting, and then through SetColumnMnemonicsAndSort.
        /// </summary>
        public override DataTable GetEntityColumns(string entityName, bool includeEntityName, bool isDbName, bool getActualNames = false)
        {
            Entity entity = GetEntity(entityName, isDbName);
            DataTable table;

            switch(entity.GetEffectiveSchemaAccessType(getActualNames))
            {
                case wrSchemaAccessType.Datasource:
                {
                    string tableName = GetTableName(entity.Name, true);
                    table = GetSchema(tableName);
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

            // Entity-name prefixing applies to both paths. ValidateObject runs last, on the final
            // table.
            if (includeEntityName)
            {
                AddEntityNameToEntityColumns(entity.Name, table);
            }

            ValidateObject(entity.Name, table);
            return table;
        }

        /// <summary>
        /// Nothing about keys is read from the file, so both key lookups return null rather than an
        /// empty collection.
        /// </summary>
        public override PrimaryKeyInfoCollection GetPrimaryKeyColumnInfo()
        {
            return null;
        }

        public override ForeignKeyInfoCollection GetForeignKeyColumnInfo()        
        {
            return null;
        }

        /// <summary>
        /// Writes the raw cached schema, before any CreateSchemaTable step, as debug output.
        /// </summary>
        public override void WriteXmlSchema(string entityName, bool includeEntityName, bool isDbName)
        {
            Entity entity = GetEntity(entityName, isDbName);
            string tableName = GetTableName(entity.Name, true);
            DataTable table = GetSchema(tableName);
            WriteDebugData(table, true);
        }

        /// <summary>
        /// Loads the full table named by the dropdown info and renames each column to
        /// entityName.column. For entity Orders, column Region becomes Orders.Region. ToTable(true,
        /// ...) then keeps only the columns named by GetDataColumnsArray and drops duplicate rows.
        /// ToTable finds columns by name, so the names it is given must match the prefixed form.
        /// </summary>
        public override DataTable GetObjectData(string entityName)
        {
            try
            {
                CreateDropdownInfo(entityName);
                DataSet ds = GetData(GetTableName(this.DropdownInfo.tableName, false), DataObjectCallType.Data);
                foreach (System.Data.DataColumn column in ds.Tables[0].Columns)
                {
                    column.ColumnName = string.Format("{0}.{1}", entityName, column.ColumnName);
                }

                return ds.Tables[0].DefaultView.ToTable(true, GetDataColumnsArray(false));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Produces filter-list values in memory. CreateDropdownInfo prepares the column and a row
        /// filter, then the whole table is loaded, sorted on that column, filtered and reduced to
        /// the distinct values of that one column.
        /// </summary>
        public override DataTable GetDropdownData(string columnName, string dropdownValue, int dataType, DropDownValueSearchDirection ddOptionSearchDirection, wrReportFilterSearchMode searchMode)
        {
            try
            {
                CreateDropdownInfo(columnName, dropdownValue, dataType, true, false, false, searchMode, ddOptionSearchDirection);
                DataView dv = GetData(GetTableName(this.DropdownInfo.tableName, false), DataObjectCallType.Data).Tables[0].DefaultView;
                dv.Sort = this.DropdownInfo.colName;
                // With colName Region this gives "Region desc" for Before and "Region asc" for any
                // other direction.
                dv.Sort += (ddOptionSearchDirection == DropDownValueSearchDirection.Before) ? " desc" : " asc";
                dv.RowFilter = this.DropdownInfo.filterStr;

                // Distinct is true, so each value appears once. The rows keep the view's sort
                // order.
                DataTable table = dv.ToTable(true, new string[] { this.DropdownInfo.colName });

                // FormatDataForFilterList takes a DataSet, so the single result table is wrapped
                // in a new one.
                DataSet ds = new DataSet();
                ds.Tables.Add(table);

                return this.FormatDataForFilterList(ds, dataType, true);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Reads the file's schema with no table name. Any failure, such as an empty file name or
        /// an unknown file type, is rethrown as a user message that carries only the original
        /// message text.
        /// </summary>
        public override void TestConnection()
        {
            try
            {
                ReadFile(null, DataObjectCallType.Schema);
            }
            catch (Exception ex)
            {
                throw new WrUserMessage(ex.Message, WrUserMessageType.Text, null);
            }
        }

        /// <summary>
        /// Lists the name of every table found in the file's schema. Failures are not thrown: an
        /// "_error_:" entry with the message is added instead, so callers must check for that
        /// prefix.
        /// </summary>
        public override string[] GetObjectNames(bool checkReturnType = true, bool useSchemaNames = false)
        {
            List<string> names = new List<string>();
            try
            {
                DataSet ds = ReadFile(null, DataObjectCallType.Schema);
                foreach (DataTable table in ds.Tables)
                {
                    names.Add(table.TableName);
                }
            }
            catch (Exception ex)
            {
                names.Add("_error_:" + ex.Message);
            }

            return names.ToArray();
        }

        /// <summary>
        /// Reads the file and moves the requested table into a new DataSet, so callers always find
        /// it at Tables[0]. A name that matches no table throws.
        /// </summary>
        private DataSet GetData(string tableName, DataObjectCallType callType)
        {
            DataSet ds = this.ReadFile(tableName, callType);
            DataTable table = ds.Tables[tableName];
            if (table == null)
            {
                throw new Exception("Table name not found: " + tableName);  
            }

            DataSet ds2 = new DataSet();
            // The table has to leave its original set before it can be added to ds2.
            ds.Tables.Remove(table);
            ds2.Tables.Add(table);
            return ds2; 
        }

        /// <summary>
        /// Chooses the reader from the lower-cased file type. For "xml", schema calls read only the
        /// XML schema, and data calls read the data along with its inline schema. "excelxml" and
        /// "excel" pass a schema-only flag to the importers, and only the "excel" path receives
        /// tableName. An empty file name or any other file type throws.
        /// </summary>
        private DataSet ReadFile(string tableName, DataObjectCallType callType)
        {
            if (string.IsNullOrEmpty(this.DataSource.FileName))
            {
                throw new Exception("Data source fileName is empty");
            }
            
            DataSet ds = null;
            
            try
            {
                switch (this.DataSource.FileType.ToLower())
                {
                    case "xml":
                        {
                            ds = new DataSet();
                            if (callType == DataObjectCallType.Schema)
                            {
                                ds.ReadXmlSchema(this.DataSource.FileName);
                            }
                            else
                            {
                                ds.ReadXml(this.DataSource.FileName, XmlReadMode.ReadSchema);
                            }
                            break;
                        }
                    case "excelxml":
                        {
                            ds = ExcelImport.ImportExcelXML(this.DataSource.FileName, true, true, callType == DataObjectCallType.Schema);
                            break;
                        }
                    case "excel":
                        {
                            ds = ExcelImport.ImportExcelXLS(this.DataSource.FileName, callType == DataObjectCallType.Schema, tableName);
                            break;
                        }
                    default:
                        {
                            throw new Exception("Data source fileType is empty or invalid");
                        }
                }
            }
            catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException) 
            {
                throw DbConnect.RegisterException(ex);
            }
            return ds;
        }        

        public override String DateFormat { get { return "yyyy-MM-dd HH:mm:ss"; } }
    }
}
