/*
 * Lays out a cross tab as a cell collection by acting as the presentation style that
 * CrossTabPresentation calls back into. Build creates the cross tab data with a build process
 * definition and processes it without a data table. It then passes the data and this object to a
 * CrossTabPresentation. The Set methods copy text, style, format and conditionals from a header or
 * tabulation template cell onto the given cell, then point the header or tabulation at that cell.
 * The page-break, suppression and row-height hooks do nothing here.
 */
using QuaneVo.Api.Reports;
using QuaneVo.Api.Common;

namespace QuaneVo.Api.CrossTab
{
	public class CrossTabBuild : ICrossTabPresentationStyle
	{
		private PageInfo pageInfo;

		public CrossTabBuild(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		public void UpdateVariableProvider(string[] keys, string[] values)
		{
			// no need for it here.
		}

		public ExecuteCellCollection Build(ReportCrossTab crossTab)
		{
			// A null cross tab yields null rather than an empty collection.
			if (crossTab == null)
				return null;

			CrossTabData crossTabData = CrossTabData.CreateCrossTabData(crossTab, new CrossTabProcessDefinitionBuild(pageInfo, crossTab));
			// Null is passed where CrossTabExecute.Process supplies an ExecuteDataTable.
			crossTabData.Process(null);

			CrossTabPresentation presenter = new CrossTabPresentation(crossTabData, this);
			return presenter.PresentCrossTab(pageInfo);
		}

		public void SetLabelCell(Cell cell, ReportCrossTabHeader header)
		{
			cell.Text = header.LabelCell.Text;
			cell.Style.CloneStyle(header.LabelCell.Style);
			cell.Format.CloneFormat(header.LabelCell.Format);
			cell.Conditionals = header.LabelCell.Conditionals;
			// The header now refers to the new cell, so a later call for the same header copies
			// from this cell, not from the original template.
			header.LabelCell = cell;
		}

		public void SetLabelCell(Cell cell, ReportCrossTabTabulation tabulation, ReportCrossTabHeader header)
		{
			// A tabulation without a label cell leaves the given cell untouched.
			if (tabulation.LabelCell == null)
				return;

			cell.Text = tabulation.LabelCell.Text;

			Cell labelStyleCell = tabulation.GetLabelStyle(header);
			if (labelStyleCell != null)
			{
				cell.Style.CloneStyle(labelStyleCell.Style);
				cell.Format.CloneFormat(labelStyleCell.Format);
				cell.Conditionals = labelStyleCell.Conditionals;
			}

			// The cell is stored for this header even when no label style cell was found and only
			// the text was copied.
			tabulation.SetLabelStyle(header, cell);
		}
		
		public bool SetTotalCell(Cell cell, ReportCrossTabHeader header, string value)
		{
			cell.Text = header.TotalCell.Text;
			cell.Style.CloneStyle(header.TotalCell.Style);
			cell.Format.CloneFormat(header.TotalCell.Format);
			cell.Conditionals = header.TotalCell.Conditionals;
			header.TotalCell = cell;

			// Always false, whereas CrossTabExecute returns the conditionals' SuppressRow result
			// here.
			return false;
		}

		public bool SetHeaderStyle(Cell cell, ReportCrossTabHeader header)
		{
			cell.Style.CloneStyle(header.SourceCell.Style);
			cell.Format.CloneFormat(header.SourceCell.Format);
			cell.Conditionals = header.SourceCell.Conditionals;
			header.SourceCell = cell;

			return false;
		}

        public void SetRowHeight(Cell cell, ReportCrossTabHeader header)
		{
		}

		public void SetHeaderRowAdjustmentStyle(Cell cell, ReportCrossTabHeader header)
		{
			// Adjustment cells take only the background colour, not text, format or conditionals.
			cell.Style.BackgroundColor = header.SourceCell.Style.BackgroundColor;
		}

		public void SetTotalHeaderRowAdjustmentStyle(Cell cell, ReportCrossTabHeader header)
		{
			cell.Style.BackgroundColor = header.TotalCell.Style.BackgroundColor;
		}

		public bool SetTabStyle(Cell cell, ReportCrossTabTabulation tabulation, ReportCrossTabHeader rowHeader, ReportCrossTabHeader colHeader, bool isEmpty)
		{
			Cell tabStyle = tabulation.GetTabStyle(rowHeader, colHeader);
			if (tabStyle != null)
			{
				cell.Style.CloneStyle(tabStyle.Style);
				cell.Format.CloneFormat(tabStyle.Format);
				cell.Conditionals = tabStyle.Conditionals;
			}

			tabulation.SetTabStyle(rowHeader, colHeader, cell);

            return false;
		}

		public bool IsSuppressed(ReportCrossTabHeader colHeader)
		{
			return false;
		}

		public bool IsHeaderPageBreak(ReportCrossTabHeader header)
		{
			return false;
		}


		public bool IsTotalPageBreak(ReportCrossTabHeader header)
		{
			return false;
		}
	}
}
