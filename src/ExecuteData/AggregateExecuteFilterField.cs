/*
 * Tags each displayed row with the value of an aggregate filter formula computed over the row's
 * group. Filter records the file position of each displayed row and feeds the formula's aggregate
 * functions. When the configured break changes, CaptureAggregateAndClear first closes the finished
 * group: it evaluates the formula, writes the result into the tagger for every recorded row, and
 * resets the aggregates. Finalize closes the last group. A row passes only if the value already in
 * the tagger matches, or if the tagger has no value for it.
 */
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.ExecuteData {
  public class AggregateExecuteFilterField : ExecuteFilterField {
    /// <summary>
    /// File positions of the rows in the group still open; emptied each time the group is captured.
    /// </summary>
    private HashSet<long> aggregateRows = new HashSet<long>();
    /// <summary>
    /// Copy of the last row accepted into the group, so the break test compares against it and not
    /// against a skipped row.
    /// </summary>
    private ExecuteDataTable.DataInfo aggregateTruePrevious = new ExecuteDataTable.DataInfo();
    private DataTagger tagger;

    private Entity entityBreak;
    private ExecuteBreakField fieldBreak;

    public AggregateExecuteFilterField(PageInfo pageInfo, ReportDynamicFilter filter, DataTagger tagger) : base(filter) {
      this.tagger = tagger;

      if (!string.IsNullOrWhiteSpace(filter.Break)) {
        // A leading "=" or an existing column name gives a field or formula break; any other name
        // is looked up as an entity.
        if (filter.Break.StartsWith("=") || pageInfo.Report.Entities.EntityColumns.DoesColumnExist(filter.Break)) {
          fieldBreak = new ExecuteBreakField(pageInfo, filter.Break);
        } else {
          entityBreak = pageInfo.Report.Entities.GetEntity(filter.Break, false, true);
        }
      }
    }

    public override void Finalize(ExecuteDataTable executeDt) {
      CaptureAggregateAndClear(executeDt);
    }

    public override bool Filter(bool addToDisplay, ExecuteDataTable executeDt, long filePosition) {
      // Rows that are not displayed are neither aggregated nor tagged.
      if (!addToDisplay) return false;

      executeDt.SetTruePrevious(aggregateTruePrevious);
      if (executeDt.HasPreviousRow) {
        // A break closes the previous group before this row is aggregated, so this row starts the
        // new group.
        if ((entityBreak != null && entityBreak.IsExecuteValueBreak(executeDt)) ||
            (fieldBreak != null && fieldBreak.IsBreak(executeDt))) {
          CaptureAggregateAndClear(executeDt);
        }
      }

      foreach (var variable in formula.VariableCollection.Variables) {
        if (variable is CellAggFunction) {
          ((CellAggFunction)variable).AggregateIfBreak(executeDt);
        }
      }
      // The override is cleared again so later readers of executeDt see its normal previous row.
      executeDt.SetTruePrevious(null);

      executeDt.CopyDataTo(aggregateTruePrevious);
      aggregateRows.Add(filePosition);

      var filterValue = tagger.GetValue(filePosition, FilterId);
      if (filterValue == null) {
        // isUnTagged is only ever switched on here.
        if (!isUnTagged && filter.ShouldDisplay) {
          isUnTagged = true;
        }

        return true;
      }
      return IsMatch(filterValue);
    }

    private void CaptureAggregateAndClear(ExecuteDataTable executeDt) {
      // The same script-stripped value is added to the display list at most once and tagged onto
      // every row of the group.
      var matchvalue = formula.Evaluate(executeDt, true).ToString();
      matchvalue = Utilities.RemoveScriptAttacks(matchvalue);

      if (!filterValuesDisplay.Contains(matchvalue)) {
        filterValuesDisplay.Add(matchvalue);
      }

      foreach (var pos in aggregateRows) {
        tagger.SetValue(pos, FilterId, matchvalue);
      }
      aggregateRows.Clear();

      foreach (var variable in formula.VariableCollection.Variables) {
        if (variable is CellAggFunction) {
          ((CellAggFunction)variable).ClearAggregate();
        }
      }
    }
  }
}
