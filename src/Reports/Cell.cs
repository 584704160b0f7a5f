/*
 * Models one report cell: its design content (text, type, style, format, conditionals,
 * linked-report data) and the state it gains while a report executes. On load, Text is set and
 * SetType infers the type from the content. For execution, ReplaceDataFieldAndAutosumText,
 * SetExecutionReady and CreateExecutionFormula run in that order to turn the text into an
 * executable formula or a list of parameter variables. After evaluation, GetExecuteText
 * substitutes parameter values, GetFormattedValue formats the value for the export type, and
 * CalculateHeight measures the rendered size using a shared blank-cell measurement and a
 * per-length cache. ExecuteClear returns the execution state to its defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVo.Api.Common;
using System.Text.RegularExpressions;
using System.Drawing;

namespace QuaneVo.Api.Reports
{
	/// <summary>
	/// Each instance keeps the PageInfo passed at construction, and nearly every lookup goes
	/// through it: report columns, entities, setup data and text measurement.
	/// </summary>
	public class Cell
	{
		/// <summary>
		/// FormatValue truncates longer text to this many characters, and the last three of them
		/// are an ellipsis.
		/// </summary>
		public static int MaxNumCharacters = (Int16.MaxValue * 2) + 1;  // 65,535
		public static int DefaultRowSpan = 1;
		public static int DefaultColSpan = 1;

		/// <summary>
		/// Blank-cell measurements shared by all Cell instances, where -1 means not yet measured.
		/// The first blank cell that reaches CalculateHeight fills them, and later blank cells copy
		/// them instead of measuring.
		/// </summary>
		private static int BlankRenderedHeight = -1;
		private static int BlankRenderedLineHeight = -1;
		private static int BlankRenderedLineCnt = 0;
		
		/// <summary>
		/// Counts explicit line breaks, and each break adds one line of height in
		/// ProcessCalculateHeight.
		/// </summary>
		private static Regex LineBreakRegex = new Regex("<br>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Matches an img tag whose src points to WrImageResource.axd and captures the f query
		/// value, which ends at a quote or ampersand. GetImageFn decrypts that capture into a file
		/// name, and text counts as an image only when there is exactly one match.
		/// </summary>
		private static Regex ImageRegex = new Regex("<img .*\\bsrc=['\"].*?WrImageResource\\.axd.+?f=(?<value>.+?)['\"&]",RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Removes open and close b, i and u tags, so Text exposes plain text while RichText keeps
		/// the tags.
		/// </summary>
		private static Regex RichTextRegex = new Regex("</?[biu]>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Matches formulas that are only =now(...) or =today(...), in any case. SetExecutionReady
		/// uses them to force date-time or date formatting on cells with a General format.
		/// </summary>
		private static Regex NowRegex = new Regex(@"^=now\([^)]*\)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static Regex TodayRegex = new Regex(@"^=today\([^)]*\)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private QuaneVo.Api.Common.PageInfo pageInfo;

		public string pageNumberPrefix { get; set; }
		public bool isPageNumberChecked = false;

		/// <summary>
		/// Initialize gives it a generated value and ExecuteClear sets it to -1. Only a deep clone
		/// copies it from a source cell.
		/// </summary>
		private int id = -1;
		/// <summary>
		/// -1 means no widget. Any other value makes the cell count as content and as non-static,
		/// and makes DisplayText blank a '*' placeholder.
		/// </summary>
		private int widgetId = -1;
		private int crossTabId = -1;

		private string text = "";
		private string strippedText = "";
		private bool isCrossTab = false;
		/// <summary>
		/// RefString is rebuilt lazily: the Row and Col setters only mark it dirty, and the next
		/// read recomputes it.
		/// </summary>
		private bool isRefStringDirty = true;
		private string refString = "[A1]";
		private int rowSpan = DefaultRowSpan;
		private int colSpan = DefaultColSpan;
		private bool wrapTextFlag = true;
		/// <summary>
		/// Caches the format type inferred from column metadata on the first GetFormattedValue call
		/// for a General-formatted data cell. ExecuteClear does not reset it.
		/// </summary>
		private bool hasinferredMetadataCellType = false;
		private string inferredMetadataCellType = null;
		/// <summary>
		/// -1 means not yet computed: DataType and FormatDataType compute and cache these on first
		/// read. forceDataType, when 0 or more, overrides formatting and is cleared by
		/// ExecuteClear.
		/// </summary>
		private int dataType = -1;
		private int formatDataType = -1;
		private int forceDataType = -1;
		private CellType type = CellType.Text;
		/// <summary>
		/// Null until IsStaticField is first read, then kept for the life of the cell.
		/// </summary>
		private bool? isStaticField = null;

		private Color foregroundColor = QuaneVo.Api.Common.Constants.NoColor;
		private Color backgroundColor = QuaneVo.Api.Common.Constants.NoColor;
		private System.Drawing.Bitmap imageData = null;

		private int row;
		private int col;
		private bool sumFlag;
		private bool suppressDuplicatesFlag;
		private CellStyle style;
		private CellFormat cellFormat;
		private int rowHeight = -1;
		private bool pageBreakFlag = false;
		private bool worksheetBreakFlag = false;
		private bool isRowCollapsible = false;
		private int collapseLevelNum = -1;
		private bool repeatOnNewPage = false;
		private ReportCellConditionalCollection conditionals;
		private ReportActionItemCollection actionItems;
		private CellFormula formula;
		/// <summary>
		/// When set, CalculateHeight measures on this cell and copies its results, and
		/// IsLinkedReport also checks this cell's linked-report name.
		/// </summary>
		private Cell executeReportCell = null;

		// From execution
		private string html;
		private string executeText = "";
		private int renderedHeight = -1;
		private int renderedLineHeight = -1;
		private int renderedLineCnt = 0;
		/// <summary>
		/// Number of &lt;br&gt; tags in Text, counted in SetExecutionReady and added as extra lines
		/// in ProcessCalculateHeight.
		/// </summary>
		private int lineBreakCnt = 0;
		private bool isExecuteError = false;
		private int executeFilledStyleIdx = -1;
		private int executeCommonStyleIdx = -1;
		/// <summary>
		/// Null until IsStaticValueType first asks the setup parameters whether Text holds internal
		/// parameters.
		/// </summary>
		private bool? hasInternalParams = null;
		private bool hasConditionalHeightChanges = false;
		/// <summary>
		/// Maps a value's length to its measured height data. SetExecutionReady creates it fresh,
		/// and ProcessCalculateHeightForReportCell reads it, so that method needs SetExecutionReady
		/// to have run first.
		/// </summary>
		private Dictionary<int,CalculatedHeightData> calculatedHeightDataDict = null;
		private List<WidgetDataPoint> widgetExecutionData = new List<WidgetDataPoint>();
		public List<WidgetDataPoint> WidgetExecutionData
		{
			get
			{
				return widgetExecutionData;
			}
			set
			{
				widgetExecutionData = value;
			}
		}

		public System.Drawing.Bitmap ImageData
		{
			get
			{
				return imageData;
			}
			set
			{
				imageData = value;
			}
		}

		private CellLinkedReportData linkedReportData;
		private CellLinkedReport linkedReportVariable;
		private string linkedReportValueStr = "";
		private int linkedReportExecuteIdx = -1;
		/// <summary>
		/// Result data of the formula evaluation. ProcessCalculateHeight casts it to video data for
		/// Video cells, and GetExecutionImage casts it to hyperlink data for Hyperlink cells.
		/// </summary>
		private object executeFormulaData = null;

		private CellVariableCollection widgetVariables;
		/// <summary>
		/// CreateExecutionFormula fills this only for cells that are neither formulas nor carry
		/// conditionals. GetExecuteText uses it to substitute parameter values.
		/// </summary>
		private CellVariableCollection parameterVariables;
		public List<string> cacheValues = new List<string>();

		private bool isDirty = false;

		public Cell(QuaneVo.Api.Common.PageInfo pageInfo)
		{
			Initialize(pageInfo);
		}

		/// <summary>
		/// Assigns row and col directly, bypassing the setters, then builds the reference at once.
		/// Rows are zero-based, so row 4 gives a number part of 5.
		/// </summary>
		public Cell(QuaneVo.Api.Common.PageInfo pageInfo, int row, int col)
		{
			Initialize(pageInfo);
			this.row = row;
			this.col = col;
			this.UpdateRefString();
		}

		public Cell(QuaneVo.Api.Common.PageInfo pageInfo, string text)
		{
			Initialize(pageInfo);
			this.Text = text;
		}

		/// <summary>
		/// DataFlag is applied after Text: true makes a Data cell and false a Text cell.
		/// </summary>
		public Cell(QuaneVo.Api.Common.PageInfo pageInfo, string text, bool dataFlag)
		{
			Initialize(pageInfo);
			this.Text = text;
			this.DataFlag = dataFlag;
		}

		/// <summary>
		/// Maps the column's metadata type to a format type. Currency becomes Number and, when the
		/// current format is General, also turns on currency with the setup's decimal places. Date,
		/// time and datetime become Date. Decimal and float become Number with the separator turned
		/// off. Boolean keeps the current format type, and anything else becomes General. Without
		/// metadata the current format type is returned. The cell must be a data cell whose entity
		/// resolves, because Entity is dereferenced.
		/// </summary>
		private string GetMetadataFormatType(string colName)
		{
			string type = this.cellFormat.Type;
			EntityColumnMetadata entityMetadata = this.Entity.ColumnMetadatas.GetMetadata(colName, true);
			if (entityMetadata != null)
			{
				switch (entityMetadata.ColumnType)
				{
					case "boolean":
						break;
					case "currency":
						type = "Number";
						if (this.cellFormat.Type.Equals("General"))
						{
							this.cellFormat.UseCurrency = true;
							this.cellFormat.DecimalPlaces = this.pageInfo.SetupData.General.CurrencyDecimalPlaces;
						}
						break;

					case "date":
					case "time":
					case "datetime":
						type = "Date";
						break;

					case "decimal":
					case "float":
						this.cellFormat.UseSeparator = false;
						type = "Number";
						break;

					default:
						type = "General";
						break;
				}
			}
			return type;
		}

		/// <summary>
		/// Shared by all constructors. Gives the cell a generated id and its own format,
		/// conditionals, actions, linked-report data and style objects, all bound to the same
		/// PageInfo.
		/// </summary>
		private void Initialize(QuaneVo.Api.Common.PageInfo pageInfo)
		{
			this.pageInfo = pageInfo;
			this.id = Utilities.GetGuidInt();
			this.cellFormat = new CellFormat(pageInfo);
			this.conditionals = new ReportCellConditionalCollection(this.pageInfo);
			this.actionItems = new ReportActionItemCollection(this.pageInfo);
			this.linkedReportData = new CellLinkedReportData(this.pageInfo);
			this.cacheValues = new List<string>();
			this.style = new CellStyle(pageInfo);
		}

		/// <summary>
		/// Returns the bracketed spreadsheet-style reference; for example, row 2 gives a number
		/// part of 3.
		/// </summary>
		public string RefString
		{
			get
			{
				if (this.isRefStringDirty)
				{
					this.UpdateRefString();
					this.isRefStringDirty = false;
				}
				return refString;
			}
		}

		private void UpdateRefString()
		{
			this.refString = string.Format("[{0}{1}]",
				Utilities.IndexToLetter(this.Col), this.Row + 1);
		}

		/// <summary>
		/// Sums the widths of the report columns this cell spans, starting at Col; a ColSpan of 2
		/// at column 3 adds columns 3 and 4. Col + ColSpan - 1 must be a valid column index.
		/// </summary>
		public int CalculateWidth()
		{
			int width = 0;
			for (int i = 0; i < this.ColSpan; i++)
			{
				width += pageInfo.Report.Columns[this.Col + i].Width;
			}
			return width;
		}

		/// <summary>
		/// Returns content, type, style, format, colors, spans, breaks, collapse state and rendered
		/// sizes to their defaults and sets id to -1. Row, Col, ExecuteText, the sum and duplicate
		/// flags, conditionals, action items, the cached data types, the static flag and the
		/// inferred metadata type are all kept.
		/// </summary>
		public void ExecuteClear()
		{
			this.text = "";
			this.strippedText = "";
			this.type = CellType.Text;
			this.forceDataType = -1;
			this.style.Clear();
			this.cellFormat.Clear();
			this.foregroundColor = QuaneVo.Api.Common.Constants.NoColor;
			this.backgroundColor = QuaneVo.Api.Common.Constants.NoColor;
			this.wrapTextFlag = true;
			this.rowSpan = DefaultRowSpan;
			this.colSpan = DefaultColSpan;
			this.widgetId = -1;
			this.renderedHeight = -1;
			this.renderedLineHeight = -1;
			this.renderedLineCnt = 0;
			this.executeFilledStyleIdx = -1;
			this.executeCommonStyleIdx = -1;
			this.pageBreakFlag = false;
			this.worksheetBreakFlag = false;
			this.rowHeight = -1;
			this.isRowCollapsible = false;
			this.collapseLevelNum = -1;
			this.executeReportCell = null;
			this.linkedReportValueStr = "";
			this.linkedReportExecuteIdx = -1;
			this.executeFormulaData = null;
			this.hasConditionalHeightChanges = false;
			this.id = -1;
			this.isPageNumberChecked = false;
			this.pageNumberPrefix = null;
		}

		/// <summary>
		/// Raw evaluated value; ClientValue and CompareTo normalise it before comparing.
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// The setter stores two forms: text keeps the rich-text tags, while strippedText has b, i
		/// and u tags removed. Null becomes an empty string, so the getter never returns null. For
		/// example, '&lt;b&gt;Total&lt;/b&gt;' reads back as 'Total' here and unchanged from
		/// RichText.
		/// </summary>
		public string Text
		{
			get
			{
				return strippedText;
			}
			set
			{
				this.text = value == null ? "" : value;
				this.strippedText = value == null ? "" : Cell.RichTextRegex.Replace(value, "");
			}
		}

		public string RichText
		{
			get
			{
				return this.text;
			}
		}

		/// <summary>
		/// Reading this property can change the cell. A widget cell whose text is '*' is blanked,
		/// and an EmbeddedImage cell is written out as a file image and switched to TempImage. A
		/// second read therefore returns the file-image HTML without converting again.
		/// </summary>
		public string DisplayText
		{
			get
			{
				if (this.widgetId != -1 && this.Text == "*")
				{
					this.Text = "";
				}
				if (this.Type == CellType.EmbeddedImage)
				{
					this.Text = this.CreateFileImage();
					this.Type = CellType.TempImage;
				}
				return RichText;
			}
		}

		public CellType Type
		{
			get { return this.type; }
			set { this.type = value; }
		}

		public bool IsFormattable
		{
			get
			{
				return (this.Type != CellType.EmbeddedImage && this.Type != CellType.Widget);
			}
		}

		/// <summary>
		/// The getter gives the lower-case enum name. The setter accepts those names in any case
		/// and maps widget, chart and map all to Widget. An unknown name leaves Type unchanged, and
		/// a null value throws at ToLower.
		/// </summary>
		public string SaveTypeStr
		{
			get
			{
				return this.Type.ToString().ToLower();
			}
			set
			{
				string t = value.ToLower();
				switch (t)
				{
					case "data":
						this.Type = CellType.Data;
						break;
					case "formula":
						this.Type = CellType.Formula;
						break;
					case "image":
						this.Type = CellType.Image;
						break;
					case "embeddedimage":
						this.Type = CellType.EmbeddedImage;
						break;
					case "tempimage":
						this.Type = CellType.TempImage;
						break;
					case "text":
						this.Type = CellType.Text;
						break;
					case "widget":
					case "chart":
					case "map":
						this.Type = CellType.Widget;
						break;
				}
			}
		}

		public string ExecuteText
		{
			get
			{
				return this.executeText;
			}
			set
			{
				this.executeText = value;
			}
		}

		/// <summary>
		/// Data cells count only when summed, because the sum wraps the field in an aggregate.
		/// </summary>
		public bool IsExecuteDataFormula
		{
			get
			{
				return this.IsFormula || (this.IsData && this.SumFlag);
			}
		}

		/// <summary>
		/// Looks up the rich text as a column name without the strict flag and checks whether that
		/// column's source is LanvalinFormula. Text that names no column returns false.
		/// </summary>
		public bool IsCustomColumn
		{
			get
			{
				EntityColumnMetadata entityMetadata = this.pageInfo.SetupData.Entities.GetColumnMetaData(this.text, false);
				return entityMetadata != null && entityMetadata.ColumnSource == EntityColumnSource.LanvalinFormula;
			}
		}

		/// <summary>
		/// Turns the style's color names into Color values; an empty or null name gives NoColor.
		/// </summary>
		public void SaveFormat()
		{
			this.foregroundColor = string.IsNullOrEmpty(this.Style.ForegroundColor) ? QuaneVo.Api.Common.Constants.NoColor : QuaneVo.Api.Common.Utilities.GetColorFromName(this.Style.ForegroundColor, true);
			this.backgroundColor = string.IsNullOrEmpty(this.Style.BackgroundColor) ? QuaneVo.Api.Common.Constants.NoColor : QuaneVo.Api.Common.Utilities.GetColorFromName(this.Style.BackgroundColor, true);
		}

		public string GetExecuteText(bool ignorePageNumberParm)
		{
			string txt = this.ExecuteText;

			if (this.parameterVariables != null && this.parameterVariables.Variables.Length > 0)
			{
				foreach (CellVariable variable in this.parameterVariables.Variables)
				{
					if (ignorePageNumberParm && variable.Name == "@pageNumber@")
					{
						txt = variable.UnTokenize(txt);
					}
					else
					{
						txt = variable.Valueize(txt, null);
					}
				}
				txt = Utilities.CorrectNewLineInData(txt);
			}
			return txt;
		}

		/// <summary>
		/// Empty input returns an empty string at once. For a data cell still on a General format,
		/// the first call infers a type from column metadata and caches it, and later calls reuse
		/// the cache. Both paths write the type into cellFormat.Type before formatting.
		/// </summary>
		public string GetFormattedValue(string text)
		{
			if (text == string.Empty)
			{
				return "";
			}
			if (this.IsData && this.cellFormat.Type == "General")
			{
				if (this.hasinferredMetadataCellType)
				{
					this.cellFormat.Type = this.inferredMetadataCellType;
				}
				else
				{
					var type = this.GetMetadataFormatType(this.ColumnName);
					this.hasinferredMetadataCellType = true;
					this.inferredMetadataCellType = type;
					this.cellFormat.Type = type;
				}
			}
			return this.FormatValue(text);
		}

		/// <summary>
		/// Formats text by export type and data type. Excel output only blanks a zero Number when
		/// BlankWhenZero is set, and otherwise returns the text as it is. ETL output and
		/// non-formattable data types skip formatting too. Otherwise, with at most one styled
		/// chunk, the tag-free text is formatted and the chunk's styles are wrapped back around the
		/// result. With several chunks, each chunk's own value is rewrapped and joined, and no
		/// number or date formatting applies.
		/// </summary>
		private string FormatValue(string text)
		{
			var styledPhrase = QuaneVo.Api.Export.BaseExporter.GetStyledPhrase(text);

			// When a styled phrase was found, the formatters receive the value with its formatting
			// tags removed.
			var preFormattedText = (styledPhrase != null) ? Utilities.RemoveFormattingTags(text) : text;

			// This truncated text is what the Excel and ETL paths and forced type 0 return, and it
			// stays whenever no formatter overwrites it. Formatters read preFormattedText, which
			// is not truncated.
			if (text.Length > Cell.MaxNumCharacters)
			{
				text = text.Substring(0, Cell.MaxNumCharacters - 3) + "...";
			}

			if (this.pageInfo.Report.ExecExportType == wrExportType.Excel)
			{
				decimal d;
				// For example, a Number cell with BlankWhenZero and the text '0.00' parses to 0
				// and returns an empty string.
				if ((this.cellFormat.Type == "Number") && this.cellFormat.BlankWhenZero && decimal.TryParse(text, out d) && d == 0)
					return "";

				return text;
			}

            if (pageInfo.Report.ExecExportType == wrExportType.Etl)
            {
                return text;
            }

			if (!QuaneVo.Api.Common.Constants.DataType.IsFormattable(this.FormatDataType))
			{
				return text;
			}

			// forceDataType, set by SetExecutionReady, takes precedence over the cell format. 1
			// formats as a date, 8 as date and time, 9 as a time and 4 as a number. 0 returns the
			// text unformatted, and 2, 3 or other values keep the text.
			if (styledPhrase == null || styledPhrase.Count <= 1)
			{
				if (forceDataType >= 0)
				{
					switch (forceDataType)
					{
						case 2:
						case 3:
							break;
						case 0:
							return text;
						case 1:
						{
							CellFormat.GetFormattedGeneralDate(this.pageInfo, preFormattedText, out text);
							break;
						}
						case 9:
						{
							CellFormat.GetFormattedGeneralTime(this.pageInfo, preFormattedText, out text);
							break;
						}
						case 8:
						{
							CellFormat.GetFormattedGeneralDateTime(this.pageInfo, preFormattedText, out text);
							break;
						}
						case 4:
						{
							CellFormat.GetFormattedGeneralNumber(this.pageInfo, preFormattedText, out text);
							break;
						}
					}
				}
				else
				{
					// FormatText needs a PageInfo, so the cell's own is filled in when the format
					// has none.
					if (this.cellFormat.PageInfo == null)
					{
						this.cellFormat.PageInfo = pageInfo;
					}
					string message;
					cellFormat.FormatText(this, preFormattedText, out text, out message);
					// A non-null message from FormatText is read as a color name and replaces the
					// cell's foreground color.
					if (message != null)
					{
						this.foregroundColor = Utilities.GetColorFromName(message, true);
					}
				}

				// With exactly one chunk, its bold, italic and underline tags are put back around
				// the formatted value.
				if (styledPhrase != null && styledPhrase.Count == 1)
				{
					text = GetFormattedChunk(styledPhrase[0], text);
				}
			}
			else
			{
				// With several chunks, the formatted text is discarded and the chunks' original
				// values are rebuilt with their tags.
				text = "";
				foreach (QuaneVo.Api.Export.FormattingChunk chunk in styledPhrase)
					text += GetFormattedChunk(chunk);
			}
			
			return text;
		}

		/// <summary>
		/// Wraps inputText, or the chunk's value when inputText is null, in b, then i, then u tags.
		/// A bold italic chunk 'x' therefore becomes '&lt;i&gt;&lt;b&gt;x&lt;/b&gt;&lt;/i&gt;'.
		/// </summary>
		private string GetFormattedChunk(Export.FormattingChunk chunk, string inputText = null)
		{
			var chunkValue = inputText != null ? inputText : chunk.Value;
			if (chunk.Style.HasFlag(Export.FormattingChunk.FormattingStyle.Bold))
				chunkValue = string.Format("<b>{0}</b>", chunkValue);
			if (chunk.Style.HasFlag(Export.FormattingChunk.FormattingStyle.Italic))
				chunkValue = string.Format("<i>{0}</i>", chunkValue);
			if (chunk.Style.HasFlag(Export.FormattingChunk.FormattingStyle.Underline))
				chunkValue = string.Format("<u>{0}</u>", chunkValue);
			return chunkValue;
		}

		public CellLinkedReport LinkedReportVariable
		{
			get { return linkedReportVariable; }
			set { linkedReportVariable = value; }
		}

		public CellVariableCollection WidgetVariables
		{
			get { return widgetVariables; }
			set { widgetVariables = value; }
		}

		public string WidgetExecutionDataErrorText { get; set; }

		public bool DirtyBit
		{
			get { return this.isDirty; }
			set { this.isDirty = value; }
		}

		public string LinkedFieldNameStr
		{
			get
			{
				return this.linkedReportVariable == null ? "" : this.linkedReportVariable.LinkedFieldNameStr;
			}
		}

		public string LinkedValueStr
		{
			get
			{
				return linkedReportValueStr;
			}
			set
			{
				this.linkedReportValueStr = value;
			}
		}

		public int LinkedReportExecuteIdx
		{
			get
			{
				return linkedReportExecuteIdx;
			}
			set
			{
				this.linkedReportExecuteIdx = value;
			}
		}

		/// <summary>
		/// Setting false turns any type, including Formula or Widget, into Text.
		/// </summary>
		public bool DataFlag
		{
			get { return (this.Type == CellType.Data); }
			set { this.Type = (value ? CellType.Data : CellType.Text); }
		}

		public bool IsDynamicDataField { get; set; }

		public bool IsData
		{
			get
			{
				return (this.Type == CellType.Data);
			}
		}

		public bool IsFormula
		{
			get { return (this.Type == CellType.Formula); }
		}

		public bool IsEmbeddedImage
		{
			get { return (this.type == CellType.EmbeddedImage); }
		}

		public bool IsTempImage
		{
			get { return (this.type == CellType.TempImage); }
		}

		public bool IsHyperlink
		{
			get { return (this.type == CellType.Hyperlink); }
		}

		public bool IsExcelFormulaType
		{
			get { return (this.type == CellType.ExcelFormula); }
		}

		/// <summary>
		/// True only for plain content: the cell is not data, formula, image, hyperlink or
		/// Excel-formula typed, and Text holds no internal parameters. The parameter check is
		/// cached on first read, so later changes to Text do not refresh it.
		/// </summary>
		public bool IsStaticValueType
		{
			get
			{
				if (!this.hasInternalParams.HasValue)
				{
					this.hasInternalParams = this.pageInfo.SetupData.Parameters.HasInternalParams(this.Text);
				}
				return !this.IsData && !this.IsFormula && !this.IsEmbeddedImage && !this.IsTempImage && !this.IsHyperlink && !this.IsExcelFormulaType && !(bool)this.hasInternalParams; 
			}
		}

		public bool HasConditionalHeightChanges
		{
			get
			{
				return hasConditionalHeightChanges;
			}
			set
			{
				hasConditionalHeightChanges = value;
			}
		}

		/// <summary>
		/// For data cells Text has the form entity.column, and the entity is the part before the
		/// first dot. A data cell whose text has no dot throws, because IndexOf returns -1.
		/// </summary>
		public string EntityName
		{
			get
			{
				if (!this.DataFlag)
				{
					return null;
				}
				return this.Text.Substring(0, this.Text.IndexOf('.'));
			}
		}

		/// <summary>
		/// Null for non-data cells; otherwise the entity name is looked up among the report's
		/// entities.
		/// </summary>
		public Entity Entity
		{
			get
			{
				string name = this.EntityName;
				if (name != null)
				{
					return pageInfo.Report.Entities.GetEntity(name, false, true);
				}
				return null;
			}
		}

		/// <summary>
		/// Returns an empty string for hidden or non-data cells, so Entity is dereferenced only
		/// after IsVisible has found it.
		/// </summary>
		public string EntityImage
		{
			get
			{
				if (!this.IsVisible)
				{
					return "";
				}
				return Entity.Image;
			}
		}

		public bool IsVisible
		{
			get
			{
				Entity entity = this.Entity;
				return (entity != null) && entity.IsVisibleColumn(this.ColumnName, true, Entity.ColumnTypeFilter.All);
			}
		}

		/// <summary>
		/// The part after the first dot; with no dot, IndexOf gives -1 and the whole text is
		/// returned.
		/// </summary>
		private string ColumnName
		{
			get
			{
				if (!this.DataFlag)
				{
					return null;
				}
				return this.Text.Substring(this.Text.IndexOf('.') + 1);
			}
		}

		/// <summary>
		/// Setting Row or Col only marks RefString dirty, and the next read rebuilds it.
		/// </summary>
		public int Row
		{
			get { return this.row; }
			set
			{
				row = value;
				isRefStringDirty = true;
			}
		}
		public int Col
		{
			get { return this.col; }
			set
			{
				col = value;
				isRefStringDirty = true;
			}
		}
		public int RowSpan
		{
			get { return this.rowSpan; }
			set { this.rowSpan = value; }
		}
		public int ColSpan
		{
			get { return this.colSpan; }
			set { this.colSpan = value; }
		}
		public int Id
		{
			get { return this.id; }
			set { this.id = value; }
		}
		public int WidgetId
		{
			get { return this.widgetId; }
			set { this.widgetId = value; }
		}
		/// <summary>
		/// A cross-tab control needs both the flag and an id, and RemoveCrossTabAssociation clears
		/// both.
		/// </summary>
		public bool IsCrossTabControl
		{
			get { return this.CrossTabFlag && this.CrossTabId != -1; }
		}
		public bool CrossTabFlag
		{
			get { return this.isCrossTab; }
			set { this.isCrossTab = value; }
		}
		public int CrossTabId
		{
			get { return this.crossTabId; }
			set { this.crossTabId = value; }
		}

		public void RemoveCrossTabAssociation()
		{
			this.isCrossTab = false;
			this.crossTabId = -1;
		}

		public CellStyle Style
		{
			get { return this.style; }
			set { this.style = value; }
		}

		public CellFormat Format
		{
			get { return this.cellFormat; }
			set { this.cellFormat = value; }
		}

		public bool SuppressDuplicatesFlag
		{
			get { return this.suppressDuplicatesFlag; }
			set { this.suppressDuplicatesFlag = value; }
		}

		public bool WrapTextFlag
		{
			get { return this.wrapTextFlag; }
			set { this.wrapTextFlag = value; }
		}

		public bool SumFlag
		{
			get { return this.sumFlag; }
			set { this.sumFlag = value; }
		}

		public string Html
		{
			get { return this.html; }
			set { this.html = value; }
		}

		public ReportCellConditionalCollection Conditionals
		{
			get { return this.conditionals; }
			set { this.conditionals = value; }
		}

		public ReportActionItemCollection ActionItems
		{
			get { return this.actionItems; }
			set { this.actionItems = value; }
		}

		public CellLinkedReportData LinkedReportData
		{
			get { return this.linkedReportData; }
			set { this.linkedReportData = value; }
		}

		public int ExecuteFilledStyleIdx
		{
			get { return executeFilledStyleIdx; }
			set { executeFilledStyleIdx = value; }
		}

		public int ExecuteCommonStyleIdx
		{
			get { return executeCommonStyleIdx; }
			set { executeCommonStyleIdx = value; }
		}

		public object ExecuteFormulaData
		{
			get { return this.executeFormulaData; }
			set { this.executeFormulaData = value; }
		}

		public Cell ExecuteReportCell
		{
			get { return this.executeReportCell; }
			set { this.executeReportCell = value; }
		}

		public void ReplaceDataFieldAndAutosumText(bool secondTime)
		{
			// Outside the second-pass TempImage case, ExecuteText is always reset from the design
			// text.
			if (secondTime && this.Type == CellType.TempImage)
			{
				// On second replacement, don't update ExecuteText again or cells with aggregate images will not
				// have the correct formatting to create the files.
				this.text = this.executeText;
			}
			else
			{
				this.executeText = this.text;
			}

			string exe = this.executeText;
			if (exe == "=PageNumber()" || exe == "=@pageNumber@")
			{
				this.type = CellType.Text;
				this.executeText = string.Format("@pageNumber@");
			}

			if (this.DataFlag)
			{
				// the braces around data fields are important as without them we might
				// catch bare words in expressions that match field names
				if (this.FormatDataType == 10)
				{
					// Doubled braces in the format string produce literal braces, giving for
					// example '=loadimage({Emp.Photo})'.
					this.executeText = string.Format("=loadimage({{{0}}})", this.executeText);
				}
				else
				{
					this.executeText = "={" + this.executeText + "}";
				}
			}
			if (this.SumFlag)
			{
				if (this.Type != CellType.Widget)
				{
					if (this.executeText.StartsWith("="))
					{
						this.executeText = "=aggsum(" + this.executeText.Substring(1) + ")";
					}
					else
					{
						// A value that is not a formula is aggregated directly, and empty text
						// stays empty instead of becoming '=aggsum()'.
						this.executeText = !string.IsNullOrEmpty(this.executeText) ?
							"=aggsum(" + this.executeText + ")" : "";
					}
				}
			}
		}

		/// <summary>
		/// Expects ExecuteText to be filled, as ReplaceDataFieldAndAutosumText does. It drops any
		/// earlier formula, applies currency defaults for currency data columns and rewrites
		/// LanvalinFormula fields. It then normalises formula text, forces date formats for bare
		/// now or today calls, counts line breaks and protects &lt;br&gt;. It converts embedded
		/// images for non-self-contained HTML output, readies style, conditionals and the
		/// linked-report condition, and resets the height cache.
		/// </summary>
		public void SetExecutionReady()
		{
			formula = null;

			if (type == CellType.Data)
			{
				// A data cell must resolve to an entity at this point, or this line throws.
				EntityColumnMetadata entityMetadata = this.Entity.ColumnMetadatas.GetMetadata(ColumnName, true);
				if (entityMetadata != null && entityMetadata.ColumnType == "currency")
				{
					if (this.cellFormat.Type == "General")
					{
						this.cellFormat.UseCurrency = true;
						this.cellFormat.DecimalPlaces = pageInfo.SetupData.General.CurrencyDecimalPlaces;
					}
				}
			}

			this.executeText = Entity.ReplaceLanvalinFormulaFields(pageInfo, this.executeText);
			if (this.executeText.StartsWith("="))
			{
				this.executeText = CellFormulaHelper.PrepareFormulaText(this.executeText);
				// Only a General format is overridden. For example, '=now()' sets forceDataType 8,
				// which FormatValue formats as date and time, and '=today()' sets 1, which formats
				// as a date.
				if (this.cellFormat.Type == "General")
				{
					if (NowRegex.IsMatch(this.executeText))
					{
						forceDataType = 8;
					}
					else if (TodayRegex.IsMatch(this.executeText))
					{
						forceDataType = 1;
					}
				}
			}

			// Counted on the stripped design Text, not on ExecuteText; formula results add their
			// own count during height measurement.
			MatchCollection matches = LineBreakRegex.Matches(this.Text);
			lineBreakCnt = matches.Count;

			// Protect <br> for widget expressions in which they might appear.
			this.executeText = this.executeText.Replace("<br>", "!nl!");

			if (!pageInfo.IsSelfContained && (pageInfo.Report.ExecExportType == wrExportType.Html) &&
				(this.type == CellType.EmbeddedImage) && !this.text.StartsWith("="))
			{
				// If the report is embedded and the ExecExportType is Html, convert the
				// EmbeddedImage to a temporary file image because the client can't handle
				// embedded images for security reasons.  Note that we must convert the image
				// to a temporary file image here so that it is available for size calculations
				// which are done down the line.
				string fileImage = this.CreateFileImage();
				this.executeText = fileImage;
				this.text = fileImage;
				this.Type = CellType.TempImage;
			}
			this.Style.SetValidStyle();
			this.conditionals.SetExecutionReady();
			if (this.LinkedReportData.HasLinkedReportCondition)
			{
				this.LinkedReportData.LinkedReportCondition = CellFormula.ConvertDbToAliasNames(
					this.pageInfo, this.LinkedReportData.LinkedReportCondition);

				this.LinkedReportData.ExecuteLinkedReportCondition = CellFormulaHelper.PrepareFormulaText(string.Format("{0}{1}",
					(this.LinkedReportData.LinkedReportCondition.StartsWith("=") ? "" : "="),
					this.LinkedReportData.LinkedReportCondition));
			}
			calculatedHeightDataDict = new Dictionary<int, CalculatedHeightData>();
		}

		/// <summary>
		/// Expects SetExecutionReady to have run. Formula cells (starting with '=' or Excel
		/// formulas) and cells with conditionals get variables for data fields, aggregates,
		/// parameters and cell references. Formulas are compiled, and a syntax error replaces
		/// ExecuteText with the error text. Excel formulas drop two leading characters and ordinary
		/// ones drop one. All other cells only collect parameter variables for GetExecuteText.
		/// </summary>
		public void CreateExecutionFormula(CellVariableCollection variableCollection)
		{
			if (this.executeText.StartsWith("=") || Cell.IsExcelFormula(this.pageInfo, this.executeText) || this.conditionals.Count > 0)
			{
				CellVariableCollection collection = variableCollection.BuildCollection(this,
					CellVariableCollectionFilter.DataField | CellVariableCollectionFilter.AggFunction | CellVariableCollectionFilter.Parameter | CellVariableCollectionFilter.CellReference);

				if (this.executeText.StartsWith("=") || Cell.IsExcelFormula(this.pageInfo,this.executeText))
				{
					this.formula = new CellFormula(this.pageInfo, (IsExcelFormula(this.pageInfo, this.executeText) ? this.executeText.Substring(2) : this.executeText.Substring(1)),
						collection, IsExcelFormula(this.pageInfo, this.executeText));
					if (this.formula.HasSyntaxError)
					{
						this.ExecuteText = this.formula.SyntaxError;
					}
				}
				else
				{
					this.formula = null;
				}
				this.conditionals.CreateExecutionFormula(variableCollection);
			}
			else
			{
				this.parameterVariables = variableCollection.BuildCollection(this, CellVariableCollectionFilter.Parameter);
			}
		}

		public CellFormula Formula
		{
			get { return this.formula; }
		}

		/// <summary>
		/// Checks the design Text rather than ExecuteText, and only for formulas.
		/// </summary>
		public bool HasCellReferences
		{
			get
			{
				if (this.Text.StartsWith("=") || Cell.IsExcelFormula(this.pageInfo, this.Text))
				{
					return CellReferenceCollectionBuilder.HasCellReference(this.Text);
				}
				return false;
			}
		}

		/// <summary>
		/// Excel formulas apply only when the setup's custom code matches this literal in any case
		/// and the text starts with a quote followed by '='.
		/// </summary>
		public static bool IsExcelFormula(QuaneVo.Api.Common.PageInfo pageInfo, string text)
		{
			return (pageInfo.SetupData.General.CustomCode.ToLower() == "brasafen") && text.StartsWith("'=");
		}

		/// <summary>
		/// Computed once and cached, so later changes to type, text, the sum flag or the widget id
		/// are not reflected.
		/// </summary>
		public bool IsStaticField
		{
			get
			{
				if (!this.isStaticField.HasValue)
				{
					this.isStaticField =
						!this.DataFlag && 
						!this.IsFormula &&
						!this.IsHyperlink &&
						!this.IsExcelFormulaType &&
						!Cell.IsExcelFormula(this.pageInfo, this.Text) &&
						!this.SumFlag &&
						WidgetId == -1;
					return this.isStaticField.Value;
				}
				return this.isStaticField.Value;
			}
		}

		public string ClientValue
		{
			get
			{
				return this.GetClientValue(this.Value);
			}
		}

        /// <summary>
        /// Only cells whose DataType is 0 and whose format is not Text are normalised. A value that
        /// parses as a decimal is printed in the invariant culture. Otherwise a value that parses
        /// as a date is printed as yyyy-MM-dd HH:mm:ss.fff, and anything else is returned
        /// unchanged. Parsing uses the current culture.
        /// </summary>
        public string GetClientValue(string value)
		{
			if (this.DataType != 0 || this.cellFormat.Type == "Text")
			{
				return value;
			}

			decimal d;
			if (decimal.TryParse(value, out d))
			{
				return d.ToString(pageInfo.InvariantCulture);
			}

			DateTime dt;
			if (DateTime.TryParse(value, out dt))
			{
				return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", pageInfo.InvariantCulture);
			}
			return value;
		}

		/// <summary>
		/// Runs only while RenderedHeight is -1, so a measured cell is not measured again until
		/// ExecuteClear resets it. With ExecuteReportCell set, that cell does the measuring,
		/// exactly or by the length cache when calculateExact is false, and its results are copied.
		/// Otherwise non-empty text is measured directly, and empty text reuses the class-wide
		/// blank measurement, which this cell supplies the first time.
		/// </summary>
		public void CalculateHeight(ReportExecutionData.ExportColumnWidthCollection columnWidths, bool calculateExact=true)
		{
			if (this.renderedHeight == -1)
			{
				if (executeReportCell != null)
				{
					if (calculateExact)
					{
						executeReportCell.ProcessCalculateHeight(this.Text, columnWidths, this.Type, this.IsExecutionImageType, this.Style);
					}
					else
					{
						executeReportCell.ProcessCalculateHeightForReportCell(this.Text, columnWidths, this.Type, this.IsExecutionImageType, this.Style, this.HasConditionalHeightChanges);
					}
					this.RenderedHeight = executeReportCell.RenderedHeight; 
					this.RenderedLineHeight = executeReportCell.RenderedLineHeight;
					this.RenderedLineCnt = executeReportCell.RenderedLineCnt;
				}
				else
				{
					if (!string.IsNullOrEmpty(this.Text))
					{
						ProcessCalculateHeight(this.Text, columnWidths, this.Type, this.IsExecutionImageType, this.Style);
					}
					else
					{
						// The blank measurement comes from whichever blank cell arrives first,
						// with that cell's style and column width, and all later blank cells reuse
						// it.
						if (BlankRenderedHeight == -1)
						{
							ProcessCalculateHeight(this.Text, columnWidths, this.Type, this.IsExecutionImageType, this.Style);
							BlankRenderedHeight = this.renderedHeight;
							BlankRenderedLineHeight = this.renderedLineHeight;
							BlankRenderedLineCnt = this.renderedLineCnt;
						}
						else
						{
							this.RenderedHeight = BlankRenderedHeight;
							this.RenderedLineHeight = BlankRenderedLineHeight;
							this.RenderedLineCnt = BlankRenderedLineCnt;
						}
					}
				}
			}
		}

		/// <summary>
		/// Images, widgets, video and cells with conditional height changes are measured every
		/// time. Other cells that already have a height and are static or unwrapped keep that
		/// height. The rest use a cache keyed only by the value's length, so two values of equal
		/// length, such as 'abc' and 'xyz', share one measurement.
		/// </summary>
		private void ProcessCalculateHeightForReportCell(string cellValue, ReportExecutionData.ExportColumnWidthCollection columnWidths, CellType cellType, bool isExecuteImageType, CellStyle cellStyle, bool hasConditionalHeightChanges)
		{
			if ((cellType == CellType.TempImage || cellType == CellType.EmbeddedImage || cellType == CellType.Widget || cellType == CellType.Video) || hasConditionalHeightChanges)
			{
				ProcessCalculateHeight(cellValue, columnWidths, cellType, isExecuteImageType, cellStyle);
			}
			else
			{
				if (this.RenderedHeight >= 0)
				{
					if (this.IsStaticField || !this.WrapTextFlag)
					{
						return;
					}
				}

				int lenCellValue = cellValue.Length;

				if (calculatedHeightDataDict.ContainsKey(lenCellValue))
				{
					CalculatedHeightData calculatedHeightData = calculatedHeightDataDict[lenCellValue];
					this.renderedHeight = calculatedHeightData.height;
					this.renderedLineHeight = calculatedHeightData.lineHeight;
					this.renderedLineCnt = calculatedHeightData.lineCnt;
				}
				else
				{
					ProcessCalculateHeight(cellValue, columnWidths, cellType, isExecuteImageType, cellStyle);
					calculatedHeightDataDict.Add(lenCellValue, new CalculatedHeightData(this.renderedHeight, this.renderedLineHeight, this.renderedLineCnt));
				}
			}
		}

		/// <summary>
		/// Sets renderedHeight, renderedLineHeight and renderedLineCnt. Widgets take the widget's
		/// height, execution images scale their height to the column width, and video uses its own
		/// height or 200. Text is measured with a font built from the style and wrapped to the
		/// spanned width when WrapTextFlag is set. The top and bottom borders are added afterwards,
		/// plus one when the grid shows and there is no bottom border.
		/// </summary>
		private void ProcessCalculateHeight(string cellValue, ReportExecutionData.ExportColumnWidthCollection columnWidths, CellType cellType, bool isExecuteImageType, CellStyle cellStyle)
		{
			if (cellType == CellType.Widget)
			{
				this.renderedHeight = pageInfo.Report.Widgets.GetById(this.WidgetId).Height;
				this.renderedLineHeight = renderedHeight;
				this.renderedLineCnt = 1;
			}
			else if (isExecuteImageType && !string.IsNullOrWhiteSpace(cellValue))
			{
				Image image = this.GetExecutionImage(cellValue);
				int width = columnWidths.GetColSpanAdjustedWidth(this.col, this.colSpan);
				if (width >= image.Width)
				{
					this.renderedHeight = image.Height;
				}
				else
				{
					// An image wider than the spanned width is scaled down in proportion, so a 400
					// by 100 image in a 200-wide span gets height 50. A narrower image keeps its
					// height.
					this.renderedHeight = (int)(image.Height * ((double)width / (double)image.Width));
				}
				this.renderedLineHeight = renderedHeight;
				this.renderedLineCnt = 1;
			}
			else if (cellType == CellType.Video)
			{
				UdfLoadVideoData videoData = (UdfLoadVideoData)executeFormulaData;
				this.renderedHeight = (videoData.Height > 0) ? videoData.Height : 200;
				this.renderedLineHeight = renderedHeight;
				this.renderedLineCnt = 1;
			}
			else
			{
				FontStyle fs = FontStyle.Regular;
				if (cellStyle.Bold)
					fs |= FontStyle.Bold;
				if (cellStyle.Italic)
					fs |= FontStyle.Italic;
				if (cellStyle.Underline)
					fs |= FontStyle.Underline;
				Font f = new Font(cellStyle.Name, (float)cellStyle.Size, fs);

				// Measuring with unbounded width and no wrapping gives the height of a single
				// line.
				int lineHeight = pageInfo.MeasureText.GetHeight(cellValue, f, int.MaxValue, false);
				this.renderedLineCnt = 1;
				this.renderedHeight = 0;
				this.renderedLineHeight = lineHeight;

				if (this.WrapTextFlag && !string.IsNullOrWhiteSpace(cellValue))
				{
					int width = columnWidths.GetColSpanAdjustedWidth(this.col, this.colSpan);
					int actualHeight = pageInfo.MeasureText.GetHeight(cellValue, f, width, true);

					// The line count is the wrapped height divided by the single line height, so
					// 45 / 15 gives 3; a zero line height gives 0 lines.
					this.renderedLineCnt = (lineHeight == 0) ? 0 : actualHeight / lineHeight;
					this.renderedHeight = actualHeight;
				}
				else
				{
					this.renderedHeight = lineHeight;
				}

				// Each <br> adds one line height. The design text's count is always used, and
				// formulas also add the count found in the evaluated value; for example, 2 breaks
				// at 15 per line add 30.
				if (this.lineBreakCnt > 0)
				{
					int matchesCnt = this.lineBreakCnt;
					if (this.IsFormula)
					{
						MatchCollection matches = LineBreakRegex.Matches(cellValue);
						matchesCnt += matches.Count;
					}
					if (matchesCnt > 0)
					{
						int addedHeight = lineHeight * matchesCnt;
						this.renderedHeight += addedHeight;
						this.renderedLineCnt += matchesCnt;
					}
				}
			}
			this.renderedHeight += this.Style.BorderTopWidth + this.Style.BorderBottomWidth;
			if (this.pageInfo.Report.ShowGrid && this.Style.BorderBottomWidth == 0)
			{
				// Since we subtract 1 in Excel export to be consistent with visual styling, need to add 1 back here for compatibility
				this.renderedHeight++;
			}
		}

		public int RenderedHeight
		{
			get { return this.renderedHeight; }
			set { this.renderedHeight = value; }
		}

		public int RenderedLineHeight
		{
			get { return this.renderedLineHeight; }
			set { this.renderedLineHeight = value; }
		}

		public int RenderedLineCnt
		{
			get { return this.renderedLineCnt; }
			set { this.renderedLineCnt = value; }
		}

		public bool PageBreakFlag
		{
			get { return this.pageBreakFlag; }
			set { this.pageBreakFlag = value; }
		}

		public bool WorksheetBreakFlag
		{
			get { return this.worksheetBreakFlag; }
			set { this.worksheetBreakFlag = value; }
		}

		public int RowHeight
		{
			get { return this.rowHeight; }
			set { this.rowHeight = value; }
		}

		public bool IsRowCollapsible
		{
			get { return this.isRowCollapsible; }
			set { this.isRowCollapsible = value; }
		}

		public int CollapseLevelNum
		{
			get { return this.collapseLevelNum; }
			set { this.collapseLevelNum = value; }
		}

		/// <summary>
		/// A level of 0 or more means collapsed, and -1 means not collapsed.
		/// </summary>
		public bool IsRowCollapsed
		{
			get { return this.collapseLevelNum >= 0; }
		}

		public bool RepeatOnNewPage
		{
			get { return repeatOnNewPage; }
			set { repeatOnNewPage = value; }
		}

		/// <summary>
		/// A widget counts as content even with empty text, while whitespace-only text does not.
		/// </summary>
		public bool HasContent
		{
			get
			{
				return this.WidgetId != -1 || !string.IsNullOrWhiteSpace(this.Text);
			}
		}

		/// <summary>
		/// Cached on first read; 0 when no columns are found. ExecuteClear does not reset it.
		/// </summary>
		public int DataType
		{
			get
			{
				if (dataType == -1)
				{
					dataType = GetDataType(false);
				}
				return dataType;
			}
		}

		public int FormatDataType
		{
			get
			{
				if (formatDataType == -1)
				{
					formatDataType = GetDataType(true);
				}
				return formatDataType;
			}
		}

		/// <summary>
		/// The forced type from SetExecutionReady takes precedence over the type derived from the
		/// columns.
		/// </summary>
		public int ExecFormatDataType
		{
			get
			{
				if (forceDataType >= 0)
				{
					return forceDataType;
				}
				return FormatDataType;
			}
		}

		/// <summary>
		/// Walks the columns referenced by Text. For a formula, even the first column goes to the
		/// second branch, so any referenced column yields the parser's expected return type. For
		/// other text, the first column's type is used, and a later column with a different type
		/// switches to the parser's result. With no columns, 0 is returned.
		/// </summary>
		private int GetDataType(bool isFormatType)
		{
			int tmpDataType = -1;
			foreach (EntityColumn column in EntityColumnsCollection.GetColumns(pageInfo, this.Text))
			{
				if (tmpDataType == -1 && !IsFormula)
				{
					tmpDataType = isFormatType ? column.FormatDataType : column.DataType;
				}
				else if ((isFormatType ? column.FormatDataType : column.DataType) != tmpDataType)
				{
					tmpDataType = Api.Data.FormulaDataTypeParser.GetExpectedReturnType(this.pageInfo, this.Text);
				}
			}
			if (tmpDataType == -1)
			{
				return 0;
			}
			return tmpDataType;
		}

		/// <summary>
		/// Copies style, format, actions, spans, the wrap, duplicate and sum flags, and the widget
		/// id. A deep clone also copies id, rich text, value, row, row height, widget data,
		/// ExecuteReportCell and the cached data type, sharing the widget data and
		/// ExecuteReportCell by reference. For execution, style indexes and colors are copied, and
		/// the type is kept only for error-free images, video, hyperlinks, Excel formulas and
		/// widgets; every other type becomes Text.
		/// </summary>
		public void CloneCell(Cell cell, bool isForExecution, bool isDeepClone = false)
		{
			this.style.CloneStyle(cell.style);
			this.cellFormat.CloneFormat(cell.cellFormat);
			this.actionItems.CloneActions(cell.actionItems);
			rowSpan = cell.rowSpan;
			colSpan = cell.colSpan;
			wrapTextFlag = cell.wrapTextFlag;
			suppressDuplicatesFlag = cell.suppressDuplicatesFlag;
			sumFlag = cell.sumFlag;
			this.widgetId = cell.widgetId;

			if (isDeepClone)
			{
				this.id = cell.Id;
				this.Text = cell.RichText;
				this.Value = cell.Value;
				this.Row = cell.Row;
				this.RowHeight = cell.RowHeight;
				this.widgetExecutionData = cell.widgetExecutionData;
				this.widgetId = cell.widgetId;
				this.ExecuteReportCell = cell.ExecuteReportCell;
				this.dataType = cell.dataType;
			}

			if (isForExecution)
			{
				// When we clone the cell for execution, we only set the style indexes, colors and type
				// which are used once the cell is executed.
				this.executeFilledStyleIdx = cell.executeFilledStyleIdx;
				this.executeCommonStyleIdx = cell.executeCommonStyleIdx;
				this.foregroundColor = cell.ForegroundColor;
				this.backgroundColor = cell.BackgroundColor;
				this.type = (!cell.isExecuteError && 
					(cell.IsExecutionImageType || cell.Type == CellType.Video || cell.Type == CellType.Hyperlink
                      || cell.Type == CellType.ExcelFormula
                      || cell.Type == CellType.Widget)) ? cell.type : CellType.Text;
			}
			else
			{
				this.type = cell.type;
			}
		}

		public Color ForegroundColor
		{
			get { return foregroundColor; }
			set { foregroundColor = value; }
		}

		public Color BackgroundColor
		{
			get { return backgroundColor; }
			set { backgroundColor = value; }
		}

		/// <summary>
		/// A cell is worth saving if it has text, belongs to a cross tab or widget, has any border
		/// or a saveable background, spans more than one row or column, or has conditionals.
		/// </summary>
		public bool IsSaveable
		{
		    get
		    {
		        return !string.IsNullOrEmpty(Text) || CrossTabFlag || WidgetId != -1
		                                         || IsBorder || Style.SaveableBackgroundColor
		                                         || RowSpan > 1 || ColSpan > 1
		                                         || Conditionals.Count > 0;
		    }
		}

		/// <summary>
		/// True if any side has both a positive width and a non-empty color; the nested checks
		/// reach the right side last.
		/// </summary>
		public bool IsBorder
		{
			get
			{
				if (this.Style.BorderTopWidth <= 0 || this.Style.BorderTopColor == "")
				{
					if (this.Style.BorderBottomWidth <= 0 || this.Style.BorderBottomColor == "")
					{
						if (this.Style.BorderLeftWidth <= 0 || this.Style.BorderLeftColor == "")
						{
							return (this.Style.BorderRightWidth > 0 && this.Style.BorderRightColor != "");
						}
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Empty means no text, no widget error text, no border and no background color.
		/// </summary>
		public bool IsExecuteEmpty
		{
			get
			{
				return ((string.IsNullOrEmpty(this.Text) &&
					string.IsNullOrEmpty(this.WidgetExecutionDataErrorText))) &&
					!this.IsBorder && this.BackgroundColor == QuaneVo.Api.Common.Constants.NoColor;
			}
		}

		/// <summary>
		/// Converts between in-memory text and the saved form by type: data mnemonics to ids,
		/// formula aliases to database names, and image HTML to the decrypted file name without a
		/// path. Widgets save nothing and load as the '*' placeholder. Types not listed, such as
		/// Hyperlink or Video, save an empty string and ignore a loaded value, so Type must be set
		/// before the setter runs.
		/// </summary>
		public string SaveText
		{
			get
			{
				string text = "";
				switch (this.Type)
				{
					case CellType.Widget:
						text = "";
						break;
					case CellType.Data:
						text = this.pageInfo.GetIdFromMnemonic(this.RichText);
						break;
					case CellType.Formula:
						text = CellFormula.ConvertAliasToDbNames(this.pageInfo, this.RichText);
						break;
					case CellType.Image:
						text = this.GetImageFn(false);
						break;
					case CellType.EmbeddedImage:
						text = this.RichText;
						break;
					case CellType.TempImage:
						text = this.GetImageFn(false);
						break;
					case CellType.Text:
						text = this.RichText;
						break;
				}
				return text;
			}
			set
			{
				switch (this.Type)
				{
					case CellType.Widget:
						this.Text = "*";
						break;
					case CellType.Data:
						this.Text = pageInfo.GetMnemonicFromId(value);
						break;
					case CellType.Formula:
						this.Text = CellFormula.ConvertDbToAliasNames(pageInfo, value);
						break;
					case CellType.Image:
						this.Text = Utilities.GetImageSrcHtml(pageInfo, value, true);
						break;
					case CellType.TempImage:
						this.Text = Utilities.GetImageSrcHtml(pageInfo, value, true);
						break;
					case CellType.EmbeddedImage:
						this.Text = value;
						break;
					case CellType.Text:
						this.Text = value;
						break;
				}
			}
		}

		/// <summary>
		/// Resolves each name from EntityNames; an entry is null when the report has no such
		/// entity.
		/// </summary>
		public Api.Reports.Entity[] Entities
		{
			get
			{
				string[] entityNames = this.EntityNames;
				Api.Reports.Entity[] entities = new Api.Reports.Entity[entityNames.Length];

				for (int i = 0; i < entityNames.Length; i++)
					entities[i] = pageInfo.Report.Entities.GetEntity(entityNames[i], false, true);

				return entities;
			}
		}

		/// <summary>
		/// A data cell gives its single entity name. Other cells give each distinct entity of the
		/// columns found in Text, in the order first seen.
		/// </summary>
		public string[] EntityNames
		{
			get
			{
				List<string> entityNames = new List<string>();

				if (this.Type == CellType.Data)
				{
					entityNames.Add(this.EntityName);
				}
				else
				{
					foreach (string columnName in EntityColumnsCollection.GetColumnNames(pageInfo, this.Text, true, false))
					{
						string entityName = Utilities.GetEntityName(columnName);
						if (!entityNames.Contains(entityName))
							entityNames.Add(entityName);
					}
				}
				return entityNames.ToArray();
			}
		}

		/// <summary>
		/// Data cells need an entity that resolves and, for report-level sql entities, an existing
		/// column. Formulas need every referenced column name to be valid. Text with a dot fails if
		/// its prefix names an entity known to the report overall but missing from its entities, or
		/// a report-level sql entity that lacks the column. Other types are always valid.
		/// </summary>
		public bool AreDataFieldsValid
		{
			get
			{
				if (this.Type == CellType.Data)
				{
					// check that cell references a valid entity
					if (this.Entity == null)
					{
						return false;
					}
					// if a sql entity, check that it contains the column
					if (this.Entity != null && this.Entity.Affinity == ObjectAffinity.Report && this.Entity.ObjectType == "sql"
						&& this.Entity.GetColumn(this.Text.Substring(this.Text.IndexOf(".") + 1)) == null)
					{
						return false;
					}
				}
				else if (this.Type == CellType.Formula)
				{
					return EntityColumnsCollection.IsAllColumnNamesValid(pageInfo, this.Text, true);
	            }
				else if (this.Type == CellType.Text)
		            // in this case we can have regular text with words that look like fields,
		            // so check whether they name an entity of the report
		        {
					int pos = this.Text.IndexOf(".");
		            if (pos != -1)
		            {
					    string entityname = this.Text.Substring(0, pos);
						if (pageInfo.Report.AllEntities.GetEntity(entityname, false, true) != null
							&& pageInfo.Report.Entities.GetEntity(entityname, false, true) == null)
						{
							return false;
						}

						Api.Reports.Entity entity = this.pageInfo.Report.AllEntities.GetEntity(entityname, false, true);
						if (entity != null && entity.Affinity == ObjectAffinity.Report && entity.ObjectType == "sql"
							&& entity.GetColumn(this.Text.Substring(pos + 1)) == null)
						{
							return false;
						}
					}
				}
				return true;
			}
		}

		// the type read from the report could be unknown, so set it according to
		// the cell contents; called upon loading
		public void SetType()
		{
			if (this.WidgetId != -1)
			{
				this.Type = CellType.Widget;
				return;
			}
			if (this.Text != null && this.Text.StartsWith("="))
			{
				this.Type = CellType.Formula;
				return;
			}
			// The order of the checks matters: a widget id wins over text, a leading '=' wins over
			// an image, and exactly one image tag wins over a column match.
			if (ImageRegex.Matches(this.Text).Count == 1)
			{
				this.Type = CellType.TempImage;
				return;
			}
			if (pageInfo.Report.Entities.EntityColumns.GetColumn(this.Text, null) != null)
			{
				this.Type = CellType.Data;
				return;
			}
			this.Type = CellType.Text;
		}

		public string GetImageFn(bool includePath = true)
		{
			return this.GetImageFn(this.Text, includePath);
		}

		/// <summary>
		/// Only image, widget and temp-image cells yield a name, and only when the text has exactly
		/// one image match. The captured value is decrypted and, with includePath, prefixed with
		/// the report path for Image cells or with the temp path otherwise.
		/// </summary>
		private string GetImageFn(string text, bool includePath)
		{
			if (this.Type != CellType.Image && this.Type != CellType.Widget && this.Type != CellType.TempImage)
				return "";

			MatchCollection matches = ImageRegex.Matches(text);

			if (matches.Count != 1)
				return "";

			string fn = SymmetricCryptography.DecryptData(matches[0].Groups["value"].Value, true);

			if (includePath)
				fn = ((this.Type == CellType.Image) ? pageInfo.SetupData.ReportPath : pageInfo.SetupData.TempPath) + fn;

			return fn;
		}

		public bool IsImage(string text)
		{
			return ImageRegex.Matches(text).Count == 1;
		}

		/// <summary>
		/// Whitespace-only text is never a linked report; otherwise this cell or its
		/// ExecuteReportCell must name a linked report.
		/// </summary>
		public bool IsLinkedReport
		{
			get
			{
				return this.Text.Trim() != "" && ((this.LinkedReportData.LinkedReportName != "")
					||
					(this.ExecuteReportCell != null && this.ExecuteReportCell.LinkedReportData.LinkedReportName != ""));
			}
		}

		/// <summary>
		/// Writes the cell's text out as an image file and returns img HTML pointing to it.
		/// DisplayText and SetExecutionReady use this to turn embedded images into TempImage cells.
		/// </summary>
		public string CreateFileImage()
		{
			string fileImage = QuaneVo.Api.Common.Base64Encoding.CreateHtmlFileImage(this.pageInfo, this.Text, null);
			return Utilities.GetImageSrcHtml(this.pageInfo, fileImage, true);
		}

		/// <summary>
		/// Any exception returns null instead of propagating.
		/// </summary>
		public string CreateEmbeddedImage()
		{
			try
			{
				return QuaneVo.Api.Common.Base64Encoding.CreateEmbeddedImage(this.GetImageFn(true));
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Hyperlink cells with image data build the image from their formula data. Other cells go
		/// to the text overload, which throws for a hyperlink without image data because its switch
		/// does not handle that type.
		/// </summary>
		public Image GetExecutionImage()
		{
			if (this.IsHyperlink)
			{
				if (((QuaneVo.Api.Reports.UdfHyperlinkData)this.ExecuteFormulaData).imageData != null)
				{
					CellType ctStrip;  // Unused
					return QuaneVo.Api.Common.Base64Encoding.CreateImageFromBase64String(
						QuaneVo.Api.Common.Utilities.GetImageString(pageInfo, ((QuaneVo.Api.Reports.UdfHyperlinkData)this.ExecuteFormulaData).imageData, out ctStrip));
				}
			}
			return GetExecutionImage(this.Text);
		}

		/// <summary>
		/// Temp images load from the decrypted file path, widgets and embedded images decode the
		/// text as base64, and any other type throws.
		/// </summary>
		public Image GetExecutionImage(string text)
		{
			switch (this.Type)
			{
				case CellType.TempImage:
					return QuaneVo.Api.Common.Base64Encoding.CreateImageFromFile(this.GetImageFn(text, true));

				case CellType.Widget:
				case CellType.EmbeddedImage:
					return QuaneVo.Api.Common.Base64Encoding.CreateImageFromBase64String(text);

				default:
					throw new Exception("Error in Cell.GetExecutionImage; wrong Type: " + this.Type.ToString());
			}
		}

		public byte[] GetExecutionImageByteArray()
		{
			return QuaneVo.Api.Common.Base64Encoding.GetByteArrayFromImage(this.GetExecutionImage());
		}

		public string GetExecutionFileImage()
		{
			switch (this.Type)
			{
				case CellType.TempImage:
					return this.GetImageFn(false);

				case CellType.EmbeddedImage:
					return QuaneVo.Api.Common.Base64Encoding.CreateHtmlFileImage(this.pageInfo, this.Text, null);

				default:
					throw new Exception("Error in Cell.GetExecutionImage; wrong Type: " + this.Type.ToString());
			}
		}

		/// <summary>
		/// Widgets count as images only when the export is not HTML.
		/// </summary>
		public bool IsExecutionImageType
		{
			get
			{
				return (this.Type == CellType.TempImage || this.Type == CellType.EmbeddedImage ||
					(this.Type == CellType.Widget && pageInfo.Report.ExecExportType != wrExportType.Html));
			}
		}

		/// <summary>
		/// Adds each parameter id embedded in Text, in each conditional's formula and in each
		/// conditional attribute that starts with '='. For a linked report it also adds the ids in
		/// the linked-report condition. Ids are passed to parameters.Add as found, repeats
		/// included.
		/// </summary>
		public void GetParameters(ReportParameterCollection parameters)
		{
			foreach (string id in this.pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(this.Text))
			{
				parameters.Add(id);
			}

			foreach (CellConditional conditional in this.Conditionals)
			{
				foreach (string id in this.pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(conditional.Formula))
				{
					parameters.Add(id);
				}
				if ((conditional.Attribute != null) && (conditional.Attribute.ToString() != "") 
					&& (conditional.Attribute.ToString().StartsWith("=")))
				{
					foreach (string id in this.pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(conditional.Attribute.ToString()))
					{
						parameters.Add(id);
					}
				}
			}

			if (this.IsLinkedReport && this.LinkedReportData.HasLinkedReportCondition)
			{
				foreach (string id in this.pageInfo.SetupData.Parameters.GetEmbeddedParameterIds(this.LinkedReportData.LinkedReportCondition))
				{
					parameters.Add(id);
				}
			}
		}

		/// <summary>
		/// Compares client values as numbers when both parse as decimals, else as dates when both
		/// parse as dates, else as strings. For example, '10' sorts after '9' as numbers, though
		/// before it as strings.
		/// </summary>
		public int CompareTo(Cell cell)
		{
			string thisVal = this.ClientValue;
			string otherVal = cell.ClientValue;

			int ret = thisVal.CompareTo(otherVal);

			decimal decOtherVal, decThisVal;
			if (decimal.TryParse(otherVal, out decOtherVal) && decimal.TryParse(thisVal, out decThisVal))
			{
				ret = decThisVal.CompareTo(decOtherVal);
			}
			else
			{
				DateTime dtOtherVal, dtThisVal;
				if (DateTime.TryParse(thisVal, out dtThisVal) && DateTime.TryParse(otherVal, out dtOtherVal))
				{
					ret = dtThisVal.CompareTo(dtOtherVal);
				}
			}

			return ret;
		}

		public bool IsExecuteError
		{
			set { this.isExecuteError = value; }
		}

		/// <summary>
		/// DisplayText can change the cell and can throw, for example during image conversion; the
		/// fallback prints the raw text instead.
		/// </summary>
		public override string ToString()
		{
			try
			{
				return string.Format("Cell[{0},{1}]{2}", this.row, this.col, this.DisplayText);
			}
			catch
			{
				return string.Format("Cell[{0},{1}]{2} (Could not evalue DisplayText)", this.row, this.col, this.text);
			}
		}
	}
}
