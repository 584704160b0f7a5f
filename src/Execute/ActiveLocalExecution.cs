/*
 * Runs a report either on the calling thread (ExecuteSync) or on a new worker thread with an
 * optional timeout (ExecuteAsync), and the concrete subclass does the actual work in Process.
 * While it runs, the subclass reports progress through SetNumPages, SetPercentage and the
 * IndicatePhase methods, which update the state inherited from LocalExecution. Snapshots of that
 * state reach the status store by copying this object into a plain LocalExecution and saving the
 * copy. The thread field is shared with Cancel and the timeout callback, which abort it with a
 * WrReportAbortInfo that names the phase to record. Both execute paths end by disposing the data
 * tagger, restoring the page count and passing the execution to
 * ExecutionManager.ConvertToComplete.
 */
using System;
using System.Threading;
using System.Timers;
using System.Security.Principal;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Common;
using System.Web;
using QuaneVo.Api.ExecuteData;

namespace QuaneVo.Api.Execute
{
    public abstract class ActiveLocalExecution : LocalExecution, IActiveExecution
    {
        private static readonly Logger logger = Log.GetLogger("Lanvalin Logger");      // mostly for log events within threads

        protected PageInfo pageInfo;

        private Thread thread;
        private System.Timers.Timer threadTimeoutTimer;
        private int lastPageNotice;
        private int savedNumPages;

        public string ContextMsg { get; set; }

        /// <summary>
        /// Refuses to build an execution the user may not run: a report without execute permission,
        /// one with validation errors, or HTML output when either the report or the global setup
        /// forbids HTML.
        /// </summary>
        protected ActiveLocalExecution(PageInfo pageInfo, Guid guid, ReportObject reportObject, wrExportType exportType)
            : base(pageInfo, guid, reportObject.Name, exportType)
        {
            this.pageInfo = pageInfo;
            this.ReportObject = reportObject;
            if (!this.ReportObject.IsExecuteAllowed)
                throw new WrUserMessage("ReportAccessDeniedMsg");
            if (this.ReportObject.ValidationErrors.Count > 0)
                throw new WrUserMessage("ReportErrorsExecuteMsg");
            if (exportType == wrExportType.Html && (!this.ReportObject.AllowOutputHtml || !pageInfo.SetupData.General.AllowHtmlOutput))
                throw new WrUserMessage("ReportHtmlNotAllowed", this.ReportObject.Name);
        }

        public ReportObject ReportObject { get; private set; }

        #region IExecution

        // Process overridden by each concrete execution
        protected abstract wrExecuteReturnValue Process();

        public wrExecuteReturnValue ExecuteSync(bool isLowPriority = false)
        {
            // The caller's priority is kept so the finally block can restore it, because
            // low-priority mode lowers the calling thread itself.
            ThreadPriority priority = Thread.CurrentThread.Priority;
            try
            {
                if (isLowPriority)
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                // Recording the calling thread lets Cancel abort this synchronous run as well.
                thread = Thread.CurrentThread;

                PrepareProcess();

                wrExecuteReturnValue ret = Process();

                // Writes a snapshot of the final state to the status store before the finally
                // block converts the execution to complete.
                LocalExecution exec = new LocalExecution(this);
                exec.Save(this.pageInfo);
                return ret;
            }
            catch { throw; }
            finally
            {
                Thread.CurrentThread.Priority = priority;
                // dispose local data

                Dispose();
                // SetNumPages only publishes NumPages now and then, so the last count it received
                // is copied in here.
                NumPages = savedNumPages;
                // We may not have data to provide the correct RowOverflow flag so double-check the report object:
                RowOverflow = RowOverflow || pageInfo.ReportObjectFactory.Active.MetOrExceededDbRowLimit;
                ExecutionManager.ConvertToComplete(pageInfo, this);
            }
        }

        public bool ExecuteAsync(bool isLowPriority, string sessionId)
        {
            // The setting wins when it has a value, and SystemConfiguration is the fallback. It is
            // read here so IndicatePhaseException on the worker thread can use it.
            this.pageInfo.ShowErrorDetail = (bool?)Settings.GetValue("ShowErrorDetail") ?? SystemConfiguration.ShowErrorDetail;

            // HttpContext.Current and the Windows identity belong to the request thread, so both
            // are captured here and given to the worker thread.
            HttpContext currentContext = HttpContext.Current;

            // The status is saved before the thread starts, so a status request made at once finds
            // a record instead of LocalExecution.Load returning null.
            LocalExecution exec = new LocalExecution(this);
            exec.Save(this.pageInfo);
            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();

            // The outer try only logs whatever escapes the inner finally block, so nothing is
            // thrown out of the worker thread.
            thread = new Thread(delegate()
            {
                try
                {
                    PageInfoCache.Reset(this.pageInfo);
                    try
                    {
                        Log.SetThreadSessionId(sessionId);

                        Log.SetThreadReportId(ReportObject.Id);

                        HttpContext.Current = currentContext;
                        windowsIdentity.Impersonate();

                        if (isLowPriority)
                            Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                        pageInfo.SetInternalCultureInfo();

                        PrepareProcess();

                        Process();

                        // pageInfo.Report can be null here, so the row-limit flag is only merged
                        // when a report is present.
                        if ( null != pageInfo.Report )
                            RowOverflow = RowOverflow || pageInfo.Report.MetOrExceededDbRowLimit;
                    }
                    catch (ThreadAbortException e)
                    {
                        // An abort carrying WrReportAbortInfo (the timeout or Cancel) sets its
                        // own phase; any other abort is recorded as an exception.
                        WrReportAbortInfo info = e.ExceptionState as WrReportAbortInfo;
                        if (info != null)
                            this.Phase = info.PostAbortPhase;
                        else
                            IndicatePhaseException(e);
                    }
                    catch (Exception e)
                    {
                        // Any failure other than an abort is logged and stored as the
                        // ExceptionThrown phase, and the thread still finishes normally.
                        logger.Fatal("Exception executing report", e);
                        IndicatePhaseException(e);
                    }
                    finally
                    {
                        // dispose local data

                        Dispose();
                        NumPages = savedNumPages;
                        ExecutionManager.ConvertToComplete(pageInfo, this);
                        // The worker disposes the timer when it finishes, so a timer that has not
                        // yet fired never aborts a completed run.
                        threadTimeoutTimer.Dispose();
                    }
                }
                catch (Exception e)
                {
                    logger.Fatal("General Exception in ExecuteAsync()", e);
                }
            });

            // The name joins the creating thread's id and the worker's id, for example "12->37".
            thread.Name = String.Format("{0}->{1}", Thread.CurrentThread.ManagedThreadId, thread.ManagedThreadId);
            thread.SetApartmentState(ApartmentState.MTA);
            // The interval is at least one minute because a timer needs a positive interval. For
            // example, 5 minutes gives 300000 ms.
            threadTimeoutTimer = new System.Timers.Timer(Math.Max(1, this.pageInfo.SetupData.General.MaxJobExecutionMinutes) * 60 * 1000);
            threadTimeoutTimer.AutoReset = false;
            threadTimeoutTimer.Elapsed += new ElapsedEventHandler(ExecutionTimeoutCallback);
            // A limit of zero or less leaves the timer disabled, so the job has no timeout.
            threadTimeoutTimer.Enabled = this.pageInfo.SetupData.General.MaxJobExecutionMinutes > 0;
            thread.Start();
            return true;
        }

        /// <summary>
        /// Runs on a timer thread once, because AutoReset is false.
        /// </summary>
        private void ExecutionTimeoutCallback(object sender, ElapsedEventArgs e)
        {
            // We need to avoid killing the thread if the execution has actually completed in between
            // the point when the timer callback was triggered and now.
            if (thread != null)
            {
                // The abort state tells the worker's ThreadAbortException handler to record the
                // Timedout phase.
                thread.Abort(new WrReportAbortInfo(ExecutionPhase.Timedout));
            }
            CollectGarbage();
            threadTimeoutTimer.Dispose();
        }

        public void Cancel()
        {
            // The phase is set before the abort, so Canceled also shows when no thread has been
            // recorded yet.
            this.Phase = ExecutionPhase.Canceled;
            if (null != thread)
                thread.Abort(new WrReportAbortInfo(ExecutionPhase.Canceled));
        }

        public void Transmit(PageInfo pageInfo)
        {
        }

        /// <summary>
        /// Unlike the saved LocalExecution status, this live view always reports isExecuting as
        /// true and reads the fields while PageInfoActive is in scope.
        /// </summary>
        public override ExecuteStatusData GetStatus()
        {
            ExecuteStatusData ret = new ExecuteStatusData();

            using (new PageInfoActive(pageInfo, "ActiveLocalExecution.GetStatus"))
            {
                ret.phase = this.Phase;
                ret.numPages = NumPages;
                ret.msg = this.Message;
                ret.percent = this.PercentageOfPhase;
                ret.isExecuting = true;
                ret.rowOverflow = this.RowOverflow;
            }
            return ret;
        }

        protected void CollectGarbage()
        {
            logger.Debug("CollectGarbage");
            Utilities.CollectGarbage();
        }

        public void PrepareProcess()
        {
            SaveCustomData();
        }

        protected virtual void SaveCustomData()
        {
        }

        // IExecutionContext

        public void SetPercentage(int percentage) { PercentageOfPhase = percentage; }

        /// <summary>
        /// The count is always kept in savedNumPages, but NumPages is published and saved only when
        /// the count has moved past the last notice by more than a step size.
        /// </summary>
        public void SetNumPages(int numPages)
        {
            savedNumPages = numPages;

            // The step is 1 below 10 pages, 10 below 100 and 100 above that. For example, with
            // lastPageNotice 20 and numPages 31, 31 - 20 = 11 > 10, so a save happens.
            int percentFrequency = numPages < 10 ? 1 : numPages < 100 ? 10 : 100;

            // Only update every 1% to avoid heavy disk activity
            if( (numPages - lastPageNotice) > percentFrequency )
            {
                NumPages = numPages;
                LocalExecution exec = new LocalExecution(this);
                exec.Save(this.pageInfo);
                lastPageNotice = numPages;
            }
        }

        /// <summary>
        /// Duplicate names are ignored, so each support file is listed once.
        /// </summary>
        public void AddSupportFile(string fileName)
        {
            if (SupportFiles.Contains(fileName))
                return;
            SupportFiles.Add(fileName);
        }

        public void IndicatePhaseDataQuery()
        {
            Phase = ExecutionPhase.DatabaseQuery;
            PercentageOfPhase = 0;
        }

        public void IndicatePhaseDataProcess()
        {
            // The row-limit flag is only ever turned on, never cleared, once the query phase has
            // ended.
            RowOverflow = RowOverflow || ReportObject.MetOrExceededDbRowLimit;
            Phase = ExecutionPhase.DatasetProcess;
            PercentageOfPhase = 0;
        }

        public void IndicatePhaseWriteOutput()
        {
            Phase = ExecutionPhase.OutputFile;
            PercentageOfPhase = 0;
        }

        public void IndicatePhaseSuccess()
        {
            // Publishes the final page count that the periodic notices may have skipped.
            NumPages = savedNumPages;
            Phase = ExecutionPhase.Success;
            PercentageOfPhase = 100;
        }

        public void IndicatePhaseNothingQualified()
        {
            Phase = ExecutionPhase.NothingQualified;
            PercentageOfPhase = 100;
        }

        public void IndicatePhaseUserMessage(WrUserMessage ex)
        {
            this.Phase = ExecutionPhase.UserMessage;
            this.Message = ex.Message;
            Exception = ex;
        }

        public void IndicatePhaseException(Exception ex)
        {
            // Unwraps to the innermost exception, so a wrapper around a database error records the
            // database error itself.
            while (ex.InnerException != null)
                ex = ex.InnerException;

            logger.Error(ex);
            Phase = ExecutionPhase.ExceptionThrown;
            Exception = ex;

            bool wantsDetail = false;

            // Without error detail the Message is empty, and only the phase and the stored
            // exception show the failure.
            if (pageInfo.ShowErrorDetail)
                wantsDetail = true;

            if( wantsDetail )
            {
                if (string.IsNullOrEmpty(ContextMsg))
                    Message = string.Format("{0} {1}", ex.Message, ex.StackTrace);
                else
                    Message = string.Format("{0} {1}\nContext:{2}", ex.Message, ex.StackTrace, ContextMsg);
            }
            else
                Message = string.Empty;
        }

        public Exception Exception { get; protected set; }

        public wrExecuteReturnValue ExecuteReturnValue { get; protected set; }

        #endregion

        /// <summary>
        /// Hands the cached tagger back through DataTagger.Return. Both execute paths call this in
        /// their finally blocks.
        /// </summary>
        public override void Dispose()
        {
            if (dataTagger != null)
            {
                DataTagger.Return(dataTagger);
            }
        }

        /// <summary>
        /// Replacing the tagger with a different instance returns the old one first, while setting
        /// the same instance again returns nothing.
        /// </summary>
        public void SetDataTagger(DataTagger dataTagger)
        {
            if (null != this.dataTagger && this.dataTagger != dataTagger)
            {
                DataTagger.Return(this.dataTagger);
            }
            this.dataTagger = dataTagger;
        }
    }
}
