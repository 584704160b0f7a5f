/*
 * Models one report section (a report, page or group header or footer, a detail band or a
 * subreport): it collects rows and cells, tracks the column span used for shading, the entities
 * its cells reference and whether any cell is dynamic. A group section resolves its break text
 * either to an Entity or to an ExecuteBreakField, and IsGroupBreak consults whichever one was set
 * while walking an ExecuteDataTable. It can also record each break value so CurrentGroupValue can
 * read it back by CurrentGroupNum. SetExecutionReady runs ahead of execution: it rebuilds the
 * variable provider, rewrites the group break text and clears the flag that SetLevelNums sets.
 * Nested sections in Sections receive the same execution and shading calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Reports
{
	public class Section
	{
		/// <summary>
		/// Stays -1 only on instances built through the private constructor and not set by
		/// DeepClone.
		/// </summary>
		private int startRowNum=-1;
		private PageInfo pageInfo;
		private SectionType type;
		private string groupBreakName="";
		private List<string> groupBreakValues=new List<string>();
		Entity entity;
		int rowCnt;
		/// <summary>
		/// Index into groupBreakValues used by CurrentGroupValue; -1 means no group has been
		/// selected yet.
		/// </summary>
		int currentGroupNum=-1;
		/// <summary>
		/// Start at the extreme ints so the first added cell sets both bounds; with no cells they
		/// keep these values.
		/// </summary>
		private int startColIdx=int.MaxValue;
		private int endColIdx=int.MinValue;
		private List<Entity> sectionEntities=new List<Entity>();
		/// <summary>
		/// Becomes false as soon as AddRow sees a cell whose value type is not static.
		/// </summary>
		bool isStatic=true;
		/// <summary>
		/// Cycled by NextShadingColor; empty or transparent names are stored as Constants.NoColor.
		/// </summary>
		private CircularList<System.Drawing.Color> shadingColors = new CircularList<Color>();
		/// <summary>
		/// -1 means no cross-tab control cell has been added; HasCrossTab tests for it.
		/// </summary>
		int crossTabId = -1;
		int nonSuppressedRowCnt;
		string groupBreakEntityName;
		bool groupsOnSeparateWorksheets;
		private ExecuteBreakField executeBreakField;
		ReportSectionCollection sections;
		ReportRowCollection rows;
		ReportCellCollection cells;
		SectionVariableValueProvider sectionVariableValueProvider;
		int sectionIdx;
		string sectionPrepend;

		private Section() { }
		public Section(PageInfo pageInfo, SectionType sectionType, string groupBreakName, int startRowNum, int sectionIdx, Row.RowShadingColors shadingColors, string sectionPrepend)
		{
			this.pageInfo = pageInfo;
			rows=new ReportRowCollection(this.pageInfo);
			cells=new ReportCellCollection(this.pageInfo);
			type=sectionType;
			this.groupBreakName=groupBreakName;
			this.startRowNum=startRowNum;
			this.sectionIdx = sectionIdx;
			this.sectionPrepend = sectionPrepend;

			foreach (string color in shadingColors)
			{
				// Empty names and names that resolve to Transparent both become Constants.NoColor,
				// so a transparent shade is never stored.
				Color colorValue = string.IsNullOrEmpty(color) ? Color.Transparent :Utilities.GetColorFromName(color);
				this.shadingColors.Add(colorValue == Color.Transparent ? Constants.NoColor : colorValue);
			}

			// Only a group section whose break text is a plain entity name, with no '=' and no
			// '.', is resolved to an Entity. Every other section, non-group ones included, gets an
			// ExecuteBreakField built from the text.
			if (IsGroup && !this.IsFormula && (this.groupBreakName.IndexOf('.') == -1)) //if groupBreak is formula or entity.column, don't get entity.
			{
				this.entity = this.pageInfo.Report.Entities.GetEntity(this.groupBreakName);
				// The break name is normalized to the entity's own Name, so later comparisons by
				// GroupBreakName match the resolved entity.
				this.groupBreakName = this.entity.Name;
				this.groupBreakEntityName = this.entity.Name;
			}
			else
			{
				this.executeBreakField = new ExecuteBreakField(pageInfo, this.groupBreakName, false);
				this.groupBreakEntityName = executeBreakField.GroupBreakEntityName;
			}
		}
		public static Section DeepClone(PageInfo pageInfo, Section section)
		{
			// Scalars, group values, shading colors and cells are copied into new containers, and
			// each cell is cloned. The rows collection, sectionEntities list, entity and variable
			// provider are the same objects as in the source.
			Section clonedSection = new Section();
			clonedSection.pageInfo = pageInfo;

			clonedSection.type = section.Type;
			clonedSection.startRowNum = section.StartRowNum;
			clonedSection.rowCnt = section.RowCnt;
			clonedSection.nonSuppressedRowCnt = section.NonSuppressedRowCnt;
			clonedSection.groupBreakName = section.GroupBreakName;
			clonedSection.groupBreakEntityName = section.GroupBreakEntityName;
			clonedSection.groupsOnSeparateWorksheets = section.GroupsOnSeparateWorksheets;
			clonedSection.groupBreakValues = new List<string>(section.groupBreakValues);
			clonedSection.currentGroupNum = section.CurrentGroupNum;
			// Built afresh for the new pageInfo even when the source resolved to an entity;
			// GroupBreakFields checks entity first, so the entity still wins.
			clonedSection.executeBreakField = new ExecuteBreakField(pageInfo, section.GroupBreakName, false);
			clonedSection.entity = section.entity;
			clonedSection.startColIdx = section.ShadingStartColIdx;
			clonedSection.endColIdx = section.ShadingEndColIdx;
			if (section.Sections != null)
			{
				clonedSection.sections = new ReportSectionCollection(section.Sections);
			}
			clonedSection.rows = section.Rows;
			clonedSection.cells = new ReportCellCollection(pageInfo);
			foreach(Cell cell in section.Cells)
			{
				Cell newCell = new Cell(pageInfo);
				newCell.CloneCell(cell, true, true);
				clonedSection.cells.Add(newCell);
			}
			clonedSection.sectionEntities = section.sectionEntities;
			clonedSection.sectionVariableValueProvider = section.SectionVariableValueProvider;
			// A new CircularList is built from the source colors, so later advances on the clone
			// go through a separate list object.
			clonedSection.shadingColors = new CircularList<Color>(section.shadingColors);
			clonedSection.isStatic = section.IsStatic;
			clonedSection.crossTabId = section.CrossTabId;
			clonedSection.HasWidget = section.HasWidget;
			clonedSection.sectionIdx = section.SectionIdx;
			clonedSection.sectionPrepend = section.SectionPrepend;

			clonedSection.isLevelNumsSet = section.isLevelNumsSet;
			clonedSection.dataTableRowIndex = section.DataTableRowIndex;

			return clonedSection;
		}
		public SectionType Type {get {return type;}}
		public string GroupBreakName
		{
			get { return groupBreakName; }
			// Setting this reruns the same resolution as the constructor. On the formula path the
			// groupBreakName field takes the text as it is.
			set
			{
				// Same resolution rule as the constructor. On the entity path the stored name
				// becomes entity.Name rather than value.
				if (IsGroup && !IsFormula && (value.IndexOf('.') == -1)) //if groupBreak is formula or entity.column, don't get entity.
				{
					entity = pageInfo.Report.Entities.GetEntity(value);
					groupBreakName = entity.Name;
					this.groupBreakEntityName = entity.Name;
				}
				else
				{
					groupBreakName = value;
					this.executeBreakField = new ExecuteBreakField(pageInfo, value, false);
					this.groupBreakEntityName = executeBreakField.GroupBreakEntityName;
				}
			}
		}
		public string GroupBreakEntityName { get { return groupBreakEntityName; } }
		public bool GroupsOnSeparateWorksheets { get { return groupsOnSeparateWorksheets; } set { groupsOnSeparateWorksheets = value; } }
		public int CurrentGroupNum { get { return currentGroupNum; } set { currentGroupNum=value; } }
		public string CurrentGroupValue
		{
			get
			{
				// Throws ArgumentOutOfRangeException while CurrentGroupNum is -1 or beyond the
				// values saved by IsGroupBreak.
				return groupBreakValues[CurrentGroupNum];
			}
		}
		public bool IsFormula
		{
			get
			{
				return groupBreakName != null && groupBreakName.StartsWith("=");
			}
		}
		/// <summary>
		/// The ID of the section, used to differentiate between repeated sections
		/// </summary>
		public int SectionIdx { get { return sectionIdx; } }
		/// <summary>
		/// Identifies whether a section is part of the initial report layout, or has been prepended as a carryover from a previous (split) part of the report
		/// </summary>
		public string SectionPrepend { get { return sectionPrepend; } }
		/// <summary>
		/// Returns the next shading color that has been defined for use with this section (circular)
		/// </summary>
		public Color NextShadingColor
		{
			get
			{
				// With no colors configured, every read yields NoColor; otherwise each read moves
				// the circular list on by one.
				if (shadingColors.Count == 0) return Constants.NoColor;
				return shadingColors.GetNextOrFirst();
			}
		}
		/// <summary>
		/// Only a detail section with no nested sections resets its own colors; other section types
		/// without nested sections do nothing.
		/// </summary>
		public void ResetDetailShadingColor()
		{
			//if this is the top-most groupInfo, reset the shading colors
			//all sub-groups within will be included as we go along, until we have set all the rows
			if (sections != null)
			{
				sections.ResetDetailShadingColor();
			}
			else if (Type == SectionType.Detail)
			{
				shadingColors.Reset();
			}
		}

		/// <summary>
		/// Acts only on a row that is not yet suppressed and is found in this section's rows by ==,
		/// keeping nonSuppressedRowCnt in step. A row from another section is left as it is.
		/// </summary>
		public void SuppressRow(Row row)
		{
			if (row.SuppressFlag == false)
			{
				foreach (Row checkRow in rows)
				{
					if (checkRow == row)
					{
						row.SuppressFlag = true;
						nonSuppressedRowCnt--;
					}
				}
			}
		}
		/// <summary>
		/// Mirror of SuppressRow: clears the flag and raises nonSuppressedRowCnt only for a
		/// suppressed row held by this section.
		/// </summary>
		public void UnSuppressRow(Row row)
		{
			if (row.SuppressFlag == true)
			{
				foreach (Row checkRow in rows)
				{
					if (checkRow == row)
					{
						row.SuppressFlag = false;
						nonSuppressedRowCnt++;
					}
				}
			}
		}
		public int RowCnt { get { return rowCnt; } }
		public int NonSuppressedRowCnt { get { return nonSuppressedRowCnt; } }
		public int StartRowNum { get{return startRowNum;} }
		/// <summary>
		/// For example, StartRowNum 10 with 3 rows gives 12; with no rows it gives StartRowNum - 1.
		/// </summary>
		public int EndRowNum { get{return startRowNum + rowCnt - 1;} }
		public ReportRowCollection Rows { get { return rows; } }
		public ReportCellCollection Cells { get { return cells; } }
		public int ShadingStartColIdx { get { return startColIdx; } }
		public int ShadingEndColIdx { get { return endColIdx; } }
		public ReportSectionCollection Sections { get { return sections; } set { sections = value; } }
		public bool IsReportHeader { get { return type == SectionType.ReportHeader; } }
		public bool IsReportFooter { get { return type == SectionType.ReportFooter; } }
		public bool IsPageHeader { get { return type == SectionType.PageHeader; } }
		public bool IsPageFooter { get { return type == SectionType.PageFooter; } }
		public bool IsDetail { get { return type == SectionType.Detail; } }
		public bool IsHeaderGroup { get { return type == SectionType.GroupHeader; } }
		public bool IsFooterGroup { get { return type == SectionType.GroupFooter; } }
		public bool IsGroup { get { return IsHeaderGroup || IsFooterGroup; } }
		public bool IsSubreport { get { return type == SectionType.SubReport; } }
		int dataTableRowIndex = 0;
		public int DataTableRowIndex { get { return dataTableRowIndex; } set { dataTableRowIndex = value; } }
		bool isLevelNumsSet;
		public bool IsFooterSectionType { get { return IsFooterGroup || IsReportFooter; } }
		public bool HasAggregated{get;set;}
		public SectionVariableValueProvider SectionVariableValueProvider { get { return sectionVariableValueProvider; } }
		public bool IsEntityBreak(string entityName)
		{
			return (!(entity==null) && entity.Name == entityName);
		}
		public Entity[] Entities { get { return sectionEntities.ToArray(); } }
		/// <summary>
		/// Each cell's entity names are resolved through the report and added once to
		/// sectionEntities. The shading column bounds widen to the cell, so cells at columns 3, 1
		/// and 5 give bounds 1 and 5.
		/// </summary>
		public void AddRow(Row row, ReportCellCollection cells)
		{
			rows.Add(row);
			rowCnt++;
			if (row.SuppressFlag == false) nonSuppressedRowCnt++;
			foreach (Cell cell in cells)
			{
				this.cells.Add(cell);
				foreach (string entityName in cell.EntityNames)
				{
					Entity entity = pageInfo.Report.Entities.GetEntity(entityName);
					if (!sectionEntities.Contains(entity))
					{
						sectionEntities.Add(entity);
					}
				}
				if (cell.Col < startColIdx) startColIdx = cell.Col;
				if (cell.Col > endColIdx) endColIdx = cell.Col;
				// When several cells are cross-tab controls, the id of the last one added is kept.
				if (cell.IsCrossTabControl) crossTabId = cell.CrossTabId;
				if (cell.WidgetId != -1) HasWidget=true;
				if (!cell.IsStaticValueType) isStatic = false;
			}
		}
		public bool HasWidget { get; private set; }
		public bool HasCrossTab { get { return crossTabId != -1; } }
		public int CrossTabId { get { return crossTabId; } }
		public bool IsStatic { get { return isStatic; } }
		public bool IsCollapsible { get {return IsGroup || IsDetail;} }
		public bool ContainsCollapsibleRow
		{
			get
			{
				// Only group headers can hold the rows that open a collapsible level.
				if (!IsHeaderGroup) return false;
				for (int i=0; i<rows.Count; i++) if (rows[i].CollapseHeaderFlag) return true;
				return false;
			}
		}
		public enum SectionType
		{
			ReportHeader, ReportFooter,
			GroupHeader, GroupFooter,
			PageHeader, PageFooter,
			Detail,
			SubReport
		}
		public int SetLevelNums(int curLevelNum)
		{
			// Returns -1 and marks the section done if levels were already set, the section type
			// cannot collapse, or the caller passes -1 and there is no collapse header row.
			if (isLevelNumsSet || !IsCollapsible || (curLevelNum == -1 && !ContainsCollapsibleRow))
			{
				isLevelNumsSet = true;
				return -1;
			}

			// Need to go get the level number of the associated header for a footer
			if (IsFooterGroup)
			{
				// A footer takes its level from the header group with the same GroupBreakName. The
				// first match is used, then replaced by any later match whose SectionIdx is lower
				// than this footer's. The level is one deeper than that header's first row when
				// the header contains a collapse row, so that header must have rows.
				bool match = false;
				foreach (Section curSection in pageInfo.Report.Sections.Where(curSection => curSection.IsHeaderGroup && curSection.GroupBreakName == GroupBreakName))
				{
					if (!match || (curSection.SectionIdx < this.SectionIdx))
					{
						curLevelNum = curSection.ContainsCollapsibleRow ? curSection.rows[0].CollapseLevelNum + 1 : curSection.rows[0].CollapseLevelNum;
						match = true;
					}
				}
			}

			// Both counters start at -1, so before any collapse header row the incremented counter
			// never equals numRows and the level stays fixed.
			int rowsLeftInHeader = -1;
			int numRows = -1;
			foreach (Row row in rows)
			{
				row.CollapseLevelNum = curLevelNum;
				if (IsHeaderGroup && row.CollapseHeaderFlag)
				{
					// The header occupies as many rows as its tallest cell RowSpan. For example,
					// from level 0 a header row with RowSpan 2 keeps itself and the next row at 0;
					// the row after gets 1, and 1 is returned.
					numRows = 1;
					foreach(Cell c in row.Cells) {
						if (c.RowSpan > numRows) {
							numRows = c.RowSpan;
						}
					}
					rowsLeftInHeader = 0;
				}
				if (++rowsLeftInHeader == numRows) curLevelNum++;
			}
			isLevelNumsSet = true;
			return curLevelNum;
		}
		public bool IsSuppressed
		{
			get
			{
				// True when every row is suppressed, and also when the section has no rows.
				foreach (Row row in rows) if (row.SuppressFlag == false) return false;
				return true;
			}
		} 
		public void SetExecutionReady(CellVariableCollection cellVariableCollection)
		{
			CellVariableCollection usedCellVars = new CellVariableCollection(pageInfo);
			// Subreport sections collect no cell variables, so their provider gets an empty
			// collection.
			if (!IsSubreport)
			{
				foreach (Cell cell in Cells)
				{
					usedCellVars.AddAll(cellVariableCollection.BuildCollection(cell, CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.AggFunction | CellVariableCollectionFilter.LinkedReport | CellVariableCollectionFilter.Parameter));
				}
			}
			if (this.IsGroup)
			{
				//sort and group by
				this.GroupBreakName = Entity.ReplaceSortAndGroupByValues(pageInfo, GroupBreakName);
				this.GroupBreakName = Entity.ReplaceLanvalinFormulaFields(pageInfo, this.GroupBreakName);
			}
			sectionVariableValueProvider = new SectionVariableValueProvider(pageInfo, usedCellVars, (IsPageHeader || IsPageFooter), IsDetail);
			if (this.sections != null)
			{
				this.sections.SetExecutionReady(cellVariableCollection);
			}
			// Cleared so the next SetLevelNums pass assigns levels again.
			isLevelNumsSet = false;
		}

		public bool IsBreak(ExecuteDataTable executeDt, bool saveGroupValues = false )
		{
			// Report and page headers and footers always break. A detail section breaks when it
			// has no sectionPrepend, or when another entity has a current key value. A subreport
			// or group header compares with the previous row, and a group footer compares with the
			// next row.
			if ((IsDetail && (string.IsNullOrEmpty(sectionPrepend) || IsSubreportBreak(executeDt))) || //if this is the first time through (no subreport), don't test for break
				(IsSubreport && IsGroupBreak(executeDt, false, saveGroupValues)) || (IsGroup && IsGroupBreak(executeDt, IsFooterGroup, saveGroupValues)) ||
				IsPageHeader || IsReportHeader || IsReportFooter || IsPageFooter)
			{
				return true;
			}
			return false;
		}
		public bool IsReportBreak(ExecuteDataTable executeDt)
		{
			// Compares with the next row, so a subreport breaks once its group is about to change.
			if (!IsSubreport) return false; //only have this break on a report with a subreport, since it needs to be on page header or detail otherwise
			return IsGroupBreak(executeDt, true);
		}
		/// <summary>
		/// True when any section entity other than the break entity has at least one key column
		/// with a non-empty current value.
		/// </summary>
		private bool IsSubreportBreak(ExecuteDataTable executeDt)
		{
			if (this.sectionEntities.Count > 0)
			{
				foreach (Entity e in sectionEntities)
				{
					if (entity == null || entity.Name != e.Name)
					{
						foreach (KeyColumn kc in e.KeyColumns)
						{
							if (executeDt.GetCurrentValue(kc.FullKeyName, true) != "")
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		private bool IsGroupBreak(ExecuteDataTable executeDt, bool checkNext, bool saveGroupValues = false)
		{
			bool testCurrentRow = executeDt.HasCurrentRow;
			bool testNextRow = checkNext ? executeDt.HasNextRow : executeDt.HasPreviousRow;
			// Having no current row, or no neighbour row in the chosen direction, counts as a
			// break, so the first or last record always closes a group.
			if ((!testCurrentRow) || (!testNextRow)) 
			{
				if (saveGroupValues)
				{
					if (this.executeBreakField != null)
					{
						string groupBreakValue = this.executeBreakField.CurrentBreakValue(executeDt);
						// Values are appended only on breaks, so the list grows by one entry per
						// group in the order groups are met.
						groupBreakValues.Add(groupBreakValue);
					}
					else
					{
						string groupBreakValue = this.entity.CurrentBreakValue(executeDt);
						groupBreakValues.Add(groupBreakValue);
					}
				}
				return true; //break on last record processed
			}
			else
			{
				if (entity != null)
				{
					string groupBreakValue;
					// The entity compares the current row against the next or previous row and
					// reports the break value it used.
					bool isBreak = entity.IsExecuteValueBreak(executeDt, checkNext, true, out groupBreakValue, saveGroupValues);
					if (isBreak && saveGroupValues) groupBreakValues.Add(groupBreakValue);
					return isBreak;
				}
				string returnValue;
				bool returnIsBreak = executeBreakField.IsBreak(executeDt, out returnValue, checkNext, saveGroupValues);
				if (returnIsBreak && saveGroupValues) groupBreakValues.Add(returnValue);
				return returnIsBreak;
			}
		}
		public ReadOnlyCollection<string> GroupBreakFields
		{
			get
			{
				// With an entity, the fields are the full names of its key columns; otherwise they
				// come from the break field.
				if (this.entity == null)
					return this.executeBreakField.BreakFields;
				else
					return this.entity.KeyColumns.Select(keyColumn => keyColumn.FullKeyName).ToList().AsReadOnly();
			}
		}

		public bool ContainsDataField(string dataField)
		{
			//if this is a detail section, return false
			if (!this.IsGroup) 
			{ 
				return false; 
			}
			else
			{
				//get the group break fields and search them for a match
				foreach (string field in this.GroupBreakFields)
				{
					// Exact, case-sensitive comparison against each break field name.
					if (dataField == field) return true;
				}
				return false;
			}
		}
	}
}
