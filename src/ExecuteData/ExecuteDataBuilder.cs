using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Programmability;

namespace QuaneVo.Api.ExecuteData
{
	/**
	 * @brief Offers services to build report source data.
	 */
	public class ExecuteDataBuilder
	{
		/** @name Public Methods
		 *@{
		 */
		/**
		 * @brief Sets up the class.
		 * 
		 * @param pageInfo Web report page information.
		 * @param report Report.
		 * @param execution Interface to the report setup and execution.
		 */
		public ExecuteDataBuilder(PageInfo pageInfo, Report report, ActiveLocalExecution execution)
		{
			this.pageInfo = pageInfo;
			ExecuteDataCommon = new ExecuteDataCommon(this.pageInfo, report, execution);
		}

		/**
		 * @brief Returns the datatable based off the report design.
		 * 
		 * @return The datatable.
		 */
		public DataTable Execute()
		{
			logger.Debug("Execute: Start");
			if (pageInfo.SetupData.General.IsDebugging)
			{
				Common.Debug.Start(pageInfo);
			}

			TransformEntityCheck();
			InitializeData();


			ExecuteDataCommon.Execution.IndicatePhaseDataQuery();
			ExecuteDataCommon.Execution.SetPercentage(5);

			List<string> sqlStatements = new List<string>();
			List<string> dataSourceIds = new List<string>();
			// In SQL generation mode no data is fetched. The statements are returned to the caller
			// through the exception thrown after the loop, so this method never returns a table in
			// that mode.
			bool isSQLGenerationExec = ExecuteDataCommon.Execution is ExecuteReport && ((ExecuteReport)ExecuteDataCommon.Execution).IsSqlGenerationExecution;
			bool isShowSql = ExecuteDataCommon.Execution is ExecuteReport && ((ExecuteReport)ExecuteDataCommon.Execution).IsShowSQL;
			bool hasCartesianData = ExecuteDataCommon.DataCollectionCartesian != null && ExecuteDataCommon.DataCollectionCartesian.Count > 1;

			if (pageInfo.ReportObjectFactory.Active.RangeEnd > 0 && ExecuteDataCommon.DataCollectionMultiDataSource.Count > 1)
			{
				// This is a join from another report in an execution
				// The range must be cleared for the data source loops
				// to execute all ranges
				pageInfo.ReportObjectFactory.Active.RangeStart = -1;
				pageInfo.ReportObjectFactory.Active.RangeEnd = -1;
			}

			bool isFormulaFilteredPriorToCombine = false;

			for (int j = 0; j < ExecuteDataCommon.DataCollectionMultiDataSource.Count; j++)
			{
				SuspendThread.WaitUntilUnsuspended();
				logger.Debug("Execute: Start Execute");

				ExecuteDataBuilderData data = ExecuteDataCommon.DataCollectionMultiDataSource[j];

				DataObjectBase dataObject = GetDataObject(j);

				if (isSQLGenerationExec)
				{
					if (dataObject is SqlObject && !(dataObject is SqlProcedure))
					{
						((SqlObject)dataObject).CreateSQLColumnList();
						string sqlStatement = ((SqlObject)dataObject).ConstructSqlStmt(hasCartesianData, isShowSql);

						ServerEventType eventType = ServerEventType.OnExecuteSqlStatementConstructed;
						// The server event may replace the constructed statement, and its result
						// is what gets collected.
						sqlStatement = pageInfo.Report.ServerEvents.Execute(eventType, sqlStatement, sqlStatement, dataObject) as string;

						sqlStatements.Add(sqlStatement);

						dataSourceIds.Add(dataObject.DataSource.Name);
					}
				}
				else
				{
					// Only the first table of the returned data set is used.
					data.Dt = dataObject.Execute(ExecuteDataCommon.Execution, false, hasCartesianData).Tables[0];

					// Non-SQL formula filters are applied per source before combining only when no
					// cartesian data, multi-source filters or formula filters on other entities
					// are involved. The flag stops the same filters being applied again after
					// combining.
					if(!dataObject.Filters.HasMultiDataSourceFilters(dataObject.DbConnect) && dataObject.Filters.HasNonSqlFilters(false) && !hasCartesianData && !dataObject.HasDifferentEntityFormulaFilters())
					{
						isFormulaFilteredPriorToCombine = true;
						DataTableFormulaEvaluator.FilterDataTableByFormula(pageInfo, data.Dt, dataObject.Filters, true);
					}
				}

				logger.Debug("Execute: End Execute");

				// Progress per source, for example with 3 sources: 33, 66, 100.
				ExecuteDataCommon.Execution.SetPercentage((j + 1)*100/(ExecuteDataCommon.DataCollectionMultiDataSource.Count));
			}

			if (isSQLGenerationExec)
			{
				throw new WrAllSqlStatementsGeneratedException(sqlStatements.ToArray(), dataSourceIds.ToArray());
			}


			ExecuteDataCommon.Execution.IndicatePhaseDataProcess();

			// Counters are reset before the combine phase, which reports progress against the
			// total row count of all fetched tables.
			ExecuteDataCommon.totalRowCnt = 0;
			ExecuteDataCommon.rowsProcessed = 0;
			ExecuteDataCommon.totalRowCnt = ExecuteDataCommon.DataCollectionMultiDataSource.TotalRowCnt;
			ExecuteDataBuilderData dataCollection;
			ExecuteDataCombine combine = new ExecuteDataCombine(ExecuteDataCommon, pageInfo);

			// Order matters: join the data sources, filter the combined sets, combine cartesian
			// data, sort, and only then append unjoined data.
			combine.CombineMultiDataSourceData();

			ExecuteDataCommon.Filter();

			combine.CombineCartesianData();

			ExecuteDataCommon.FinalSort();

			combine.CombineUnjoinedData();

			// After combining, the first cartesian entry holds the final table.
			dataCollection = ExecuteDataCommon.DataCollectionCartesian[0];


			if(!isFormulaFilteredPriorToCombine) 
			{
				dataCollection.FilterByMultiDataSourceFormulas(hasCartesianData);
			}


			// The event sees columns named by id rather than mnemonic. The names are mapped back
			// afterwards so later processing finds its columns.
			if (ExecuteDataCommon.serverEvents.IsEventDefined(ServerEventType.OnDataCombined))
			{
				foreach (System.Data.DataColumn column in dataCollection.Dt.Columns)
				{
					column.ColumnName = pageInfo.GetIdFromMnemonic(column.ColumnName);
				}

				dataCollection.Dt = ExecuteDataCommon.serverEvents.Execute(ServerEventType.OnDataCombined, dataCollection.Dt, dataCollection.Dt, ExecuteDataCommon.Execution) as DataTable;

				foreach (System.Data.DataColumn column in dataCollection.Dt.Columns)
				{
					column.ColumnName = pageInfo.GetMnemonicFromId(column.ColumnName);
				}
			}

			logger.Debug("Execute: End");
			// Reverts the SQL object conversion done by TransformEntityCheck, so the entities are
			// left as they were before execution.
			UndoTransformEntity();
			return dataCollection.Dt;
		}


		private void InitializeData()
		{
			ExecuteDataGenerate executeDataGenerate = new ExecuteDataGenerate(ExecuteDataCommon, true, pageInfo);
			// Three views of the same report: full (no cartesian split), cartesian, and cartesian
			// split further by data source. Execute queries only the last.
			this.ExecuteDataCommon.DataCollectionFull = executeDataGenerate.GenerateReportData(false, false);
			this.ExecuteDataCommon.DataCollectionCartesian = executeDataGenerate.GenerateReportData(true, false);
			this.ExecuteDataCommon.DataCollectionMultiDataSource = executeDataGenerate.GenerateReportData(true, true);
		}


		private DataObjectBase GetDataObject(int dataIdx)
		{
			ExecuteDataBuilderData data = ExecuteDataCommon.DataCollectionMultiDataSource[dataIdx];
			ExecuteDataObject executeDataObject = new ExecuteDataObject(ExecuteDataCommon, pageInfo);
			// Full filters are requested only when the report spans several sources and this part
			// is not cartesian data.
			bool getFullFilters = (ExecuteDataCommon.DataCollectionMultiDataSource.Count > 1 && !data.isCartesianData);
			return executeDataObject.GetDataObject(data, ExecuteDataCommon.DataCollectionFull.GetContainedData(data), true, getFullFilters);
		}


		/**
		 * @brief Returns whether aggregation and group by statements can be performed in database.
		 *
		 * @return True, if aggregation and group by statements can be performed in database, otherwise false.
		 */
		public bool CanAggregateInDatabase()
		{
			if (!pageInfo.SetupData.General.IsAggregateAndGroupInDatabase)
			{
				return false;
			}

			InitializeData();

			// Database aggregation is considered only for a single data source.
			if (ExecuteDataCommon.DataCollectionMultiDataSource.Count != 1)
			{
				return false;
			}

			DataObjectBase dataObject = GetDataObject(0);

			if (dataObject is SqlObject)
			{
				// The execution state is set for the SQL check and reset afterwards, so this probe
				// leaves the report ready for a real run.
				pageInfo.Report.SetExecutionReady(false);
				bool result = ((SqlObject)dataObject).CanAggregateInDatabase();
				pageInfo.Report.ResetExecution();

				return result;
			}

			return false;
		}
		/**
		 *@}
		 */

		#region transform entity methods
		private void TransformEntityCheck()
		{
			// This custom code setting skips transform entity conversion entirely.
			if (ExecuteDataCommon.pageInfo.SetupData.General.CustomCode.ToLower() == "brasafen")
				return;

			if (!ExecuteDataCommon.entities.ContainsTransformEntity()) { return; }
			InitializeData();

			foreach (Entity entity in ExecuteDataCommon.entities)
			{
				if (entity.IsTransform && entity.IsSqlJoinable(ExecuteDataCommon.joins))
				{
					ReportDataColumnCollection transformDataColumns = new ReportDataColumnCollection();
					DbConnect transformDbConnect = null;

					for (int j = 0; j < ExecuteDataCommon.DataCollectionMultiDataSource.Count; j++)
					{
						DataObjectBase dataObject = GetDataObject(j);

						foreach (QuaneVo.Api.Common.DataColumn dataColumn in dataObject.DataColumns)
						{
							if (dataColumn.EntityNames.Contains(entity.Name))
							{
								// The connection of the first data object that uses the entity is
								// the one the converted entity runs on.
								if (transformDbConnect == null)
								{
									transformDbConnect = dataObject.DbConnect;
								}

								transformDataColumns.Add(dataColumn);
							}
						}
					}

					// Entities with no columns in any data object are left unconverted.
					if (transformDataColumns.Count > 0)
					{
						entity.ConvertTransformEntityToSqlObjectType(transformDataColumns,
							ExecuteDataCommon.filters,
							transformDbConnect);
					}
				}
			}
		}

		private void UndoTransformEntity()
		{
			foreach (Entity entity in ExecuteDataCommon.entities)
			{
				if (entity.IsTransformEntityActive)
				{
					entity.RevertTransformEntityFromSqlObjectType();
				}
			}
		}
		#endregion

		public static ExecuteDataBuilderDataCollection GetCartesianDataCollection(PageInfo pageInfo, Report report)
		{
			ExecuteDataCommon executeDataCommon = new ExecuteDataCommon(pageInfo, report, null);
			ExecuteDataGenerate executeDataGenerate = new ExecuteDataGenerate(executeDataCommon, false, pageInfo);
			return executeDataGenerate.GenerateReportData(true, false);
		}

		private PageInfo pageInfo;
		private ExecuteDataCommon ExecuteDataCommon;
		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
	}

	public class ExecuteDataBuilderDataCollection : List<ExecuteDataBuilderData>
	{
		/**
		 * @brief Gets the total number of rows in all datasets in the collection.
		 * 
		 * @return Total number of rows in all datasets in the collection.
		 */
		public int TotalRowCnt
		{
			get
			{
				int totalRowCnt = 0;
				foreach (ExecuteDataBuilderData data in this)
				{
					// Every entry must already have a table; the count is taken before any
					// combining.
					totalRowCnt += data.Dt.Rows.Count;
				}
				return totalRowCnt;
			}
		}

		/**
		 * @brief Returns the data that contains all of the data in the specified data.
		 * 
		 * @param data The data to test.
		 * 
		 * @return A data that contains all of the data in @em data, or null if no data contains all of the data in @em data.
		 */
		public ExecuteDataBuilderData GetContainedData(ExecuteDataBuilderData data)
		{
			return ContainsEntityList(data.entities);
		}

		/**
		 * @brief Returns the data that contains all of the entities in the specified list of entities.
		 *
		 * @param entities List of entities.
		 *
		 * @return The data that contains all of the entities in the specified list of entities, or null if no data contains all of the entities in the specified list of entities.
		 */
		public ExecuteDataBuilderData ContainsEntityList(List<Entity> entities)
		{
			// Of all entries holding every requested entity, the one with the fewest entities
			// wins. The first one wins on a tie. An empty list matches every entry, and null is
			// returned only when the collection is empty or nothing matches.
			ExecuteDataBuilderData result = null;
			int entityCnt = 0;
			foreach (ExecuteDataBuilderData data in this)
			{
				if (data.ContainsEntityList(entities))
				{
					if (result == null || data.entities.Count < entityCnt)
					{
						result = data;
						entityCnt = data.entities.Count;
					}
				}
			}

			return result;
		}

		/**
		 * @brief Returns the data that contains the specified entity.
		 * 
		 * @param entity The entity object.
		 * 
		 * @return The data that contains the specified entity, or null if no data contains the specified entity.
		 */
		public ExecuteDataBuilderData ContainsEntity(Entity entity)
		{
			foreach (ExecuteDataBuilderData data in this)
			{
				if (data.ContainsEntity(entity)) { return data; }
			}
			return null;
		}

		/**
		 * @name Public Methods
		 *@{
		 */
		/**
		 * @brief Resets whether this data row has been added to the resulting data table.
		 */
		public void ResetIsAccountedFor()
		{
			foreach (ExecuteDataBuilderData data in this)
			{
				data.isAccountedFor = false;
			}
		}

		/**
		 * @brief Resets the original list of entities in each data to the current list of entities.
		 */
		public void StartCartesianCombine()
		{
			foreach (ExecuteDataBuilderData data in this)
			{
				data.StartCartesianCombine();
			}
		}

		/**
		 * @brief Applies the filter to the data as a result of combined datasets.
		 */
		public void Filter()
		{
			// All row filters run over every entry before any group filter, so min/max groups are
			// computed on already filtered rows.
			foreach (ExecuteDataBuilderData data in this)
			{
				SuspendThread.WaitUntilUnsuspended();

                if(data.hasBeenCombined)
				    data.Filter();
			}

			foreach (ExecuteDataBuilderData data in this)
			{
				SuspendThread.WaitUntilUnsuspended();
				if (data.IsGroupFilter)
				{
                    // Group filtering compares neighbouring rows, so combined data is sorted
                    // first. Uncombined data keeps the order it was fetched in.
                    if (data.hasBeenCombined)
					    data.Sort();
					data.GroupFilter();
				}
			}
		}

		/**
		 * @brief Applies the final sorting to the data as a result of combined datasets.
		 */
		public void FinalSort()
		{
			foreach (ExecuteDataBuilderData data in this)
			{
				SuspendThread.WaitUntilUnsuspended();
                // Uncombined data is sorted only when it has non-SQL formula sorts, which the
                // query could not apply.
                if(data.hasBeenCombined || data.UsesNonSQLFormulaSort())
				    data.Sort();
			}
		}
		/**
		 *@}
		 */
	}

	public class ExecuteDataBuilderData
	{
		// Working columns that mark the rows a join has used or checked.
		public const string USED_FLAG = "usedflag";
		public const string CHECKED_FLAG = "checkedflag";
		private ExecuteDataCommon executeDataCommon;
		private DataTable dt;
		public List<Entity> entities = new List<Entity>();
		// record the original entities. Started after joins, the
		// entities list will have the entire cartesian entity list
		public List<Entity> origEntities = new List<Entity>();
		public ExecuteDataBuilderData joinData;
        public string dataJoinEntityName;
		public bool isChild = false;
		public bool hasSort = false;
		public bool isAccountedFor = false;
		public bool isMultiDataSourceBreakoff = false;
        public bool isCartesianData = false;
        public bool hasBeenCombined = false;
        public bool hasBeenCartesianCombined = false;

		//add all sorted with the data
		public List<Sort> sortColumnsAddedThisRun = new List<Sort>();

	    public List<Sort> sortColumnsAddedAllRuns = new List<Sort>();
        
        public ExecuteDataBuilderDataCollection combinedDatas = new ExecuteDataBuilderDataCollection();

        public PageInfo pageInfo;

        #region created only for join data build
		/**
		 * @brief Sets up the class.
		 * 
		 * @param executeDataCommon Shared execution data.
		 * @param joinData The data that is being joined to this data.
		 * @param dataJoinEntityName Name of the entity the data is joined on.
		 */
        public ExecuteDataBuilderData(ExecuteDataCommon executeDataCommon, ExecuteDataBuilderData joinData, string dataJoinEntityName, PageInfo pageInfo)
		{
            this.executeDataCommon = executeDataCommon;
            this.joinData = joinData;
            this.dataJoinEntityName = dataJoinEntityName;
            this.pageInfo = pageInfo;
		}
		#endregion

        /**
		 * @brief Sets up the class.
		 * 
		 * @param executeDataCommon Shared execution data.
		 */
        public ExecuteDataBuilderData(ExecuteDataCommon executeDataCommon, PageInfo pageInfo)
		{
            this.executeDataCommon = executeDataCommon;
            this.pageInfo = pageInfo;
		}

        /**
        * @brief Returns if the entity exists in the data.
        *
        * @param entityName the name of the entity.
        *
        * @return true if data contains entity, else false.
        */
        public bool IsEntityExist(string entityName)
        {
            foreach(Entity entity in entities)
            {
                if (entity.Name == entityName)
                    return true;
            }

            return false;
        }

        /**
        * @brief Gets a list of all data sources on the data.
        *
        * @return List of data source ids.
        */
        public List<int> DataSourceIdList
        {
            get
            {
                List<int> dataSourceIdList = new List<int>();

                foreach(Entity entity in entities)
                {
                    if(!dataSourceIdList.Contains(entity.DataSourceId))
                        dataSourceIdList.Add(entity.DataSourceId);
                }

                return dataSourceIdList;
            }
        }


        /*
         * @brief Set combined data for primary ExecuteDataBuilderData when combining.
         *
         * @param data The data to set.
         * @param dt The datatable to set.
         */
        public void SetCombinedData(ExecuteDataBuilderData data, DataTable dt)
        {
            Dt = dt;

            // Only a merge into data that already has entities marks both sides as combined.
            // Filling an empty target does not count as a combine.
            if(entities.Count > 0)
            {
                hasBeenCombined = true;
                data.hasBeenCombined = true;
            }

            // Entities are merged by name, so a duplicate name from the other data is not added
            // twice.
            foreach(Entity entity in data.entities)
            {
                if(!IsEntityExist(entity.Name))
                    entities.Add(entity);
            }

            //add all of the sorted column
            foreach(Sort sort in sortColumnsAddedThisRun)
                AddSortToAllRuns(sort);
            // The sorts of both sides accumulate in sortColumnsAddedAllRuns without duplicates.
            // SetSortValues and ClearSortValues work from that list.
            foreach (Sort sort in data.sortColumnsAddedThisRun)
                AddSortToAllRuns(sort);
            foreach (Sort sort in data.sortColumnsAddedAllRuns)
				AddSortToAllRuns(sort);
		}

		private void AddSortToAllRuns(Sort sort)
		{
			if (!sortColumnsAddedAllRuns.Contains(sort))
				sortColumnsAddedAllRuns.Add(sort);
		}

        /**
		 * @brief Holds the generated data table.
		 * @{
		 */
		public DataTable Dt
		{
			get
			{
				return dt;
			}
			set
			{
				dt = value;
			}
		}
		/**
		 *@}
		 */

        /**
        * @brief Add a sorted column to the list
        */
        public void AddSortColumn(Sort sort)
        {
            if(!sortColumnsAddedThisRun.Contains(sort))
                sortColumnsAddedThisRun.Add(sort);
        }

        /**
		 * @name Public Methods
		 *@{
		 */
		/**
		 * @brief Gets the ordering used exlcuding filter columns for the datatable.
		 * 
		 * @param executeDataCommon Shared execution data.
		 * 
		 * @return The sort string.
		 */
		public string GetSortString(ExecuteDataCommon executeDataCommon)
		{
            ExecuteDataObject executeDataObject = new ExecuteDataObject(executeDataCommon, pageInfo);
            return executeDataObject.GetDataObject(this, false).GetSortString(true, false, false, false, false, true, false);
        }

		/**
		 * @brief Returns wether this dataset contains all of the entities.
		 * 
		 * @param entities List of entities.
		 * 
		 * @return True if this dataset contains all of the entities whithin it, otherwise false.
		 */
		public bool ContainsEntityList(List<Entity> entities)
		{
			foreach(Entity entity in entities)
			{
				if(!ContainsEntity(entity)) { return false; }
			}
			return true;
		}

		/**
		 * @brief Returns wether this dataset contains the entity.
		 * 
		 * @param entity The entity object.
		 * 
		 * @return True if this dataset contains the entity, otherwise false.
		 */
		public bool ContainsEntity(Entity entity)
		{
			return entities.Contains(entity);
		}

		/**
		 * @brief Returns wether this dataset contains the data specified.
		 * 
		 * @param entityName The name of the entity to check.
		 * 
		 * @return True if this dataset contains the data specified, otherwise false.
		 */
		public bool ContainsEntityName(string entityName)
		{
			foreach (Entity entity in entities)
			{
				if (entity.Name == entityName) { return true; }
			}
			return false;
		}

		/**
		 * @brief Returns the list of entities with the specified data source id.
		 * 
		 * @param dataSourceId The data source ID to match.
		 * 
		 * @return List of entities with the specified data source id.
		 */
		public List<Entity> GetEntitiesByDataSourceId(int dataSourceId)
		{
			List<Entity> dataSourceEntities = new List<Entity>();
			foreach (Entity entity in entities)
			{
				if (entity.DataSourceId == dataSourceId)
				{
					dataSourceEntities.Add(entity);
				}
			}

			return dataSourceEntities;
		}

		/**
		 * @brief Clones the entities in the specified data to the currents datasets entities,
		 * 
		 * @param data The data being cloned.
		 */
		public void CloneEntities(ExecuteDataBuilderData data)
		{
			foreach (Entity entity in data.entities)
			{
				this.entities.Add(entity);
			}
		}

		/**
		 * @brief Clears the entities lists.
		 */
		public void ClearEntities()
		{
			entities.Clear();
		}


		/**
		 * @briefs   Filter any non-sql formulas which have same entities with the combined sql filtered datatable.
		 *			 These formulas were not filtered in wsql's GetDataObject method along with non-sql formulas which have different entities with the
		 *			 combined sql filtered datatable. These formulas are expected to be filtered with the combined datatable after all joins. This is because these
		 *			 formulas are filtered in the next step once the datasource values are combined.
		 *
		 * @param hasCartesianData Whether or not the report has cartesian data.
		 */

		public void FilterByMultiDataSourceFormulas(bool hasCartesianData)
		{
			ExecuteDataObject executeDataObject = new ExecuteDataObject(executeDataCommon, pageInfo);
			DataObjectBase dataObject = executeDataObject.GetDataObject(this, false);
			ReportFilterCollection reportFilterCollection = dataObject.Filters;

			if (reportFilterCollection.Count == 0 || !dataObject.Filters.HasNonSqlFilters(hasCartesianData))
			{
				return;
			}

			DataTableFormulaEvaluator.FilterDataTableByFormula(pageInfo, dt, reportFilterCollection, true);
		}

		/**
		 * @brief Filters the entire dataset.
		 */
		public void Filter()
		{
			ExecuteDataObject executeDataObject = new ExecuteDataObject(executeDataCommon, pageInfo);
			DataObjectBase dataObject = executeDataObject.GetDataObject(this, false);

			// With formula filters present, no row filter string is built and the table is left
			// unfiltered here.
			string filterString = dataObject.Filters.ContainsFormulaFilters() ? null : dataObject.GetFilterString(true, false, true, false);

			if (filterString != null)
			{
				DataView dv = this.Dt.DefaultView;
				logger.DebugFormat("Filter string: {0}", filterString);
				dv.RowFilter = filterString;
				// ToTable copies only the rows that pass the filter, and the copy replaces the
				// table.
				Dt = dv.ToTable();
			}

		}

		public void Sort()
		{
			ExecuteDataObject executeDataObject = new ExecuteDataObject(executeDataCommon, pageInfo);
			DataObjectBase dataObject = executeDataObject.GetDataObject(this, false);

			// Formula sorts are done by the formula evaluator instead of DataView, and skip the
			// comma renaming and null substitution.
			if (dataObject.Sorts.ContainsFormulaSort())
			{
				DataTableFormulaEvaluator.SortDataTable(pageInfo, dt, dataObject.Sorts, true);
				return;
			}

			// Column names containing commas are renamed temporarily, because DataView.Sort treats
			// a comma as a column separator. ReplaceSortAndDataColumnCommas must run afterwards to
			// restore both the column and the sort text.
			var origColumnNames = RemoveSortAndDataColumnCommas(dataObject);

			string sortString = dataObject.GetSortString(true);
			if (sortString != null)
			{
				// After cartesian combining, nulls in ascending sort columns are replaced by the
				// column's maximum so those rows sort last. ClearSortValues puts the nulls back
				// after sorting.
				if (hasBeenCartesianCombined)
					SetSortValues();
				DataView dv = this.Dt.DefaultView;
				logger.DebugFormat("Sort string: {0}", sortString);
				dv.Sort = sortString;
				Dt = dv.ToTable();
				//after sort, restore it.
				if (hasBeenCartesianCombined)
					ClearSortValues();
			}

			ReplaceSortAndDataColumnCommas(origColumnNames, dataObject);
		}

	    private string[] RemoveSortAndDataColumnCommas(DataObjectBase dataObject)
	    {
			var origColumnNames = new string[dt.Columns.Count];

		    var commaSorts = dataObject.Sorts.FindAll(s => !s.IsFormula && s.SortText.Contains(","));
		    for (int i = 0; i < dt.Columns.Count; i++)
		    {
			    var sortIdx = commaSorts.FindIndex(s => s.SortText == dt.Columns[i].ColumnName);
			    if (sortIdx != -1)
			    {
				    origColumnNames[i] = dt.Columns[i].ColumnName;
				    // Example: a comma-named sort column at index 3 becomes
				    // "wrTempColCommaAlias3", and its sort text is pointed at the new name.
				    dt.Columns[i].ColumnName = "wrTempColCommaAlias" + i.ToString(CultureInfo.InvariantCulture);
				    commaSorts[sortIdx].SortText = dt.Columns[i].ColumnName;
			    }
		    }

		    return origColumnNames;
	    }

		private void ReplaceSortAndDataColumnCommas(string[] origColumnNames, DataObjectBase dataObject)
		{
			for (int i = 0; i < origColumnNames.Length; i++)
			{
				if (!string.IsNullOrEmpty(origColumnNames[i]))
				{
					var sortIdx = dataObject.Sorts.FindIndex(s => s.SortText == dt.Columns[i].ColumnName);
					if (sortIdx == -1)
					{
						// Every renamed column must still have a sort whose text equals the
						// temporary alias, otherwise the original name cannot be restored.
						throw new Exception("Matching sort not found for renamed column: " + origColumnNames[i]);
					}

					dt.Columns[i].ColumnName = origColumnNames[i];
					dataObject.Sorts[sortIdx].SortText = origColumnNames[i];
				}
			}
		}

		public bool UsesNonSQLFormulaSort()
		{
			ExecuteDataObject executeDataObject = new ExecuteDataObject(executeDataCommon, pageInfo);
			DataObjectBase dataObject = executeDataObject.GetDataObject(this, false);

			return dataObject.Sorts.HasNonSqlSorts();
		}

		public bool IsGroupFilter
		{
			get
			{
				foreach (GroupFilter groupFilter in executeDataCommon.groupFilters)
				{
					if (ContainsEntityName(groupFilter.EntityName))
					{
						if (groupFilter.IsEntireDataSet || ContainsEntityName(groupFilter.GroupEntityName))
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public void GroupFilter()
		{
			ExecuteDataObject executeDataObject = new ExecuteDataObject(executeDataCommon, pageInfo);
			DataObjectBase dataObject = executeDataObject.GetDataObject(this, false);
			foreach (GroupFilter groupFilter in executeDataCommon.groupFilters)
			{
				if (ContainsEntityName(groupFilter.EntityName))
				{
					if (groupFilter.IsEntireDataSet || ContainsEntityName(groupFilter.GroupEntityName))
					{
						bool sortAgain = false;
						ExecuteBreakField groupBreakField;
						// A null break field means the whole table is treated as one group.
						if (groupFilter.IsEntireDataSet)
						{
							groupBreakField = null;
						}
						else if (groupFilter.IgnoreOtherGroups)
						{
							// This branch re-sorts only by the group so that break detection
							// ignores other groups. The rows are then out of report order, so they
							// are sorted again after filtering.
							var dv = dt.DefaultView;
							dv.Sort = ExecuteBreakField.GetSortString(pageInfo, groupFilter.GroupName);
							dt = dv.ToTable();
							sortAgain = true;
							groupBreakField = new ExecuteBreakField(executeDataCommon.pageInfo, dt, groupFilter.GroupName, null);
						}
						else
						{
							// This branch breaks on the group using the current report sorts, so
							// the table must already be sorted by them. Filter() sorts before
							// calling this.
							groupBreakField = new ExecuteBreakField(executeDataCommon.pageInfo, dt, groupFilter.GroupName, dataObject.Sorts);
						}

						int i = 0;
						for (; i < dt.Rows.Count; i++)
						{
							//Find the group min or max value starting with current entity
							object groupValue;
							if (dt.Rows[i][groupFilter.Name] == DBNull.Value)
							{
								// DBNull is compared as null, so DataValue.Compare decides where
								// nulls rank against real values.
								groupValue = null;
							}
							else
							{
								groupValue = DataValue.GetCompareValue(groupFilter.DataType, groupFilter.EffectiveDataType, dt.Rows[i][groupFilter.Name]);
							}

							// Scan forward from row i to find the group's extreme value. The scan
							// stops at the first group break, or at the end of the table when the
							// filter covers the entire data set.
							int j = (i + 1);
							for (; j < dt.Rows.Count; j++)
							{
								//see if there are any more entities in this group.
								if (groupBreakField != null && groupBreakField.IsBreak(j, i)) break;
								object currentEntityValue;
								if (dt.Rows[j][groupFilter.Name] == DBNull.Value)
								{
									currentEntityValue = null;
								}
								else
								{
									currentEntityValue = DataValue.GetCompareValue(groupFilter.DataType, groupFilter.EffectiveDataType, dt.Rows[j][groupFilter.Name]);
								}

								int compare = DataValue.Compare(groupFilter.EffectiveDataType, currentEntityValue, groupValue);
								switch (groupFilter.Operator)
								{
									case wrGroupFilterOperator.Minimum:
										if (compare < 0)
										{
											groupValue = currentEntityValue;
										}
										break;
									case wrGroupFilterOperator.Maximum:
										if (compare > 0)
										{
											groupValue = currentEntityValue;
										}
										break;
								}
							}

							//delete from max of group to end of group
							if (j - i > 1)
							{
								// Walk backwards so that RemoveAt does not shift rows not yet
								// visited. Each removal also lowers j, so j still points at the
								// first row after the group.
								for (int f = j - 1; f >= i; f--)
								{
									object compareValue;
									if (dt.Rows[f][groupFilter.Name] == DBNull.Value)
									{
										compareValue = null;
									}
									else
									{
										compareValue = DataValue.GetCompareValue(groupFilter.DataType, groupFilter.EffectiveDataType, dt.Rows[f][groupFilter.Name]);
									}
									if (DataValue.Compare(groupFilter.EffectiveDataType, compareValue, groupValue) != 0)
									{
										dt.Rows.RemoveAt(f);
										j--;
									}
								}
							}

							// The loop's i++ then lands on j, the first row of the next group.
							// Example: a Minimum filter over rows 0..3 with values 5,2,7,2. The
							// minimum is 2, and the rows with 5 and 7 are removed. j drops from 4
							// to 2, i becomes 1, and the next group starts at row 2.
							i = j - 1;
						}

						if (sortAgain)
						{
							Sort();
						}
					}
				}
			}
		}

        public static Object GetMinMaxValue(PageInfo pageInfo, DataTable dt, string columnName, bool getMaxValue)
        {
            // The .NET column type is checked first. Other types fall back to the report column's
            // data type. Numbers and dates are returned as invariant-culture strings, so they can
            // be stored into the column and matched in Select expressions.
            switch (dt.Columns[columnName].DataType.Name)
            {
                case "string":
                    return getMaxValue ? "\u00FF\u00FF" : "\0\0";
                case "Int16":
                    return (getMaxValue ? Int16.MaxValue : Int16.MinValue).ToString(CultureInfo.InvariantCulture);
                case "Int32":
                    return (getMaxValue ? Int32.MaxValue : Int32.MinValue).ToString(CultureInfo.InvariantCulture);
                case "Int64":
                    return (getMaxValue ? Int64.MaxValue : Int64.MinValue).ToString(CultureInfo.InvariantCulture);
                default:
                    break;
            }

            int dataType = pageInfo.Report.Entities.EntityColumns.GetColumn(columnName).DataType;

            object result = null;

            switch (dataType)
			{
				case QuaneVo.Api.Common.Constants.DataType.Character:
					result = getMaxValue ? "\u00FF\u00FF" : "\0\0";
					break;
				case QuaneVo.Api.Common.Constants.DataType.DateTime:
				case QuaneVo.Api.Common.Constants.DataType.Date:
                    result = (getMaxValue ? DateTime.MaxValue.Date : DateTime.MinValue.Date).ToString(CultureInfo.InvariantCulture);
					break;
				case QuaneVo.Api.Common.Constants.DataType.Long:
                    result = (getMaxValue ? int.MaxValue : int.MinValue).ToString(CultureInfo.InvariantCulture);
					break;
				case QuaneVo.Api.Common.Constants.DataType.Float:
                    result = (getMaxValue ? Single.MaxValue : Single.MinValue).ToString(CultureInfo.InvariantCulture);
					break;
				case QuaneVo.Api.Common.Constants.DataType.Currency:
                    result = (getMaxValue ? decimal.MaxValue : decimal.MinValue).ToString(CultureInfo.InvariantCulture);
					break;
				case QuaneVo.Api.Common.Constants.DataType.Integer:
                    result = (getMaxValue ? int.MaxValue : int.MinValue).ToString(CultureInfo.InvariantCulture);
					break;
				case QuaneVo.Api.Common.Constants.DataType.Boolean:
                    result = getMaxValue ? true : false;
					break;
				case QuaneVo.Api.Common.Constants.DataType.Guid:
					result = getMaxValue ? QuaneVo.Api.Reports.Sort.GuidMaxValue : QuaneVo.Api.Reports.Sort.GuidMinValue;
					break;
				default:
					result = getMaxValue ? "\u00FF\u00FF" : "\0\0";
					break;
            }

			return result;
		}
        /*
         * Sets the null values of ascending, non-formula sort columns to the
         * maximum value so those rows sort last.
         */
        public void SetSortValues()
        {
            foreach (Sort sort in sortColumnsAddedAllRuns)
            {
                // Only ascending non-formula sorts are changed, and nulls get the maximum value,
                // so they sort after real values.
                if (!sort.IsFormula && sort.AscendingFlag)
                {
                    object newvalue = GetMinMaxValue(pageInfo, dt, sort.SortText, sort.AscendingFlag);
                    string filtername = QuaneVo.Api.Reports.Filter.GetDataSetFilterName(sort.SortText, true);
                    filtername += " is null";
                    DataRow[] rows = dt.Select(filtername);
                    foreach (DataRow objDataRow in rows)
                        objDataRow[sort.SortText] = newvalue;
                }
            }//end of foreach
        }
        /*
         * Restores the values set by SetSortValues to null.
         */
        public void ClearSortValues()
        {
            foreach (Sort sort in sortColumnsAddedAllRuns)
            {
                if (!sort.IsFormula && sort.AscendingFlag)
                {
                    // The value found must be the same one SetSortValues stored, so both must
                    // compute it from the same column and sort direction.
                    object oldvalue = GetMinMaxValue(pageInfo, dt, sort.SortText, sort.AscendingFlag);

                    string FilterName = QuaneVo.Api.Reports.Filter.GetDataSetFilterName(sort.SortText, true);

                    FilterName += " = '" + oldvalue;
                    FilterName += "'";

                    DataRow[] rows = dt.Select(FilterName);

                    foreach (DataRow objDataRow in rows)
                        objDataRow[sort.SortText] = DBNull.Value;

                }
            }//end of foreach
        }

        /**
        * @brief Returns the many entity name from one entity name of combined data.
        *
        * @param oneEntityName The entity name of the one side of a many-one relationship.
        *
        * @return The entity name of the many side's entity.
        */
        public string GetCartesianManyEntityName(String oneEntityName)
        {
            string[] result = GetCartesianManyEntityNames(oneEntityName);
            // Null when no join links the entity to any entity of this data. Otherwise the first
            // match in entity order is returned.
            if (result.Length == 0) { return null; }
            else { return result[0]; }
        }

        /**
		 * @brief Returns the many entity name from one entity name of combined data.
		 * 
		 * @param oneEntityName The entity name of the one side of a many-one relationship.
		 * 
		 * @return The entity name of the many side's entity.
		 */
        public string[] GetCartesianManyEntityNames(String oneEntityName)
        {
            List<string> result = new List<string>();

            foreach (Entity entity in entities)
            {
                // we puposely do not take join type into account here
                // as that decision should have already been made once we
                // have to potentially timeshift 
                Join join = executeDataCommon.pageInfo.SetupData.Joins.GetItem(oneEntityName, entity.Name, false, false);
                if (join != null)
                {
                    if ((RelationType)join.RelationType == RelationType.OneToMany)
                        result.Add(join.EntityToName);
                    else if ((RelationType)join.RelationType == RelationType.ManyToOne)
                        result.Add(join.EntityFromName);
                }
            }
            return result.ToArray();
        }

        
        /**
		 * @brief Set the original entities to begin combining after joining.
		 */
        public void StartCartesianCombine()
        {
            // This must run before cartesian combining starts, while entities still holds only
            // this data's own entities.
            origEntities.Clear();
            foreach (Entity entity in entities)
            {
                origEntities.Add(entity);
            }
        }

        /**
		 * @brief Combine data for use when handling for cartesian joins.
		 * 
		 * @param data The data to combine.
		 */
        public void CombineCartesianDatas(ExecuteDataBuilderData data)
        {
            // The first call also records a snapshot of this data, so combinedDatas holds every
            // part of the cartesian combine.
            if(combinedDatas.Count == 0)
                combinedDatas.Add(Clone(this));    

            combinedDatas.Add(Clone(data));
        }

        private ExecuteDataBuilderData Clone(ExecuteDataBuilderData data)
        {
            ExecuteDataBuilderData datatable = new ExecuteDataBuilderData(executeDataCommon, pageInfo);
            // The clone is built from origEntities, the entities recorded before cartesian
            // combining, not the merged list.
            foreach(Entity entity in data.origEntities)
            {
                datatable.entities.Add(entity);
            }

            return datatable;
        }

        /**
        * @brief Return a list of entities that are on the same level as entityName, used for cartesian handling.
		* 
		* @param entityName The entity used to match levels.
		* 
		* @return The entity name list.
		*/
        public List<string> GetSameLevelEntityNames(string entityName)
        {
            List<string> result = new List<string>();
            foreach (ExecuteDataBuilderData data in combinedDatas)
            {
                if (data.IsEntityExist(entityName))
                {
                    ExecuteDataObject executeDataObject = new ExecuteDataObject(executeDataCommon, pageInfo);
                    DataObjectBase dataObject = executeDataObject.GetDataObject(data);
                    foreach (Entity entity in data.entities)
                    {
                        if (!result.Contains(entity.Name))
                        {
                            // Each one-to-many step on the join path adds 1 and each many-to-one
                            // step subtracts 1. Entities with a net count of 0 or less are kept.
                            // Example: a path with one one-to-many step gives 1, and that entity
                            // is excluded.
                            int joinCount = 0;
                            if (entity.Name != entityName)
                            {
                                Join[] joinPathway = dataObject.Joins.GetJoinPathway(entityName, entity.Name, true);
                                foreach (Join pathwayJoin in joinPathway)
                                {
                                    switch ((RelationType)executeDataCommon.pageInfo.SetupData.Joins.GetRelationType(pathwayJoin.EntityFromName, pathwayJoin.EntityToName))
                                    {
                                        case RelationType.OneToMany:
                                            joinCount++;
                                            break;
                                        case RelationType.ManyToOne:
                                            joinCount--;
                                            break;
                                    }
                                }
                            }

                            // The entity itself always has count 0 and is included.
                            if (joinCount <= 0)
                                result.Add(entity.Name);
                        }
                    }
                }
            }
            return result;
        }

		private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");
    }
}
