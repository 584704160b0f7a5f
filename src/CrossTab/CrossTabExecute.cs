/*
 * Drives cross tabs during report execution, where one report cross tab can yield several data
 * instances. The constructor keys a group by each cross tab Id, holding its execute process
 * definition, the column of its control cell and a queue with one new instance. Process feeds data
 * tables into the newest instance, Save queues another, and FillCrossTab dequeues the oldest,
 * makes it the current presenter and exports it. Header filling, header row counts and per-page
 * header checks then act on that current presenter. The style callbacks copy template cells into
 * execute cells, evaluate conditionals with the variable provider stored by FillCrossTab, and
 * return whether the row is suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Export;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.CrossTab
{
	public class CrossTabExecute : ICrossTabPresentationStyle
	{
		/// <summary>
		/// Although this is a struct, Insts is a reference to a queue, so enqueueing through the
		/// dictionary indexer's copy still changes the stored group.
		/// </summary>
		struct CrossTabDataGroup
		{
			public int StartColumn;
			public CrossTabProcessDefinition Def;
			public Queue<CrossTabData> Insts;

			public CrossTabDataGroup(CrossTabProcessDefinition dataDef, int startColumn)
			{
				this.StartColumn = startColumn;
				this.Def = dataDef;
				this.Insts = new Queue<CrossTabData>();
			}
		}

		private PageInfo pageInfo;
		private Dictionary<int, CrossTabDataGroup> data = new Dictionary<int, CrossTabDataGroup>();
		private CrossTabPresentation currentPresenter;
		/// <summary>
		/// Assigned in FillCrossTab; UpdateVariableProvider and every conditional evaluation use
		/// whichever provider was stored last.
		/// </summary>
		private Reports.SectionVariableValueProvider sectionVariableValueProvider;


		public void UpdateVariableProvider(string[] keys, string[] values)
		{
			this.sectionVariableValueProvider.UpdateValuesFromArrays(keys, values);
		}

		public CrossTabExecute(PageInfo pageInfo, ReportCrossTabCollection crossTabs)
		{
			this.pageInfo = pageInfo;

			foreach (ReportCrossTab tab in crossTabs)
			{
				Cell x = pageInfo.Report.Cells.GetControlCellByCrossTabId(tab.Id);
                // Dictionary.Add throws if two cross tabs share an Id.
                this.data.Add(tab.Id, new CrossTabDataGroup(new CrossTabProcessDefinitionExecute(pageInfo, tab), x.Col));
				// Queues the first instance so Process has a last instance to feed.
				this.Save(tab);
			}

		}

		/// <summary>
		/// Largest column extent over all queued instances. For example, a tab anchored at column 2
		/// whose instance needs 5 columns gives 7. The result is 0 when nothing is queued.
		/// </summary>
		public int NumColumnsRequired
		{
			get
			{
				int num = 0;

				foreach (CrossTabDataGroup group in data.Values)
				{
					int gcol = group.StartColumn;

					foreach (CrossTabData x in group.Insts.ToArray())
					{
						num = Math.Max(num, CrossTabPresentation.TotalNumberColumnsRequired(x) + gcol);
					}
				}
				return num;
			}
		}

		public int DataColumnStartIndex
		{
			get
			{
				if (pageInfo.Report.CrossTabs.Count == 0)
					return 0;

				ReportCrossTab tab = pageInfo.Report.CrossTabs[0];
				int cellId = tab.Id;
				Cell tabCell = pageInfo.Report.Cells.GetControlCellByCrossTabId(cellId);

				// these remain constant throughout the execution task
				int rowHeaderCount = tab.RowHeaders.Count;
				// For example, a control cell at column 1 with 2 row headers gives a start of 4,
				// or 5 when a column header places totals on the left.
				int startColumn = (tabCell.Col) + rowHeaderCount + 1;

				if (tab.ColumnHeaders.Any(header => header.TotalPlacement == ReportCrossTab.TotalPlacement.Left))
					startColumn++;
				
				return startColumn;
			}
		}

		public int DataColumnEndIndex
		{
			get
			{
				if (pageInfo.Report.CrossTabs.Count == 0)
					return 0;

				// Only the first cross tab is checked. For example, 10 required columns with
				// right-placed totals gives 9.
				bool rightAdjust = pageInfo.Report.CrossTabs[0].ColumnHeaders.Any(header => header.TotalPlacement == ReportCrossTab.TotalPlacement.Right);

				return this.NumColumnsRequired - (rightAdjust ? 1 : 0);
			}
		}

		public void Process(int id, ExecuteDataTable executeDt)
		{
			if (this.data.ContainsKey(id))
			{
				// Unknown Ids are ignored. Enumerable.Last throws if the tab's queue is empty.
				this.data[id].Insts.Last().Process(executeDt);
			}
		}

		public void Save(ReportCrossTab crossTab)
		{
			if (this.data.ContainsKey(crossTab.Id))
			{
				data[crossTab.Id].Insts.Enqueue(CrossTabData.CreateCrossTabData(crossTab, data[crossTab.Id].Def));
			}
		}

		public void FillCrossTab(ReportCrossTab crossTab, ExecuteCellCollection cellCollection, IExporter exporter,
			SectionVariableValueProvider sectionVariableValueProvider, int startRow)
		{
			if (!this.data.ContainsKey(crossTab.Id))
				return;

			// Stored before exporting so the callbacks made during export evaluate conditionals
			// against this provider.
			this.sectionVariableValueProvider = sectionVariableValueProvider;

			CrossTabDataGroup group = this.data[crossTab.Id];
			// Consumes the oldest instance; each fill needs an earlier enqueue from the
			// constructor or Save.
			CrossTabData cdata = group.Insts.Dequeue();
			this.currentPresenter = new CrossTabPresentation(cdata, this);

			this.currentPresenter.ExportCrossTab(pageInfo, exporter, cellCollection, startRow, group.StartColumn);
		}

		public void FillCrossTabHeader(ExecuteCellCollection cellCollection, int startRow)
		{
			if (this.currentPresenter == null)
				return;

			this.currentPresenter.FillCrossTabHeader(cellCollection, startRow, this.currentPresenter.StartColumn);
		}

		public int NumRowsInCurrentHeader
		{
			get
			{
				if (this.currentPresenter == null)
					return 0;

				return this.currentPresenter.NumberRowsInHeader;
			}
		}

		public bool ShouldWriteHeaderOnPage
		{
			get
			{
				// FillCrossTab must have run first, since there is no null check here.
				return currentPresenter.WriteHeaderPerPage;
			}
		}

		public void SetLabelCell(Cell cell, ReportCrossTabHeader header)
		{
			SetExecuteCellData(header.LabelCell, cell, header.LabelCell.Text);
		}

		public void SetLabelCell(Cell cell, ReportCrossTabTabulation tabulation, ReportCrossTabHeader header)
		{
			if (tabulation.LabelCell == null)
				return;

			Cell execLabelCell = tabulation.GetLabelStyle(header);
			if (execLabelCell != null)
				SetExecuteCellData(execLabelCell, cell, tabulation.LabelCell.Text);
		}

		public bool SetTotalCell(Cell cell, ReportCrossTabHeader header, string value)
		{
			// For example, "Total @header@" with value "East" becomes "Total East".
			value = header.TotalCell.Text.Replace("@header@", value);
			return SetExecuteCellData(header.TotalCell, cell, value);
		}

		public bool SetHeaderStyle(Cell cell, ReportCrossTabHeader header)
		{
			return SetExecuteCellData(header.SourceCell, cell, cell.Text);
		}

        public void SetRowHeight(Cell cell, ReportCrossTabHeader header)
        {
            cell.RowHeight = this.pageInfo.Report.Rows[header.SourceCell.Row].Height;
        }

		public void SetHeaderRowAdjustmentStyle(Cell cell, ReportCrossTabHeader header)
		{
			SetExecuteAdjustmentCellData(header.SourceCell, cell);
		}

		public void SetTotalHeaderRowAdjustmentStyle(Cell cell, ReportCrossTabHeader header)
		{
			SetExecuteAdjustmentCellData(header.TotalCell, cell);
		}

		/// <summary>
		/// Returns the template conditionals' SuppressRow result. When isEmpty is true, the
		/// &amp;&amp; short-circuits, so conditionals are not evaluated and the result is false.
		/// </summary>
		private bool SetExecuteCellData(Cell sourceCell, Cell executeCell, string sourceText, bool isEmpty = false)
		{
			sourceCell.SaveFormat();

			executeCell.CloneCell(sourceCell, true, false);
			// The execute cell keeps a link to its template, holds the raw text as Value and the
			// template-formatted text as Text.
			executeCell.ExecuteReportCell = sourceCell;
			executeCell.Value = sourceText;
			executeCell.Text = sourceCell.GetFormattedValue(sourceText);
			executeCell.ForegroundColor = sourceCell.ForegroundColor;
            executeCell.RowHeight = this.pageInfo.Report.Rows[sourceCell.Row].Height;
            executeCell.Id = sourceCell.Id;

			return !isEmpty && sourceCell.Conditionals.Evaluate(sectionVariableValueProvider, executeCell).SuppressRow;
		}

		private void SetExecuteAdjustmentCellData(Cell sourceCell, Cell executeCell)
		{
			executeCell.Style.BackgroundColor = sourceCell.Style.BackgroundColor;

			sourceCell.SaveFormat();

			executeCell.BackgroundColor = sourceCell.BackgroundColor;
			// The result of this evaluation is not used, so adjustment cells never suppress a row.
			sourceCell.Conditionals.Evaluate(sectionVariableValueProvider, executeCell, true);
		}

		public bool SetTabStyle(Cell cell, ReportCrossTabTabulation tabulation, ReportCrossTabHeader rowHeader, ReportCrossTabHeader colHeader, bool isEmpty)
		{
			Cell executeStyleCell = tabulation.GetTabStyle(rowHeader, colHeader);
			if (executeStyleCell != null)
			{
				// A suppressed template row reports suppression without filling the cell.
				if (this.pageInfo.Report.Rows.GetItem(executeStyleCell.Row).SuppressFlag)
					return true;

				return SetExecuteCellData(executeStyleCell, cell, cell.Text, isEmpty);
			}
			// Without a style cell, the cell is left as presented and is not suppressed.
			return false;
		}

		public bool IsSuppressed(ReportCrossTabHeader colHeader)
		{
            // Suppression and page breaks are read from the report row that holds the header's
            // template cell.
            return pageInfo.Report.Rows.GetItem(colHeader.SourceCell.Row).SuppressFlag;
		}

		public bool IsHeaderPageBreak(ReportCrossTabHeader header)
		{
            return pageInfo.Report.Rows.GetItem(header.SourceCell.Row).PagebreakFlag;
		}

		public bool IsTotalPageBreak(ReportCrossTabHeader header)
		{
            return pageInfo.Report.Rows.GetItem(header.TotalCell.Row).PagebreakFlag;
		}
    }
}
