/*
 * Runs one report per distinct group of batch records, sends each run's output by email or to
 * disk, and works out when the schedule fires next. SetXML loads the job info and schedule through
 * LoadJobInfo, and ResetFromXML turns them into a next execute instant; Reschedule moves that
 * instant forward after a run. Execute first runs the base report with hidden join filters and no
 * embed file. It then reads every row of the batch entity and groups the rows by the join columns.
 * For each group it loads a fresh SchedulerJob from the stored XML, filters it to that group's
 * values, passes row values as batch_ parameters and runs it through reExecuteBaseReport. Outputs
 * are queued as email or disk jobs, and when batch summary recipients exist a summary email with
 * per-group results and counts is queued last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Xml;
using System.IO;
using System.Text;
using QuaneVo.Api.Common;
using QuaneVo.Api.Reports;
using QuaneVo.Api.Data;
using QuaneVo.Api.Execute;
using QuaneVo.Api.Programmability;

using log4net;
using NodaTime;

namespace QuaneVo.Api.Scheduler
{
    /// <summary>
    /// The schedule in scheduleInfo is set only by LoadJobInfo, yet Reschedule, IsSynchronous,
    /// IsTopPriority and FreeXml read it directly, so LoadJobInfo must have run (through SetXML or
    /// ReloadJob) before any of them is used.
    /// </summary>
    internal class BatchJob : Job
    {
        private ReportScheduleInfo scheduleInfo;
        /// <summary>
        /// Parsed copy of the XML last given to SetXML. Execute loads each per-group SchedulerJob
        /// from its OuterXml, and createBaseFilterObject uses it as the owner document for new
        /// elements.
        /// </summary>
        private XmlDoc xmlDoc;
        /// <summary>
        /// Read from config/general/emailscheduledreports, defaulting to true; when false,
        /// AddOutputJob writes output to disk instead of emailing it, unless the schedule is named
        /// "Immediate".
        /// </summary>
        private bool isEmailScheduledReports = true;
        /// <summary>
        /// Execute forces a garbage collection each time the group count reaches a multiple of this
        /// value; with 100 that happens after groups 100, 200, 300 and so on.
        /// </summary>
        private int garbageCollectCount = 100;

        /// <summary>
        /// Hands the XML and both flags to the base Job, then tags the job type "BatchReport", the
        /// same string AddOutputJob writes into the InitType of the email jobs it queues.
        /// </summary>
        public BatchJob(string xmlData, bool createNewJobId = true, bool gotFromQueueService = false)
            : base(xmlData, createNewJobId, gotFromQueueService)
        {
            JobInfo.Type = "BatchReport";
        }

        /// <summary>
        /// JobId of the base SchedulerJob, passed into every per-group Execute call. It is assigned
        /// only after the base run succeeds, so the base run itself gets the prior value, which is
        /// Guid.Empty after any earlier Execute has finished because the finally block clears it.
        /// </summary>
        public Guid BaseJobId { get; set; }

        /// <summary>
        /// Releases the XML string, the parsed document and the schedule's XML. Members that read
        /// xmlData or xmlDoc, such as Reschedule's page-info lookup and Execute's per-group load,
        /// need SetXML to run again before they are used.
        /// </summary>
        public override void FreeXml()
        {
            base.FreeXml();
            this.xmlData = null;
            this.xmlDoc = null;

            this.scheduleInfo.FreeXml();
        }

        public override void SetXML(string value, bool createNewJobId = false)
        {
            // A null value leaves the job untouched. When XML is already held, only the string is
            // swapped and the current job info and schedule are kept. On a first load, job info
            // and schedule are parsed from the new XML.
            if (value != null)
            {
                if (this.xmlData != null)
                {
                    this.xmlData = value;
                }
                else
                {
                    if (this.JobInfo == null)
                    {
                        this.jobInfo = new JobInfo();
                    }

                    this.xmlData = value;
                    LoadJobInfo(createNewJobId);
                    // The next date is recalculated only when NextExecuteDate is
                    // DateTime.MinValue, so a job loaded with a stored next run keeps that time.
                    ResetFromXML(this.JobInfo.NextExecuteDate == DateTime.MinValue);
                }

                // Both branches rebuild the parsed document and the email flag from the new value,
                // so these always match the latest XML.
                this.xmlDoc = new XmlDoc();
                this.xmlDoc.LoadXml(value);
                this.isEmailScheduledReports = xmlDoc.GetBoolean("config/general/emailscheduledreports", true);
            }
        }

        // Summary:
        //   determines next reschedule time
        public override void Reschedule()
        {
            // Only a Ready job gets a new time; a job that ended Abended, UserAbort or Completed
            // keeps its status and next instant.
            if (this.JobInfo.Status != JobStatus.Ready)
            {
                return;
            }

            // A synchronous one-off job is not given a new time; it is marked Transmitting and
            // keeps its current next instant.
            if (this.IsSynchronous)
            {
                this.JobInfo.Status = JobStatus.Transmitting;
                return;
            }

            // The calculator works from the schedule, the page info read from the XML, the last
            // execute instant and the current sequence start, and returns the next instant, a new
            // sequence start and a completion flag.
            var calculator = new ScheduleCalculator(
                this.scheduleInfo,
                Config.GetPageInfo(xmlData),
                this.JobInfo.LastExecuteInstant,
                this.JobInfo.SequenceStartDate);

            var calculatedExecuteDate = calculator.NextExecuteDate();

            this.JobInfo.NextExecuteInstant = calculatedExecuteDate.NextExecuteDateTime;
            // The sequence start is stored back so the following calculation continues the same
            // recurrence sequence.
            this.jobInfo.SequenceStartDate = calculatedExecuteDate.SequenceStartDateTime;

            if (calculatedExecuteDate.IsCompleted)
            {
                this.JobInfo.Status = JobStatus.Completed;
            }
            else
            {
                this.JobInfo.Status = JobStatus.Ready;

                switch (this.scheduleInfo.RecurrenceRange)
                {
                    // ExecuteCount is raised in Execute's finally block, so with RangeNOccurences
                    // 5 the count is 5 after the fifth run and the job completes instead of
                    // getting a sixth time.
                    case ReportScheduleInfo.RecurrenceRangeType.EndAfterNOccurences:
                        if (this.JobInfo.ExecuteCount >= this.scheduleInfo.RangeNOccurences)
                        {
                            log.InfoFormat(
                                "Exceeded maximum number of occurences for report '{0}'",
                                this.scheduleInfo.ScheduleName);

                            this.JobInfo.Status = JobStatus.Completed;
                        }
                        break;
                    // Example: with RangeEndDate 31 March, a next run that falls at 31 March 23:00
                    // in user time is before 1 April 00:00 and stays Ready, while one at 1 April
                    // 00:00 or later completes the job.
                    case ReportScheduleInfo.RecurrenceRangeType.EndByDate:
                        // Range end date is midnight across whole date (include whole day for reports user-times only)
                        if (this.scheduleInfo.ConvertToUserDateTime(calculatedExecuteDate.NextExecuteDateTime) >=
                            this.scheduleInfo.RangeEndDate.PlusDays(1).AtMidnight())
                        {
                            log.InfoFormat(
                                "Exceeded maximum date for report '{0}'",
                                this.scheduleInfo.ScheduleName);

                            this.JobInfo.Status = JobStatus.Completed;
                        }
                        break;
                }
            }

            // Only the final status counts here: Ready logs the new time, and Completed clears the
            // next instant to Instant.MinValue so no further run time remains.
            switch (this.JobInfo.Status)
            {
                case JobStatus.Ready:
                    log.InfoFormat(
                        "Report '{0}' has been rescheduled for {1}",
                        this.scheduleInfo.ScheduleName,
                        this.JobInfo.NextExecuteDate);
                    break;
                case JobStatus.Completed:
                    this.JobInfo.NextExecuteInstant = Instant.MinValue;
                    break;
            }
        }

        // Summary:
        //   execute the base report, if successful then leave the results
        //   in the temporary file but don't create an embed file
        //
        private bool executeBaseReport(SchedulerJob schedulerJob, wrReportType? reportType)
        {
            // keep the original ExportType 
            // and change it to empty so that there is no embed file
            //
            var originalExportType = wrExportType.Empty;

            // The chained report takes precedence over Report whenever it is set, and the restore
            // at the end makes the same choice, so the saved export type goes back to the same
            // object it came from.
            if (schedulerJob.chainedReport != null)
            {
                originalExportType = schedulerJob.chainedReport.ExportType;
                schedulerJob.chainedReport.ExportType = wrExportType.Empty;
            }
            else
            {
                originalExportType = schedulerJob.Report.ExportType;
                schedulerJob.Report.ExportType = wrExportType.Empty;
            }

            // A job whose load failed is not executed. Only a job still at
            // Success runs here.
            if (schedulerJob.ExecuteResult == wrExecuteReturnValue.Success)
            {
                // The run receives this job's id, BaseJobId and the requested report type.
                schedulerJob.Execute(this.JobInfo.JobId, this.BaseJobId, reportType);
            }

            if (log.IsInfoEnabled)
            {
                log.InfoFormat(
                    "Report {0} completed with value {1}",
                    schedulerJob.ScheduleInfo.ScheduleName,
                    schedulerJob.ExecuteResult.ToString());
            }

            // Status is reset to Ready first, so NothingQualified, Success and any unlisted result
            // leave the job Ready; only Canceled, or an exception or load error on an abendable
            // job, changes it.
            this.JobInfo.Status = JobStatus.Ready;
            switch (schedulerJob.ExecuteResult)
            {
                case wrExecuteReturnValue.ExceptionThrown:
                    EventLogger.LogException(log, "Report Threw Exception", schedulerJob.Exception);
                    log.Info("Report: " + schedulerJob.ScheduleInfo.ReportBaseName + " threw an exception");

                    // IsAbendable holds for synchronous jobs or when Config.AbendUponReportError
                    // is set; otherwise a failure leaves the job Ready, so Reschedule still gives
                    // it a next run.
                    if (this.IsAbendable)
                    {
                        this.JobInfo.Status = JobStatus.Abended;
                    }
                    break;
                case wrExecuteReturnValue.NothingQualified:
                    log.Info("Nothing has qualified for report: " + schedulerJob.ScheduleInfo.ReportBaseName);

                    this.JobInfo.Status = JobStatus.Ready;
                    break;
                case wrExecuteReturnValue.ReportLoadErrors:
                    log.Info("Errors in report: " + schedulerJob.ScheduleInfo.ReportBaseName + "; cannot execute");

                    if (this.IsAbendable)
                    {
                        this.JobInfo.Status = JobStatus.Abended;
                    }
                    break;
                case wrExecuteReturnValue.Canceled:
                    log.Info("Report: " + schedulerJob.ScheduleInfo.ReportBaseName + " canceled by user");

                    this.JobInfo.Status = JobStatus.UserAbort;
                    break;
                // The OnScheduledReportExecuteSuccess server event is still run, with false as its
                // default, before the job is marked successful.
                case wrExecuteReturnValue.Success:
                    this.JobInfo.Status = JobStatus.Ready;

                    // if the onscheduledsuccess returns true, 
                    if (schedulerJob.Report.ServerEvents.Execute(ServerEventType.OnScheduledReportExecuteSuccess, false) is bool scheduledSuccess
                        && scheduledSuccess == true)
                    {
                        schedulerJob.SetSuccess();
                    }
                    else
                    {
                        // otherwise set the complete
                        schedulerJob.SetSuccess();
                    }

                    break;
            }

            // Restore to the original Export Type
            if (schedulerJob.chainedReport != null)
            {
                schedulerJob.chainedReport.ExportType = originalExportType;
            }
            else
            {
                schedulerJob.Report.ExportType = originalExportType;
            }

            // Returns false only for ExceptionThrown or ReportLoadErrors; NothingQualified and
            // Canceled count as success here, so Execute goes on to the per-group runs after an
            // empty or cancelled base run.
            return schedulerJob.ExecuteResult != wrExecuteReturnValue.ExceptionThrown
                    && schedulerJob.ExecuteResult != wrExecuteReturnValue.ReportLoadErrors;
        }

        // Summary:
        //   re-execute the report & re-use the Job object
        //
        private wrExecuteReturnValue reExecuteBaseReport(SchedulerJob schedulerJob, wrReportType? reportType)
        {
            // Unlike executeBaseReport, the export type is left as loaded so each group's run
            // produces its normal output, and result handling is left to Execute, which switches
            // on the returned value. The report runs only when the loaded job still reports
            // Success.
            if (schedulerJob.ExecuteResult == wrExecuteReturnValue.Success)
            {
                schedulerJob.Execute(this.JobInfo.JobId, this.BaseJobId, reportType);
            }

            if (log.IsInfoEnabled)
            {
                log.InfoFormat(
                    "Report {0} completed with value {1}",
                    schedulerJob.ScheduleInfo.ScheduleName,
                    schedulerJob.ExecuteResult.ToString());
            }

            // Status is put back to Ready; Execute then sets the final status from the returned
            // result.
            this.JobInfo.Status = JobStatus.Ready;
            return schedulerJob.ExecuteResult;
        }

        // Summary: 
        //   Utility function to create a base filter
        private XmlElement createBaseFilterObject(string filterName, int filterNumber)
        {
            // Builds a detached element owned by xmlDoc, so SetXML must have run first and the
            // caller must append the result itself. For ("Region", 3) the shape is filter holding
            // filter_name Region, order_num 3, operator =, prompt_flag False, and_flag True,
            // group_with_next_flag False and values holding a single value "dummy".
            var xmlFilter = xmlDoc.CreateElement("filter");
            var xmlFilterName = xmlDoc.CreateElement("filter_name");
            var xmlFilterOrderNum = xmlDoc.CreateElement("order_num");
            var xmlFilterOperator = xmlDoc.CreateElement("operator");
            var xmlFilterPrompt = xmlDoc.CreateElement("prompt_flag");
            var xmlFilterAnd = xmlDoc.CreateElement("and_flag");
            var xmlFilterGroup = xmlDoc.CreateElement("group_with_next_flag");
            var xmlFilterValues = xmlDoc.CreateElement("values");
            var xmlFilterValue = xmlDoc.CreateElement("value");

            xmlFilterName.InnerText = filterName;
            xmlFilterOrderNum.InnerText = filterNumber.ToString();
            xmlFilterOperator.InnerText = "=";
            xmlFilterPrompt.InnerText = "False";
            xmlFilterAnd.InnerText = "True";
            xmlFilterGroup.InnerText = "False";
            xmlFilterValue.InnerText = "dummy";

            xmlFilter.AppendChild(xmlFilterName);
            xmlFilter.AppendChild(xmlFilterOrderNum);
            xmlFilter.AppendChild(xmlFilterOperator);
            xmlFilter.AppendChild(xmlFilterPrompt);
            xmlFilter.AppendChild(xmlFilterAnd);
            xmlFilter.AppendChild(xmlFilterGroup);
            xmlFilter.AppendChild(xmlFilterValues);

            xmlFilterValues.AppendChild(xmlFilterValue);

            return xmlFilter;
        }

        // Summary:
        //   executes the report job
        public override bool Execute()
        {
            // Any exception abends the job and returns false. The finally block always stamps
            // LastExecuteDate, raises ExecuteCount (which the occurrence limit in Reschedule
            // reads) and clears BaseJobId, including after an early return.
            try
            {
                if (log.IsInfoEnabled)
                {
                    log.InfoFormat(
                       "Execute BatchJob {0}",
                       this.JobInfo.Name);
                }

                // Collects one line per group for the summary email; it is only appended to when
                // emailToDetails is true.
                var jobEmailIndex = new StringBuilder();

                // The base job is loaded from XMLData with the temp, bin and export directories;
                // its page info supplies the entities, joins, setup data and language texts used
                // below.
                var schedulerJob = new SchedulerJob(this.pageInfo);
                schedulerJob.LoadXml(
                    XMLData,
                    Config.TempDirectory,
                    Config.BinDirectory,
                    Config.ExportDirectory,
                    this);

                var schedulerJobPageInfo = schedulerJob.GetPageInfo(
                    schedulerJob.Xml,
                    Config.TempDirectory,
                    Config.BinDirectory,
                    Config.ExportDirectory
                    );

                var schedulerInfo = schedulerJob.ScheduleInfo;
                // The recipient lists of the base schedule are emptied, so the schedule written by
                // GetXml for the base run has no direct recipients; summary recipients come from
                // the separate Batch lists.
                schedulerInfo.EmailToList.Clear();
                schedulerInfo.EmailCcList.Clear();
                schedulerInfo.EmailBccList.Clear();
                schedulerInfo.EmailReplyToList.Clear();

                // batchEntity names the entity whose rows drive the batch, and batchField is the
                // column whose value is used as each row's To address.
                var batchEntity = schedulerInfo.BatchEntity;
                var batchField = schedulerInfo.BatchField;

                // determine whether we need to email to details about this job
                // we recorded the sub-job emails in the XML, not in the parent job instance
                //
                var emailToDetails = false;
                // A summary is built only when the batch To or Cc list has entries; the Bcc list
                // is not checked.
                if (schedulerInfo.BatchEmailToList.Count > 0
                    || schedulerInfo.BatchEmailCcList.Count > 0)
                {
                    emailToDetails = true;
                }

                string downloadFn = null;

                var entityCollection = schedulerJobPageInfo.Report.AllEntities;
                // The batch entity must be found in the page's full entity collection, because its
                // columns and keys are read below.
                var entity = entityCollection.GetEntity(batchEntity, false, true);

                schedulerJobPageInfo.LoadLanguageDict();

                // attempt to determine a "good" join to find other data ranges from

                var joins = new List<Join>();

                var jobJoinColumns = new List<BatchJoinColumn>();
                var reportEntity = (string)null;

                var reportEntities = schedulerJob.GetReportEntities(true);

                // report already contains the entity
                //
                if (reportEntities.GetEntity(batchEntity, false, true) != null)
                {
                    // The report already uses the batch entity, so each join column is paired with
                    // itself: the key columns when the entity defines them, otherwise the single
                    // batchField column. A key CustomerId gives the pair CustomerId to CustomerId.
                    reportEntity = batchEntity;

                    if (entity.KeyColumns != null)
                    {
                        foreach (var keyColumn in entity.KeyColumns)
                        {
                            // KeyName holds the actual database name; GetColumnByActualName maps
                            // it to the column Name used in filter text and in the fetched table's
                            // column names.
                            var newcol = entity.GetColumnByActualName(keyColumn.KeyName).Name;

                            jobJoinColumns.Add(
                                new BatchJoinColumn
                                {
                                    BatchColumn = newcol,
                                    ReportColumn = newcol
                                });
                        }
                    }
                    else
                    {
                        // With no key columns the address field itself becomes the join, so each
                        // group covers one distinct address.
                        var newcol = entity.GetColumnByActualName(batchField).Name;

                        jobJoinColumns.Add(
                            new BatchJoinColumn
                            {
                                BatchColumn = newcol,
                                ReportColumn = newcol
                            });
                    }
                }
                else
                {
                    // go through all the joins and find ones that we can join to
                    // and use a relationship that the report contains
                    //
                    foreach (var join in schedulerJobPageInfo.SetupData.Joins)
                    {
                        // Collects every join that touches the batch entity and a different entity
                        // used by the report. reportEntity becomes the first such report entity
                        // found, following the order of SetupData.Joins.
                        if (join.EntityFromName == entity.Name
                            || join.EntityToName == entity.Name)
                        {
                            // join contains both batch entities
                            //
                            foreach (var repEntity in reportEntities)
                            {
                                if (join.EntityFromName == repEntity.Name
                                    || join.EntityToName == repEntity.Name)
                                {
                                    // only add the join if the entities are not the same
                                    //
                                    if (repEntity.Name != entity.Name)
                                    {
                                        joins.Add(join);

                                        if (reportEntity == null)
                                        {
                                            reportEntity = repEntity.Name;
                                        }
                                    }
                                }

                            }
                        }
                    }

                    // ERROR if none of these joins / entities can be found
                    if (joins.Count == 0)
                    {
                        // This throw is caught by the outer handler, which abends the job and
                        // returns false.
                        throw new Exception("Batch email column has no join logic to attach to report!");
                    }

                    // there's nothing to select BY,
                    // just use the first join we've qualified...
                    //
                    var join1 = joins[0];
                    // Only the first collected join is used. When the batch entity is on its From
                    // side the from columns belong to the batch entity; otherwise the to columns
                    // do.
                    var isJoinFromBatchTable = false;

                    // determine the columns for doing a join
                    var entityOther = null as Entity;

                    // we use the batch table as table1
                    // else we use it as table2
                    if (join1.EntityFromName == entity.Name)
                    {
                        isJoinFromBatchTable = true;
                        entityOther = entityCollection.GetEntity(join1.EntityToName, false, true);
                    }
                    else
                    {
                        entityOther = entityCollection.GetEntity(join1.EntityFromName, false, true);
                    }

                    // Join columns whose from key is batchField are skipped, so a join on
                    // CustomerId and Email yields only the CustomerId pair.
                    foreach (var joinColumn in join1.JoinColumns)
                    {
                        // avoid going straight to the email column
                        //
                        if (joinColumn.FromColumn.KeyName != batchField)
                        {
                            if (isJoinFromBatchTable)
                            {
                                var batchColumn = entity.GetColumnByActualName(joinColumn.FromColumn.KeyName).Name;
                                var reportColumn = entityOther.GetColumnByActualName(joinColumn.ToColumn.KeyName).Name;

                                jobJoinColumns.Add(
                                    new BatchJoinColumn
                                    {
                                        BatchColumn = batchColumn,
                                        ReportColumn = reportColumn
                                    });
                            }
                            else
                            {
                                // join from the report table
                                var batchColumn = entity.GetColumnByActualName(joinColumn.ToColumn.KeyName).Name;
                                var reportColumn = entityOther.GetColumnByActualName(joinColumn.FromColumn.KeyName).Name;

                                jobJoinColumns.Add(
                                    new BatchJoinColumn
                                    {
                                        BatchColumn = batchColumn,
                                        ReportColumn = reportColumn
                                    });
                            }
                        }

                    }
                }

                // The adjusted schedule, with its emptied recipient lists, is written through the
                // base job before its filters are added.
                schedulerJob.GetXml(schedulerInfo);

                // turn off the filters for the select...
                //
                foreach (var jobJoinColumn in jobJoinColumns)
                {
                    // Title and Text both use reportEntity.ReportColumn, for example
                    // Orders.CustomerId. No Values are set here, unlike the per-group filters
                    // added later with the group's value.
                    schedulerJob.AddDynamicFilter(
                        new ReportSingleChoiceDynamicFilter
                        {
                            Title = $"{reportEntity}.{jobJoinColumn.ReportColumn}",
                            Text = $"{reportEntity}.{jobJoinColumn.ReportColumn}",
                            SortDirection = wrSortDirection.Ascending,
                            Operation = wrFilterOperator.EqualTo,
                            ShouldDisplay = false
                        });
                }

                // and pass in selected values
                var success = executeBaseReport(schedulerJob, schedulerInfo.ReportType);
                // A failed base run returns at once; the finally block still runs and no groups
                // are processed.
                if (!success)
                {
                    return success;
                }

                this.BaseJobId = schedulerJob.JobId;

                // The base run's download file is kept so it can be deleted after all groups have
                // run.
                downloadFn = this.JobInfo.DownloadFn;

                // totalCount counts every group. Success, no-data and failure each have their own
                // counter, Canceled counts as a failure, and any other result is counted only in
                // the total.
                var totalCount = 0;
                var successCount = 0;
                var noDataCount = 0;
                var failCount = 0;

                // get the set of EntityTo columns
                //
                var entityToFieldQualified = $"{batchEntity}.{batchField}";

                // A data object over the batch entity reads every row of that entity through the
                // page's data layer, with no filter.
                var jobDataObject = DataObjectBase.GetDataObject(
                    schedulerJobPageInfo,
                    entity,
                    false,
                    true);

                // The first column of each returned row holds a column name, which is added
                // qualified as entity.column, so the fetched table's columns are named like
                // Contacts.Email.
                var entityColumns = jobDataObject.GetEntityColumns(
                    batchEntity,
                    false,
                    false,
                    false);

                // set all the columns required to be displayed
                foreach (DataRow row in entityColumns.Rows)
                {
                    var columnName = row[0].ToString();
                    var fieldQualified = $"{batchEntity}.{columnName}";

                    jobDataObject.DataColumns.Add(
                        new QuaneVo.Api.Common.DataColumn(
                            schedulerJobPageInfo,
                            fieldQualified));
                }

                var jobsTable = jobDataObject.GetObjectData(batchEntity);

                // The join columns are qualified the same way so they match the fetched table's
                // column names for distinct grouping.
                var distinctJoiningFields = new string[jobJoinColumns.Count];

                for (var index = 0; index < jobJoinColumns.Count; index++)
                {
                    distinctJoiningFields[index] = $"{batchEntity}.{jobJoinColumns[index].BatchColumn}";
                }


                // For each distinct email address...generate report
                foreach (DataRow row in jobsTable.DefaultView.ToTable(true, distinctJoiningFields).Rows)
                {
                    // ToTable(true, fields) yields one row per distinct combination of join
                    // values. With rows (1, a@x), (1, b@x) and (2, c@x) keyed on CustomerId, the
                    // groups are 1 and 2, and each group is one report run.
                    totalCount++;

                    // A fresh SchedulerJob is loaded per group from xmlDoc.OuterXml, the XML as
                    // given to SetXML and not the base job's adjusted copy, so filters and
                    // parameters from earlier groups do not carry over.
                    var reportJob = new SchedulerJob(this.pageInfo);
                    var batchFilterList = (string)null;
                    var distinctEmails = jobsTable.DefaultView.ToTable(true, entityToFieldQualified);
                    var batchFilter = (string)null;

                    reportJob.LoadXml(
                        this.xmlDoc.OuterXml,
                        Config.TempDirectory,
                        Config.BinDirectory,
                        Config.ExportDirectory,
                        this);

                    var sched = reportJob.ScheduleInfo;

                    foreach (var jobJoinColumn in jobJoinColumns)
                    {
                        var batchColumn = $"{batchEntity}.{jobJoinColumn.BatchColumn}";
                        // DBNull.ToString gives an empty string, so a null join value becomes ''.
                        // Single quotes are doubled because the value goes into a DataTable.Select
                        // string literal, so O'Brien becomes 'O''Brien'.
                        var joinValue = row[batchColumn].ToString();
                        var escapedJoinValue = joinValue.Replace("'", "''");

                        // pass the batch field as a parameter to the Execution
                        reportJob.IsBatchJob = true;

                        // setup the batch filters based on the joining fields

                        reportJob.AddDynamicFilter(
                            new ReportSingleChoiceDynamicFilter
                            {
                                Title = $"{reportEntity}.{jobJoinColumn.ReportColumn}",
                                Text = $"{reportEntity}.{jobJoinColumn.ReportColumn}",
                                SortDirection = wrSortDirection.Ascending,
                                Operation = wrFilterOperator.EqualTo,
                                Values = new List<String> { joinValue },
                                ShouldDisplay = false
                            });

                        // Builds ANDed equality terms such as [Contacts].[CustomerId] = '1' AND
                        // [Contacts].[Region] = 'N', used below to select this group's rows from
                        // jobsTable.
                        if (batchFilter == null)
                        {
                            batchFilter = $"[{batchEntity}].[{jobJoinColumn.BatchColumn}] = '{escapedJoinValue}'";
                        }
                        else
                        {
                            batchFilter += $" AND [{batchEntity}].[{jobJoinColumn.BatchColumn}] = '{escapedJoinValue}'";
                        }

                        // Comma-joined raw values such as "1, N", passed as the batch_filter
                        // parameter and used as the group's label in the summary.
                        if (batchFilterList == null)
                        {
                            batchFilterList = joinValue;
                        }
                        else
                        {
                            batchFilterList = $"{batchFilterList}, {joinValue}";
                        }
                    }

                    // we have the <email> field, but we don't use it
                    reportJob.AddUpdateParameter(
                        "batch_filter",
                        batchFilterList);

                    // re-initialize the email list...
                    sched.EmailToList.Clear();

                    // Comma-separated addresses of the group's rows, passed as the batch_email
                    // parameter.
                    var emailRecipient = new StringBuilder();

                    // work out which addresses we send to
                    foreach (DataRow emailRow in jobsTable.Select(batchFilter))
                    {
                        // Every matching row adds its address, so a group of three rows adds three
                        // To entries.
                        var emailAddress = emailRow[entityToFieldQualified].ToString();

                        sched.AddEmailTo(emailAddress);

                        if (emailRecipient.Length > 0)
                        {
                            emailRecipient.Append(", " + emailAddress);
                        }
                        else
                        {
                            emailRecipient.Append(emailAddress);
                        }

                        // pass the values of each matching record
                        // out to the report as parameters
                        //
                        foreach (DataRow column in entityColumns.Rows)
                        {
                            // Parameters are named batch_ plus the lower-case column name, such as
                            // batch_firstname; the same names are set once for each matching row
                            // of the group.
                            var columnName = column[0].ToString();
                            var columnNameLower = columnName.ToLower();

                            if (columnName != "email"   // email is the "to" email address not an email of the record
                                && columnName != "filter")
                            {
                                var fieldQualified = $"{batchEntity}.{columnName}";

                                reportJob.AddUpdateParameter(
                                    $"batch_{columnNameLower}",
                                    emailRow[fieldQualified].ToString());
                            }
                        }
                    }

                    reportJob.AddUpdateParameter(
                        "batch_email",
                        emailRecipient.ToString());

                    // Runs this group's job and returns its result for the switch below.
                    var jobResult = this.reExecuteBaseReport(reportJob, schedulerInfo.ReportType);

                    if (log.IsInfoEnabled)
                    {
                        log.InfoFormat(
                            "Report {0} completed with value {1}",
                            sched.ScheduleName,
                            reportJob.ExecuteResult.ToString());
                    }

                    // Each group resets the status, so a status set by an earlier group's failure
                    // is overwritten by later groups, and the final status reflects the last
                    // group.
                    this.JobInfo.Status = JobStatus.Ready;

                    if (emailToDetails)
                    {
                        // A summary line reads like "1, N : a@x, b@x : " and is followed by the
                        // result text and a newline.
                        jobEmailIndex.Append(batchFilterList + " : " + emailRecipient.ToString() + " : ");
                    }

                    // Runs the OnScheduledReportComplete server event on the base job's report,
                    // with true as its default and this group's job as argument; the result
                    // decides whether a successful group's output is queued.
                    var batchRecordCompleteResult = (bool)schedulerJob.Report.ServerEvents.Execute(
                        ServerEventType.OnScheduledReportComplete,
                        true,
                        reportJob);

                    switch (jobResult)
                    {
                        // Processing continues with the next group after a failure; only the
                        // counters, summary text and status record it.
                        case wrExecuteReturnValue.ExceptionThrown:

                            failCount++;
                            EventLogger.LogException(log, "Report Threw Exception", reportJob.Exception);

                            log.Info("Report: " + sched.ReportBaseName + " threw an exception");

                            if (emailToDetails)
                            {
                                jobEmailIndex.Append(
                                    schedulerJobPageInfo.LanguageDict.GetInfo("ScheduleExecuteErrorMsg", false).Html);
                            }

                            if (this.IsAbendable)
                            {
                                this.JobInfo.Status = JobStatus.Abended;
                            }
                            break;
                        case wrExecuteReturnValue.NothingQualified:
                            noDataCount++;

                            log.Info("Nothing has qualified for report: " + sched.ReportBaseName);

                            if (emailToDetails)
                            {
                                jobEmailIndex.Append(
                                    schedulerJobPageInfo.LanguageDict.GetInfo("ScheduleExecuteNoDataQualifiedMsg", false).Html);
                            }

                            this.JobInfo.Status = JobStatus.Ready;
                            break;
                        case wrExecuteReturnValue.ReportLoadErrors:

                            failCount++;
                            log.Info("Errors in report: " + sched.ReportBaseName + "; cannot execute");

                            if (emailToDetails)
                            {
                                jobEmailIndex.Append(
                                    schedulerJobPageInfo.LanguageDict.GetInfo("ScheduleExecuteLayoutErrorMsg", false).Html);
                            }

                            if (this.IsAbendable)
                            {
                                this.JobInfo.Status = JobStatus.Abended;
                            }
                            break;
                        case wrExecuteReturnValue.Canceled:

                            failCount++;
                            log.Info("Report: " + sched.ReportBaseName + " canceled by user");

                            this.JobInfo.Status = JobStatus.UserAbort;
                            break;
                        // If OnScheduledReportExecuteSuccess returns true and the job is not
                        // synchronous, the group is marked successful without queuing output.
                        // Otherwise its schedule is written back and, when
                        // batchRecordCompleteResult is true, the output is emailed or the export
                        // data list is stored.
                        case wrExecuteReturnValue.Success:
                            successCount++;

                            this.JobInfo.Status = JobStatus.Ready;

                            if (emailToDetails)
                            {
                                jobEmailIndex.Append(
                                    schedulerJobPageInfo.LanguageDict.GetInfo("ScheduleExecuteSuccessMsg", false).Html);
                            }

                            // if the onscheduledsuccess returns true, 
                            if (reportJob.Report.ServerEvents.Execute(ServerEventType.OnScheduledReportExecuteSuccess, false) is bool scheduledSuccess
                                && scheduledSuccess == true
                                && !this.IsSynchronous)
                            {
                                reportJob.SetSuccess();
                            }
                            else
                            {
                                // Writes sched, with this group's recipients and subject settings,
                                // into reportJob's XML before AddOutputJob reads reportJob.Xml.
                                reportJob.GetXml(sched);

                                // add the output job to the schedule for emailing for this parameter instance
                                if (batchRecordCompleteResult)
                                {
                                    if (sched.SendReportInEmail)
                                    {
                                        this.AddOutputJob(reportJob);
                                    }
                                    else
                                    {
                                        // Stores the base job's export data list XML on this job's
                                        // info; each later successful group replaces it.
                                        this.JobInfo.JobExportDataListXml = schedulerJob.GetJobExportDataListXml();
                                    }
                                }

                                // otherwise set the complete
                                reportJob.SetSuccess();
                            }

                            break;
                        // Other results only add the unknown-error text and are counted in the
                        // total alone.
                        default:
                            if (emailToDetails)
                            {
                                jobEmailIndex.Append(
                                    schedulerJobPageInfo.LanguageDict.GetInfo("ScheduleExecuteUnknownErrorMsg", false).Html);
                            }

                            break;
                    }

                    if (emailToDetails)
                    {
                        jobEmailIndex.Append(Environment.NewLine);
                    }

                    // discard the report job
                    reportJob = null;

                    // for large batch jobs, the GC doesn't collect memory,
                    // resulting in a failure before the job ends
                    //
                    if ((totalCount % this.garbageCollectCount) == 0)
                    {
                        Utilities.CollectGarbage();
                    }
                }

                try
                {
                    // File.Exists returns false for a null path, so nothing is deleted when no
                    // download file was recorded. A failed delete is only logged and does not
                    // change the result.
                    if (File.Exists(downloadFn))
                    {
                        File.Delete(downloadFn);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to delete report output file:" + downloadFn, ex);
                }

                if (emailToDetails)
                {
                    // output the start & end details
                    jobEmailIndex.Append(Environment.NewLine);

                    // Totals are appended as "label : count" lines after a blank line.
                    jobEmailIndex.Append(
                        string.Format(
                            "{0} : {1}{2}",
                            schedulerJobPageInfo.LanguageDict.GetInfo("BatchTotalJobsMsg", false).Html,
                            totalCount,
                            Environment.NewLine));

                    jobEmailIndex.Append(
                        string.Format(
                            "{0} : {1}{2}",
                            schedulerJobPageInfo.LanguageDict.GetInfo("BatchSuccessMsg", false).Html,
                            successCount,
                            Environment.NewLine));

                    jobEmailIndex.Append(
                        string.Format(
                            "{0} : {1}{2}",
                            schedulerJobPageInfo.LanguageDict.GetInfo("BatchNoDataMsg", false).Html,
                            noDataCount,
                            Environment.NewLine));

                    jobEmailIndex.Append(
                        string.Format(
                            "{0} : {1}{2}",
                            schedulerJobPageInfo.LanguageDict.GetInfo("BatchFailMsg", false).Html,
                            failCount,
                            Environment.NewLine));

                    // build a new schedule XML for generating
                    // an output email for the summary

                    // get the schedule info object back from the schedulerJob instance
                    // and set back to null its XML so that it is refreshed
                    //
                    var schedulerInfoSummary = schedulerJob.ScheduleInfo;
                    // The base schedule is reused for the summary: its lists are replaced by the
                    // batch To and Cc lists, while Bcc and ReplyTo stay empty.
                    schedulerInfoSummary.EmailToList.Clear();
                    schedulerInfoSummary.EmailCcList.Clear();
                    schedulerInfoSummary.EmailBccList.Clear();
                    schedulerInfoSummary.EmailReplyToList.Clear();

                    // grab each element from the pre-evaluate form fields
                    foreach (var item in schedulerInfoSummary.BatchEmailToList)
                    {
                        schedulerInfoSummary.EmailToList.Add(item);
                    }

                    foreach (var item in schedulerInfoSummary.BatchEmailCcList)
                    {
                        schedulerInfoSummary.EmailCcList.Add(item);
                    }

                    // create the normal email title
                    var titleJobInfo = $"{schedulerInfoSummary.ScheduleName}";
                    var titleReportInfo = $"{schedulerInfoSummary.ReportName}";
                    var titleSummary = $"{schedulerJobPageInfo.LanguageDict.GetInfo("ScheduleBatchSummaryMsg", false).Html}";

                    // The subject reads "ScheduleName - ReportName : summary text".
                    schedulerInfoSummary.EmailSubject = string.Format("{0} - {1} : {2}", titleJobInfo, titleReportInfo, titleSummary);

                    // either HTML email or plain text
                    if (schedulerJobPageInfo.SetupData.General.AllowHtmlInScheduledEmails)
                    {
                        // When HTML is allowed in scheduled emails, each newline in the summary
                        // becomes <br>.
                        schedulerInfoSummary.EmailBody = jobEmailIndex.ToString().Replace("\n", "<br>");
                    }
                    else
                    {
                        schedulerInfoSummary.EmailBody = jobEmailIndex.ToString();
                    }

                    schedulerInfoSummary.IncludeReportAttachment = false;

                    // now add the output email summary
                    this.AddBatchSummaryOutputJob(schedulerJob, schedulerInfoSummary);
                }

                // Only the base job's result decides the return value, so group failures do not
                // make Execute return false, though they may leave the status Abended or
                // UserAbort.
                return schedulerJob.ExecuteResult != wrExecuteReturnValue.ExceptionThrown
                        && schedulerJob.ExecuteResult != wrExecuteReturnValue.ReportLoadErrors;

            }
            catch (Exception ex)
            {
                log.Error("Caught exception running BatchJob", ex);
                this.JobInfo.Status = JobStatus.Abended;
                return false;
            }
            finally
            {
                this.JobInfo.LastExecuteDate = DateTime.Now;
                this.JobInfo.ExecuteCount++;

                this.BaseJobId = Guid.Empty;
            }
        }

        // Summary:
        //   Adds an output job for the batch summary
        private void AddBatchSummaryOutputJob(SchedulerJob schedulerJob, ReportScheduleInfo adjustedInfo)
        {
            // Queues a SendEmailJob built from the base job's XML, regenerated with the summary
            // schedule, and copies the base job's result onto it.
            var queue = new JobQueue();
            var emailJob = new SendEmailJob(schedulerJob.GetXml(adjustedInfo), true, true);

            var jobContext = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, schedulerJob.JobId);
            emailJob.JobInfo.ExecuteResult = schedulerJob.ExecuteResult;

            queue.AddJob(emailJob);
        }

        // Summary:
        //   adds an email output job to the job queue
        private void AddOutputJob(SchedulerJob schedulerJob)
        {
            // Emails when email output is enabled or the schedule is named "Immediate", and then
            // only if SendReportInEmail is set; otherwise a DiskJob is queued. Both jobs get the
            // download file from the execution context keyed by the group's job id.
            if (this.isEmailScheduledReports || schedulerJob.ScheduleInfo.ScheduleName == "Immediate")
            {
                if (schedulerJob.ScheduleInfo.SendReportInEmail)
                {
                    var queue = new JobQueue();
                    var emailJob = new SendEmailJob(schedulerJob.Xml, true, true);
                    // Marks the email job as coming from a batch run, matching the type set in the
                    // constructor.
                    emailJob.JobInfo.InitType = "BatchReport";

                    var jobContext = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, schedulerJob.JobId);
                    emailJob.JobInfo.DownloadFn = jobContext.DownloadFn;
                    emailJob.JobInfo.ExecuteResult = schedulerJob.ExecuteResult;

                    queue.AddJob(emailJob);
                }
            }
            else
            {
                var queue = new JobQueue();
                // The disk job inherits this job's synchronous flag, and the report base name is
                // passed with it.
                var diskJob = new DiskJob(schedulerJob.Xml, true, this.IsSynchronous);

                var jobContext = ExecutionManager.GetExecution(null, Config.TempDirectory, Config.ExportDirectory, schedulerJob.JobId);
                diskJob.JobInfo.DownloadFn = jobContext.DownloadFn;
                diskJob.JobInfo.ExecuteResult = schedulerJob.ExecuteResult;
                diskJob.ReportName = schedulerJob.ScheduleInfo.ReportBaseName;
                queue.AddJob(diskJob);
            }
        }

        public override bool IsScheduleable
        {
            // Synchronous jobs cannot be scheduled; the same rule applies to suspending them
            // below.
            get { return !this.IsSynchronous; }
        }

        public override bool IsSuspendable
        {
            get { return !this.IsSynchronous; }
        }

        public override bool IsTopPriority
        {
            get { return this.scheduleInfo.IsTopPriority; }
        }

        // Summary: 
        //   is the current job a synchronous immediate job?
        //
        public override bool IsSynchronous
        {
            // Synchronous only when the pattern is Once and the schedule flag is set, so a daily
            // schedule with IsSynchronous set still runs asynchronously.
            get { return this.scheduleInfo.RecurrencePattern == ReportScheduleInfo.RecurrencePatternType.Once && this.scheduleInfo.IsSynchronous; }
        }

        private bool IsAbendable
        {
            // Decides whether a report error or exception abends the job, both in the base run and
            // in each group.
            get { return (this.IsSynchronous || Config.AbendUponReportError); }
        }

        // Summary: 
        //   Loads the job's status and schedule params
        protected void LoadJobInfo(bool createNewJobId)
        {
            // Parses XMLData into a throwaway SchedulerJob, using the overload with two false
            // flags, to read the job info and schedule.
            var schedulerJob = new SchedulerJob(pageInfo);
            schedulerJob.LoadXml(
                XMLData,
                false,
                false);

            // When the parsed XML has no job info, the current JobInfo is kept; otherwise its
            // values are copied in through XML, with a new job id when asked.
            if (schedulerJob.JobInfo != null)
            {
                this.JobInfo.LoadXml(schedulerJob.JobInfo.GetXml(), createNewJobId);
            }
            
            // The schedule is replaced on every load, so ReloadJob picks up schedule edits; the
            // job name always follows the schedule name.
            this.scheduleInfo = schedulerJob.ScheduleInfo;
            this.JobInfo.Name = schedulerJob.ScheduleInfo.ScheduleName;
            
            if (log.IsInfoEnabled)
            {
                log.InfoFormat(
                    "Loading BatchJob {0}",
                    this.JobInfo.Name);
            }
        }

        // Summary: 
        //   Recalculates the next execute date
        private void ResetFromXML(bool recalcExecuteDate)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("Loading WebReport {0}", this.scheduleInfo.ScheduleName);
            }
            
            // Nothing changes unless recalculation is requested.
            if (recalcExecuteDate)
            {
                var calculator = new ScheduleCalculator(
                    this.scheduleInfo,
                    Config.GetPageInfo(xmlData),
                    this.JobInfo.LastExecuteInstant,
                    this.JobInfo.SequenceStartDate);

                CalculatedScheduleDate calculatedExecuteDate = null;

                // NextExecuteDate is used only when the job has run before and the schedule
                // repeats; a new job, or one that does not repeat, starts from InitialDate.
                if (this.JobInfo.LastExecuteDate != DateTime.MinValue
                    && this.scheduleInfo.RepeatEvery)
                {
                    calculatedExecuteDate = calculator.NextExecuteDate();
                }
                else
                {
                    calculatedExecuteDate = calculator.InitialDate();
                }

                this.JobInfo.NextExecuteInstant = calculatedExecuteDate.NextExecuteDateTime;
                this.jobInfo.SequenceStartDate = calculatedExecuteDate.SequenceStartDateTime;

                // The format puts the job id, argument {3}, first, and prints the sequence start
                // in UTC.
                log.InfoFormat(
                    "ResetFromXML: {3} NextExecuteDate has been recalculated: Next:{0:s} LastExecute:{1:s} Sequence:{2:s}",
                    this.JobInfo.NextExecuteDate,
                    this.JobInfo.LastExecuteDate,
                    this.jobInfo.SequenceStartDate.ToDateTimeUtc(),
                    this.jobInfo.JobId);
            }
        }

        public override void ReloadJob()
        {
            // Re-reads the job info and schedule without a new id and without recalculating the
            // next date.
            LoadJobInfo(false);
        }

        public override void OnScheduleUpdate()
        {
            // Forces the next date to be recalculated from the schedule currently held.
            ResetFromXML(true);
        }

        public override bool DoesJobRunReports
        {
            // Batch jobs always run reports.
            get { return true; }
        }

    }

    // used for mapping to key database names between a batch entity
    // and a report entity
    //
    // so that  the report runs with the correct data for the batch job
    //
    internal class BatchJoinColumn
    {
        /// <summary>
        /// BatchColumn is the column name on the batch entity, used to read and group values;
        /// ReportColumn is the name on the report entity used in filter text. Batch CustomerId
        /// mapped to report CustId gives a filter on Orders.CustId with each Contacts.CustomerId
        /// value.
        /// </summary>
        public string BatchColumn;
        public string ReportColumn;
    }
}
