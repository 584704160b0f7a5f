using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Security;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Widgets;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Visualization
{
	/// <summary>
	/// Column picks for one report or chart, turned into report entities, joins, sorts, filters,
	/// rows and cells by CreateReport.
	/// </summary>
	public class Suggestion
	{
		private PageInfo pageInfo;

		public SuggestionColumnCollection Columns = new SuggestionColumnCollection();
		public SuggestionCollection RelatedSuggestions = new SuggestionCollection();
		public WidgetParcel WidgetParcel;
		public List<SerializableFilter> Filters = new List<SerializableFilter>();
        public BuiltInWidgetType WidgetType;

		public Suggestion(PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
		}

		public Suggestion(PageInfo pageInfo, Visualization visualization)
			: this(pageInfo)
		{
			this.WidgetParcel = new WidgetParcel();
			WidgetParcel.data = visualization.WidgetData;
			WidgetParcel.name = visualization.WidgetType;
			// Five slots, all -1 until a chart assigns its value, label and series cell ids.
			WidgetParcel.dataCellIds = new int[] { -1, -1, -1, -1, -1 };

			// Enum.Parse throws if the stored widget type name is not a BuiltInWidgetType member;
			// the same holds for AggregateType below.
			this.WidgetType = (BuiltInWidgetType)Enum.Parse(typeof(BuiltInWidgetType), visualization.WidgetType);
			foreach (VisualizationColumn vizColumn in visualization.Columns)
			{
				Columns.Add(new SuggestionColumn(pageInfo, vizColumn.CategoryName, vizColumn.DataObjectName,
					vizColumn.FieldName, (CellAggFunction.AggMethod)Enum.Parse(typeof(CellAggFunction.AggMethod), vizColumn.AggregateType),
					vizColumn.GroupBy, vizColumn.OrderBy, vizColumn.AscendingOrder));
			}
			this.Filters = visualization.Filters;
		}

		public Suggestion(SearchFieldCollection searchFields, SearchField searchField)
			: this(searchFields.pageInfo)
		{
			this.WidgetType = (BuiltInWidgetType)Enum.Parse(typeof(BuiltInWidgetType), searchFields.Widget.Name);
			this.WidgetParcel = searchFields.Widget.GetWidgetParcel(true, null, false);
		}

		public Suggestion(Suggestion suggestionToCopy)
			: this(suggestionToCopy.pageInfo)
		{
			this.WidgetParcel = suggestionToCopy.WidgetParcel.Clone();
			this.WidgetType = suggestionToCopy.WidgetType;
			// Column objects are shared with the source, so InferBestSuggestion's changes to the
			// source's columns also show in the copy.
			this.Columns.AddRange(suggestionToCopy.Columns);
			this.Filters.AddRange(suggestionToCopy.Filters);
		}

		public bool RequiresReportFooter
		{
			get { return (WidgetType != BuiltInWidgetType.TabularReport); }
		}

		public bool IsChartVisualization
		{
			get { return (WidgetType == BuiltInWidgetType.Chart); }
		}

		public bool IsTabularReport
		{
			get { return (WidgetType == BuiltInWidgetType.TabularReport); }
		}

		public void AddEntityColumn(EntityColumn ec, SearchField sf, string categoryName)
		{
			string entityName = Utilities.GetEntityName(ec.FullName);
			string columnName = Utilities.GetColumnName(ec.FullName);

			Columns.Add(new SuggestionColumn(pageInfo, categoryName, entityName, columnName,
				sf.AggregateType, sf.GroupBy, sf.OrderBy, sf.AscendingOrder));
		}

		public ReportEntityCollection GetReportEntities(PageInfo pageInfo)
		{
			ReportEntityCollection entities = new ReportEntityCollection(pageInfo);
			foreach (SuggestionColumn suggestionColumn in this.Columns)
			{
				if (!entities.Contains(suggestionColumn.Entity))
				{
					entities.Add(suggestionColumn.Entity);
				}
			}
			return entities;
		}

		/// <summary>
		/// Every entity gets the category of Columns[0], so an empty Columns throws here.
		/// </summary>
		public void SetReportEntities(PageInfo pageInfo, bool populateFromJoins = false)
		{
			// This method is called twice: Once before joins are inferred, and once after.
			//
			// The second time populateFromJoins is true, we can't just get entities from the
			// suggested columns, because the entities that are part of the computed join, but
			// for which we don't have columns, will also need to be added.
			// So we check the report's computed joins and get all the entities in there.
			if (populateFromJoins)
			{
				foreach (Join join in pageInfo.Report.Joins)
				{
					// Entities are looked up by name from each join end, which adds entities that
					// carry no picked column.
					Entity fromEntity = pageInfo.SetupData.Entities.GetEntity(join.EntityFromName, false, true);
					if (!pageInfo.Report.Entities.Contains(fromEntity))
					{
						pageInfo.Report.Entities.Add(fromEntity);
					}

					Entity toEntity = pageInfo.SetupData.Entities.GetEntity(join.EntityToName, false, true);
					if (!pageInfo.Report.Entities.Contains(toEntity))
					{
						pageInfo.Report.Entities.Add(toEntity);
					}
				}
			}
			else
			{
				pageInfo.Report.Entities = GetReportEntities(pageInfo);
			}

			foreach (Entity entity in pageInfo.Report.Entities)
			{
				entity.Category = Columns[0].CategoryName;
			}

			// Mnemonics are recomputed after every change to the entity list.
			pageInfo.Report.Entities.SetColumnMnemonics();
		}

		public bool TrySetReportJoins(PageInfo pageInfo)
		{
			// Returns false rather than throwing when no join path links the entities, so the
			// caller can report a user message.
			ReportJoinCollection joins = ReportJoinCollection.GetJoinPathwayOld(pageInfo, pageInfo.Report.Entities, Columns[0].CategoryName);
			if (joins == null)
			{
				return false;
			}
			pageInfo.Report.Joins = joins;
			return true;
		}

		public void SetReportSorts(PageInfo pageInfo)
		{
			foreach (SuggestionColumn sc in Columns)
			{
				// Group-by columns are sorted too, so rows arrive grouped before group footers
				// break on them.
				if (sc.GroupBy || sc.OrderBy)
				{
					Sort newsort = new Sort(pageInfo, sc.EntityNameDotFieldName, sc.AscendingOrder);
					pageInfo.Report.Sorts.Add(newsort);
				}
			}
		}

		public void SetReportFilters(PageInfo pageInfo)
		{
			foreach (SerializableFilter serializableFilter in Filters)
			{
				Filter newFilter = new Filter(pageInfo, serializableFilter);
				pageInfo.Report.Filters.Add(newFilter);
			}

			// Validation runs once, after all filters are added.
			pageInfo.Report.Filters.Validate(true);
		}


		/// <summary>
		/// Header row comes first, so header cells use row 0; each group-by column opens a new row,
		/// and non-group columns after it share that row.
		/// </summary>
		public void SetReportContent(PageInfo pageInfo, bool preserveWidgetParcel)
		{
			Row overlayRow = null;
			int column = 0;

			Row headerRow = new Row(pageInfo);
			headerRow.SectionType = "Page Header";
			pageInfo.Report.Rows.Add(headerRow);

			bool createReportFooterOnly = IsTabularReport && this.Columns.CreateReportFooterOnly;
			SuggestionColumnCollection sortedColumns = Columns.GetGroupBySorted();
			List<Cell> clientDataCells = new List<Cell>();
			foreach (SuggestionColumn sc in sortedColumns)
			{
				if (overlayRow == null || sc.GroupBy)
				{
					overlayRow = new Row(pageInfo);
					// Tabular reports flagged CreateReportFooterOnly put every data row in the
					// report footer.
					overlayRow.SectionType = (createReportFooterOnly ? "Report Footer" : (sc.GroupBy ? "Footer" : "Detail"));
					if (sc.GroupBy)
					{
						overlayRow.GroupBreakName = sc.GroupBreakName;
					}
					pageInfo.Report.Rows.Add(overlayRow);
					// Reset to -1 so the increment below places the first cell of a new row at
					// column 0.
					column = -1;
				}

				// Entity-only columns get no cell unless they are counted.
				if (!sc.IsEntityOnly || sc.AggregateType == CellAggFunction.AggMethod.Count)
				{
					column++;

					// Report columns are added only when a row needs more than any earlier row
					// did.
					if (column + 1 > pageInfo.Report.Columns.Count)
					{
						Column newColumn = new Column(pageInfo);
						newColumn.Width = (IsChartVisualization ? 170 : 120);
						pageInfo.Report.Columns.Add(newColumn);
					}

					// add in column header
					Cell headerCell = new Cell(pageInfo, sc.ColumnHeaderText);
					headerCell.Row = 0;
					headerCell.Col = column;
					headerCell.Style.Bold = true;
					headerCell.Style.Name = this.pageInfo.SetupData.General.DefaultFont;
					headerCell.Style.Size = this.pageInfo.SetupData.General.DefaultFontSize;
					pageInfo.Report.Cells.Add(headerCell);

					Cell clientDataCell = new Cell(pageInfo);
					clientDataCell.Text = sc.CellText;
					clientDataCell.Type = sc.CellType;
					clientDataCell.Row = overlayRow.Index;
					clientDataCell.Col = column;
					clientDataCell.Style.Name = this.pageInfo.SetupData.General.DefaultFont;
					clientDataCell.Style.Size = this.pageInfo.SetupData.General.DefaultFontSize;
					pageInfo.Report.Cells.Add(clientDataCell);
					clientDataCells.Add(clientDataCell);
				}
			}

			// Charts always need this row because the chart cell is placed in it; with no footer
			// the chart code would fail on null.
			Row footerRow = null; // result rows for other visualization types; summary rows for charts
			if (this.RequiresReportFooter && !createReportFooterOnly)
			{				
				footerRow = new Row(pageInfo);
				footerRow.SectionType = "Report Footer";
				pageInfo.Report.Rows.Add(footerRow);
			}

			if (this.IsChartVisualization)
			{
                ChartType chartType = (ChartType)Enum.Parse(typeof(ChartType), ((ChartWidgetDataParcel)this.WidgetParcel.data).chartType);
				FusionChart fusionChart = Suggestion.CreateChartWidget(pageInfo, this.WidgetParcel, preserveWidgetParcel, (sortedColumns.Count > 2), chartType);

				// Suppress all rows except the report footer
				foreach (Row row in pageInfo.Report.Rows)
				{
					if (!row.IsReportFooter)
					{
						row.SuppressFlag = true;
					}
				}

				pageInfo.Report.Widgets.Add(fusionChart);
				fusionChart.FitToCell = true;
				fusionChart.Width = pageInfo.Report.Columns.TotalWidth;
				// Height is three quarters of width, e.g. 2 columns of 170 give 340 wide and 255
				// high.
				fusionChart.Height = (int)(fusionChart.Width * 0.75);

				footerRow.Height = fusionChart.Height;

				// Initialize data cell ids for datacharts
				ChartCellIds chartCells = GetChartCellIds(sortedColumns, clientDataCells);
				
				fusionChart.DataMethod = ChartDataMethod.Legacy;
				fusionChart.DataCellIds[0] = chartCells.ValueCellId;
				fusionChart.DataCellIds[1] = chartCells.LabelCellId;
				fusionChart.DataCellIds[2] = chartCells.SeriesCellId;
				fusionChart.DataForLegacy = new ChartDataLegacy();
				fusionChart.DataForLegacy.dataValuesCellId = chartCells.ValueCellId;
				fusionChart.DataForLegacy.dataLabelsCellId = chartCells.LabelCellId;
				fusionChart.DataForLegacy.seriesLabelsCellId = chartCells.SeriesCellId;

				// Add a cell for the chart to view and embed into
				Cell chartCell = new Cell(pageInfo);
				chartCell.Type = CellType.Widget;
				chartCell.Row = footerRow.Index;
				chartCell.Col = 0;
				chartCell.ColSpan = pageInfo.Report.Columns.Count; // Take up all the columns
				chartCell.WidgetId = fusionChart.Id;
				chartCell.Style.HorizontalAlign = wrHorizontalAlign.Center;
				pageInfo.Report.FitToPageWidth = true;

				pageInfo.Report.Cells.Add(chartCell);
			}
		}

		/// <summary>
		/// Picks the first numeric or counted non-group column as value, then the first remaining
		/// column as label and the next as series.
		/// </summary>
		private ChartCellIds GetChartCellIds(SuggestionColumnCollection columns, List<Cell> cells)
		{
			ChartCellIds chartIds = new ChartCellIds();
			
			// Throw exception if column types contain an image
			foreach (SuggestionColumn sc in columns)
			{
				// Data type 10 is rejected for any chart column.
				if (sc.DataType == 10)
				{
					throw new WrVisualizationNonCriticalException("VisualizationEditImageTypeNotAllowed");
				}
			}

			// Drop columns that got no cell so column and cell positions line up.
			for (int i = columns.Count - 1; i >= 0; i--)
			{
				if (columns[i].IsEntityOnly && columns[i].AggregateType != CellAggFunction.AggMethod.Count)
				{
					columns.RemoveAt(i);
				}
			}

			// Set the value with aggregate function cell and remove that column from consideration.
			foreach (SuggestionColumn sc in columns)
			{
				if ((Constants.DataType.IsNumeric(sc.DataType)
					|| sc.AggregateType == CellAggFunction.AggMethod.Count
					|| sc.AggregateType == CellAggFunction.AggMethod.DistinctCount) && sc.GroupBy == false)
				{
					// This cell is a candidate either because it is numeric
					// or if no numeric data present, use count of distinct values
					// or count of all values
					int index = columns.IndexOf(sc);
					chartIds.ValueCellId = cells[index].Id;
					cells.RemoveAt(index);
					columns.RemoveAt(index);
					break;
				}
			}

			// The check on -1 relies on ChartCellIds starting with ValueCellId at -1.
			if (chartIds.ValueCellId == -1)
			{
				throw new WrVisualizationNonCriticalException("VisualizationEditNeedNumeric");
			}

			if (columns.Count == 0)
			{
				throw new WrVisualizationNonCriticalException("VisualizationEditInvalidDataFieldCombination");
			}

			// Set the label by first group by cell
			chartIds.LabelCellId = cells[columns.IndexOf(columns[0])].Id;
			cells.RemoveAt(0);
			columns.RemoveAt(0);

			// Set the series by next group by cell, if exists
			if (columns.Count > 0)
			{
				chartIds.SeriesCellId = cells[columns.IndexOf(columns[0])].Id;
			}

			return chartIds;
		}

		/// <summary>
		/// Generates a new set of naive suggestions based on a new search
		/// </summary>
		/// <param name="pageInfo">The pageInfo object.</param>
		/// <param name="suggestion">The suggestion to copy.</param>
		/// <returns></returns>
		public static SuggestionCollection GenerateRelatedSuggestions(PageInfo pageInfo, Suggestion suggestion)
		{
			SuggestionCollection suggestions = new SuggestionCollection();
			Suggestion exactSuggestion = new Suggestion(suggestion);
			suggestions.Add(exactSuggestion);
			return suggestions;
		}

		/// <summary>
		/// Creates a WebReport from the suggestion
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="suggestion"></param>
		/// <returns></returns>
		public static Report CreateReport(PageInfo pageInfo, Suggestion suggestion, bool preserveWidgetParcel)
		{
			// Entities are set twice: from columns before joins exist, then from the joins so
			// linking entities are included.
			suggestion.SetReportEntities(pageInfo);
			if (!suggestion.TrySetReportJoins(pageInfo))
			{
				throw new WrUserMessage("VisualizationEditInvalidDataFieldCombination");
			}
			suggestion.SetReportEntities(pageInfo, true);
			suggestion.SetReportSorts(pageInfo);
			suggestion.SetReportFilters(pageInfo);
			suggestion.SetReportContent(pageInfo, preserveWidgetParcel);
			pageInfo.Report.IsVisualizationReport = true;
			return pageInfo.Report;
		}

		public static TabularReports.TabularReport CreateTabularReportWidget(PageInfo pageInfo, WidgetParcel baseWidgetParcel)
		{
			if (baseWidgetParcel != null && baseWidgetParcel.name == BuiltInWidgetType.TabularReport.ToString())
			{
				return (TabularReports.TabularReport)WidgetFactory.LoadFromWidgetParcel(new SessionInfo(pageInfo), BuiltInWidgetType.TabularReport.ToString(), baseWidgetParcel);
			}
			else
			{
				return new TabularReports.TabularReport(new SessionInfo(pageInfo));
			}
		}

		/// <summary>
		/// Creates a chart widget using the widgetParcel for the base style. If it is null, then default to bar chart
		/// </summary>
		/// <param name="pageInfo"></param>
		/// <param name="baseWidgetParcel"></param>
		/// <param name="seriesChart"></param>
		/// <returns></returns>
		public static FusionChart CreateChartWidget(PageInfo pageInfo, WidgetParcel baseWidgetParcel, bool preserveWidgetParcel, bool seriesChart = false, ChartType? suggestedChartType = null)
		{
			FusionChart fusionChart = null;

			ChartType newType;
			if (suggestedChartType == null)
			{
				// With no suggested type, multiple series default to stacked columns and one
				// series to 3D bars.
				newType = (seriesChart ? ChartType.stackcolumn : ChartType.bar3d);
			}
			else if (seriesChart)
			{
				newType = (FusionChart.CanTypeBeMultiSeries(suggestedChartType.Value) ? suggestedChartType.Value : ChartType.stackcolumn);
			}
			else
			{
				newType = suggestedChartType.Value;
			}

			if (baseWidgetParcel != null)
			{
                if (baseWidgetParcel.name == BuiltInWidgetType.Chart.ToString())
				{
					fusionChart = (FusionChart)WidgetFactory.LoadFromWidgetParcel(new SessionInfo(pageInfo), BuiltInWidgetType.Chart.ToString(), baseWidgetParcel);
					// Report client may send a fusionChart with type different than what server calculated
					if (suggestedChartType != null || (seriesChart && !FusionChart.CanTypeBeMultiSeries(fusionChart.Type)))
					{
						// Override chart type if this is a new report, or if going from single series to multiseries and it isn't an allowed multiseries chart type
						fusionChart.Type = newType;
					}
					// Preserving the parcel keeps the client's legend position.
					if (!preserveWidgetParcel)
					{
						fusionChart.LegendLocation = (seriesChart ? LegacyChartLegendLocation.Right : LegacyChartLegendLocation.No);
					}
                    fusionChart.LabelFont = pageInfo.SetupData.General.DefaultChartFont;

                    if (newType == ChartType.bar3d || newType == ChartType.doughnut)
                    {
                        fusionChart.PointLabelsDisplayType = ChartPointLabelsDisplayType.DataLabelsAndDataValues;
                    }
                    else
                    {
                        fusionChart.PointLabelsDisplayType = ChartPointLabelsDisplayType.None;
                    }

                    return fusionChart;
				}
			}
			fusionChart = new FusionChart(new SessionInfo(pageInfo));
			fusionChart.Type = newType;
			fusionChart.LegendLocation = (seriesChart ? LegacyChartLegendLocation.Right : LegacyChartLegendLocation.No);
            fusionChart.LabelFont = pageInfo.SetupData.General.DefaultChartFont;
            if (newType == ChartType.bar3d || newType == ChartType.doughnut)
            {
                fusionChart.PointLabelsDisplayType = ChartPointLabelsDisplayType.DataLabelsAndDataValues;
            }
            else
            {
                fusionChart.PointLabelsDisplayType = ChartPointLabelsDisplayType.None;
            }
            return fusionChart;
		}

		public static Suggestion InferBestSuggestion(PageInfo pageInfo, Suggestion initialSuggestion)
		{
			// Check whether there is a join path that works for this.
			if (ReportJoinCollection.GetJoinPathwayOld(pageInfo, initialSuggestion.GetReportEntities(pageInfo), null) == null)
			{
				throw new WrUserMessage("VisualizationEditInvalidDataFieldCombination");
			}

			Suggestion paSuggestion = new Suggestion(initialSuggestion);
            if (paSuggestion.WidgetType == BuiltInWidgetType.Empty)
			{
                // Two or three columns stay Empty so the widget type can be chosen later.
                if (paSuggestion.Columns.Count == 1 || paSuggestion.Columns.Count > 3) // user has one column or more than three columns, so just make it a tabular report
				{
                    paSuggestion.WidgetType = BuiltInWidgetType.TabularReport;
                    paSuggestion.WidgetParcel = CreateTabularReportWidget(pageInfo, paSuggestion.WidgetParcel).GetWidgetParcel(true, null, false);
				}
			}

			// ensure a well-formed report makes sense
			bool hasAggregate = false;
			bool hasGroupBy = false;
			SuggestionColumn lastNumericNonGroupBySelectedColumn = null;
			SuggestionColumn lastStringNonGroupBySelectedColumn = null;
			// Defaults are applied to the initial suggestion's columns, which the copy shares, so
			// they appear in the returned suggestion.
			foreach (SuggestionColumn sc in initialSuggestion.Columns)
			{
				if (sc.AggregateType != CellAggFunction.AggMethod.None)
				{
					hasAggregate = true;
				}
				if (sc.GroupBy)
				{
					hasGroupBy = true;
				}

				if (Utilities.IsNumberDataType(sc.DataType))
				{
					if (lastNumericNonGroupBySelectedColumn == null && !sc.GroupBy)
					{
						lastNumericNonGroupBySelectedColumn = sc;
					}
				}
				else
				{
					if (lastStringNonGroupBySelectedColumn == null)
					{
						lastStringNonGroupBySelectedColumn = sc;
					}
					else
					{
						// it is not the first, non group' non-numeric selected column...
						// so it must be the second
						if (initialSuggestion.WidgetType == BuiltInWidgetType.Empty) // order by it
						{
							lastStringNonGroupBySelectedColumn.OrderBy = true;
						}
						lastStringNonGroupBySelectedColumn = sc;
					}
				}
			}

			// give column selections that aren't agg'd or grouped some naive defaults e.g. groups, or sums
			if (hasGroupBy && !hasAggregate && lastNumericNonGroupBySelectedColumn != null)
			{
				lastNumericNonGroupBySelectedColumn.AggregateType = CellAggFunction.AggMethod.Sum;
			}

			// Totals with no group get grouped by the last non-numeric column.
			if (!hasGroupBy && hasAggregate && lastStringNonGroupBySelectedColumn != null)
			{
				lastStringNonGroupBySelectedColumn.GroupBy = true;
			}

			// A plain pick of text and numbers becomes a grouped sum.
			if (initialSuggestion.WidgetType == BuiltInWidgetType.Empty && !hasGroupBy && !hasAggregate && lastStringNonGroupBySelectedColumn != null && lastNumericNonGroupBySelectedColumn != null)
			{
				lastStringNonGroupBySelectedColumn.GroupBy = true;
				lastNumericNonGroupBySelectedColumn.AggregateType = CellAggFunction.AggMethod.Sum;
			}
			return paSuggestion;
		}
	}
}
