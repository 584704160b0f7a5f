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

            // The configuration file lies in the Config folder of the application folder, whose Temp
            // folder takes the execution files and whose report folder holds the reports.
            string configFn = Path.GetFullPath(args[0]);
            string appPath = Path.GetDirectoryName(Path.GetDirectoryName(configFn));

            var pageInfo = new PageInfo();
            pageInfo.LoadFromApi(SetupData.SetupPath.Config, appPath, Path.GetFileName(configFn), null, null);

            var report = (Report)pageInfo.ReportObjectFactory.LoadFromRepository(args[1], null);
            if (report == null)
            {
                Console.Error.WriteLine("The report was not found: " + args[1]);
                return 1;
            }
            var exportType = (wrExportType)Enum.Parse(typeof(wrExportType), args[2], true);
            var execution = new ExecuteReport(pageInfo, report, exportType);
            var result = ExecutionManager.ExecuteSync(pageInfo, execution, false);
            if (result != wrExecuteReturnValue.Success)
            {
                Console.Error.WriteLine("The report did not execute: " + result + (execution.Exception == null ? "" : ": " + execution.Exception.Message));
                return 1;
            }

            File.Copy(execution.DownloadFn, args[3], true);
            Console.WriteLine("Wrote " + args[3]);
            return 0;
        }
    }
}
