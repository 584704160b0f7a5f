/*
 * Merges executed report cells into a template's fields: a subclass opens the template and
 * supplies the field list, and this base class routes each cell's text into the mapped fields and
 * decides when a filled set is written out. Export stores the execution data and runs
 * ProcessExport. ProcessExport calls Initialize, which must call InitializeData, and then feeds
 * header, setup info, body and footer cells through FillCells; the body arrives through the
 * Process callbacks. AddPage calls RenderPage for the pages that are due and clears values, and
 * Finalize always runs last.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Export
{
    public abstract class BaseMerger : IExporter
    {
        public BaseMerger(PageInfo pageInfo)
        {
            this.pageInfo = pageInfo;
        }

        /// <summary>
        /// Finalize runs whether or not the export fails; it gets true only for exceptions other
        /// than WrUserMessage, so a user-message failure is finalized like a normal run. Either way
        /// the exception is rethrown unchanged.
        /// </summary>
        public void Export(BaseExportPackage package, ReportExecutionData executionData)
        {
            this.executionData = executionData;
            bool exceptionThrown = false;
            try
            {
                ProcessExport(package);
            }
            catch (WrUserMessage)
            {
                throw;
            }
            catch (System.Exception)
            {
                exceptionThrown = true;
                throw;
            }
            finally
            {
                Finalize(exceptionThrown);
            }
        }

        /// <summary>
        /// Must run inside a subclass's Initialize before any cell is filled, because it builds
        /// fieldDataArray and pageData, which FillCells and AddPage index.
        /// </summary>
        protected void InitializeData(ReportPdfMapCollection pdfMaps)
        {
            this.pdfMaps = pdfMaps;
            foreach (PdfMap pdfMap in this.pdfMaps)
            {
                PdfMap mapForField = pageInfo.Report.PdfMaps.GetItemByName(pdfMap.FieldBaseName);
                // Maps with an Index of zero or less take the cell binding and edit flag from the
                // report's map with the same base name; positive-index maps keep their own.
                if (mapForField != null && pdfMap.Index <= 0)
                {
                    pdfMap.CellId = mapForField.CellId;
                    pdfMap.AllowEdit = mapForField.AllowEdit;
                }
            }

            this.pdfMaps.SetRepeatData();
            // Runs before GetFieldData, so a subclass can parse its document here and use the
            // result when building field data.
            ParseDocument();

            for (int i = 0; i < this.pdfMaps.Count; ++i)
            {
                PdfMap pdfMap = this.pdfMaps[i];
                bool removePdfMap = pdfMap.IsOrphan;
                if (!removePdfMap)
                {
                    FieldData fieldData = GetFieldData(pdfMap);
                    if (fieldData != null)
                    {
                        this.fieldDataArray.Add(fieldData);
                    }
                    else
                    {
                        removePdfMap = true;
                    }
                }
                if (removePdfMap)
                {
                    this.pdfMaps.Remove(pdfMap);
                    // Removal shifts the next map into slot i, so i steps back to test that map
                    // instead of skipping it.
                    --i;
                }

            }

            // One PageData per template page; each FieldData.pageIdx must be below GetPageCount,
            // or the loop below throws IndexOutOfRangeException.
            this.pageData = new PageData[this.GetPageCount()];
            for (int i = 0; i < this.pageData.Length; ++i)
            {
                this.pageData[i] = new PageData();
            }

            foreach (FieldData fieldData in this.fieldDataArray)
            {
                pageData[fieldData.pageIdx].hasAnyFields = true;
                if (fieldData.pdfMap.HasRepeatFields)
                {
                    pageData[fieldData.pageIdx].hasRepeatFields = true;
                }
            }
        }

        /// <summary>
        /// The call order sets the order in which fields receive values: the page-1 header, top
        /// setup info, the body through WriteReport (which calls back into Process), bottom setup
        /// info, and then the page-1 footer.
        /// </summary>
        protected void ProcessExport(BaseExportPackage package)
        {
            Initialize(package);

            FillCells(this.executionData.GetPageHeader(1, true));
            // Exact, case-sensitive comparison; any value other than Top or Bottom leaves setup
            // info out.
            if (pageInfo.Report.IncludeSetupInfo == "Top")
            {
                FillCells(this.executionData.GetSetupInfo());
            }
            this.executionData.WriteReport(this);
            if (pageInfo.Report.IncludeSetupInfo == "Bottom")
            {
                FillCells(this.executionData.GetSetupInfo());
            }
            FillCells(this.executionData.GetPageFooter(1, true));
            this.executionData.SetNumPages(1);

            // Values still held after the last cell are written by one final flush.
            if (this.pdfMaps.IsAnyFieldsPopulated == true)
            {
                this.AddPage(-1);
            }
        }

        public void Process(ExecuteCellCollection cells, Reports.Section section)
        {
            this.FillCells(cells);
        }

        public void Process(ExecuteCellCollection cells)
        {
            this.FillCells(cells);
        }

        protected void FillCells(ExecuteCellCollection dataCells)
        {
            if (dataCells.RowCnt == 0)
            {
                return;
            }
            int numRows = dataCells.RowCnt;
            int numCols = dataCells.ColCnt;

            for (int rowIdx = 0; rowIdx < numRows; ++rowIdx)
            {
                for (int colIdx = 0; colIdx < numCols; ++colIdx)
                {
                    Cell dataCell = dataCells.GetCell(rowIdx, colIdx);
                    if (dataCell == null)
                    {
                        throw new Exception("FillCells: Data Cell is null: " + rowIdx + " " + colIdx);
                    }
                    // A forced page break flushes the current values before this cell's text is
                    // placed.
                    if (dataCell.PageBreakFlag == true)
                    {
                        this.AddPage(-1);
                    }
                    foreach (FieldData fieldData in this.fieldDataArray)
                    {
                        PdfMap pdfMap = fieldData.pdfMap;
                        if (pdfMap.IsMappedField && pdfMap.CellId == dataCell.Id)
                        {
                            // For a plain field, once every mapped field holds a value, the held
                            // set is flushed first. For example, with A and B filled, a new A
                            // value renders A and B, clears them, and then fills A again.
                            if (pdfMap.HasRepeatFields == false)
                            {                                
                                if (this.pdfMaps.IsAllMappedFieldsPopulated)
                                {
                                    this.AddPage(-1);
                                }
                            }
                            else
                            {
                                // A repeat field moves on to the next map in its repeat chain.
                                // When there is none, only its page is flushed and its repeat
                                // values are cleared, so the value goes into the field's own map.
                                PdfMap nextRepeatMap = pdfMap.NextRepeatMap;
                                if (nextRepeatMap != null)
                                {
                                    pdfMap = nextRepeatMap;
                                }
                                else
                                {
                                    this.AddPage(fieldData.pageIdx);
                                }
                            }

                            if (dataCell.IsEmbeddedImage == true)
                            {
                                pdfMap.FieldType = PdfMapDataType.Image;
                            }
                            pdfMap.ExecuteFormulaData = dataCell.ExecuteFormulaData;
                            PopulateField(pdfMap, fieldData.pageIdx, dataCell.Text);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// -1 flushes all pages and clears every value. A page index renders the earlier unrendered
        /// non-repeat pages and then that page, and clears only that page's repeat values; for
        /// example, 2 checks pages 0 and 1 and always renders page 2.
        /// </summary>
        protected void AddPage(int pageIdx)
        {
            if (pageIdx == -1)
            {
                for (int i = 0; i < this.pageData.Length; ++i)
                {
                    PageData pageData = this.pageData[i];
                    // A repeat page is rendered only if one of its fields got a value, so empty
                    // repeat pages are skipped.
                    if ((pageData.hasRepeatFields == false && pageData.isRendered == false) ||
                        (pageData.hasRepeatFields == true && this.pageData[i].isAnyFieldPopulated == true))
                    {
                        this.RenderPage(i);
                    }

                    pageData.isRendered = false;
                    pageData.isAnyFieldPopulated = false;
                }
                this.pdfMaps.ClearCellValues();
            }
            else
            {
                for (int i = 0; i < pageIdx; ++i)
                {
                    PageData pageData = this.pageData[i];
                    if (pageData.hasRepeatFields == false && pageData.isRendered == false)
                    {
                        this.RenderPage(i);
                    }
                }
                this.RenderPage(pageIdx);
                this.fieldDataArray.ClearPageRepeatValues(pageIdx);
            }
        }

        /// <summary>
        /// PopulateField overrides should end here, because the page flag set here decides whether
        /// AddPage(-1) renders a repeat page.
        /// </summary>
        protected void InitializeField(PdfMap pdfMap, int pageIdx, string value)
        {
            pdfMap.CellValue = value;
            this.pageData[pageIdx].isAnyFieldPopulated = true;
        }

        protected virtual void ParseDocument() { }

        protected abstract void PopulateField(PdfMap pdfMap, int pageIdx, string value);
        protected abstract void Initialize(BaseExportPackage package);
        protected abstract void Finalize(bool exceptionThrown);
        protected abstract FieldData GetFieldData(PdfMap pdfMap);
        protected abstract int GetPageCount();
        protected abstract void RenderPage(int pageIdx);

        protected PageInfo pageInfo;
        protected ReportExecutionData executionData;
        protected ReportPdfMapCollection pdfMaps;
        protected FieldDataCollection fieldDataArray = new FieldDataCollection();
        protected PageData[] pageData;
        protected bool pageRendered;
    }


}
