/*
 * Merges the in-memory DataTables held by an ExecuteDataCommon into fewer tables.
 * CombineMultiDataSourceData rebuilds each entry of DataCollectionCartesian from its pieces in
 * DataCollectionMultiDataSource, using the report's joins. CombineCartesianData folds each entry
 * that carries joinData into that partner, and CombineUnjoinedData pairs whatever is left row by
 * row. Every join goes through CombineJoinedData: CombineDataSetup builds the column union and
 * adds a usedflag column to both inputs, the inner-join step runs, outer-join steps copy rows
 * still unflagged, and CombineDataCleanup drops the flag again. The cartesianJoin field, set by
 * the first two entry points, steers join choice, sort copying and debug file names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Data;
using DataColumn = System.Data.DataColumn;

namespace QuaneVo.Api.ExecuteData
{
  public class ExecuteDataCombine
  {
    // -- Class Members --

    #region Static Logger

    static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

    #endregion


    // -- Data Members --

    private ExecuteDataCommon ExecuteDataCommon;
    /// <summary>
    /// True after CombineCartesianData starts and false after CombineMultiDataSourceData starts;
    /// CombineUnjoinedData leaves it unchanged. It decides where CombineJoinedData gets key columns
    /// and join type, which join class ProcessInnerJoin builds, whether CombineDataColumns copies
    /// sorts, and the "c" or "m" debug file prefix.
    /// </summary>
    private bool cartesianJoin;
    /// <summary>
    /// Set on the first cartesian merge and never reset, so it persists across later calls on this
    /// instance; ProcessInnerJoin compares each join's first key column entity against it.
    /// </summary>
    private string firstCartesianEntityName;
    public PageInfo pageInfo;

    // -- Constructor --

    public ExecuteDataCombine(ExecuteDataCommon ExecuteDataCommon, PageInfo pageInfo)
    {
      this.ExecuteDataCommon = ExecuteDataCommon;
      this.pageInfo = pageInfo;
    }

    // -- Methods --

    public void CombineMultiDataSourceData()
    {
      // Each cartesian entry keeps its entity list but loses its data. Its pieces, one per data
      // source id, are looked up in DataCollectionMultiDataSource and merged back into it one at a
      // time.
      logger.Debug("CombineMultiDataSourceData: Start");
      cartesianJoin = false;

      // Determine which data to keep, and which needs to be combined into the other
      // Go through all of the data objects
      // Get the entity names that this object is made up of
      // Determine if this data collection should be used, or if it should be combined into another data object
      foreach (ExecuteDataBuilderData data in ExecuteDataCommon.DataCollectionCartesian)
      {
	      SuspendThread.WaitUntilUnsuspended();
        // The entity list is copied before ClearEntities so the loop can still enumerate data
        // source ids while SetCombinedData rebuilds data's own entities from the merged pieces.
        ExecuteDataBuilderData entityList = new ExecuteDataBuilderData(ExecuteDataCommon, pageInfo);
        entityList.CloneEntities(data);

        data.ClearEntities();

        // Flags are reset per cartesian entry, so a piece shared by several entries is merged into
        // each of them once.
        ExecuteDataCommon.DataCollectionMultiDataSource.ResetIsAccountedFor();
        int iteration = 0;
        bool done = false;
        while (!done)
        {
          // A piece with no join to what is merged so far is retried on a later pass. Example:
          // pieces A, B, C visited in that order, with joins only A-C and C-B: pass 1 takes A,
          // fails on B, joins C; pass 2 joins B. After 100 passes the method throws.
          if (++iteration > 100)
          {
            throw new Exception("Error in ExecuteDataCombine.CombineMultiDataSourceData; infinite loop");
          }
          done = true;
          foreach (int dataSourceId in entityList.DataSourceIdList)
          {
            List<Entity> entities = entityList.GetEntitiesByDataSourceId(dataSourceId);
            ExecuteDataBuilderData containedData = ExecuteDataCommon.DataCollectionMultiDataSource.ContainsEntityList(entities);
            // ContainsEntityList must find a piece holding these entities; a missing piece is an
            // error, not something to skip.
            if (containedData == null)
            {
              throw new Exception("ExecuteDataCombine.CombineMultiDataSourceData: containedData is null: dataSourceId: " + dataSourceId);
            }
            if (!containedData.isAccountedFor)
            {
              // Check if the data is empty
              if (data.Dt == null)
              {
                data.SetCombinedData(containedData, containedData.Dt);
                containedData.isAccountedFor = true;
              }
              // else - the data is not empty - try and join
              else if (CombineJoinedData(data, containedData))
              {
                WriteDebugData(data);
                containedData.isAccountedFor = true;
              }
              else
              {
                // Leaving done false forces another pass over all data source ids; pieces already
                // accounted for are skipped on it.
                done = false;
              }
            }
          }
        }
      }
      logger.Debug("CombineMultiDataSourceData: End");
    }

    /// <summary>
    /// Scans DataCollectionCartesian from the end down to index 1, merges the first entry found
    /// with joinData into that partner, removes it and rescans, because the collection has changed.
    /// It stops when one entry remains or no entry at index 1 or above has joinData; entry 0 is
    /// never merged away here.
    /// </summary>
    public void CombineCartesianData()
    {
      logger.Debug("CombineCartesianData: Start");
      cartesianJoin = true;

      ExecuteDataCommon.DataCollectionCartesian.StartCartesianCombine();

      bool doAgain = true;
      while (ExecuteDataCommon.DataCollectionCartesian.Count > 1 && doAgain)
      {
	      SuspendThread.WaitUntilUnsuspended();
        doAgain = false;
        for (int ii = ExecuteDataCommon.DataCollectionCartesian.Count - 1; ii > 0; ii--)
        {
          ExecuteDataBuilderData data = ExecuteDataCommon.DataCollectionCartesian[ii];
          if (data.joinData != null)
          {
            if (firstCartesianEntityName == null)
            {
              // Uses the merged entry's join entity name, or its partner's when it has none; this
              // first value then decides the join class for every later cartesian merge on this
              // instance.
              firstCartesianEntityName = data.dataJoinEntityName != null ? data.dataJoinEntityName : data.joinData.dataJoinEntityName;
            }
            data.joinData.CombineCartesianDatas(data);
            // The partner is passed as data, so the merged table and entities end up on
            // data.joinData, and the entry itself is removed afterwards.
            CombineJoinedData(data.joinData, data);
            data.joinData.hasBeenCartesianCombined = true;
            WriteDebugData(data.joinData);
            ExecuteDataCommon.DataCollectionCartesian.Remove(data);
            doAgain = true;
            break;
          }
        }
      }

      logger.Debug("CombineCartesianData: End");
    }

    private void WriteDebugData(ExecuteDataBuilderData data)
    {
      // DataTable.WriteXml needs a table name, so one is set before writing to the temp path.
      if (ExecuteDataCommon.pageInfo.SetupData.General.IsDebugging)
      {
        data.Dt.TableName = "data";
        data.Dt.WriteXml(GetDebugFileName(data));
      }
    }

    /// <summary>
    /// Builds names like "c2__ORDERS_LINES.xml": prefix, the entry's index in
    /// DataCollectionCartesian (-1 when absent), then an underscore before each entity DbName. The
    /// builder is never empty, so the first entity also gets one. When the full path reaches 260
    /// characters, the name is rebuilt once with each DbName longer than 10 characters cut to its
    /// last 10, and that result is returned whatever its length.
    /// </summary>
    private String GetDebugFileName(ExecuteDataBuilderData data, bool useWholeNames = true)
    {
      StringBuilder sb = new StringBuilder(cartesianJoin ? "c" : "m");
      sb.Append(ExecuteDataCommon.DataCollectionCartesian.IndexOf(data));
      sb.Append("_");

      foreach (Entity entity in data.entities)
      {
        if (sb.Length > 0)
          sb.Append("_");
        sb.Append(useWholeNames || entity.DbName.Length <= 10 ? entity.DbName : entity.DbName.Substring(entity.DbName.Length - 10));
      }

      sb.Append(".xml");
      string fn = Utilities.CombinePath(ExecuteDataCommon.pageInfo.SetupData.TempPath, sb.ToString());
      return (fn.Length >= 260 && useWholeNames) ? GetDebugFileName(data, false) : fn;
    }

    /// <summary>
    /// Joins containedData into data and stores the result on data through SetCombinedData. Returns
    /// false only in multi-data-source mode when GetJoin finds no join, and throws for joins
    /// flagged as advanced. biggerData is data when data has fewer rows than containedData,
    /// otherwise containedData; this choice fixes which side left and right outer joins keep.
    /// </summary>
    private bool CombineJoinedData(ExecuteDataBuilderData data, ExecuteDataBuilderData containedData)
    {
      ExecuteDataBuilderData biggerData, smallerData;
      if (data.Dt.Rows.Count < containedData.Dt.Rows.Count)
      {
        biggerData = data;
        smallerData = containedData;
      }
      else
      {
        biggerData = containedData;
        smallerData = data;
      }

      // biggerData and smallerData are set to make the merge faster
      // for cartesian joins, the key columns of the joined entity are used on both sides
      KeyColumnCollection joinColumns1 = null, joinColumns2 = null;
      JoinType joinType;
      if (cartesianJoin)
      {
        string newEntityName = containedData.dataJoinEntityName != null ? containedData.dataJoinEntityName : data.dataJoinEntityName;
        // Both sides use the key columns of one entity, named by containedData's
        // dataJoinEntityName or else data's.
        joinColumns1 = ExecuteDataCommon.entities.GetEntity(newEntityName, false, true).KeyColumns;
        joinColumns2 = joinColumns1; // for cartesian, both joinColumns are the same
        joinType = ExecuteDataCommon.cartesianJoins.GetJoinType(biggerData, smallerData);
      }
      else
      {
        // GetJoin reverses the join when its From entity is not among biggerData's entities, so
        // FromColumns normally belong to biggerData and ToColumns to smallerData.
        Join join = ExecuteDataCommon.GetJoin(biggerData, smallerData);
        if (join == null)
        {
          return false;
        }

        if (join.IsAdvancedJoin)
        {
          string s = "In-Memory Join between " + join.DisplayFromName + " to " + join.DisplayToName + " uses advanced expressions";
          logger.Error(s);
          throw new Exception(s);
        }

        joinColumns1 = join.JoinColumns.FromColumns;
        joinColumns2 = join.JoinColumns.ToColumns;
        joinType = join.Type;
      }

      DataTable combinedDt = CombineDataSetup(biggerData, smallerData);
      // want bigger data in the 1 spot, and smaller data in the 2 spot to make the merge faster
      // IMPORTANT: Always call this before the outer joins, even if it's no inner join, 
      // otherwise the usedflag values would not be set for the joined rows
      combinedDt = ProcessInnerJoin(combinedDt, biggerData, smallerData, joinColumns1, joinColumns2);
      // Outer joins add rows the inner step left unflagged: LeftOuter from biggerData, RightOuter
      // from smallerData, FullOuter from both. TransferRowData flags each row it copies.
      switch (joinType)
      {
        case JoinType.LeftOuter:
          combinedDt = ProcessOuterJoin(combinedDt, biggerData);
          break;
        case JoinType.RightOuter:
          combinedDt = ProcessOuterJoin(combinedDt, smallerData);
          break;
        case JoinType.FullOuter:
          combinedDt = ProcessOuterJoin(combinedDt, biggerData);
          combinedDt = ProcessOuterJoin(combinedDt, smallerData);
          break;

        case JoinType.Inner:
        default:
          break;
      }


      // The flag columns must go, because the next CombineDataSetup adds them again and
      // DataColumnCollection.Add throws on a duplicate name.
      CombineDataCleanup(biggerData.Dt);
      CombineDataCleanup(smallerData.Dt);

      data.SetCombinedData(containedData, combinedDt);
      return true;
    }

    /// <summary>
    /// In cartesian mode, the first key column's entity picks ExecuteDataCartesianJoin when it
    /// matches firstCartesianEntityName and ExecuteDataCartesianJoinNewParent otherwise, so
    /// joinColumns1 needs at least one column. Multi-data-source mode always uses
    /// ExecuteDataInnerJoin.
    /// </summary>
    private DataTable ProcessInnerJoin(DataTable combinedDt, ExecuteDataBuilderData data1, ExecuteDataBuilderData data2, KeyColumnCollection joinColumns1, KeyColumnCollection joinColumns2)
    {
      ExecuteDataJoin executeDataJoin;
      if (cartesianJoin)
      {
        executeDataJoin = ((joinColumns1[0].EntityName == this.firstCartesianEntityName) ? 
          (ExecuteDataJoin)new ExecuteDataCartesianJoin() : new ExecuteDataCartesianJoinNewParent());
      }
      else
      {
        executeDataJoin = new ExecuteDataInnerJoin();
      }
      combinedDt = executeDataJoin.Process(ExecuteDataCommon, combinedDt, data1, data2, joinColumns1, joinColumns2);
      return combinedDt;
    }

    private void ClearDataSet(DataTable dt)
    {
      DataSet ds = dt.DataSet;
      if (ds != null)
      {
        ds.Relations.Clear();
        ds.Tables.Clear();
      }
    }

    private DataTable ProcessOuterJoin(DataTable combinedDt, ExecuteDataBuilderData joinData)
    {
      // Rows whose usedflag is still null were not matched by the inner step; each becomes a new
      // combined row holding only its own values.
      DataRow[] dataRows = joinData.Dt.Select("usedflag is null");

	    foreach (DataRow drFrom in dataRows)
	    {
		    SuspendThread.WaitUntilUnsuspended();
		    DataRow drTo = combinedDt.NewRow();
		    TransferRowData(drFrom, drTo);
		    combinedDt.Rows.Add(drTo);
	    }

      return combinedDt;
    }

    /// <summary>
    /// Pairs the first two entries by position until one remains. The entry with more rows becomes
    /// data1 (index 1 on a tie), and every combined row starts from a data1 row. Example: 5 rows
    /// and 3 rows give 5 combined rows, of which rows 3 and 4 hold only data1 values. data2 is then
    /// removed, and data1 keeps the result.
    /// </summary>
    public void CombineUnjoinedData()
    {
      logger.Debug("CombineUnjoinedData: Start");
      while (ExecuteDataCommon.DataCollectionCartesian.Count > 1)
      {
        ExecuteDataBuilderData data1, data2;
        if (ExecuteDataCommon.DataCollectionCartesian[0].Dt.Rows.Count > ExecuteDataCommon.DataCollectionCartesian[1].Dt.Rows.Count)
        {
          data1 = ExecuteDataCommon.DataCollectionCartesian[0];
          data2 = ExecuteDataCommon.DataCollectionCartesian[1];
        }
        else
        {
          data1 = ExecuteDataCommon.DataCollectionCartesian[1];
          data2 = ExecuteDataCommon.DataCollectionCartesian[0];
        }
        DataTable combinedDt = CombineDataSetup(data1, data2);

        for (int ii = 0; ii < data1.Dt.Rows.Count; ii++)
        {
	        SuspendThread.WaitUntilUnsuspended();
          DataRow drTo = combinedDt.NewRow();
          TransferRowData(data1.Dt.Rows[ii], drTo);
          if (ii < data2.Dt.Rows.Count)
          {
            TransferRowData(data2.Dt.Rows[ii], drTo);
          }
          combinedDt.Rows.Add(drTo);
        }

        CombineDataCleanup(data1.Dt);
        CombineDataCleanup(data2.Dt);
        data1.SetCombinedData(data2, combinedDt);
        ExecuteDataCommon.DataCollectionCartesian.Remove(data2);
      }
      logger.Debug("CombineUnjoinedData: End");
    }

    /// <summary>
    /// Copies every column except the two flag columns, but only into cells whose text is still
    /// empty, so for shared column names the value written first is kept. drTo's table must have
    /// all of drFrom's columns, and drFrom must already have the usedflag column, as
    /// CombineDataSetup arranges. Each call counts one processed row for progress.
    /// </summary>
    private void TransferRowData(DataRow drFrom, DataRow drTo)
    {
      foreach (DataColumn dc in drFrom.Table.Columns)
      {
        if (dc.ColumnName != ExecuteDataBuilderData.USED_FLAG && dc.ColumnName != ExecuteDataBuilderData.CHECKED_FLAG)
        {
          if (drTo[dc.ColumnName].ToString() == "")
          {
            drTo[dc.ColumnName] = drFrom[dc.ColumnName];
          }
        }
      }
      drFrom[ExecuteDataBuilderData.USED_FLAG] = "1";
      ExecuteDataCommon.IncrementRowsProcessed();
    }

    private DataTable CombineDataSetup(ExecuteDataBuilderData data1, ExecuteDataBuilderData data2)
    {
      // Column order and type come from data1 first; a data2 column whose name is already present
      // keeps data1's type.
      DataTable combinedDt = DataObjectBase.GetNewInvariantCultureDataTable();
      combinedDt = CombineDataColumns(data1, data2, combinedDt);
      combinedDt = CombineDataColumns(data2, data1, combinedDt);

      // The flag columns are added after the union is built, so they exist only on the inputs,
      // never on combinedDt.
      data1.Dt.Columns.Add(ExecuteDataBuilderData.USED_FLAG); // indicates that this row has been joined so that outer joins can omit unused rows
      data2.Dt.Columns.Add(ExecuteDataBuilderData.USED_FLAG);

      return combinedDt;
    }

    /// <summary>
    /// Adds each column of data1 not yet in combinedDt. In cartesian mode, a newly added column
    /// that has a sort in data1's data object and is missing from data2 gets that sort added to
    /// data2. The two calls with swapped arguments cover both directions.
    /// </summary>
    private DataTable CombineDataColumns(ExecuteDataBuilderData data1, ExecuteDataBuilderData data2, DataTable combinedDt)
    {
      ExecuteDataObject executeDataObject = new ExecuteDataObject(ExecuteDataCommon, pageInfo);

      DataObjectBase dataObject1 = executeDataObject.GetDataObject(data1, false);

      foreach (DataColumn dc in data1.Dt.Columns)
      {
        if (!combinedDt.Columns.Contains(dc.ColumnName))
        {
          combinedDt.Columns.Add(dc.ColumnName, dc.DataType);
          if (cartesianJoin)
          {
            Sort sort = dataObject1.GetSort(dc.ColumnName);
            if (sort != null)
            {
              if (!data2.Dt.Columns.Contains(dc.ColumnName))
              {
                data2.AddSortColumn(sort);
              }
            }
          }
        }
      }
      return combinedDt;
    }

    private void CombineDataCleanup(DataTable dt)
    {
      // Does nothing when the column is absent.
      if (dt.Columns.Contains(ExecuteDataBuilderData.USED_FLAG))
      {
        dt.Columns.Remove(ExecuteDataBuilderData.USED_FLAG);
      }
    }
  }
}
