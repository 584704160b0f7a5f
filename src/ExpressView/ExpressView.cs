/*
 * Holds an express-view report definition (group-by fields, columns, filters, sorts, top-N
 * settings, formatting and chart) as an XML-serialized ReportObject, and turns stored XML back
 * into a usable definition. Load deserializes through one shared XmlSerializer, whose
 * unknown-element handler rewrites older element layouts. It then attaches the PageInfo, merges
 * report-affinity entities and joins into the setup data in OnDeserialization, and fills in
 * missing formatting, export, top-N and chart settings in ValidateNewFeatures. ValidateData checks
 * field references against the setup's entity columns and records a validation error for each one
 * it cannot find, removing the column, group, filter, sort or chart item that held it. Entities
 * and the advanced sorts and filters come from an advanced report that is converted once and
 * cached; nearly all members read PageInfo, so it must be assigned first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using NodaTime.Text;
using QuaneVo.Api.Charts;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.ReportMgmt;
using QuaneVo.Api.Theme;

namespace QuaneVo.Api.ExpressView
{
	public class ExpressView : ReportObject
	{

		private string description = "";
		private string filterDescription = "";

		private wrApiReportOptions _apiReportOptions;

		/// <summary>
		/// outputType backs the ExportType getter, and the ExportType setter keeps exportType and
		/// ExecExportType equal to it.
		/// </summary>
		private wrExportType outputType, exportType;

		#region REPORT OBJECT PROPERTIES

		public override string Id
		{
			get
			{
				// Id is the string form of ReportId; Guid.Parse in the setter throws
				// FormatException for text that is not a GUID and ArgumentNullException for null.
				return ReportId.ToString();
			}
			set
			{
				ReportId = Guid.Parse(value);
			}
		}

		public override Guid ReportId { get; set; }

		/// <summary>
		/// XmlSerializer fills this through the setter, so Description and FilterDescription pass
		/// through RemoveScriptAttacks both when assigned in code and when loaded from XML.
		/// </summary>
		public override string Description 
		{ 
			get
			{
				return description;
			}
			set
			{
				description = Utilities.RemoveScriptAttacks(value);
			} 
		}
		public override string FilterDescription 
		{ 
			get
			{
				return filterDescription;
			}

			set
			{
				filterDescription = Utilities.RemoveScriptAttacks(value);
			}
		}
		/// <summary>
		/// The report type is fixed, and assignments to it are ignored.
		/// </summary>
		public override wrReportType ReportType { get { return wrReportType.ExpressView; } set {} }

		public override wrExportType ExportType { get { return outputType; } set { outputType = value; exportType = value; this.ExecExportType = value; } }

		public override Report.TreeShortcut ReportTreeShortcut { get; set; }
		#endregion

		[XmlIgnore]
		public int DbRowLimitCounter = -1;

		/// <summary>
		/// Assigning through the ExportType property also sets ExecExportType, not only the backing
		/// fields.
		/// </summary>
		public ExpressView()
		{
			this.Name = "";
			this.ExportType = wrExportType.Default;
		}

		/// <summary>
		/// PageInfo is assigned before anything else because the following lines read
		/// PageInfo.SetupData. Id goes through its setter, which parses the value returned by
		/// GetGuid.
		/// </summary>
		public ExpressView(PageInfo pageInfo) : this ()
		{
			PageInfo = pageInfo;

			Id = Utilities.GetGuid();
			// ApiReportOptions stays null unless the setup options report HasData; in that case it
			// receives what Copy returns for a fresh wrApiReportOptions.
			if (PageInfo.SetupData.ApiReportOptions.HasData)
			{
				ApiReportOptions = PageInfo.SetupData.ApiReportOptions.Copy(new wrApiReportOptions());
			}
		}

		[XmlIgnore]
		public override string Name { get; set; }

		/// <summary>
		/// HTML output always reports true and ignores assignments, so setting AllowOutputHtml in
		/// ValidateNewFeatures has no effect.
		/// </summary>
		[XmlIgnore]
		public override bool AllowOutputHtml { get { return true; } set { } }
		public override bool AllowOutputPdf { get; set; }
		public override bool AllowOutputCsv { get; set; }
		public override bool AllowOutputExcel { get; set; }
		public override bool AllowOutputRtf { get; set; }
		public wrApiReportOptions ApiReportOptions { get { return _apiReportOptions; } set { _apiReportOptions = value; } }

		/// <summary>
		/// The getter serializes the CustomEntities getter, which is built from the setup data and
		/// not from the stored field. The setter deserializes into the CustomEntities setter, and
		/// null clears the stored collection.
		/// </summary>
		[XmlIgnore]
		public string CustomEntitiesXml
		{
			get
			{
				XmlSerializer serializer = new XmlSerializer(typeof(EntityCollection));

				using (StringWriter textWriter = new StringWriter())
				{
					serializer.Serialize(textWriter, CustomEntities);
					return textWriter.ToString();
				}
			}
			set
			{
				if (value != null)
				{
					XmlSerializer serializer = new XmlSerializer(typeof(EntityCollection));
					using (TextReader reader = new StringReader(value))
					{
						CustomEntities = (EntityCollection)serializer.Deserialize(reader);
					}
				}
				else
				{
					CustomEntities = null;
				}
			}
		}
		/// <summary>
		/// Mirrors CustomEntitiesXml for joins: it reads report-affinity joins from the setup and
		/// writes them into customJoins.
		/// </summary>
		[XmlIgnore]
		public string CustomJoinsXml
		{
			get
			{
				XmlSerializer serializer = new XmlSerializer(typeof(JoinCollection));

				using (StringWriter textWriter = new StringWriter())
				{
					serializer.Serialize(textWriter, CustomJoins);
					return textWriter.ToString();
				}
			}
			set
			{
				if (value != null)
				{
					XmlSerializer serializer = new XmlSerializer(typeof(JoinCollection));
					using (TextReader reader = new StringReader(value))
					{
						CustomJoins = (JoinCollection)serializer.Deserialize(reader);
					}
				}
				else
				{
					CustomJoins = null;
				}
			}
		}

		private EntityCollection customEntities;
		private JoinCollection customJoins;
		/// <summary>
		/// Reading and writing are asymmetric. The getter builds a new collection from the setup's
		/// Report-affinity entities on each call, while the setter only stores into customEntities,
		/// which OnDeserialization later merges into the setup. A saved view therefore holds
		/// whatever report-affinity entities the setup has at save time.
		/// </summary>
		public EntityCollection CustomEntities
		{
			get
			{
				EntityCollection localEntities = new EntityCollection();
				PageInfo.SetupData.Entities.CopyEntities(localEntities, ObjectAffinity.Report);
				return localEntities;
			}
			set
			{
				customEntities = value;
			}
		}
		/// <summary>
		/// Like CustomEntities, the getter filters the setup's joins to ObjectAffinity.Report on
		/// each call, and the setter stores into customJoins for OnDeserialization.
		/// </summary>
		public JoinCollection CustomJoins
		{
			get
			{
				JoinCollection localJoins = new JoinCollection();
				foreach (Join join in PageInfo.SetupData.Joins)
				{
					if (join.Affinity == ObjectAffinity.Report)
					{
						localJoins.Add(join);
					}
				}
				return localJoins;
			}
			set
			{
				customJoins = value;
			}
		}

		[XmlIgnore]
		private Report tempAdvReportConversion;

		/// <summary>
		/// Converts this view to an advanced Report on first read and keeps the result. This class
		/// assigns tempAdvReportConversion only here, so edits made after the first read are not
		/// reflected in Entities, AdvancedSorts or AdvancedFilters.
		/// </summary>
		[XmlIgnore]
		private Report tempAdvReport
		{
			get
			{
				if (tempAdvReportConversion == null)
				{
					// ExpressViewConverter.ConvertToAdvancedReport will change the values of PageInfo.ReportObjectFactory.Active. This function should not change global state. Set active back when finished.
					ReportObject origActive = PageInfo.ReportObjectFactory.Active;
					tempAdvReportConversion = ExpressViewConverter.ConvertToAdvancedReport(PageInfo, this, new ExpressViewConverterOptions() { IncludeAllAggTypes = false, IncludePageHeader = true, IncludeTotalsText = true, FlattenGroups = false, IncludeColumnHeaderText = true, PadSectionsWithBlankRows = true, UseGroupColors = false}, true);
					PageInfo.ReportObjectFactory.Active = origActive;
				}
				return tempAdvReportConversion;
			}
		}

		[XmlIgnore]
		public override ReportEntityCollection Entities
		{
			get
			{
				return tempAdvReport.Entities;
			}
			set
			{
				// Entities only come from the converted report, and any assignment throws.
				throw new Exception("Why is someone calling ExpressView's Entities.Set method?");
			}
		}

		[XmlIgnore]
		public override ReportServerEventCollection ServerEvents
		{
			get
			{
				// Created on first read using the PageInfo current at that moment.
				if (serverEvents == null)
				{
					serverEvents = new ReportServerEventCollection(PageInfo);
				}
				return serverEvents;
			}
		}

		public bool IncludeDetailRows = true;

		public string SingleCategoryId;

		[XmlIgnore]
		public ReportJoinCollection ReportJoins;

		private ReportServerEventCollection serverEvents;

		/// <summary>
		/// These lists are not initialized here and are expected to be filled by deserialization.
		/// ValidateData and ValidateNewFeatures read their Count without null checks.
		/// </summary>
		public List<ExpressViewGroupByField> GroupByFields;
		public List<ExpressViewColumn> Columns;
		/// <summary>
		/// Only used while loading: ValidateNewFeatures copies each non-empty label into the
		/// matching column's FormulaTitle and then empties this list.
		/// </summary>
		public List<string> ColumnHeaderLabels = new List<string>();
		public List<ExpressViewFilter> AllFilters;
		public List<ExpressViewFilter> AnyFilters;
		public ExpressViewTopNFilter TopNFilter;
		public List<ExpressViewSort> Sorts;
		[XmlIgnore]
		public ReportSortCollection AdvancedSorts
		{
			get
			{
				return tempAdvReport.Sorts;
			}
		}
		[XmlIgnore]
		public ReportFilterCollection AdvancedFilters
		{
			get
			{
				return tempAdvReport.Filters;
			}
		}
		public ExpressViewReportFormatting Formatting;
		public ExpressViewDataFormatting DataFormatting;
		public ExpressViewChart Chart;
		public ExpressViewExportSettings ExportSettings;

		public bool UseTopN;

		protected override bool CanEdit()
		{
			return true;
		}

		protected override bool CanExecute()
		{
			return true;
		}

		private ExpressViewApiData apiField;

		/// <summary>
		/// Created on first read, so callers such as SerializeData can set Api.Name without a null
		/// check.
		/// </summary>
		public ExpressViewApiData Api
		{
			get
			{
				if (apiField == null)
				{
					apiField = new ExpressViewApiData();
				}
				return apiField;
			}
			set
			{
				this.apiField = value;
			}
		}

		/// <summary>
		/// GetXml and GetOuterXml both produce the same full serialization, without the API name
		/// copy.
		/// </summary>
		public override string GetXml()
		{
			return GetOuterXml();
		}

		public override string GetOuterXml()
		{
			return SerializeData(false);
		}

		public override HashSet<Type> ContainsWidgetTypes()
		{
			return new HashSet<Type> { };
		}

		/// <summary>
		/// Name is XmlIgnore, so for API serialization it is copied into Api.Name to survive the
		/// round trip; Load with isApi reads it back from there.
		/// </summary>
		public override string SerializeData(bool serializeForApi, bool embedExternals = false)
		{
			if (serializeForApi)
			{
				Api.Name = Name;
			}
			return this.Serialize();
		}

		/// <summary>
		/// Every list is walked from the end, so RemoveAt(idx) shifts only entries that have
		/// already been checked. A field counts as missing when GetColumn returns null for its id
		/// converted to an alias.
		/// </summary>
		protected override void ValidateData(bool removeAllStaleData)
		{
			// Validate Columns
			for (int idx = Columns.Count - 1; idx >= 0; idx--)
			{
				ExpressViewColumn column = Columns[idx];
				// A formula column yields each {…} reference, a plain column yields its own text,
				// and an empty ColumnText yields nothing, so that column is kept.
				foreach (string dataField in GetDataFieldsFromString(column.ColumnText))
				{
					if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, dataField)) == null)
					{
						Columns.RemoveAt(idx);
						ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewColumnMissingField, dataField));
						// Stops scanning the removed column, so each column is removed once and
						// adds at most one error.
						break;
					}
				}
			}

			// Validate Group By
			for (int idx = GroupByFields.Count - 1; idx >= 0; idx--)
			{
				ExpressViewGroupByField groupByField = GroupByFields[idx];
				foreach (string dataField in GetDataFieldsFromString(groupByField.BreakText))
				{
					if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, dataField)) == null)
					{
						GroupByFields.RemoveAt(idx);
						ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewColumnMissingField, dataField));
						break;
					}
				}
			}

			// Validate All Filters
			for (int idx = AllFilters.Count - 1; idx >= 0; idx--)
			{
				ExpressViewFilter filter = AllFilters[idx];
				bool invalidFilter = false;
				// Formula filters are scanned with EntityColumnsCollection.DataFieldRegex, not
				// with the brace pattern in GetDataFieldsFromString. Plain filters look up their
				// whole FilterText.
				if (filter.IsFormula())
				{
					foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(filter.FilterText))
					{
						if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, match.Value)) == null)
						{
							invalidFilter = true;
							break;
						}
					}
				}
				else if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, filter.FilterText)) == null)
				{
					invalidFilter = true;
				}

				if (invalidFilter)
				{
					AllFilters.RemoveAt(idx);
					// The error carries the whole FilterText, not just the reference that was
					// missing.
					ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewFilterMissingField, filter.FilterText));
				}
			}

			// Validate Any Filters
			for (int idx = AnyFilters.Count - 1; idx >= 0; idx--)
			{
				ExpressViewFilter filter = AnyFilters[idx];
				bool invalidFilter = false;
				if (filter.IsFormula())
				{
					foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(filter.FilterText))
					{
						if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, match.Value)) == null)
						{
							invalidFilter = true;
							break;
						}
					}
				}
				else if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, filter.FilterText)) == null)
				{
					invalidFilter = true;
				}

				if (invalidFilter)
				{
					AnyFilters.RemoveAt(idx);
					ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewFilterMissingField, filter.FilterText));
				}
			}

			// Validate Sorts
			List<ExpressViewSort> sortsToRemove = new List<ExpressViewSort>();
			foreach (var sort in Sorts)
			{
				// A sort survives only if some column has exactly the same ColumnText.
				if (!Columns.Exists(column => column.ColumnText == sort.SortText))
				{
					sortsToRemove.Add(sort);
					continue;
				}
				if (string.IsNullOrEmpty(sort.DisplayText))
				{
					foreach (var column in Columns)
					{
						if (column.ColumnText == sort.SortText)
						{
							if (!string.IsNullOrEmpty(column.FormulaTitle))
							{
								sort.DisplayText = column.FormulaTitle;
							}
							else
							{
								// A plain column shows the text after the first dot, so
								// "Orders.Total" becomes "Total". With no dot, IndexOf gives -1
								// and Substring(0) keeps the whole text; formula columns keep
								// their full text.
								sort.DisplayText = column.IsFormula ? column.ColumnText : column.ColumnText.Substring(column.ColumnText.IndexOf('.') + 1);
							}
							break;
						}
					}
				}
				sort.DisplayText = Utilities.RemoveScriptAttacks(sort.DisplayText);

				bool isSortable = true;
				// Formula sorts are treated as sortable. For other sorts, only metadata with
				// IsSortable explicitly False removes the sort; missing metadata yields null,
				// which is not equal to False.
				if (!sort.SortText.StartsWith("="))
				{
					isSortable = PageInfo.SetupData.Entities.GetEntity(sort.SortText, true).ColumnMetadatas.GetMetadata(Utilities.GetColumnName(sort.SortText), true)?.IsSortable != ConditionalBoolean.False;
				}
				if (!isSortable)
				{
					sortsToRemove.Add(sort);
				}
			}
			Sorts.RemoveAll(sort => sortsToRemove.Contains(sort));

			// Validate TopN
			if (TopNFilter == null)
			{
				TopNFilter = new ExpressViewTopNFilter();
				UseTopN = false;
				TopNFilter.Direction = ExpressViewTopNFilterDirection.Top;
				TopNFilter.N = 10;
				TopNFilter.AggType = "Values";
				TopNFilter.FilterField = "NoField";
				TopNFilter.ForEachGroups = new List<string>();
			}
			else if (UseTopN)
			{
				// The ForEachGroups list is copied first, so adding FilterField does not change
				// the filter's own list.
				List<string> filterFields = TopNFilter.ForEachGroups.Select(f => f).ToList();
				filterFields.Add(TopNFilter.FilterField);
				// Missing top-N fields only add errors; the filter and UseTopN are left unchanged.
				foreach (var field in filterFields)
				{
					if (field.StartsWith("="))
					{
						foreach (Match match in EntityColumnsCollection.DataFieldRegex.Matches(field))
						{
							if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, match.Value)) == null)
							{
								ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewFilterMissingField, field));
								break;
							}
						}
					}
					else if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, field)) == null)
					{
						ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewFilterMissingField, field));
					}
				}
			}

			// Validate Chart
			if (Chart != null && ValidationErrors.Count == 0)
			{
				ValidateChart();
			}
		}

		/// <summary>
		/// Walks the value fields and then the label fields from the end. Uninitialized aggregates
		/// become Unknown, then the field name is checked, then the UseValueOfGroup references are
		/// checked.
		/// </summary>
		private void ValidateChart()
		{
			for (int idx = Chart.ValuesFields.Count - 1; idx >= 0; idx--)
			{
				if (Chart.ValuesFields[idx].AggType == CellAggFunction.AggMethod.Uninitialized)
				{
					Chart.ValuesFields[idx].AggType = CellAggFunction.AggMethod.Unknown;
				}
				bool removed = false;
				foreach (string dataField in GetDataFieldsFromString(Chart.ValuesFields[idx].GetFieldName(this)))
				{
					if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, dataField)) == null)
					{
						Chart.ValuesFields.RemoveAt(idx);
						ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewChartMissingField, dataField));
						removed = true;
						break;
					}
				}
				// After RemoveAt, ValuesFields[idx] points to another item or lies out of range,
				// so the group check must be skipped.
				if (removed)
				{
					continue;
				}
				foreach (string dataField in GetDataFieldsFromString(Chart.ValuesFields[idx].UseValueOfGroup))
				{
					// The literal "Report" is not looked up as a column.
					if (dataField == "Report")
					{
						continue;
					}
					string newDataFieldValue = Utilities.ConvertIdToAlias(PageInfo, dataField);
					EntityColumn column = PageInfo.SetupData.Entities.GetColumn(newDataFieldValue);
					// When converting the id to an alias leaves the reference unchanged, the whole
					// UseValueOfGroup string is passed through ConvertAliasToId and stored back
					// before the missing check.
					if (dataField == newDataFieldValue)
					{
						Chart.ValuesFields[idx].UseValueOfGroup = Utilities.ConvertAliasToId(PageInfo, Chart.ValuesFields[idx].UseValueOfGroup);
					}
					if (column == null)
					{
						Chart.ValuesFields.RemoveAt(idx);
						ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewChartMissingField, dataField));
						break;
					}
				}
			}
			for (int idx = Chart.LabelsFields.Count - 1; idx >= 0; idx--)
			{
				if (Chart.LabelsFields[idx].AggType == CellAggFunction.AggMethod.Uninitialized)
				{
					Chart.LabelsFields[idx].AggType = CellAggFunction.AggMethod.Unknown;
				}
				bool removed = false;
				foreach (string dataField in GetDataFieldsFromString(Chart.LabelsFields[idx].GetFieldName(this)))
				{
					if (PageInfo.SetupData.Entities.GetColumn(Utilities.ConvertIdToAlias(PageInfo, dataField)) == null)
					{
						// The first label field of a scatter chart whose FieldIndex is -1 is kept
						// even when its field cannot be found. Chart.ChartType must be non-null
						// for this test.
						if (!(idx == 0 && Chart.ChartType.ToLower() == "scatter" && Chart.LabelsFields[idx].FieldIndex == -1))
						{
							Chart.LabelsFields.RemoveAt(idx);
							ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewColumnMissingField, dataField));
							removed = true;
							break;
						}
					}
				}
				if (removed)
				{
					continue;
				}
				foreach (string dataField in GetDataFieldsFromString(Chart.LabelsFields[idx].UseValueOfGroup))
				{
					if (dataField == "Report")
					{
						continue;
					}
					string newDataFieldValue = Utilities.ConvertIdToAlias(PageInfo, dataField);
					EntityColumn column = PageInfo.SetupData.Entities.GetColumn(newDataFieldValue);
					if (dataField == newDataFieldValue)
					{
						Chart.LabelsFields[idx].UseValueOfGroup = Utilities.ConvertAliasToId(PageInfo, Chart.LabelsFields[idx].UseValueOfGroup);
					}
					if (column == null)
					{
						Chart.LabelsFields.RemoveAt(idx);
						ValidationErrors.Add(new ReportValidationError(ReportValidationErrorType.ExpressViewChartMissingField, dataField));
						break;
					}
				}
			}
		}

		public static readonly CellAggFunction.AggMethod[] AllowedAggTypes = { CellAggFunction.AggMethod.Sum, CellAggFunction.AggMethod.Min, CellAggFunction.AggMethod.Max, CellAggFunction.AggMethod.Count, CellAggFunction.AggMethod.DistinctCount, CellAggFunction.AggMethod.Average, CellAggFunction.AggMethod.None };

		private static Common.Logger logger = Log.GetLogger("Lanvalin Logger");

		public void UpdatePageInfo(PageInfo pageInfo)
		{
			PageInfo = pageInfo;
		}

		/// <summary>
		/// Formulas (text starting with "=") yield the text between each pair of innermost braces,
		/// so "={Orders.Total}*{Orders.Qty}" gives "Orders.Total" and "Orders.Qty". columnText must
		/// not be null, because StartsWith runs before the IsNullOrEmpty check.
		/// </summary>
		private List<string> GetDataFieldsFromString(string columnText)
		{
			List<string> matchStrings = new List<string>();
			if (columnText.StartsWith("="))
			{
				Regex regex = new Regex("(?<={)[^{}]+(?=})", RegexOptions.Compiled);
				foreach (Match match in regex.Matches(columnText))
				{
					matchStrings.Add(match.Value);
				}
			}
			else if (!string.IsNullOrEmpty(columnText))
			{
				matchStrings.Add(columnText);
			}
			return matchStrings;
		}

		private static XmlSerializer serializer;
		/// <summary>
		/// One serializer is created on first use and shared by every instance, with the
		/// unknown-element handler attached once at creation. Deserialize and Serialize both go
		/// through it.
		/// </summary>
		private static XmlSerializer Serializer
		{
			get
			{
				if (serializer == null)
				{
					serializer = new XmlSerializer(typeof(ExpressView));
					serializer.UnknownElement += new XmlElementEventHandler(HandleUnknownElement);
				}
				return serializer;
			}
		}

		/// <summary>
		/// Receives elements the current type has no member for. Entity and FieldName inside a
		/// column are merged into ColumnText. For example, Entity "Orders" and FieldName "Total"
		/// give "Orders.Total" in either element order, whether ColumnText started as null or
		/// empty.
		/// </summary>
		public static void HandleUnknownElement(object sender, XmlElementEventArgs e)
		{
			if (e.Element.Name == "Entity" || e.Element.Name == "FieldName")
			{
				if (e.ObjectBeingDeserialized is ExpressViewColumn)
				{
					ExpressViewColumn column = (ExpressViewColumn)e.ObjectBeingDeserialized;
					if (e.Element.Name == "Entity")
					{
						column.ColumnText = e.Element.InnerText + "." + column.ColumnText;
					}
					else
					{
						column.ColumnText = column.ColumnText + e.Element.InnerText;
					}
					return;
				}
			}

			// A chart field's ReportColumnIndex becomes FieldIndex and marks the field as from
			// detail; ConvertChartFieldObjects later shifts indexes that lie past the column
			// count. int.Parse throws FormatException on non-integer text.
			if (e.Element.Name == "ReportColumnIndex" && e.ObjectBeingDeserialized is ExpressViewChartFieldObject)
			{
				ExpressViewChartFieldObject fieldObject = (ExpressViewChartFieldObject)e.ObjectBeingDeserialized;
				
				fieldObject.FieldIndex = int.Parse(e.Element.InnerText);
				fieldObject.IsFromDetail = true;
			}
		}

		private string Serialize()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				Serializer.Serialize(memoryStream, this);
				// The stream is rewound after writing, or ReadToEnd would start at the end and
				// return nothing.
				memoryStream.Seek(0, SeekOrigin.Begin);
				using (StreamReader reader = new StreamReader(memoryStream))
				{
					return reader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Fills in sections a stored definition may lack, sized from the current GroupByFields and
		/// Columns counts. For example, 2 groups and 3 columns give 2 group header formats, 2 group
		/// footer lists of 3 formats each, and 3 column header, detail and report footer formats.
		/// </summary>
		private static void ValidateNewFeatures(PageInfo pageInfo, ExpressView expressView)
		{
			// With no export settings, the defaults allow every output type.
			if (expressView.ExportSettings == null)
			{
				expressView.ExportSettings = new ExpressViewExportSettings();
				expressView.ExportType = wrExportType.Default;
				expressView.ReportTreeShortcut = Report.TreeShortcut.Default;
				expressView.AllowOutputHtml = true;
				expressView.AllowOutputExcel = true;
				expressView.AllowOutputPdf = true;
				expressView.AllowOutputRtf = true;
				expressView.AllowOutputCsv = true;
			}
			if (expressView.Formatting == null)
			{
				//legacy report, add formats
				//Treat the report as if it doesn't have conditional formatting or other features, just copy those settings over from general setup
				expressView.Formatting = new ExpressViewReportFormatting();
				expressView.Formatting.FormatTheme = pageInfo.SetupData.General.ExpressViewDefaultFormatTheme;

				for (int groupIdx = 0; groupIdx < expressView.GroupByFields.Count; groupIdx++)
				{
					expressView.Formatting.GroupHeaderFormats.Add(new ExpressViewSectionFormatting());
					expressView.Formatting.GroupHeaderFormats[expressView.Formatting.GroupHeaderFormats.Count - 1].ConvertToLegacyDefaults(pageInfo, ExpressViewDataDragType.GroupHeaderGroupField);

					List<ExpressViewSectionFormatting> detailsForGroup = new List<ExpressViewSectionFormatting>();

					for (int columnIdx = 0; columnIdx < expressView.Columns.Count; columnIdx++)
					{
						detailsForGroup.Add(new ExpressViewSectionFormatting());
						detailsForGroup[detailsForGroup.Count - 1].ConvertToLegacyDefaults(pageInfo, ExpressViewDataDragType.GroupFooterGroupField);
					}
					expressView.Formatting.GroupFooterFormats.Add(detailsForGroup);
				}

				for (int columnIdx = 0; columnIdx < expressView.Columns.Count; columnIdx++)
				{
					expressView.Formatting.ColumnHeaderFormats.Add(new ExpressViewSectionFormatting());
					expressView.Formatting.ColumnHeaderFormats[expressView.Formatting.ColumnHeaderFormats.Count - 1].ConvertToLegacyDefaults(pageInfo, ExpressViewDataDragType.DetailHeader);

					expressView.Formatting.DetailFormats.Add(new ExpressViewSectionFormatting());
					expressView.Formatting.DetailFormats[expressView.Formatting.DetailFormats.Count - 1].ConvertToLegacyDefaults(pageInfo, ExpressViewDataDragType.DetailColumn);
						
					expressView.Formatting.ReportFooterFormats.Add(new ExpressViewSectionFormatting());
					expressView.Formatting.ReportFooterFormats[expressView.Formatting.ReportFooterFormats.Count - 1].ConvertToLegacyDefaults(pageInfo, ExpressViewDataDragType.ReportFooterGroupField);
				}
				expressView.Formatting.RowShading.Add("#f1f1f1");
				expressView.Formatting.RowShading.Add("#ffffff");
				expressView.Formatting.GroupColors.Add("#4E80F4");
				expressView.Formatting.GroupColors.Add("#df81d1");
				expressView.Formatting.GroupColors.Add("#88dd80");
				expressView.Formatting.GroupColors.Add("#ed8168");
			}

			// Cell formats follow the same shape as the section formats above: one header per
			// group, one footer list per group with one entry per column, and one detail and one
			// footer entry per column.
			if (expressView.DataFormatting == null)
			{
				//legacy report, add formats
				expressView.DataFormatting = new ExpressViewDataFormatting();

				for (int idx = 0; idx < expressView.GroupByFields.Count; idx++)
				{
					expressView.DataFormatting.GroupHeaderFormats.Add(new CellFormat(pageInfo));

					List<CellFormat> detailsForGroup = new List<CellFormat>();

					for (int idy = 0; idy < expressView.Columns.Count; idy++)
					{
						detailsForGroup.Add(new CellFormat(pageInfo));
					}

					expressView.DataFormatting.GroupFooterFormats.Add(detailsForGroup);
				}

				for (int idx = 0; idx < expressView.Columns.Count; idx++)
				{
					expressView.DataFormatting.DetailFormats.Add(new CellFormat(pageInfo));
					expressView.DataFormatting.ReportFooterFormats.Add(new CellFormat(pageInfo));
				}
			}

			// Only creates an empty filter; the N, direction and field defaults are set in
			// ValidateData.
			if (expressView.TopNFilter == null)
			{
				expressView.TopNFilter = new ExpressViewTopNFilter();
				expressView.UseTopN = false;
			}

			if (expressView.Chart != null)
			{
				// A chart with no location is placed at the top but hidden.
				if (expressView.Chart.ChartLocation == ExpressViewChartDesignPaneLocation.None)
				{
					expressView.Chart.ChartLocation = ExpressViewChartDesignPaneLocation.Top;
					expressView.Chart.ShowChart = false;
				}

				if (string.IsNullOrEmpty(expressView.Chart.Appearance.SortDataBy))
				{
					expressView.Chart.Appearance.SortDataBy = "None";
				}

				if (string.IsNullOrEmpty(expressView.Chart.Appearance.SortDataByDirection))
				{
					expressView.Chart.Appearance.SortDataByDirection = "Ascending";
				}
				// Index conversion runs here so that field indexes are adjusted before the view is
				// used.
				ConvertChartFieldObjects(expressView);
				// Theme colors are looked up only for theme coloring with an empty color list, so
				// colors already stored are kept.
				if (expressView.Chart.Appearance.DataColorInfo.Type == ChartDataColorType.Theme && expressView.Chart.Appearance.DataColorInfo.ThemeColors.Count == 0) {
					expressView.Chart.Appearance.DataColorInfo.ThemeColors = ColorTheme.GetColors(pageInfo, expressView.Chart.Appearance.DataColorInfo.ThemeName, ReportTheme.ReportThemeType.Chart).ToList();
				}
			}

			foreach (string columnHeaderLabel in expressView.ColumnHeaderLabels)
			{
				if (string.IsNullOrEmpty(columnHeaderLabel))
				{
					continue;
				}
				else
				{
					// IndexOf returns the first equal label, so duplicate labels all write to the
					// first matching column. Columns must have at least as many entries as the
					// highest index used.
					expressView.Columns[expressView.ColumnHeaderLabels.IndexOf(columnHeaderLabel)].FormulaTitle = columnHeaderLabel;
				}
			}
			// Clearing the list means the labels are applied only once and are not saved again.
			expressView.ColumnHeaderLabels = new List<string>();
		}

		public static void ConvertChartFieldObjects(ExpressView expressView)
		{
			if (expressView.Chart == null)
			{
				return;
			}

			foreach (ExpressViewChartFieldObject chartFieldObject in expressView.Chart.LabelsFields.Concat(expressView.Chart.ValuesFields))
			{
				// Indexes past the detail columns are rebased. With 4 columns, a detail field at
				// index 5 becomes a non-detail field at index 1. Converted fields lose
				// IsFromDetail, so calling this again leaves them unchanged.
				if (chartFieldObject.IsFromDetail && chartFieldObject.FieldIndex >= expressView.Columns.Count)
				{
					chartFieldObject.IsFromDetail = false;
					chartFieldObject.FieldIndex -= expressView.Columns.Count;
				}
			}
		}

		/// <summary>
		/// Uses the shared Serializer so the unknown-element rewrites apply. Malformed XML makes
		/// XmlSerializer throw InvalidOperationException. PageInfo is not set here.
		/// </summary>
		public static ExpressView Deserialize(string xml)
		{
			using (StringReader reader = new StringReader(xml))
			{
				XmlReader xmlReader = XmlReader.Create(reader);
				return (ExpressView)Serializer.Deserialize(xmlReader);
			}
		}

		/// <summary>
		/// Only deserializes; it neither assigns PageInfo nor runs OnDeserialization or
		/// ValidateNewFeatures.
		/// </summary>
		private static ExpressView LoadFromFile(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				using (StreamReader reader = new StreamReader(stream))
				{
					string text = reader.ReadToEnd();
					return Deserialize(text);
				}
			}
		}

		/// <summary>
		/// Deserializes the stored XML without PageInfo and returns Description and
		/// FilterDescription joined by one space; the report type output is not used.
		/// </summary>
		public static string GetDescriptionSearchText(PageInfo pageInfo, string reportName)
		{
			wrReportType? reportType;
			ExpressView expressView = Deserialize(ReportMgmtBase.GetObject(pageInfo).GetReportXml(reportName, out reportType));

			return string.Format("{0} {1}", expressView.Description, expressView.FilterDescription);
		}

		/// <summary>
		/// The order matters. PageInfo is assigned before OnDeserialization, which needs it, and
		/// ValidateNewFeatures runs last because it reads the finished Columns and GroupByFields.
		/// </summary>
		internal static ExpressView Load(PageInfo pageInfo, string name, bool isApi, string data)
		{
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Loading Express View '" + name);
			}
			ExpressView expressView = Deserialize(data);
			expressView.PageInfo = pageInfo;
			expressView.OnDeserialization();
			if (expressView.ApiReportOptions != null && expressView.ApiReportOptions.HasEntityObject)
			{
				// The setup's ApiReportOptions is replaced with a new instance, which is passed to
				// Copy on the view's options.
				expressView.ApiReportOptions.Copy(pageInfo.SetupData.ApiReportOptions = new wrApiReportOptions());
			}
			// For API loads the name is taken from Api.Name, where SerializeData stored it, and
			// the API data is reset.
			if (isApi)
			{
				expressView.Name = expressView.Api.Name;
				expressView.Api = new ExpressViewApiData();
			}
			else
			{
				expressView.Name = name;
			}

			ValidateNewFeatures(pageInfo, expressView);

			return expressView;
		}

		/// <summary>
		/// An entity built from the API options is added to the setup first. If PageInfo is null,
		/// an error is logged and the stored entities and joins are not merged.
		/// </summary>
		public void OnDeserialization()
		{
			if (PageInfo != null && ApiReportOptions != null && ApiReportOptions.HasEntityObject)
			{
				PageInfo.SetupData.AddEntityToCollection(ApiReportOptions.CreateEntity(PageInfo));
			}
			if (PageInfo == null)
			{
				logger.Error("PageInfo is null trying to ReloadEntities");
				return;
			}

			if (customEntities != null)
			{
				customEntities.OnDeserialization(PageInfo);
				foreach (Entity entity in customEntities.IterateLocal())
				{
					// Stored entities are added only when the setup has no entity with the same
					// id, so entities already in the setup take precedence.
					if (PageInfo.SetupData.Entities.GetEntity(entity.Id, true, false) == null)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Adding Report Affinity Entity: " + entity.ToString());
						}
						PageInfo.SetupData.Entities.Add(entity, true);
					}
				}
			}

			if (customJoins != null)
			{
				customJoins.OnDeserialization(PageInfo);
				foreach (Join join in customJoins.IterateLocal())
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Adding Report Affinity Join: " + join.ToString());
					}
					// Every stored join is handed to SafeAdd without an id check here.
					PageInfo.SetupData.Joins.SafeAdd(join);
				}
			}
		}

		/// <summary>
		/// Shrinks column widths in place to fit the page when exporting to PDF or RTF. For RTF
		/// with 5 columns of width 208 each and 2 groups, the usable width is 800 - 250 - 30 = 520
		/// against a total of 1040. The ratio is 0.5, so each width becomes 104.
		/// </summary>
		public static void ScaleColumnWidthsForExport(string exportTypeString, ExpressView expressView)
		{
			var exportType = Utilities.GetExportType(exportTypeString);
			// Only for PDF and RTF exports
			if (exportType != wrExportType.Pdf && exportType != wrExportType.Rtf)
			{
				return;
			}

			double width = exportType == wrExportType.Pdf ? 765 : 800;
			int colTotal = 0;
			foreach(var column in expressView.Columns)
			{
				colTotal += column.Width;
			}
			// If columns and groups use up the whole page, width can reach zero or go negative.
			// The widths are then left as they are rather than scaled to zero or below.
			width -= (expressView.Columns.Count * 50);
			width -= (expressView.GroupByFields.Count * 15);
			if (width > 0 && colTotal > width)
			{
				double ratio = width / colTotal;
				foreach (var column in expressView.Columns)
				{
					// Flooring keeps the scaled total at or below the usable width.
					column.Width = (int)Math.Floor(column.Width * ratio);
				}
			}
		}
	}
}
