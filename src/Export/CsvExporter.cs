using System;
using System.IO;
using System.Linq;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Programmability;
using QuaneVo.Api.Reports;
using QuaneVo.Api.CloudStorage;

namespace QuaneVo.Api.Export
{
    public class CsvExporter : TextBaseExporter
    {
        public CsvExporter(PageInfo pageInfo) : base(pageInfo)
        {
        }

        /// <summary>
        /// Writes one CSV field, adding a leading comma for every column after the first. A server
        /// event result replaces the whole field and is written unquoted and unescaped.
        /// </summary>
        protected override void AddTextToLine(StringBuilder sb, Cell cell, bool includeStyleInfo, int outputColumnNbr)
        {
            if (outputColumnNbr > 0)
            {
                sb.Append(",");
            }

            // If the rich text does not parse as tags, the raw RichText is used; otherwise the
            // plain Text is used.
            string text = (BaseExporter.GetStyledPhrase(cell.RichText) == null ? cell.RichText : cell.Text);
            text = text.Replace("!nl!", " ");
            // Quotes are doubled for CSV before the cell text is checked for Excel formula
            // content.
            text = text.Replace("\"", "\"\"");
            text = Utilities.RemoveExcelAttacks(text);

            object newCellValue = null;
            if (pageInfo.SetupData.ServerEvents.IsEventDefined(ServerEventType.OnExportCsvCell))
            {
                newCellValue = pageInfo.SetupData.ServerEvents.Execute(ServerEventType.OnExportCsvCell,
                    null, new object[] { cell.ExecuteReportCell, text });
            }

            // A report-level handler runs after the setup-level one, and its result wins when both
            // are defined.
            if (pageInfo.Report?.ServerEvents.IsEventDefined(ServerEventType.OnExportCsvCell) ?? false)
            {
                newCellValue = pageInfo.Report?.ServerEvents.Execute(ServerEventType.OnExportCsvCell,
                    null, new object[] { cell.ExecuteReportCell, text });
            }

            if (newCellValue != null)
            {
                sb.Append((string)newCellValue);
                return;
            }

            // Always add quotes to all csv cells since we don't know what data is in the cell
            // in the case, for example, we have a IP address which excel will convert to a date
            // we non-strings are also added as text in quotes so that csv tools sees them as text and hopefully does not convert (mostly for excel)
            sb.Append("\"");

            switch (cell.Type)
            {
                case CellType.Text:
                    sb.Append(text);
                    break;
                case CellType.Hyperlink:
                    UdfHyperlinkData hyperlink = (UdfHyperlinkData)cell.ExecuteFormulaData;
                    // The URL sits inside a formula string inside a CSV field, so every quote is
                    // escaped twice: " becomes """".
                    string url = (hyperlink.Url ?? "").Replace("\"", "\"\"\"\"");

                    //embed the url within the text, so it doesnt need a formula editor, as that was vulnerable
                    if (!string.IsNullOrEmpty(text))
                    {
                        sb.AppendFormat("=HYPERLINK(\"\"{0}\"\",\"\"{1}\"\")", url, text.Replace("\"", "\"\""));
                    }
                    else
                    {
                        sb.AppendFormat("=HYPERLINK(\"\"{0}\"\")", url);
                    }
                    break;
            }

            sb.Append("\"");
        }

        #region "GetCsv"

        /// <summary>
        /// Fetches the file from temporary cloud storage to the local path first, then reads the
        /// whole file into memory.
        /// </summary>
        public static string GetCsv(PageInfo pageInfo, IExecution execution)
        {
            StreamReader reader = null;
            try
            {
                string downloadFn = GetDownloadFn(execution);
                CloudStorageBase.RetrieveTempFile(pageInfo, downloadFn, CloudStoragePathType.None, false);

                reader = File.OpenText(downloadFn);

                return reader.ReadToEnd();
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }


        #endregion

        #region "GetDownloadFn"

        public static string GetDownloadFn(IExecution execution)
        {
            return execution.DownloadFn;
        }

        #endregion
    }
}
