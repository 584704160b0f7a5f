/*
 * Decides whether neighbouring rows fall into different groups. Initialize turns a group break
 * name into a list of break fields. For an entity name these are its key columns; otherwise they
 * are the named column or formula, plus the sorts that come before the matching sort. IsBreak
 * compares the current row with the previous row, or with the next row for footers. It compares
 * field by field, ignoring case, unless any field is a formula; then all fields are joined into
 * one formula that is built once and cached. CurrentBreakValue gives the group's value, and
 * GetSortString turns the fields into a sort string.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Data;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.ExecuteData {
  public class ExecuteBreakField {
    private PageInfo pageInfo;
    /// <summary>
    /// Only read by IsBreak(int, int); stays null with the first constructor.
    /// </summary>
    private DataTable dt;

    /// <summary>
    /// Not all Entities can be represented as one or more group break fields. This
    /// property is set if a group break entity can not represented by a collection 
    /// of group break fields
    /// </summary>
    private string groupBreakEntityName;
    private List<string> breakFields = new List<string>();

    /// <summary>
    /// Built on first use from the break fields and reused; formulaText keeps the text it was built
    /// from so later changes to breakFields can be detected.
    /// </summary>
    private CellFormula breakFormula;
    private string formulaText;

    public ExecuteBreakField(PageInfo pageInfo, string groupBreakName, bool includeSortBreaks=false) {
      Initialize(pageInfo, groupBreakName, pageInfo.Report.Sorts, includeSortBreaks);
    }
    public ExecuteBreakField(PageInfo pageInfo, DataTable dt, string groupBreakName, bool includeSortBreaks=false) {
      this.dt = dt;
      Initialize(pageInfo, groupBreakName, pageInfo.Report.Sorts, includeSortBreaks);
    }
    public ExecuteBreakField(PageInfo pageInfo, DataTable dt, string groupBreakName, ReportSortCollection sorts, bool includeSortBreaks = false) {
      this.dt = dt;
      Initialize(pageInfo, groupBreakName, sorts, includeSortBreaks);
    }

    /// <summary>
    /// Sort and group-by values are replaced only in plain fields, while every field passes through
    /// ReplaceLanvalinFormulaFields.
    /// </summary>
    private void AddBreakField(string field, bool isFormula) {
      if (! isFormula) {
        field = Entity.ReplaceSortAndGroupByValues(pageInfo, field);
      }

      field = Entity.ReplaceLanvalinFormulaFields(pageInfo, field);

      breakFields.Add(field);
    }

    private void Initialize(PageInfo pageInfo, string groupBreakName, ReportSortCollection sorts, bool includeSortBreaks) {
      this.pageInfo = pageInfo;

      // With no name, breakFields stays empty: IsBreak then returns false and CurrentBreakValue
      // returns an empty string.
      if (string.IsNullOrEmpty(groupBreakName)) {
        return;
      }

      bool isFormula = groupBreakName.StartsWith("=");

      if (isFormula) {
        groupBreakEntityName = null;
      } else {
        // Is this a keycolumn?
        groupBreakEntityName = Utilities.GetEntityName(groupBreakName);
      }

      // A name with neither "=" nor a dot is an entity; its key columns become the break fields,
      // and preceding sorts are added only on request.
      if (!isFormula && groupBreakName.IndexOf('.') == -1) { // Is this an entity without a column specified?
        // Get the "groupBreakName" entity keycolumn full name
        var breakColumns = this.pageInfo.Report.Entities.GetEntity(groupBreakName, false, true).KeyColumns;
        foreach (var breakColumn in breakColumns) {
          AddBreakField(breakColumn.FullKeyName, isFormula);
        }

        if (includeSortBreaks) {
          AddSortBreaks(groupBreakName, sorts, true);
        }
      } else {
        // A column or formula break always takes in the preceding sorts.
        AddBreakField(groupBreakName, isFormula);
        AddSortBreaks(groupBreakName, sorts, false);
      }
    }

    private void AddSortBreaks(string groupBreakName, ReportSortCollection sorts, bool useEntityName) {
      if (sorts == null) {
        return;
      }

      if (useEntityName && groupBreakName.StartsWith("=")) {
        throw new Exception("AddSortBreaks should only be called with a non-formula groupBreakName when useEntityName == true");
      }

      // Find the Sort order index for the break
      for (int indexSort = 0; indexSort < sorts.Count; indexSort++) {
        var s = sorts[indexSort];

        // For pivot to work correctly we need to group by the entity name of the group break column
        // So also add all sorts prior to the group break sort 
        // if this is indeed a pivot report, then groupBreakName is just an entityname, and we have to use the entity of the sort to check for equality
        // also, when the report is a pivot, formulas can not be group by fields. 
        if (useEntityName && !s.IsFormula && s.EntityNames[0] == groupBreakName || !useEntityName && s.SortText == groupBreakName) {
          // Sorts before the match are added in reverse order. With sorts A, B, C and a match on
          // C, B is added and then A. Only the first match is used.
          for (int indexGroup = indexSort - 1; indexGroup >= 0; indexGroup--) {
            s = sorts[indexGroup];
            AddBreakField(s.SortText, s.SortText.StartsWith("="));
          }

          // we've found our group sort object , so just break
          break;
        }
      }
    }

    public ReadOnlyCollection<String> BreakFields { get { return breakFields.AsReadOnly(); } }

    public string CurrentBreakValue(ExecuteDataTable executeDt) {
      // If any field is a formula, every field is evaluated as one combined formula.
      if (breakFields.Exists((a) => a.StartsWith("="))) {
        var currentformulaText = CreateBreakFormulaTextFromBreakFields(breakFields);

        // The text is rebuilt on each call so that a change to breakFields after the formula was
        // cached raises an error.
        if (formulaText != null && formulaText != currentformulaText) {
          throw new Exception("The ExecuteBreakField.BreakFields collection should not be modified after the first call to setCurrentGroupValue");
        }

        if (breakFormula == null) {
          breakFormula = CellFormula.CreateFormula(pageInfo, currentformulaText, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter);
          formulaText = currentformulaText;
        }

        return EvaluateFormula(executeDt, breakFormula);
      }

      var sb = new StringBuilder();
      var separator = "";

      // Plain fields are joined with single spaces, for example values 10 and East give "10 East".
      foreach (var fieldname in breakFields) {
        sb.Append(separator);
        sb.Append(executeDt.GetCurrentValue(fieldname));
        separator = " ";
      }

      return sb.ToString();
    }

    public bool IsBreak(ExecuteDataTable executeDt, bool isFooterGroup = false) {
      string value;
      return IsBreak(executeDt, out value, isFooterGroup);
    }
    public bool IsBreak(ExecuteDataTable executeDt, out string currentValue, bool isFooterGroup = false, bool setCurrentValue = false) {
      currentValue = null;
      if (breakFields.Exists((a) => a.StartsWith("="))) {
        var currentformulaText = CreateBreakFormulaTextFromBreakFields(breakFields);

        if (formulaText != null && formulaText != currentformulaText) {
          throw new Exception("The ExecuteBreakField.BreakFields collection should not be modified after the first call to IsBreak");
        }

        if (breakFormula == null) {
          breakFormula = CellFormula.CreateFormula(pageInfo, currentformulaText, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.Parameter);
          formulaText = currentformulaText;
        }

        var current = EvaluateFormula(executeDt, breakFormula);
        // A footer group compares with the next row and any other group with the previous row;
        // ResetMove then restores the position.
        if (isFooterGroup) {
          executeDt.MoveNext();
        } else {
          executeDt.MovePrevious();
        }
        var previous = EvaluateFormula(executeDt, breakFormula);
        executeDt.ResetMove();
        var isBreak = String.Compare(current, previous, true) != 0;
        if (isBreak && setCurrentValue) {
          currentValue = current;
        }

        return isBreak;
      } else {
        // The first field whose value differs, ignoring case, decides the break; if none differs,
        // the result is false.
        foreach (var fieldname in breakFields) {
          var current = executeDt.GetCurrentValue(fieldname);
          var previous = isFooterGroup ? executeDt.GetNextValue(fieldname) : executeDt.GetPreviousValue(fieldname);

          if (String.Compare(current, previous, true) != 0) {
            if (setCurrentValue) {
              // currentValue is only filled when setCurrentValue is true and stays null otherwise.
              currentValue = CurrentBreakValue(executeDt);
            }
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Formula fields lose their "=" and are wrapped in parentheses, and plain fields are wrapped
    /// in braces. For example, "=A+1" and "B" become =(A+1) &amp; "|*{*}*|" &amp; {B}.
    /// </summary>
    private static string CreateBreakFormulaTextFromBreakFields(List<string> breakFields) {
      // Join all the break fields, do not do concatenation at the datalayer
      var formulaText = "=";
      for (int i = 0; i < breakFields.Count; i++) {
        var field = breakFields[i];
        if (field.StartsWith("=")) {
          formulaText += "(" + field.Substring(1) + ")";
        } else {
          formulaText += "{" + field + "}";
        }
        if (i < breakFields.Count - 1) {
          formulaText += " & \"|*{*}*|\" & ";
        }
      }

      return formulaText;
    }

    private string EvaluateFormula(ExecuteDataTable executeDt, CellFormula formula) {
      // Need to error when break logic fails
      try {
        return formula.Evaluate(executeDt, true).ToString();
      } catch (Exception ex) {
        // Any evaluation error is rethrown as a user message made of the localized group-formula
        // text followed by the original message.
        throw new WrUserMessage(pageInfo.LanguageDict.GetInfo("GroupFormulaErrorMsg").Html + "<br /><br />" + ex.Message);
      }
    }

    /// <summary>
    /// Compares two rows of the DataTable given to the constructor by index, field by field,
    /// ignoring case.
    /// </summary>
    public bool IsBreak(int idx1, int idx2) {
      foreach (var fieldname in breakFields) {
        var s1 = dt.Rows[idx1][fieldname].ToString();
        var s2 = dt.Rows[idx2][fieldname].ToString();

        if (String.Compare(s1, s2, true) != 0) {
          return true;
        }
      }

      return false;
    }

    public string GroupBreakEntityName { get { return groupBreakEntityName; } }

    public static string GetSortString(PageInfo pageInfo, string groupBreakName) {
      // Built with no DataTable and no sorts, so only the break name's own fields, without sort
      // breaks, become sorts.
      var breakColumns = new ExecuteBreakField(pageInfo, null, groupBreakName, null);

      DataObjectBase dataObjectBase = new DataObjectBase(pageInfo, -1);

      foreach (string field in breakColumns.BreakFields) {
        dataObjectBase.Sorts.Add(new Sort(pageInfo, field));
      }

      return dataObjectBase.GetSortString(true);
    }
  }
}
