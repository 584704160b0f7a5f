/*
 * Declares the execution phases and the report execution interfaces. IExecution exposes identity,
 * export type, download names and status, and IActiveExecution adds synchronous and asynchronous
 * runs, cancelling and transmitting to a page.
 */
using System;
using System.Collections.Generic;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;

namespace QuaneVo.Api.Execute
{
    public enum ExecutionPhase { Initialize, DatabaseQuery, DatasetProcess, OutputFile, Success, NothingQualified, ExceptionThrown, UserMessage, Canceling, Canceled, Timedout }

    public interface IExecution
    {
        Guid Id { get; }
        List<Guid> EmbeddedExecutionIds { get; }
        DateTime Initiated { get; }
        wrExportType ExportType { get; }
        string Name { get; }
        string DownloadFn { get; }
        string DownloadName { get; }
        ExecuteCustomData Custom { get; set; }

        ExecuteStatusData GetStatus();
        string GetTempFn(string extension);
        /// <summary>
        /// IExecution does not extend IDisposable, so Dispose must be called explicitly and a using
        /// statement cannot take an IExecution.
        /// </summary>
        void Dispose();
    }

    public interface IActiveExecution : IExecution
    {
        wrExecuteReturnValue ExecuteSync(bool isLowPriority);
        bool ExecuteAsync(bool isLowPriority, string sessionid);
        void Cancel();
        void Transmit(PageInfo pageInfo);
    }
}
