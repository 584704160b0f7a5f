/*
 * Holds the state shared by one report execution: the report's collections, the three
 * ExecuteDataBuilderData collections, the row range and the progress counters. It also picks the
 * heaviest join between two sets of entities. The second constructor sets only pageInfo, entities
 * and joins, leaving every other collection and Execution null, so an instance built that way
 * serves join lookup only.
 */
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Data;

namespace QuaneVo.Api.ExecuteData
{
  public class ExecuteDataCommon
  {
    // -- Data Members --

    public PageInfo pageInfo;
		public ReportEntityCollection entities;
		public ReportSortCollection sorts;
		public ReportCellCollection cells;
		public ReportJoinCollection joins;
    public CartesianJoinCollection cartesianJoins;
		public ReportFilterCollection filters;
		public ReportDynamicFilterCollection dynamicFilters;
    public ReportColumnCollection columns;
    public ReportGroupFilterCollection groupFilters;
		public ReportSectionCollection sections;
		public ReportServerEventCollection serverEvents;
    public ExecuteDataBuilderDataCollection DataCollectionFull;
    public ExecuteDataBuilderDataCollection DataCollectionCartesian;
    public ExecuteDataBuilderDataCollection DataCollectionMultiDataSource;
    /// <summary>
    /// Both stay -1 unless the report constructor copies the report's range.
    /// </summary>
    public int RangeStart = -1;
    public int RangeEnd = -1;

    public int rowsProcessed;
		public int totalRowCnt;

    // -- Constructors --

		public ExecuteDataCommon(PageInfo pageInfo, Report report, ActiveLocalExecution execution = null)
    {
      this.pageInfo = pageInfo;
      this.entities = report.Entities;
      this.sorts = report.ExecSorts;
      this.cells = report.Cells;
      this.joins = report.Joins;
      this.cartesianJoins = report.CartesianJoins;
      this.filters = report.ExecFilters;
      this.dynamicFilters = report.DynamicFilters;
      this.groupFilters = report.GroupFilters;
      this.sections = report.Sections;
      this.serverEvents = report.ServerEvents;
      this.columns = report.Columns;
			this.Execution = execution;
			this.RangeStart = report.RangeStart;
			this.RangeEnd = report.RangeEnd;
		}

    /// <summary>
    /// Use for cube queries to determine joins
    /// </summary>
    public ExecuteDataCommon(PageInfo pageInfo, ReportEntityCollection entities, ReportJoinCollection joins)
    {
      this.pageInfo = pageInfo;
      this.entities = entities;
      this.joins = joins;
    }

		public ActiveLocalExecution Execution { get; private set; }
		
		public void IncrementRowsProcessed()
		{
			this.rowsProcessed += 1;
			// Integer percentage: 37 of 200 rows gives 18, and a zero total reports 100. Execution
			// must be non-null here.
			Execution.SetPercentage(totalRowCnt == 0 ? 100 : rowsProcessed * 100 / totalRowCnt);
		}

    // -- Methods --

    public Join GetJoin(ExecuteDataBuilderData data, string entityName)
    {
      int maxWeight = -1;
      Join join = null;
      foreach (Entity entity in data.entities)
      {
        Join maybeJoin = joins.GetAndReverseItem(entityName, entity.Name);
        if (maybeJoin != null && maybeJoin.Weight > maxWeight)
        {
          join = maybeJoin;
          maxWeight = maybeJoin.Weight;
        }
      }
      return join;
    }
    
    /// <summary>
    /// Takes the best join from each data2 entity to data1, keeping the heaviest overall. It then
    /// reverses that join when its From entity is not among data1's entities, so the From side
    /// normally lies in data1.
    /// </summary>
    public Join GetJoin(ExecuteDataBuilderData data1, ExecuteDataBuilderData data2)
    {
      int maxWeight = -1;
      Join join = null;
      foreach (Entity entity2 in data2.entities)
      {
        Join maybeJoin = GetJoin(data1, entity2.Name);
        if (maybeJoin != null && maybeJoin.Weight > maxWeight)
        {
          join = maybeJoin;
          maxWeight = maybeJoin.Weight;
        }
      }

      if (join != null)
      {
        // found stays true exactly when no entity of data1 has the join's From name, and only then
        // is the join reversed.
        bool found = true;
        foreach (Entity entity in data1.entities)
        {
          if (entity.Name == join.EntityFromName)
          {
            found = false;
            break;
          }
        }

        if (found)
        {
          join.ReverseJoin();
        }
      }

      return join;
    }

    /// <summary>
    /// Both methods delegate to DataCollectionCartesian, so it must be set first.
    /// </summary>
    public void Filter()
    {
      DataCollectionCartesian.Filter();
    }

    public void FinalSort()
    {
      DataCollectionCartesian.FinalSort();
    }

  }
}
