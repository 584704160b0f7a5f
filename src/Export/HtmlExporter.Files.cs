/*
 * Reads and writes the temporary files that an HTML export leaves for each execution. These are
 * the HTML download file, a page index file with one line per page, and a JSON meta file. GetHtml
 * fetches the files from cloud temp storage when needed. It then reads the index lines, each
 * holding a byte offset and length into the download file plus optional support file names, to cut
 * out a single page or a page range. GetDynamicFilters builds the sorted, de-duplicated filter
 * value lists that the meta file carries, and the small Get*Fn and Get*Name helpers derive each
 * file name from the execution.
 */
using QuaneVo.Api.CloudStorage;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Export
{
    public partial class HtmlExporter
    {
        /// <summary>
        /// Writes a meta file that holds only the dynamic filters, with every other meta field at
        /// its default, then copies it to cloud temp storage.
        /// </summary>
        public static void WriteNDQMetaFile(PageInfo pageInfo, Report report, ExecuteFilters executeFilters, HtmlExportPackage exportPackage)
        {
            HtmlExporter.MetaData meta = new HtmlExporter.MetaData();
            meta.DynamicFilters = HtmlExporter.GetDynamicFilters(report, executeFilters);
            meta.Render(exportPackage);

            CloudStorageBase.StoreTempFile(pageInfo, exportPackage.metaFn, CloudStoragePathType.None);
        }

        /// <summary>
        /// executeFilters and report.DynamicFilters are read with the same index i, so both must
        /// list the same filters in the same order, and the report list must be at least as long.
        /// </summary>
        public static DynamicFilters GetDynamicFilters(Report report, ExecuteFilters executeFilters)
        {
            DynamicFilters df = new DynamicFilters();

            for (int i = 0; i < executeFilters.Count; i++)
            {
                HtmlExporter.DynamicFilter dynamicFilter = new DynamicFilter(executeFilters[i].FilterId);
                dynamicFilter.SelectedValues = executeFilters[i].Values.ToArray();

                foreach (string displayText in executeFilters[i].DisplayTexts)
                {
                    string cssClass;
                    DynamicFilterValue dynamicFilterValue = new DynamicFilterValue() 
                                { RawText = displayText, Value = displayText, FormatType = executeFilters[i].FormatType };
                    // Text is set only through the filter's Format; without a Format it stays
                    // unset, while RawText and Value hold the display text.
                    if (report.DynamicFilters[i].Format != null)
                    {
                        report.DynamicFilters[i].Format.FormatText(null, displayText, out dynamicFilterValue.Text, out cssClass);
                    }
                    // BinarySearch uses DynamicFilterValue.CompareTo. A miss returns the bitwise
                    // complement of the insertion point, so ~ gives that index; for example, -3
                    // becomes 2. A hit returns a non-negative index, which ~ makes negative, so
                    // values stay sorted ascending and display texts that compare equal are kept
                    // only once.
                    int index = ~dynamicFilter.Values.BinarySearch(dynamicFilterValue);

                    if (index >= 0)
                    {
                        dynamicFilter.Values.Insert(index, dynamicFilterValue);
                    }
                }
                // Descending filters reverse the finished ascending list rather than sorting with
                // a reversed comparer.
                if (report.DynamicFilters[i].SortDirection == wrSortDirection.Descending)
                {
                    dynamicFilter.Values.Reverse();                    
                }
                df.Add(dynamicFilter);
            }
            return df;
        }

        /// <summary>
        /// Returns the whole download file after fetching it from cloud temp storage, with no page
        /// slicing.
        /// </summary>
        public static string GetHtml(PageInfo pageInfo, IExecution execution)
        {
            StreamReader sr = null;
            try
            {
                string dlFn = HtmlExporter.GetDownloadFn(execution);

                CloudStorageBase.RetrieveTempFile(pageInfo, dlFn, CloudStoragePathType.None, false);
                sr = File.OpenText(dlFn);

                return sr.ReadToEnd();
            }
            finally
            {
                if (sr != null) sr.Close();
            }
        }
        public static string GetHtml(PageInfo pageInfo, IExecution execution, List<string> supportFiles, int startPageNum, int endPageNum = -1)
        {
            if (startPageNum < 0) return null;
            if (endPageNum == -1) endPageNum = startPageNum;

            string dlFn = HtmlExporter.GetDownloadFn(execution);
            string pageFn = HtmlExporter.GetPageFn(execution);

            // Bypass for scheduler service.
            if (!PageInfo.IsSchedulerService)
            {
                CloudStorageBase.RetrieveTempFile(pageInfo, dlFn, CloudStoragePathType.None, false);
                CloudStorageBase.RetrieveTempFile(pageInfo, pageFn, CloudStoragePathType.None, false);
            }

            if (!File.Exists(dlFn) || !File.Exists(pageFn)) return null;
            // FileShare.ReadWrite lets pages be read while the exporter still has both files open
            // for writing.
            using (StreamReader srPage = new StreamReader(new FileStream(pageFn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string line = "";
                int i;
                for (i = 1; i <= startPageNum; i++)
                {
                    if ((line = srPage.ReadLine()) == null) return null;
                }

                StringBuilder sb = new StringBuilder();

                using (FileStream fsDl = new FileStream(dlFn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // i was left at startPageNum + 1, so this loop runs endPageNum - startPageNum
                    // + 1 times unless the index ends first; an empty line also stops it.
                    for (; i <= endPageNum + 1; i++)
                    {
                        if (string.IsNullOrWhiteSpace(line)) break;

                        // An index line looks like "0,5120|~|a.png|*{*}*|b.png": the byte offset
                        // and byte length, then support file names split by the second delimiter.
                        string[] strSplit = Utilities.SplitString(line, "|~|");
                        if (supportFiles != null && !string.IsNullOrWhiteSpace(strSplit[1])) supportFiles.AddRange(Utilities.SplitString(strSplit[1], "|*{*}*|"));

                        string[] intSplit = strSplit[0].Split(new char[] { ',' });
                        long startPos = long.Parse(intSplit[0]);
                        int length = int.Parse(intSplit[1]);

                        fsDl.Position = startPos;
                        byte[] buffer = new byte[length];
                        // Read can return fewer bytes than requested, so only count bytes are
                        // decoded.
                        int count = fsDl.Read(buffer, 0, length);
                        sb.Append(Encoding.UTF8.GetString(buffer, 0, count));

                        if ((line = srPage.ReadLine()) == null) break;
                    }

                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Counts the lines of the local page index file without fetching it from cloud storage;
        /// each finished page adds one line.
        /// </summary>
        public static int GetPageCount(IExecution execution)
        {
            StreamReader sr = null;
            try
            {
                sr = File.OpenText(HtmlExporter.GetPageFn(execution));
                int pageCount = 0;
                while (sr.ReadLine() != null)
                {
                    pageCount++;
                }
                return pageCount;
            }
            finally
            {
                if (sr != null) sr.Close();
            }
        }

        /// <summary>
        /// Logs an error and returns null when the meta file is still absent after the optional
        /// fetch.
        /// </summary>
        public static string GetMetaContent(PageInfo pageInfo, IExecution execution)
        {
            string fn = HtmlExporter.GetMetaFn(execution);
            if (!PageInfo.IsSchedulerService)
            {
                CloudStorageBase.RetrieveTempFile(pageInfo, fn, CloudStoragePathType.None, false);
            }

            if (File.Exists(fn))
            {
                return File.ReadAllText(fn, Encoding.UTF8);
            }
            else
            {
                HtmlExporter.logger.Error("Can't find meta file:" + fn);
                return null;
            }
        }

        public static float GetDocumentWidth(PageInfo pageInfo, string pageSize, string pageOrientation)
        {
            HtmlExporterHelper htmlExporterHelper = new HtmlExporterHelper(pageInfo, pageSize, pageOrientation); 
            return htmlExporterHelper.DocumentWidth;
        }

        public static string GetDownloadFn(IExecution execution)
        {
            return execution.DownloadFn;
        }
        /// <summary>
        /// The page index and meta files share the execution's temp file name and differ only by
        /// the "pg" and "meta" argument.
        /// </summary>
        public static string GetPageFn(IExecution execution)
        {
            return execution.GetTempFn("pg");
        }
        public static string GetMetaFn(IExecution execution)
        {
            return execution.GetTempFn("meta");
        }

        /// <summary>
        /// These name variants append the suffix to the download name instead of building a temp
        /// file path.
        /// </summary>
        public static string GetPageName(IExecution execution)
        {
            return execution.DownloadName + ".pg";
        }
        public static string GetMetaName(IExecution execution)
        {
            return execution.DownloadName + ".meta";
        }

        /// <summary>
        /// Copies the page index and meta files to cloud temp storage; the download file itself is
        /// not stored here.
        /// </summary>
        public static void SaveFilesToCloud(PageInfo pageInfo, IExecution execution)
        {
            CloudStorageBase.StoreTempFile(pageInfo, HtmlExporter.GetPageFn(execution), CloudStoragePathType.None);
            CloudStorageBase.StoreTempFile(pageInfo, HtmlExporter.GetMetaFn(execution), CloudStoragePathType.None);
        }
    }
}
