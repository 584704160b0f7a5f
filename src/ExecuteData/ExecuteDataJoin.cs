/*
 * Provides the shared setup and row copying for join strategies. Initialize detaches both tables
 * from any earlier DataSet and places them in a new one as "dt1" and "dt2". It links the join
 * columns with relations in both directions and adds a checkedflag column to the first table. Each
 * subclass then implements Process and must call Terminate to remove that column. AddCombinedRow
 * and TransferRowData build each output row.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using DataColumn = System.Data.DataColumn;

namespace QuaneVo.Api.ExecuteData {
  public class ExecuteDataJoin {
    protected ExecuteDataCommon executeDataCommon;
    protected DataSet ds;

    public ExecuteDataJoin() {
    }

    protected void Initialize(ExecuteDataCommon executeDataCommon, ExecuteDataBuilderData data1, ExecuteDataBuilderData data2, KeyColumnCollection joinColumns1, KeyColumnCollection joinColumns2) {
      this.executeDataCommon = executeDataCommon;

      ClearDataSet(data1.Dt);
      ClearDataSet(data2.Dt);

      // Add both tables to a DataSet so that we can use the nice-to-have GetChildRows method
      ds = new DataSet();

      data1.Dt.TableName = "dt1";
      data2.Dt.TableName = "dt2";

      ds.Tables.Add(data1.Dt);
      ds.Tables.Add(data2.Dt);

      foreach (DataTable dt in ds.Tables) {
        // Related tables must share Locale and CaseSensitive, so both tables take the DataSet's
        // settings before the relations are added.
        dt.Locale = ds.Locale;
        dt.CaseSensitive = ds.CaseSensitive;
      }

      DataColumn[] keyCols1 = new DataColumn[joinColumns1.Count];
      // Both arrays are sized by joinColumns1, so joinColumns2 must hold at least as many columns
      // in matching order.
      DataColumn[] keyCols2 = new DataColumn[joinColumns1.Count];

      for (int i = 0; i < joinColumns1.Count; i++) {
        keyCols1[i] = data1.Dt.Columns[joinColumns1[i].FullKeyName];
        keyCols2[i] = data2.Dt.Columns[joinColumns2[i].FullKeyName];
      }

      // Add the relation between the two tables so that we can use the GetChildRows method
      DataRelation relation1 = new DataRelation("relation1", keyCols1, keyCols2, false);
      DataRelation relation2 = new DataRelation("relation2", keyCols2, keyCols1, false);
      ds.Relations.Add(relation1);
      ds.Relations.Add(relation2);

      // The column is added on every Initialize; Terminate must remove it first, or adding it
      // again would fail with a duplicate name.
      ds.Tables[0].Columns.Add("checkedflag");
    }

    protected void Terminate() {
      ds.Tables[0].Columns.Remove("checkedflag");
    }

    private void ClearDataSet(DataTable dt) {
      // We cannot reuse a DataTable's columns across DataSets
      if (dt.DataSet != null) {
        dt.DataSet.Relations.Clear();
        dt.DataSet.Tables.Clear();
      }
    }

    public virtual DataTable Process(ExecuteDataCommon executeDataCommon, DataTable combinedDt, ExecuteDataBuilderData data1, ExecuteDataBuilderData data2, KeyColumnCollection joinColumns1, KeyColumnCollection joinColumns2) {
      // Only subclasses implement a join.
      throw new NotSupportedException();
    }

    protected void AddCombinedRow(DataTable combinedDt, DataRow dr1, DataRow dr2) {
      DataRow combinedDr = combinedDt.NewRow();

      if (dr1 != null) {
        // Marking the first-table row lets the subclasses skip it when it comes up again in their
        // outer loop.
        dr1["checkedflag"] = "1"; 
        TransferRowData(dr1, combinedDr);
      }
      if (dr2 != null) {
        TransferRowData(dr2, combinedDr);
      }
      combinedDt.Rows.Add(combinedDr);
    }

    protected void TransferRowData(DataRow drFrom, DataRow drTo) {
      foreach (DataColumn col in drFrom.Table.Columns) {
        // A target column is filled only while still empty, so for shared column names dr1's
        // values win over dr2's.
        if (col.ColumnName != "usedflag" && col.ColumnName != "checkedflag" && drTo[col.ColumnName].ToString() == "") {
          drTo[col.ColumnName] = drFrom[col.ColumnName];
        }
      }

      // The source table must have a usedflag column, which is set on every row copied.
      drFrom["usedflag"] = "1";

      executeDataCommon.IncrementRowsProcessed();
    }
  }
}
