using System;
using System.IO;
using QuaneVo.Api;
using QuaneVo.Api.Common;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Reports;

namespace QuaneVo.Example
{
    /// <summary>
    /// Plays the host application's part: loads a configuration, loads a report from the configuration's
    /// report folder, executes it to the format asked for and writes the download file.
    /// Usage: QuaneVoExample.exe config.xml report-name html|csv|json|pdf|rtf|excel output-file
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: QuaneVoExample.exe config.xml report-name html|csv|json|pdf|rtf|excel output-file");
                return 2;
            }

            string configFn = Path.GetFullPath(args[0]);
            string workPath = Path.Combine(Path.GetDirectoryName(configFn), "Temp");
            Directory.CreateDirectory(workPath);

            var pageInfo = new PageInfo();
            pageInfo.LoadFromXml(File.ReadAllText(configFn), workPath, workPath);

            var report = (Report)pageInfo.ReportObjectFactory.LoadFromRepository(args[1], null);
            var exportType = (wrExportType)Enum.Parse(typeof(wrExportType), args[2], true);
            var execution = new ExecuteReport(pageInfo, report, exportType);
            var result = ExecutionManager.ExecuteSync(pageInfo, execution, false);
            if (result != wrExecuteReturnValue.Success)
            {
                Console.Error.WriteLine("The report did not execute: " + result);
                return 1;
            }

            File.Copy(execution.DownloadFn, args[3], true);
            Console.WriteLine("Wrote " + args[3]);
            return 0;
        }
    }
}
