/*
 * Adapts the SQL statement base class to MDX sources: it reports its object type as "mdx", builds
 * its statement text from the base data object name alone, and sends every execution through the
 * base Execute with sorting and filtering on. GetObjectData and GetDropdownData each store state
 * on the instance first (the object name or dropdown info), then execute and shape the result,
 * logging and rethrowing any exception.
 */
using System;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;

namespace QuaneVo.Api.Data
{
	///<summary>
	/// Defines the MDX statements to be stored in the stmt object. The merge of the stmt and the sdoInstance
	/// will let us manage the MDX calls seamlessly within the software.
	///</summary>
    public class OlapMdxStmt : SqlSqlStmt
    {
        /// <summary>
        /// One static logger shared by every instance and both catch blocks below.
        /// </summary>
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        //---------------------------------------------------------------------------------
        #region Constructors

        public OlapMdxStmt(PageInfo pageInfo, int dataSourceId)
            : base(pageInfo, dataSourceId)
        {
        }
        
        public OlapMdxStmt(PageInfo pageInfo, string dbType, string dataConnStr)
            : base(pageInfo, dbType, dataConnStr)
        {
        }

        #endregion
        //---------------------------------------------------------------------------------
        #region Properties

        public override string ObjectType
        {
            get
            {
                return "mdx";
            }
        }
        #endregion
        //---------------------------------------------------------------------------------
        #region Public members

        ///<summary>
        /// Execute the statement, set the result in this.
        ///</summary>
        public override DataSet Execute(ActiveLocalExecution execution = null, bool sortAndFilter = false, bool hasCartesianData = false)
        {
            // The arguments are not forwarded: sorting and filtering is always requested and
            // Cartesian data never.
            return base.Execute(execution, true, false);
        }

        public override string ConstructSqlStmt(bool hasCartesianData = false, bool isSqlGenerationExecution = false)
        {
            // The statement text is just the table name built from BaseDataObjectName, so that
            // name must be set before executing.
            return GetTableName(BaseDataObjectName, true, false);
        }

        public override DataTable GetObjectData(string entityName)
        {
            try
            {
                // Must come before Execute, because ConstructSqlStmt reads this name.
                BaseDataObjectName = entityName;

                // ToTable with true keeps only distinct rows, limited to the columns from
                // GetDataColumnsArray, taken from the first result table.
                return Execute(null, true, false).Tables[0].DefaultView.ToTable(true, GetDataColumnsArray(false));
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        public override DataTable GetDropdownData(string columnName, string dropdownValue, int dataType, DropDownValueSearchDirection ddOptionSearchDirection,
				wrReportFilterSearchMode searchMode = wrReportFilterSearchMode.StartsWith)
        {
            try
            {
                // Stores the dropdown settings on this instance so the following Execute uses
                // them.
                CreateDropdownInfo(columnName, dropdownValue, dataType, true, false, false, searchMode, DropDownValueSearchDirection.After);

                DataSet ds = Execute(null, true, false);
                return FormatDataForFilterList(ds, dataType, true);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }
        #endregion
    }
}
