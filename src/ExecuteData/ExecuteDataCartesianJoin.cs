/*
 * Joins two tables on equal key values by pairing rows by position rather than forming every
 * combination. For each unprocessed first-table row, it selects all rows in both tables with the
 * same key values and emits as many combined rows as the larger group has. The i-th row of one
 * side goes with the i-th row of the other, and the missing side stays empty. For example, 3 and 2
 * matching rows give 3 combined rows, the last holding first-table data only.
 */
using log4net;
using System;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.ExecuteData {
  public class ExecuteDataCartesianJoin : ExecuteDataJoin {
    public ExecuteDataCartesianJoin() {
    }

    public override DataTable Process(ExecuteDataCommon executeDataCommon, DataTable combinedDt, ExecuteDataBuilderData data1, ExecuteDataBuilderData data2, KeyColumnCollection joinColumns1, KeyColumnCollection joinColumns2) {
      Initialize(executeDataCommon, data1, data2, joinColumns1, joinColumns2);

      foreach (DataRow dr in ds.Tables[0].Rows) {
        SuspendThread.WaitUntilUnsuspended();

        // AddCombinedRow sets checkedflag, so rows already emitted with an earlier key group are
        // skipped.
        if (dr["checkedflag"].ToString() == "1") continue;

        // The DataTable.Select filter uses first-table column names for both tables; nulls become
        // IS NULL and single quotes are doubled.
        string selectStr = null;
        foreach (var joinColumn in joinColumns1) {
          if (selectStr == null) selectStr = "";
          else selectStr += " AND ";
          if (dr[joinColumn.FullKeyName] == System.DBNull.Value) {
            selectStr += "[" + joinColumn.FullKeyName + "] IS NULL";
          }
          else {
            selectStr += "[" + joinColumn.FullKeyName + "]='" + dr[joinColumn.FullKeyName].ToString().Replace("'", "''") + "'";
          }
        }

        DataRow[] drChild = ds.Tables[1].Select(selectStr);
        // First-table rows with no match in the second table produce no output.
        if (drChild.Length == 0) continue;

        DataRow[] drParent = ds.Tables[0].Select(selectStr);
        if (drParent.Length == 0) {
          throw new Exception("Error in ExecuteDataCombine.ProcessInnerJoin: Unable to find child rows");
        }

        for (int i = 0; i < drParent.Length || i < drChild.Length; i++) {
          var drp = i < drParent.Length ? drParent[i] : null;
          var drc = i < drChild.Length ? drChild[i] : null;
          AddCombinedRow(combinedDt, drp, drc);
        }
      }

      Terminate();

      return combinedDt;
    }
  }
}
