using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.ExecuteData {
  /// <summary>
  /// Like the positional pairing, but when one side runs out its last row still supplies the shared
  /// parent columns, so parent values are not blank.
  /// </summary>
  public class ExecuteDataCartesianJoinNewParent : ExecuteDataJoin {
    protected int[] data1ColIndexes;
    protected int[] data2ColIndexes;

    public ExecuteDataCartesianJoinNewParent() {
    }

    public override DataTable Process(ExecuteDataCommon executeDataCommon, DataTable combinedDt, ExecuteDataBuilderData data1, ExecuteDataBuilderData data2, KeyColumnCollection joinColumns1, KeyColumnCollection joinColumns2) {
      Initialize(executeDataCommon, data1, data2, joinColumns1, joinColumns2);

      string parentEntityName = joinColumns1[0].EntityName;
      int[] data1Indexes = GetParentIndexes(parentEntityName, data1);
      // Both index lists are taken from the first join column's entity.
      int[] data2Indexes = GetParentIndexes(parentEntityName, data2);

      foreach (DataRow dr in ds.Tables[0].Rows) {
        SuspendThread.WaitUntilUnsuspended();

        if (dr["checkedflag"].ToString() == "1") continue;

        string selectStr = null;
        foreach (var joinColumn in joinColumns1) {
          if (selectStr == null) selectStr = "";
          else selectStr += " AND ";
          if (dr[joinColumn.FullKeyName] == System.DBNull.Value) {
            selectStr += "[" + joinColumn.FullKeyName + "] IS NULL";
          } else {
            selectStr += "[" + joinColumn.FullKeyName + "]='" + dr[joinColumn.FullKeyName].ToString().Replace("'", "''") + "'";
          }
        }

        DataRow[] drChild = ds.Tables[1].Select(selectStr);
        if (drChild.Length == 0) continue;

        DataRow[] drParent = ds.Tables[0].Select(selectStr);
        if (drParent.Length == 0) {
          throw new Exception("Error in ExecuteDataCombine.ProcessInnerJoin: Unable to find child rows");
        }

        for (int i = 0; i < drParent.Length || i < drChild.Length; i++) {
          var combinedDr = combinedDt.NewRow();
          if (i < drParent.Length) {
            TransferRowData(drParent[i], combinedDr);
            // Marking the row here, as well as the null path not marking, keeps later rows of this
            // key group from starting a duplicate group.
            drParent[i]["checkedflag"] = "1"; // Indicate that this row has been added to the combined data
          } else {
            // Only the parent-level columns are copied from the last row, so child data is not
            // repeated.
            TransferRowData(drParent[drParent.Length - 1], combinedDr, data1Indexes);
          }

          if (i < drChild.Length) {
            TransferRowData(drChild[i], combinedDr);
          } else {
            TransferRowData(drChild[drChild.Length - 1], combinedDr, data2Indexes);
          }

          combinedDt.Rows.Add(combinedDr);
        }
      }

      Terminate();

      return combinedDt;
    }

    /// <summary>
    /// Returns a list of indices for all the columns that have the same level as the entity parent.
    /// For example, if the parent is Common.Q4, this method will return all the column indices for all the columns
    /// from the Common.Q4 entity. This method is to solve the problem with the cartesian join with a shared parent
    /// including duplicate parent columns in he resulting table. For example, joining ar_inv_hdr & ap_inv_hdr
    /// 
    /// AND
    /// 
    /// ap_amt & ap_posted_date.
    /// </summary>
    private int[] GetParentIndexes(string parentEntityName, ExecuteDataBuilderData data) {
      var sameLevelEntities = data.GetSameLevelEntityNames(parentEntityName);
      var colIndices = new List<int>();

      for (int i = 0; i < data.Dt.Columns.Count; i++) {
        var columnEntity = Utilities.GetEntityName(data.Dt.Columns[i].ColumnName);
        if (sameLevelEntities.Contains(columnEntity)) {
          colIndices.Add(i);
        }
      }

      return colIndices.ToArray();
    }

    protected void TransferRowData(DataRow drFrom, DataRow drTo, int[] colIndexes) {
      foreach (var colIndex in colIndexes) {
        var col = drFrom.Table.Columns[colIndex];
        if (col.ColumnName != "usedflag" && col.ColumnName != "checkedflag" && drTo[col.ColumnName].ToString() == "") {
          drTo[col.ColumnName] = drFrom[col.ColumnName];
        }
      }

      drFrom["usedflag"] = "1";

      executeDataCommon.IncrementRowsProcessed();
    }
  }
}
