/*
 * Builds a design-time preview of a cross tab by running the normal cross tab processing on
 * invented values instead of query data. Preview records one variable key and one label prefix for
 * each row and column header. It then walks recursively through numPerInst dummy values at every
 * header level. At each full row-and-column combination it gives every tabulation a fresh dummy
 * number and has CrossTabData process this object as the value provider. The shared previewData
 * dictionary holds the combination currently being processed, and GetValue reads from it. The
 * style methods copy formatting from the report's definition cells onto the presented cells.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.CrossTab
{
	public class CrossTabPreview : ICrossTabPresentationStyle, ICellVariableValueProvider
	{
		private PageInfo pageInfo;
		/// <summary>
		/// Header source cell texts are kept in header order, so the fill methods can index them by
		/// header level next to the matching prefix lists.
		/// </summary>
		private List<String> rowKeys = new List<string>();
		private List<String> rowValPrepends = new List<string>();
		private List<String> colKeys = new List<string>();
		private List<String> colValPrepends = new List<string>();
		/// <summary>
		/// Holds the current dummy value for each variable name. It is overwritten at each step of
		/// the walk, so it only ever holds the combination being processed.
		/// </summary>
		private Dictionary<String, String> previewData = new Dictionary<String, String>();
		/// <summary>
		/// The number of dummy values per header level. With 2 row headers and 1 column header, the
		/// walk reaches 2*2*2 = 8 combinations, and each is processed once.
		/// </summary>
		private int numPerInst = 2;

		public CrossTabPreview(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		public void UpdateVariableProvider(String[] keys, String[] values)
		{
		}

		public ExecuteCellCollection Preview(ReportCrossTab crossTab)
		{
			if (crossTab == null)
			{
				return null;
			}

			CrossTabData crossTabData = CrossTabData.CreateCrossTabData(crossTab, new CrossTabProcessDefinitionPreview(pageInfo, crossTab));

			//Process Headers and Tabulations adding Dummy Data
			this.DoHeaderSetup(crossTab.RowHeaders, this.rowKeys, this.rowValPrepends, "row ");
			this.DoHeaderSetup(crossTab.ColumnHeaders, this.colKeys, this.colValPrepends, "col ");
			// Header setup must come first, because the fill methods index rowKeys and colKeys by
			// header position.
			this.FillRowData(crossTab, crossTabData, 0);

			CrossTabPresentation crossTabPresentation = new CrossTabPresentation(crossTabData, this);
			return crossTabPresentation.PresentCrossTab(this.pageInfo);
		}

		/// <summary>
		/// The prefix is "row " or "col " when the header has no label cell, the label text when
		/// that text is present, and otherwise the column name taken from the source cell text.
		/// Default values read like "row  1", because the prefix already ends in a space and the
		/// format adds another.
		/// </summary>
		private void DoHeaderSetup(ReportCrossTabHeaderCollection headers, List<String> keys, List<String> valuePrepends, String defaultPrepend)
		{
			foreach (ReportCrossTabHeader header in headers)
			{
				keys.Add(header.SourceCell.Text);
				if (header.LabelCell == null)
					valuePrepends.Add(defaultPrepend);
				else if (!String.IsNullOrEmpty(header.LabelCell.Text))
					valuePrepends.Add(header.LabelCell.Text);
				else
					valuePrepends.Add(Utilities.GetColumnName(header.SourceCell.Text));
			}
		}

		/// <summary>
		/// Depth-first walk over the row header levels: each level sets its variable to
		/// 1..numPerInst and recurses for each value, and the last level hands off to the column
		/// walk. With no row headers, nothing is set, but the column walk still runs numPerInst
		/// times.
		/// </summary>
		private void FillRowData(ReportCrossTab crossTab, CrossTabData crossTabData, int rowHeader)
		{
			for (int x = 0; x < this.numPerInst; x++)
			{
				if (crossTab.RowHeaders.Count > 0)
				{
					if (this.previewData.ContainsKey(this.rowKeys[rowHeader]))
					{
						this.previewData[this.rowKeys[rowHeader]] = String.Format("{0} {1}", this.rowValPrepends[rowHeader], x + 1);
					}
					else
					{
						this.previewData.Add(this.rowKeys[rowHeader], String.Format("{0} {1}", this.rowValPrepends[rowHeader], x + 1));
					}
				}

				if (rowHeader < crossTab.RowHeaders.Count - 1)
				{
					this.FillRowData(crossTab, crossTabData, rowHeader + 1);
				}
				else
				{
					this.FillColumnData(crossTab, crossTabData, 0);
				}
			}
		}

		private void FillColumnData(ReportCrossTab crossTab, CrossTabData crossTabData, int colHeader)
		{
			for (int x = 0; x < this.numPerInst; x++)
			{
				if (crossTab.ColumnHeaders.Count > 0)
				{
					if (this.previewData.ContainsKey(this.colKeys[colHeader]))
					{
						this.previewData[this.colKeys[colHeader]] = String.Format("{0} {1}", this.colValPrepends[colHeader], x + 1);
					}
					else
					{
						this.previewData.Add(this.colKeys[colHeader], String.Format("{0} {1}", this.colValPrepends[colHeader], x + 1));
					}
				}

				if (colHeader < crossTab.ColumnHeaders.Count - 1)
				{
					this.FillColumnData(crossTab, crossTabData, colHeader + 1);
				}
				else
				{
					this.FillTabData(crossTab, crossTabData);
				}
			}
		}

		/// <summary>
		/// This is the leaf of the walk. It gives every tabulation a dummy number,
		/// Utilities.GetGuidInt() modulo 100, then processes one data row whose header values are
		/// the ones the recursion holds right now.
		/// </summary>
		private void FillTabData(ReportCrossTab crossTab, CrossTabData crossTabData)
		{
			foreach (ReportCrossTabTabulation tab in crossTab.Tabulations)
			{
				String var = tab.SourceCell.Text;
				if (this.previewData.ContainsKey(var))
				{
					this.previewData[var] = (Utilities.GetGuidInt() % 100).ToString();
				}
				else
				{
					this.previewData.Add(var, (Utilities.GetGuidInt() % 100).ToString());
				}
			}

			crossTabData.Process(this);
		}

		/// <summary>
		/// Answers by variable name straight from previewData, so only names the walk has filled
		/// can be requested. convertNullToBlank plays no part.
		/// </summary>
		public String GetValue(CellVariable variable, bool convertNullToBlank = true)
		{
			{
				return this.previewData[variable.Name];
			}
		}

		public void SetLabelCell(Cell cell, ReportCrossTabHeader header)
		{
			cell.Text = header.LabelCell.GetFormattedValue(header.LabelCell.Text);
			cell.Style.CloneStyle(header.LabelCell.Style);
			cell.Format.CloneFormat(header.LabelCell.Format);
			cell.Type = CellType.Text;
			cell.Id = header.LabelCell.Id;
		}

		public void SetLabelCell(Cell cell, ReportCrossTabTabulation tabulation, ReportCrossTabHeader header)
		{
			if (tabulation.LabelCell != null)
			{
				cell.Text = tabulation.LabelCell.GetFormattedValue(tabulation.LabelCell.Text);

				Cell labelStyle = tabulation.GetLabelStyle(header);

				if (labelStyle != null)
				{
					cell.Style.CloneStyle(labelStyle.Style);
					cell.Format.CloneFormat(labelStyle.Format);
					cell.Type = CellType.Text;
					cell.Id = labelStyle.Id;
				}
			}
		}

		public bool SetTotalCell(Cell cell, ReportCrossTabHeader header, String value)
		{
			// The total cell's "@header@" placeholder is replaced by the given value, so "Total
			// @header@" with "row  1" becomes "Total row  1".
			cell.Text = header.TotalCell.GetFormattedValue(header.TotalCell.Text).Replace("@header@", value);
			cell.Style.CloneStyle(header.TotalCell.Style);
			cell.Format.CloneFormat(header.TotalCell.Format);
			cell.Type = CellType.Text;
			cell.Id = header.TotalCell.Id;

			return false;
		}

		public bool SetHeaderStyle(Cell cell, ReportCrossTabHeader header)
		{
			// Formats the text already in the cell with the header source cell's format, then
			// takes on that cell's style, format and id.
			cell.Text = header.SourceCell.GetFormattedValue(cell.Text);
			cell.Style.CloneStyle(header.SourceCell.Style);
			cell.Format.CloneFormat(header.SourceCell.Format);
			cell.Type = CellType.Text;
			cell.Id = header.SourceCell.Id;

			return false;
		}

		public void SetRowHeight(Cell cell, ReportCrossTabHeader header)
		{
		}

		public void SetHeaderRowAdjustmentStyle(Cell cell, ReportCrossTabHeader header)
		{
			// Only the background colour is carried over, not the rest of the style.
			cell.Style.BackgroundColor = header.SourceCell.Style.BackgroundColor;
		}

		public void SetTotalHeaderRowAdjustmentStyle(Cell cell, ReportCrossTabHeader header)
		{
			cell.Style.BackgroundColor = header.TotalCell.Style.BackgroundColor;
		}

		public bool SetTabStyle(Cell cell, ReportCrossTabTabulation tabulation, ReportCrossTabHeader rowHeader, ReportCrossTabHeader colHeader, bool isEmpty)
		{
			// The style comes from the tabulation's style for this pair of row and column headers.
			// When there is none, the cell is left untouched.
			Cell style = tabulation.GetTabStyle(rowHeader, colHeader);

			if (style != null)
			{
				cell.Text = style.GetFormattedValue(cell.Text);
				cell.Style.CloneStyle(style.Style);
				cell.Format.CloneFormat(style.Format);
				cell.Type = CellType.Text;
				cell.Id = style.Id;
			}

			return false;
		}

		/// <summary>
		/// In preview, no column is suppressed and no page break is forced.
		/// </summary>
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
