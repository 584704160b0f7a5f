/*
 * Produces every pairing of matching rows. For each unprocessed first-table row, it follows
 * relation1 to the matching second-table rows. It then follows relation2 back from the first match
 * to all first-table rows with that key, and emits each parent and child combination.
 * AddCombinedRow marks those parents as checked so a key group is emitted only once.
 */
using log4net;
using System;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.ExecuteData {
  public class ExecuteDataInnerJoin : ExecuteDataJoin {
    public ExecuteDataInnerJoin() {
    }

    public override DataTable Process(ExecuteDataCommon executeDataCommon, DataTable combinedDt, ExecuteDataBuilderData data1, ExecuteDataBuilderData data2, KeyColumnCollection joinColumns1, KeyColumnCollection joinColumns2) {
      Initialize(executeDataCommon, data1, data2, joinColumns1, joinColumns2);

      foreach (DataRow dr in ds.Tables[0].Rows) {
        SuspendThread.WaitUntilUnsuspended();

        if (dr["checkedflag"].ToString() == "1") continue;

        DataRow[] drChild = dr.GetChildRows(ds.Relations[0]);
        // Rows with no match in the second table are dropped, as an inner join requires.
        if (drChild.Length == 0) continue;
        DataRow[] drParent = drChild[0].GetChildRows(ds.Relations[1]);
        if (drParent.Length == 0) {
          throw new Exception("Error in ExecuteDataCombine.ProcessInnerJoin: Unable to find child rows");
        }

        foreach (var drp in drParent) {
          foreach (DataRow drc in drChild) {
            AddCombinedRow(combinedDt, drp, drc);
          }
        }
      }

      Terminate();

      return combinedDt;
    }
  }
}
