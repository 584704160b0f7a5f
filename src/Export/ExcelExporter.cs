using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Syncfusion.XlsIO;
using Syncfusion.XlsIO.Implementation;
using Syncfusion.XlsIO.Interfaces;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Widgets;

/******************************************************************************
 * Notes on using Excel library... (some of these may be more general)
 * 1. You can’t reuse an existing IRange. You must create a new one each time:
 *    e.g. Can’t do “IRange cell” once and then re-use it for new cells.
 * 2. Cell range values are 1-based instead of our 0-based cooridinates,
 *    so they always need to be offset by 1.
 * 3. Some format changes require beginning and ending update commands: e.g.
 *
 *    ((IOptimizedUpdate)worksheet.Range[1, 1].CellStyle).BeginUpdate();
 *
 *    ((IOptimizedUpdate)worksheet.Range[1, 1].CellStyle).EndUpdate();
 */
namespace QuaneVo.Api.Export
{
    public class ExcelExporter : IExporter
    {
        public class CellPos
        {
            public int Row, Col;

            public CellPos(int row, int col)
            {
                Row = row;
                Col = col;
            }
        }

        public class CellImage
        {
            public IRange Cell;
            public Image Image;
            public int RowHeight;
            
            public CellImage(IRange cell, Image image, int rowHeight)
            {
                Cell = cell;
                Image = image;
                RowHeight = rowHeight;
            }
        }

        public class StyleInfo
        {
            public int Index;
            public Cell Cell;

            public StyleInfo(int index, Cell cell)
            {
                Index = index;
                Cell = cell;
            }
        }

        protected const float ZoomFactor = 5.0f;
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");

        private readonly List<CellPos> cellSpanList = new List<CellPos>();
        private readonly List<CellImage> cellImages = new List<CellImage>();
        private readonly PageInfo pageInfo;
        private ReportExecutionData executionData;
        private readonly CellFormat generalDateFormat;
        private readonly CellFormat generalTimeFormat;
        private readonly CellFormat generalDateTimeFormat;
        private readonly CellFormat generalIntegerFormat;
        private readonly CellFormat generalDecimalFormat;
        private ExcelExportPackage exportPackage;
        private int worksheetRowLimit;
        private bool[] hiddenCellArray;
        readonly int MaxRowHeight = Utilities.PointsToPixels(409.5f);

        public ExcelExporter(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
            generalDateFormat = new CellFormat(this.pageInfo);
            generalDateFormat.Type = "Date";
            generalDateFormat.DateTimeFormat = this.pageInfo.CultureInfo.DateTimeFormat.ShortDatePattern;
            generalDateTimeFormat = new CellFormat(this.pageInfo);
            generalDateTimeFormat.Type = "Date";
            generalDateTimeFormat.DateTimeFormat = this.pageInfo.CultureInfo.DateTimeFormat.FullDateTimePattern;
            generalTimeFormat = new CellFormat(this.pageInfo);
            generalTimeFormat.Type = "Date";
            generalTimeFormat.DateTimeFormat = this.pageInfo.CultureInfo.DateTimeFormat.ShortTimePattern;
            generalIntegerFormat = new CellFormat(this.pageInfo);
            generalIntegerFormat.Type = "Number";
            generalIntegerFormat.DecimalPlaces = 0;
            generalDecimalFormat = new CellFormat(this.pageInfo);
            generalDecimalFormat.Type = "Number";
            generalDecimalFormat.DecimalPlaces = this.pageInfo.SetupData.General.ApplyGeneralFormatDecimalPlaces ? 
                                                 this.pageInfo.SetupData.General.DecimalPlaces : 0;

            worksheetRowLimit = (this.pageInfo.SetupData.General.ExcelExportTarget ==
                                    wrExcelExportTarget.v2003)
                                    ? 65536
                                    : 1048576;
        }

        public bool Export(ExcelExportPackage exportPackage, ReportExecutionData executionData)
        {
            this.executionData = executionData;
            this.exportPackage = exportPackage;
            this.exportPackage.Open();
            this.exportPackage.Workbook.ThrowOnUnknownNames = false;

            AddWorksheet();
            hiddenCellArray = executionData.GetHiddenCellsArray();
            FillCells(this.executionData.GetPageHeader(1, true)); // Excel export always exports only 1st page header

            if (pageInfo.Report.IncludeSetupInfo == "Top")
            {
                FillCells(this.executionData.GetSetupInfo());
            }
            
            logger.Debug("Report Start");
            this.executionData.WriteReport(this);
            logger.Debug("Report Complete");

            if (pageInfo.Report.IncludeSetupInfo == "Bottom")
            {
                FillCells(this.executionData.GetSetupInfo());
            }

            FillCells(this.executionData.GetPageFooter(1, true)); // Excel always exports only the 1st page footer
            this.executionData.SetNumPages(1);

            return true;
        }

        public void Process(ExecuteCellCollection cells, Section section)
        {
            FillCells(cells);
        }

        public void Process(ExecuteCellCollection cells)
        {
            FillCells(cells);
        }

        public static string GetValidWorksheetName(string desiredName)
        {
            int maxLength = 31;                            
            Regex isSpecialChar = new Regex("[\\\\\\/\\*\\[\\]\\:\\?]");  // \ / * [ ] : ? 
            string newSheetName = desiredName;

            if (desiredName.Length > maxLength)
            {
                newSheetName = desiredName.Substring(0, maxLength);            
            }

            newSheetName = isSpecialChar.Replace(newSheetName," ");

            return newSheetName;
        }

        private string GetNewSheetName(string desiredSheetName)
        {
            desiredSheetName = GetValidWorksheetName(desiredSheetName);

            string retval;
            string lwcsn = desiredSheetName.ToLower(); // since they are case insensitive
            Dictionary<string, int> workSheetNameCounts = exportPackage.WorksheetNameCounts;

            if (workSheetNameCounts.ContainsKey(lwcsn)) // Denali - use "contains key" vs. "ContainsValue()" for correct case insensitive
            {
                // The name is shortened so that it fits the 31 characters with its suffix.
                string suffix = string.Format(" ({0})", ++workSheetNameCounts[lwcsn]);
                retval = desiredSheetName.Substring(0, Math.Min(desiredSheetName.Length, 31 - suffix.Length)) + suffix;
                workSheetNameCounts.Add(retval.ToLower(), 1); // this could probably stand to be optimized
            }
            else
            {
                if (string.IsNullOrEmpty(desiredSheetName))
                {
                    desiredSheetName = string.Format("Sheet {0}", exportPackage.WorksheetNum);
                }

                retval = desiredSheetName;
                workSheetNameCounts.Add(desiredSheetName.ToLower(), 1);
            }

            return retval;
        }

        private void AddWorksheet(string worksheetName = null)
        {
            bool deletePrevSheet = false;
            int prevSheetIndex = 0;

            if (exportPackage.WorksheetNum > 0 && exportPackage.RowNum <= 1)
            {
                // Remove the last sheet if it's empty to avoid adding blank sheets to the export.
                // New worksheets add one row when they're created so we don't need to account for BufferEnabled here.
                prevSheetIndex = exportPackage.WorksheetNum - 1;

                if (exportPackage.Workbook.Worksheets[prevSheetIndex].Rows.Length == 0)
                {
                    deletePrevSheet = true;
                }
            }

            exportPackage.WorksheetNum++;
            exportPackage.Worksheet = exportPackage.WorksheetNum == 1 ?
                                                             exportPackage.Workbook.Worksheets[0] :
                                                             exportPackage.Workbook.Worksheets.Create();
           
            //Bug [ID:67538815] Excel is truncating the suppress text, we are setting the export Excel sheet name to the report name :26598
            // This is now a shared functionality in report setup B2131
            if (!string.IsNullOrWhiteSpace(worksheetName))
            {
                exportPackage.Worksheet.Name = GetNewSheetName(worksheetName);
            }

            else
            {
                exportPackage.Worksheet.Name = GetNewSheetName(pageInfo.Report.BaseName);

            }
 
            exportPackage.Worksheet.PageSetup.Orientation = (pageInfo.Report.PageOrientation.ToLower() == "landscape") ? ExcelPageOrientation.Landscape : ExcelPageOrientation.Portrait;
            exportPackage.Worksheet.Range[pageInfo.Report.ExcelFreezeRows, pageInfo.Report.ExcelFreezeColumns].FreezePanes(); 
            exportPackage.Worksheet.IsGridLinesVisible = pageInfo.Report.ExcelShowGridLines;

            switch (pageInfo.Report.PageSize)
            {
                case "Letter":
                    exportPackage.Worksheet.PageSetup.PaperSize = ExcelPaperSize.PaperLetter;
                    break;
                case "Legal":
                    exportPackage.Worksheet.PageSetup.PaperSize = ExcelPaperSize.PaperLegal;
                    break;
                case "A4":
                    exportPackage.Worksheet.PageSetup.PaperSize = ExcelPaperSize.PaperA4;
                    break;
                case "A5":
                    exportPackage.Worksheet.PageSetup.PaperSize = ExcelPaperSize.PaperA5;
                    break;
                case "B5":
                    exportPackage.Worksheet.PageSetup.PaperSize = ExcelPaperSize.PaperB5;
                    break;
                case "Tabloid":
                    exportPackage.Worksheet.PageSetup.PaperSize = ExcelPaperSize.PaperTabloid;
                    break;
            }

            if (pageInfo.Report.FitToPageWidth)
            {
                exportPackage.Worksheet.PageSetup.FitToPagesWide = 1;
                exportPackage.Worksheet.PageSetup.FitToPagesTall = 0;
            }

            for (int col = 0; col < executionData.ExportColumnWidths.Count; col++)
            {
                exportPackage.Worksheet.SetColumnWidthInPixels(col + 1, executionData.ExportColumnWidths[col].AdjustedWidth);
            }

            exportPackage.RowNum = 0;
            cellSpanList.Clear();

            if (deletePrevSheet)
            {
                exportPackage.Workbook.Worksheets[prevSheetIndex].Remove();
                exportPackage.WorksheetNum--;
            }
        }

        protected void FillCells(ExecuteCellCollection dataCells)
        {
            if (dataCells.RowCnt == 0) return;

            int rowCnt = dataCells.RowCnt;
            int colCnt = dataCells.ColCnt;

            if (exportPackage.RowNum + rowCnt > worksheetRowLimit)
            {
                AddWorksheet();
            }

            List<WidgetCell> widgetCells = new List<WidgetCell>();
            int cellHeight;

            for (int row = 0; row < rowCnt; row++)
            {
                exportPackage.RowNum++; // Denali - Increment the row number here inside loop to avoid column headers dissapearance
                bool isEmptyRow = true;
                bool isCustomScaleImage = false;
                bool isRowSpanning = false;
                cellHeight = dataCells.GetCell(row, 0).RowHeight;

                // The following check for image cells is due to Excel setting the row height based on the cell
                // containing the image. If multiple cells contain images, the row height may not fit all of them.
                for (int col = 0; col < colCnt; col++)
                {
                    if (!hiddenCellArray[col])
                    {
                        Cell dataCell = dataCells.GetCell(row, col);

                        if (dataCell.WorksheetBreakFlag)
                        {
                            AddWorksheet(dataCells.GroupBreakValue);
                            exportPackage.RowNum++;
                        }

                        if (dataCell.IsExecutionImageType &&   // For scaled to FitToCell, GetImage(This case charts & Visual maps) returns the rendered scale values already
                            (dataCell.WidgetId == -1 ||
                             !pageInfo.Report.Widgets.GetById(dataCell.WidgetId).FitToCell))
                        {
                            isCustomScaleImage = true;
                            break;
                            
                        }
                        if (dataCell.RowSpan > 1)
                        {
                            isRowSpanning = true;
                        }
                        if (dataCell.Text != "")
                        {
                            isEmptyRow = false;
                        }
                    }
                }

                bool useHeightCalulation = (cellHeight == -1) && (isCustomScaleImage | isRowSpanning | isEmptyRow);
                int localCol = -1; // Denali - Increment the column number here inside loop to avoid column heights are not dissapearing

                for (int col = 0; col < colCnt; col++)
                {
                    localCol++;
                    Cell dataCell = dataCells.GetCell(row, col);

                    if (!InCellSpanList(dataCell))
                    {
                        int cellImageHeight = 0;
                        IRange curCell;
                        string numberFormat = "General";

                        if (dataCell.RowSpan > 1 || dataCell.ColSpan > 1)
                        {
                            curCell = exportPackage.Worksheet.Range[exportPackage.RowNum, localCol + 1, exportPackage.RowNum + dataCell.RowSpan - 1,
                                                              localCol + dataCell.ColSpan];
                            curCell.Merge();
                            AddToCellSpanList(dataCell);
                        }
                        else
                        {
                            curCell = exportPackage.Worksheet.Range[exportPackage.RowNum, localCol + 1];
                        }

                        Widget widget;

                        // If the image is embedded from another report.
                        if (dataCell.IsExecutionImageType && dataCell.WidgetId == -1)
                        {
                            try
                            {
                                Image image = dataCell.GetExecutionImage();
                                cellImageHeight = image.Height + 1;
                                cellImages.Add(new CellImage(curCell, image, cellHeight));
                            }
                            catch
                            {
                                dataCell.Text = "Error loading embedded image; cell coordinate: " + dataCell.Row + "," + dataCell.Col;
                                dataCell.Type = CellType.Text;
                                cellImageHeight = 0;
                            }
                        }
                        else if (dataCell.WidgetId != -1)
                        {
                            // We have to make sure we have the number before rendering the widget but we need to set
                            // the cell height after the widget is rendered.
                            widgetCells.Add(new WidgetCell { ExecutionCell = dataCell, IRangeCell = curCell });
                        }

                        widget = pageInfo.Report.Widgets.GetById(dataCell.WidgetId);

                        if (dataCell.Type == CellType.Text ||
                            dataCell.Type == CellType.Hyperlink ||
                            dataCell.Type == CellType.ExcelFormula)
                        {
                            // Excel will throw exceptions if the text starts with a single quote, so prefix it with an
                            // extra single quote to handle.
                            if (dataCell.Text.StartsWith("'"))
                            {
                                dataCell.Text = "'" + dataCell.Text;
                            }

                            numberFormat = SetCellValue(curCell, dataCell, dataCells);

                            if (useHeightCalulation)                                
                            {
                                dataCell.CalculateHeight(executionData.ExportColumnWidths, true);
                                cellImageHeight = dataCell.RenderedHeight;
                            }                           
                        }
                        else if (dataCell.Type == CellType.Widget && !widget.FitToCell)
                        {
                            cellImageHeight = widget.Height;
                        }

                        if (useHeightCalulation && cellImageHeight > cellHeight)
                        {
                            cellHeight = cellImageHeight;
                        }

                        if (!pageInfo.Report.SuppressFormatting)
                        {
                            SetCellFormat(curCell, dataCell, numberFormat);
                        }
                    }
                }

                // Set the height for the last cell in range.
                if (cellHeight != -1)
                {
                    exportPackage.Worksheet.SetRowHeightInPixels(exportPackage.RowNum, Math.Min(cellHeight, MaxRowHeight));
                }
                else
                {
                    exportPackage.Worksheet.AutofitRow(exportPackage.RowNum);

                    if (exportPackage.RowNum > 0 && exportPackage.RowNum % 1000 == 0)
                    {
                        logger.Warn("Autofitting a large number of rows: " + exportPackage.RowNum + " this can effect performance");
                    }
                }
            }

            // We're rendering widgets after the bulk of the data is finished since the export package can't go backwards
            // and our widget rows might still be 0. Should optimize these at some point to avoid extra overhead.
            RenderWidgets(widgetCells, dataCells);
            SetCellImages();
        }

        /// <summary>
        /// Render widgets into an image for Excel and allow it to be added.
        /// </summary>
        /// <param name="widgetCells">A list of widget cells.</param>
        /// <param name="dataCells"></param>
        private void RenderWidgets(List<WidgetCell> widgetCells, ExecuteCellCollection dataCells)
        {
            foreach (WidgetCell widgetCell in widgetCells)
            {
                Cell dataCell = widgetCell.ExecutionCell;
                Cell firstCell = dataCells.GetCell(dataCell.Row, 0);
                IRange cell = widgetCell.IRangeCell;
                Widget widget = pageInfo.Report.Widgets.GetById(dataCell.WidgetId);

                if (dataCell.WidgetExecutionData == null)
                {
                    // Replace the widget with an error message stating the error.
                    dataCell.Type = CellType.Text;
                    dataCell.Text = dataCell.WidgetExecutionDataErrorText;
                    SetTextValue(cell, dataCell, dataCells);
                    widget.ClearData();
                    continue;
                }

                widget.LoadExecutionData(dataCell.WidgetExecutionData);

                if (widget.FitToCell)
                {
                    // Scale the height/width of the given cell.
                    widget.Height = (dataCell.RowSpan > 1) ? GetCellHeight(cell) :
                                                             Utilities.PointsToPixels((int)cell.RowHeight);
                    widget.Width = dataCell.CalculateWidth();
                }

                // If the cell doesn't have a given height we give it a minimum height so that the widget does not
                // appear too small when inside the Excel cell.
                // Only do this if the widget's height is below the minimum.
                if (widget.FitToCell && firstCell.RowHeight == -1 && widget.Height < Widget.MinAutoHeight)
                {
                    widget.Height = Widget.MinAutoHeight;
                    cell.RowHeight = Utilities.PixelsToPoints(Widget.MinAutoHeight);
                }

                Bitmap widgetImage = widget.GetImage(dataCell, true, ZoomFactor);
                int cellHeight = GetCellHeight(cell);
                Image originalImage;

                // If we need to scale the image down, create a clone of the image that's cropped to fit.
                // The image will be distorted unless we maintain the image aspect ratio in widget.GetImage().
                if (widgetImage != null && !widget.FitToCell && cellHeight != -1)
                {
                    Bitmap scaledImage = new Bitmap(widgetImage, widget.Width, widget.Height);

                    int cropWidth = widget.Width;
                    int cropHeight = cellHeight;

                    if (cropWidth > scaledImage.Width)
                    {
                        cropWidth = scaledImage.Width;
                    }

                    if (cropHeight > scaledImage.Height)
                    {
                        cropHeight = scaledImage.Height;
                    }

                    widgetImage = scaledImage.Clone(new Rectangle(0, 0, cropWidth, cropHeight), scaledImage.PixelFormat);
                }

                widget.ClearData();

                if (widgetImage == null)
                {
                    // Replace the widget with an error message stating the error.
                    dataCell.Type = CellType.Text;
                    dataCell.Text = widget.WidgetRenderErrorText;
                    SetTextValue(cell, dataCell, dataCells);
                }
                else
                {
                    originalImage = widgetImage;

                    // Add the widget to the queue to be inserted later.
                    cellImages.Add(new CellImage(cell, originalImage, dataCells.GetCell(dataCell.Row, 0).RowHeight));
                }
            }
        }

        /// <summary>
        /// Iterate through the cell images and insert them into the report.
        /// </summary>
        private void SetCellImages()
        {
            foreach (CellImage cellImage in cellImages)
            {
                MemoryStream memStream = new MemoryStream();
                cellImage.Image.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                Syncfusion.Drawing.Image image = Syncfusion.Drawing.Image.FromStream(memStream);
                IPictureShape pictureShape = exportPackage.Worksheet.Pictures.AddPicture(cellImage.Cell.Row, cellImage.Cell.Column,
                                                                                image, ExcelImageFormat.Original);
                int targetCellWidth = GetCellWidth(cellImage.Cell) - 1;
                int targetCellHeight = GetCellHeight(cellImage.Cell) - 1;
                int alignedValue;

                if (pictureShape.Width > targetCellWidth)
                {
                    double scaleValue = targetCellWidth / (double)pictureShape.Width;
                    pictureShape.Width = targetCellWidth;
                    pictureShape.Height = (int)Math.Round(pictureShape.Height * scaleValue);
                }

                // If cellHeight is -1 it means the cell is set to AutoFit() and it won't be at the maximum height until
                // the cell is rendered in Excel.
                if (targetCellHeight == -1)
                {
                    targetCellHeight = pictureShape.Height;
                }

                if (pictureShape.Height > targetCellHeight)
                {
                    double scaleValue = targetCellHeight / (double)pictureShape.Height;
                    pictureShape.Height = targetCellHeight;
                    pictureShape.Width = (int)Math.Round(pictureShape.Width * scaleValue);
                }

                switch (cellImage.Cell.CellStyle.HorizontalAlignment)
                {
                    case ExcelHAlign.HAlignGeneral: // Default for numbers; left for string
                    case ExcelHAlign.HAlignLeft:
                        pictureShape.Left += 1;
                        break;

                    case ExcelHAlign.HAlignCenter:
                    case ExcelHAlign.HAlignJustify:
                        alignedValue = pictureShape.Left + (targetCellWidth - pictureShape.Width) / 2;
                        pictureShape.Left = (alignedValue > pictureShape.Left)
                                                ? alignedValue
                                                : pictureShape.Left + 1; // Increment by 1 to clear cell borders
                        break;

                    case ExcelHAlign.HAlignRight:
                        alignedValue = pictureShape.Left + targetCellWidth - pictureShape.Width;
                        pictureShape.Left = (alignedValue > pictureShape.Left)
                                                ? alignedValue
                                                : pictureShape.Left + 1; // Increment by 1 to clear cell borders
                        break;

                    default:
                        pictureShape.Left += 1;
                        break;
                }

                switch (cellImage.Cell.CellStyle.VerticalAlignment)
                {
                    case ExcelVAlign.VAlignTop:
                        pictureShape.Top += 1;
                        break;

                    case ExcelVAlign.VAlignCenter:
                        alignedValue = pictureShape.Top + (targetCellHeight - pictureShape.Height) / 2;
                        pictureShape.Top = (alignedValue > pictureShape.Top)
                                            ? alignedValue
                                            : pictureShape.Top + 1;
                        break;

                    case ExcelVAlign.VAlignBottom:
                        alignedValue = pictureShape.Top + targetCellHeight - pictureShape.Height;
                        pictureShape.Top = (alignedValue > pictureShape.Top) ? 
                                                alignedValue : 
                                                pictureShape.Top + 1; // Increment by 1 to clear cell borders..
                        break;
                    default:
                        pictureShape.Top += 1; // Increment by 1 to clear cell borders
                        break;
                }
            }
            cellImages.Clear();
        }

        /// <summary>
        /// Get the width of an Excel cell or combined cell range.
        /// </summary>
        /// <param name="cell"></param>
        /// <returns>The width of the Excel cell.</returns>
        private int GetCellWidth(IRange cell)
        {
            return cell.Columns.Sum(c => exportPackage.Worksheet.GetColumnWidthInPixels(c.Column));
        }

        /// <summary>
        /// Get the height of an Excel cell or combined cell range.
        /// </summary>
        /// <param name="cell"></param>
        /// <returns>The height of the Excel cell.</returns>
        private int GetCellHeight(IRange cell)
        {
            int totalHeight = cell.Rows.Sum(r => exportPackage.Worksheet.GetRowHeightInPixels(r.Row));
            totalHeight -= (cell.Rows.Length - 1) * 3;

            return totalHeight;
        }

        /// <summary>
        /// Set the cell data as the appropriate value type.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="dataCell"></param>
        /// <param name="dataCells"></param>
        /// <returns>A value representing the cell's numeric format.</returns>
        private string SetCellValue(IRange cell, Cell dataCell, ExecuteCellCollection dataCells)
        {
            string numberFormat = "General";

            if (dataCell.Type == CellType.Hyperlink)
            {
                //This case apart - treat them first since excel 2000 to 2003 treat 65530 length & actual limit is 65536...
                SetTextValue(cell, dataCell, dataCells);
                return numberFormat;
            }

            if (dataCell.RichText.IndexOf("!nl!") != -1)
            {
                dataCell.Text = dataCell.RichText.Replace("!nl!", "\n");
                SetTextValue(cell, dataCell, dataCells);
                cell.CellStyle.WrapText = true;
                return numberFormat;
            }

            switch (dataCell.Format.Type)
            {
                case "General":
                    if (dataCell.ExecuteReportCell == null)
                    {
                        // It's either a widget or an embedded image.
                        SetTextValue(cell, dataCell, dataCells);
                        return numberFormat;
                    }

                    switch (dataCell.ExecuteReportCell.ExecFormatDataType)
                    {
                        case Constants.DataType.Date:
                            numberFormat = SetDateTimeValue(cell, dataCell, generalDateFormat);
                            break;
                        case Constants.DataType.DateTime:
                            numberFormat = SetDateTimeValue(cell, dataCell, generalDateTimeFormat);
                            break;
                        case Constants.DataType.Time:
                            numberFormat = SetDateTimeValue(cell, dataCell, generalTimeFormat);
                            break;
                        case Constants.DataType.Integer:
                            numberFormat = SetNumberValue(cell, dataCell, generalIntegerFormat);
                            break;
                        case Constants.DataType.Float:
                        case Constants.DataType.Double:
                        case Constants.DataType.Money:
                            numberFormat = SetNumberValue(cell, dataCell, generalDecimalFormat);
                            break;
                        default:
                            // Check for formatted numbers
                            string newRichText;
                            if (CellFormat.GetFormattedGeneralNumber(pageInfo, dataCell.RichText, out newRichText))
                            {
                                numberFormat = SetNumberValue(cell, dataCell, generalDecimalFormat);
                            }
                            else if (CellFormat.GetFormattedGeneralDateTime(pageInfo, dataCell.RichText, out newRichText))
                            {
                                if (pageInfo.SetupData.General.DateTimeTreatedAs == wrDateTimeTreatedAs.DateTime)
                                {
                                    numberFormat = SetDateTimeValue(cell, dataCell, generalDateTimeFormat);
                                }
                                else
                                {
                                    numberFormat = SetDateTimeValue(cell, dataCell, generalDateFormat);
                                }
                            }
                            else
                            {
                                SetTextValue(cell, dataCell, dataCells);
                            }
                            break;
                    }
                    break;

                case "Number":
                    numberFormat = SetNumberValue(cell, dataCell, dataCell.Format);
                    break;

                case "Date":
                    numberFormat = SetDateTimeValue(cell, dataCell, dataCell.Format);
                    break;

                case "Text":
                    SetTextValue(cell, dataCell, dataCells);
                    break;

                default:
                    break;
            }

            return numberFormat;
        }

        private string SetNumberValue(IRange cell, Cell dataCell, CellFormat format)
        {
            double value;

            if (double.TryParse(dataCell.Text, out value))
            {
                exportPackage.Worksheet.SetNumber(cell.Row, cell.Column, value * (format.UsePercentSign ? .01 : 1.0));
            }
            else
            {
                // Just in case the class got a different data type assigned to it (rare but could happen) - treat it as text
                SetTextValue(cell, dataCell);
            }

            return format.GetExcelFormatString(dataCell);
        }

        private string SetDateTimeValue(IRange cell, Cell dataCell, CellFormat format)
        {
            DateTime value;

            if (DateTime.TryParse(dataCell.Text, out value) && value > new DateTime(100,1,1)) // 100/1/1 is the minim date allowed in excel
            {
                try
                {
                    cell.DateTime = value;
                }
                catch (Exception) // just in case
                {
                    SetTextValue(cell, dataCell);
                }
            }
            else
            {
                // assume text
                SetTextValue(cell, dataCell);
            }

            return format.GetExcelFormatString(dataCell);
        }

        private void SetTextValue(IRange cell, Cell dataCell, ExecuteCellCollection dataCells = null)
        {
            if (String.IsNullOrEmpty(dataCell.RichText) && (!dataCell.IsHyperlink || (dataCell.IsHyperlink && ((UdfHyperlinkData)dataCell.ExecuteFormulaData).imageData == null))) return;

            IRange currCell = exportPackage.Worksheet.Range[cell.Row, cell.Column];

            if (dataCell.Type == CellType.Hyperlink)
            {
                UdfHyperlinkData hyperlinkData = (UdfHyperlinkData)dataCell.ExecuteFormulaData;
                IHyperLink hyperlink = exportPackage.Worksheet.HyperLinks.Add(currCell);
                hyperlink.Type = ExcelHyperLinkType.Url;
                hyperlink.Address = hyperlinkData.Url;
                // hyperlinks can give a TextToDisplay that excel can't handle...
                if (hyperlinkData.DisplayText.Length > 32000)
                {
                    hyperlink.TextToDisplay = Utilities.RemoveExcelAttacks(hyperlinkData.DisplayText.Substring(0, 31997) + "...");
                }
                else
                {                    
                    hyperlink.TextToDisplay = Utilities.RemoveExcelAttacks(hyperlinkData.DisplayText); 
                }
                return;
            }  

            if (dataCell.Type == CellType.ExcelFormula)
            {
                UdfExcelFormula excelFormula = (UdfExcelFormula)dataCell.ExecuteFormulaData;
                SetCellText(currCell, excelFormula.FormulaText); // Have to set it to the raw text first or the call to set the formula is ignored.
                currCell.Formula = Utilities.RemoveExcelAttacks(excelFormula.FormulaText);
                return;
            }

            if (dataCell.Text.Length > 32000) // Excel cells have a limit of 32K characters
            {
                SetCellText(currCell, dataCell.Text.Substring(0, 31997)+ "...");
            }
            else
            {
                SetCellText(currCell, dataCell.Text);
            }

            if (pageInfo.SetupData.General.CustomCode.ToLower() == "brasafen")
            {
                SetCellFormula(currCell);
            }
        }

        /// <summary>
        /// Just sets the text in a cell, but no other formatting.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="cellText"></param>
        private void SetCellText(IRange cell, string cellText)
        {
            cell.Text = Utilities.RemoveExcelAttacks(cellText);
        }

        /// <summary>
        /// Set the cell as an Excel formula if requested.
        /// 
        /// This is a special option.
        /// </summary>
        /// <param name="cell"></param>
        private void SetCellFormula(IRange cell)
        {
            if (cell.Text.StartsWith("''=") && cell.Text.Length > "''=".Length)
            {
                try
                {
                    cell.Formula = Utilities.RemoveExcelAttacks(cell.Text.Substring("''=".Length - 1)); //Friendly Message saying this section is already in Excel Format
                }
                catch (Exception)
                {
                    // nothing to do, put it down as text instead.
                }
            }
        }

        private void SetCellFormat(IRange cell, Cell dataCell, string numberFormat)
        {
            if (dataCell.ExecuteReportCell != null)
            {
                if (dataCell.ExecuteReportCell.ExecuteCommonStyleIdx < 0)
                {
                    dataCell.ExecuteReportCell.ExecuteCommonStyleIdx = CreateNamedStyle(dataCell, numberFormat);
                    cell.CellStyleName = GetStyleName(dataCell.ExecuteReportCell.ExecuteCommonStyleIdx);
                }
                else
                {
                    int styleIdx = dataCell.ExecuteReportCell.ExecuteCommonStyleIdx;
                    string styleName = GetStyleName(styleIdx);
                    cell.CellStyleName = styleName;

                    StyleImpl style = (exportPackage.Workbook.Styles[styleName]) as StyleImpl;

                    (cell.CellStyle as IOptimizedUpdate).BeginUpdate();

                    Cell execCell = ((StyleInfo)exportPackage.StylesDict[styleIdx]).Cell;

                    if (execCell.ForegroundColor != dataCell.ForegroundColor)
                    {
                        Color foreColor = (dataCell.ForegroundColor == Constants.NoColor) ? Color.Black : dataCell.ForegroundColor;
                        cell.CellStyle.Font.RGBColor = Syncfusion.Drawing.Color.FromArgb(foreColor.ToArgb());
                    }
                
                    if (execCell.BackgroundColor != dataCell.BackgroundColor)
                    {
                        if (dataCell.BackgroundColor == Constants.NoColor)
                        {
                            cell.CellStyle.FillPattern = ExcelPattern.None;
                        }
                        else
                        {
                            cell.CellStyle.Color = Syncfusion.Drawing.Color.FromArgb(dataCell.BackgroundColor.ToArgb());
                        }
                    }

                    if (execCell.Style.Size != dataCell.Style.Size)
                    {
                        cell.CellStyle.Font.FontName = dataCell.Style.Name;
                        cell.CellStyle.Font.Size = dataCell.Style.Size;
                    }

                    if (execCell.Style.Bold != dataCell.Style.Bold)
                    {
                        cell.CellStyle.Font.Bold = dataCell.Style.Bold;
                    }

                    if (execCell.Style.Italic != dataCell.Style.Italic)
                    {
                        cell.CellStyle.Font.Italic = dataCell.Style.Italic;
                    }

                    if (execCell.Style.Underline != dataCell.Style.Underline)
                    {
                        cell.CellStyle.Font.Underline = dataCell.Style.ExcelUnderlineStyle;
                    }

                    if (execCell.Style.HorizontalAlign != dataCell.Style.HorizontalAlign)
                    {
                        cell.CellStyle.HorizontalAlignment = GetHorizontalAlign(dataCell.Style.HorizontalAlign);
                    }

                    if (execCell.Style.VerticalAlign != dataCell.Style.VerticalAlign)
                    {
                        cell.CellStyle.VerticalAlignment = GetVerticalAlign(dataCell.Style.VerticalAlign);
                    }

                    if (style.NumberFormat != numberFormat)
                    {
                        cell.NumberFormat = numberFormat;
                    }

                    (cell.CellStyle as IOptimizedUpdate).EndUpdate();
                }

                if (dataCell.Type != CellType.Hyperlink && !String.IsNullOrEmpty(dataCell.RichText) && dataCell.Text != dataCell.RichText)
                {
                    int index = 0;
                    IRange currCell = exportPackage.Worksheet.Range[cell.Row, cell.Column];
                    IRichTextString richTextString = currCell.RichText;
                    List<FormattingChunk> phrase = BaseExporter.GetStyledPhrase(dataCell.RichText);
                    if (phrase != null)
                    {
                        foreach (FormattingChunk chunk in phrase)
                        {
                            IFont TextFont = exportPackage.Workbook.CreateFont();
                            TextFont.RGBColor = Syncfusion.Drawing.Color.FromArgb(dataCell.ForegroundColor.ToArgb());
                            TextFont.FontName = dataCell.Style.Name;
                            TextFont.Size = dataCell.Style.Size;
                            TextFont.Bold = dataCell.Style.Bold;
                            TextFont.Italic = dataCell.Style.Italic;
                            TextFont.Underline = dataCell.Style.ExcelUnderlineStyle;

                            if (chunk.Style.HasFlag(FormattingChunk.FormattingStyle.Bold))
                            {
                                TextFont.Bold = true;
                            }

                            if (chunk.Style.HasFlag(FormattingChunk.FormattingStyle.Italic))
                            {
                                TextFont.Italic = true;
                            }

                            if (chunk.Style.HasFlag(FormattingChunk.FormattingStyle.Underline))
                            {
                                TextFont.Underline = ExcelUnderline.Single;
                            }

                            if (index + chunk.Value.Length > 32764)
                            {
                                richTextString.SetFont(index, 32764, TextFont); //in SMP 2016, renderedText is greater than 32k and Excel tries to set the template rows.
                                break; // breaks out of the foreach loop after we truncate the weird text
                            }

                            richTextString.SetFont(index, index + chunk.Value.Length - 1, TextFont);
                            index += chunk.Value.Length;
                        }
                    }
                    else
                    {
                        if (dataCell.Text.Length > 32000) // Excel cells have a limit of 32K characters
                        {
                            SetCellText(currCell, dataCell.RichText.Substring(0, 31997) + "...");
                        }
                        else
                        {
                            SetCellText(currCell, dataCell.RichText);
                        }
                    }
                }
            }
        }

        private int CreateNamedStyle(Cell dataCell, string numberFormat)
        {
            string hashKey = CreateStyleHashKey(dataCell, numberFormat);

            if (exportPackage.StylesDict.Contains(hashKey))
            {
                return ((StyleInfo)((IDictionary)exportPackage.StylesDict)[hashKey]).Index;
            }

            int styleIdx = exportPackage.StylesDict.Count;
            string styleName = GetStyleName(styleIdx);

            StyleImpl normalStyle = exportPackage.Workbook.Styles["Normal"] as StyleImpl;
            StyleImpl style = new StyleImpl(exportPackage.Workbook as WorkbookImpl, styleName, normalStyle);
            style.BeginUpdate();
            style.NumberFormat = numberFormat;

            if (dataCell.BackgroundColor != Constants.NoColor)
            {
                style.Color = Syncfusion.Drawing.Color.FromArgb(dataCell.BackgroundColor.ToArgb());
            }

            if (dataCell.ForegroundColor != Constants.NoColor)
            {
                style.Font.RGBColor = Syncfusion.Drawing.Color.FromArgb(dataCell.ForegroundColor.ToArgb());
            }

            if (dataCell.Style.BorderTopWidth > 0)
            {
                SetBorderStyle(style, ExcelBordersIndex.EdgeTop, dataCell.Style.BorderTopWidth, dataCell.Style.BorderTopColor);
            }
            if (dataCell.Style.BorderBottomWidth > 0)
            {
                SetBorderStyle(style, ExcelBordersIndex.EdgeBottom, dataCell.Style.BorderBottomWidth, dataCell.Style.BorderBottomColor);
            }
            if (dataCell.Style.BorderLeftWidth > 0)
            {
                SetBorderStyle(style, ExcelBordersIndex.EdgeLeft, dataCell.Style.BorderLeftWidth, dataCell.Style.BorderLeftColor);
            }
            if (dataCell.Style.BorderRightWidth > 0)
            {
                SetBorderStyle(style, ExcelBordersIndex.EdgeRight, dataCell.Style.BorderRightWidth, dataCell.Style.BorderRightColor);
            }

            style.Font.FontName = dataCell.Style.Name;
            style.Font.Size = dataCell.Style.Size;
            style.Font.Bold = dataCell.Style.Bold;
            style.Font.Italic = dataCell.Style.Italic;
            style.Font.Underline = dataCell.Style.ExcelUnderlineStyle;

            style.HorizontalAlignment = GetHorizontalAlign(dataCell.Style.HorizontalAlign);
            style.VerticalAlignment = GetVerticalAlign(dataCell.Style.VerticalAlign);
            style.WrapText = dataCell.WrapTextFlag;
            style.EndUpdate();

            exportPackage.Workbook.Styles.Add(styleName, style);

            Cell cloneCell = new Cell(pageInfo);
            cloneCell.CloneCell(dataCell, true, false);
            exportPackage.StylesDict.Add(hashKey, 
                                new StyleInfo(styleIdx, cloneCell));

            return ((StyleInfo)((IDictionary)exportPackage.StylesDict)[hashKey]).Index;
        }

        public static string CreateStyleHashKey(Cell dataCell, string numberFormat)
        {
            StringBuilder sb = new StringBuilder(numberFormat);
            sb.Append(dataCell.BackgroundColor);
            sb.Append(dataCell.ForegroundColor);
            sb.Append(GetLineStyle(dataCell.Style.BorderTopWidth));
            sb.Append(Utilities.GetColorFromName(dataCell.Style.BorderTopColor, true));
            sb.Append(GetLineStyle(dataCell.Style.BorderBottomWidth));
            sb.Append(Utilities.GetColorFromName(dataCell.Style.BorderBottomColor, true));
            sb.Append(GetLineStyle(dataCell.Style.BorderLeftWidth));
            sb.Append(Utilities.GetColorFromName(dataCell.Style.BorderLeftColor, true));
            sb.Append(GetLineStyle(dataCell.Style.BorderRightWidth));
            sb.Append(Utilities.GetColorFromName(dataCell.Style.BorderRightColor, true));
            sb.Append(dataCell.Style.Name);
            sb.Append(dataCell.Style.Size);
            sb.Append(dataCell.Style.Bold);
            sb.Append(dataCell.Style.Italic);
            sb.Append(dataCell.Style.ExcelUnderlineStyle);
            sb.Append(dataCell.Style.HorizontalAlign);
            sb.Append(dataCell.Style.VerticalAlign);
            sb.Append(dataCell.WrapTextFlag);

            return sb.ToString();
        }

        /// <summary>
        /// Get the style name as associated in the workbook style dictionary.
        /// </summary>
        /// <param name="styleIdx">The style index.</param>
        /// <returns>Style's dictionary name.</returns>
        private string GetStyleName(int styleIdx)
        {
            return string.Format("wr_{0}", styleIdx);
        }

        private void SetBorderStyle(IStyle style, ExcelBordersIndex edge, int width, string colorStr)
        {
            ExcelLineStyle lineStyle = GetLineStyle(width);
            Color color = Utilities.GetColorFromName(colorStr, true);
            style.Borders[edge].LineStyle = lineStyle;
            style.Borders[edge].ColorRGB = Syncfusion.Drawing.Color.FromArgb(color.ToArgb());
        }

        private ExcelHAlign GetHorizontalAlign(wrHorizontalAlign hAlign)
        {
            switch (hAlign)
            {
                case wrHorizontalAlign.Left:
                    return ExcelHAlign.HAlignLeft;
                case wrHorizontalAlign.Center:
                    return ExcelHAlign.HAlignCenter;
                case wrHorizontalAlign.Right:
                    return ExcelHAlign.HAlignRight;
                case wrHorizontalAlign.Justify: 
                    return ExcelHAlign.HAlignJustify;
                default:
                    return ExcelHAlign.HAlignLeft;
            }
        }

        private ExcelVAlign GetVerticalAlign(wrVerticalAlign vAlign)
        {
            switch (vAlign)
            {
                case wrVerticalAlign.Top:
                    return ExcelVAlign.VAlignTop;
                case wrVerticalAlign.Middle:
                    return ExcelVAlign.VAlignCenter;
                case wrVerticalAlign.Bottom:
                    return ExcelVAlign.VAlignBottom;
                default:
                    return ExcelVAlign.VAlignCenter;
            }
        }

        private static ExcelLineStyle GetLineStyle(int width)
        {
            if (width > 2)
            {
                return ExcelLineStyle.Thick;
            }
            else if (width > 1)
            {
                return ExcelLineStyle.Medium;
            }
            else
            {
                return ExcelLineStyle.Thin;
            }
        }

        private int GetLineWidth(ExcelLineStyle lineStyle)
        {
            switch (lineStyle)
            {
                case ExcelLineStyle.Thick:
                    return 3;
                case ExcelLineStyle.Medium:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Add the dataCell to the cell span list. (0,0) is NOT added.
        /// </summary>
        /// <param name="dataCell">The cell whose span should be added to cellSpanList.</param>
        private void AddToCellSpanList(Cell dataCell)
        {
            for (int rowSpan = 0; rowSpan < dataCell.RowSpan; rowSpan++)
            {
                for (int colSpan = 0; colSpan < dataCell.ColSpan; colSpan++)
                {
                    if (rowSpan != 0 || colSpan != 0)
                    {
                        CellPos cellPos = new CellPos(dataCell.Row + rowSpan, dataCell.Col + colSpan);
                        cellSpanList.Add(cellPos);
                    }
                }
            }
        }

        /// <summary>
        /// Remove the cell from the rowSpanList and return true; false if it's not in the list.
        /// </summary>
        /// <param name="dataCell"></param>
        /// <returns>True if the cell is in the cellSpanList, false otherwise.</returns>
        private bool InCellSpanList(Cell dataCell)
        {
            foreach (CellPos cellPos in cellSpanList)
            {
                if (cellPos.Row == dataCell.Row && cellPos.Col == dataCell.Col)
                {
                    cellSpanList.Remove(cellPos);
                    return true;
                }
            }

            return false;
        }

        private class WidgetCell
        {
            public IRange IRangeCell;
            public Cell ExecutionCell;
        }
    }
}
