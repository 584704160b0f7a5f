/*
 * Sends a scheduled report's result by email as a queued job. WebReportJob queues it with the
 * report's output file name and execute result in JobInfo. Execute builds the message from the
 * schedule XML through SchedulerJob, picks the body text by that result and attaches the file on
 * success. Each Execute call makes up to two send attempts, and after enough failed calls the job
 * gives up; Reschedule pushes a still-Ready job back by the configured retry delay. By default the
 * output file is deleted after a pass without exceptions, so a failed attempt keeps it for the
 * next retry.
 */
#region

using System;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Security;
using System.Threading;
using System.Web.Security;
using log4net;
using NodaTime;
using QuaneVo.Api.Common;
using QuaneVo.Api.Programmability;

#endregion

namespace QuaneVo.Api.Scheduler {
    public class SendEmailJob : Job {
        /// <summary>
        /// When false, the report output file is kept after sending.
        /// </summary>
        private bool removeDownloadFn = true;
        /// <summary>
        /// Counts Execute calls on this instance and sets the cut-off between retrying and
        /// abending.
        /// </summary>
        private int m_retry_count;

        public SendEmailJob(string xmlData, bool createNewJobId = true, bool removeDownloadFn = true) : base(xmlData, createNewJobId) {
            this.removeDownloadFn = removeDownloadFn;
            JobInfo.Type = @"SendEmailJob";
            // The job is due at once, and ExecuteCount starts at 1 for a new email job.
            JobInfo.NextExecuteInstant = LanvalinTime.LocalInstant;
            JobInfo.ExecuteCount = 1;
        }

        public override void SetXML(string value, bool createNewJobId = false) {
            if (value != null) {
                // Once XML is held, a new value only replaces the text; JobInfo is loaded only the
                // first time.
                if (xmlData != null) // if xmlData is null, have to do a full initialize of object
                    xmlData = value;
                else {
                    xmlData = value;
                    LoadJobInfo(createNewJobId);
                }
            }
        }

        private string GetLanguageString(string id) {
            PageInfo.LoadLanguageDict();
            return PageInfo.LanguageDict.GetInfo(id).Html;
        }

        /// <summary>
        /// Built lazily from XMLData on first use, then reused for the language strings and the
        /// SchedulerJob.
        /// </summary>
        private PageInfo PageInfo {
            get {
                if (pageInfo==null)
                    pageInfo=Config.GetPageInfo(XMLData);
                return pageInfo;
            }
        }

        //
        // Executes and sets Status
        public override bool Execute() {
            // Automatically retry once after waiting a few seconds

            if (log.IsInfoEnabled)
                log.InfoFormat("Execute SendEmailJob '{0}'", JobInfo.Name);

            m_retry_count++;

            // SendEmail reports its outcome only through JobInfo.Status, which is checked after
            // each attempt.
            SendEmail();

            if (JobInfo.Status==JobStatus.Completed) {
                return true;
            }
            Thread.Sleep(5000);

            SendEmail();

            if (JobInfo.Status==JobStatus.Completed) {
                return true;
            }

            // Both attempts failed. For example, on the 9th call the count is 9 and the job goes
            // back to Ready for Reschedule, while on the 10th call it becomes Abended.
            JobInfo.Status=m_retry_count<10? JobStatus.Ready: JobStatus.Abended;

            return false;
        }

        private void SendEmail() {
            Stream	contentStream = null;
            MailMessage mMsg = null;
            SmtpClient	siSmtp = null;

            try {
                siSmtp = Config.GetSmtpClient();
                if(siSmtp == null) {
                    log.Info("SendEmail job ignored - SMTP configuration is not set");
                } else {
                    SchedulerJob job = new SchedulerJob(PageInfo);

                    job.LoadXml(XMLData, Config.TempDirectory, Config.BinDirectory, Config.ExportDirectory, this);

                    mMsg = new MailMessage{
                        IsBodyHtml = PageInfo.SetupData.General.AllowHtmlInScheduledEmails
                    };

                    mMsg.Sender = new MailAddress(Config.SmtpFrom,Config.SmtpFromName);
                    mMsg.From = mMsg.Sender;

                    foreach(string s in job.ScheduleInfo.GetActualEmailToList()) {
                        mMsg.To.Add(new MailAddress(s));
                    }

                    foreach(string s in job.ScheduleInfo.GetActualEmailBccList()) {
                        mMsg.Bcc.Add(new MailAddress(s));
                    }

                    foreach(string s in job.ScheduleInfo.GetActualEmailCcList()) {
                        mMsg.CC.Add(new MailAddress(s));
                    }

                    foreach (string s in job.ScheduleInfo.GetActualEmailReplyToList())
                    {
                        mMsg.ReplyToList.Add(new MailAddress(s));
                    }

                    mMsg.Subject = job.ScheduleInfo.FormattedEmailSubject;

                    // The ExecuteResult set by WebReportJob decides the body. Only Success carries
                    // the schedule's own body text and attachment; the other results send a
                    // localized notice instead.
                    switch (JobInfo.ExecuteResult) {
                        case wrExecuteReturnValue.Success:
                            mMsg.Body = job.ScheduleInfo.FormattedEmailBody;
                            if (job.ScheduleInfo.IncludeReportAttachment) {
                                contentStream = new FileStream(JobInfo.DownloadFn, FileMode.Open, FileAccess.Read);
                                // For example, Name "Weekly", ReportBaseName "Sales" and a
                                // DownloadFn ending in ".pdf" give "Weekly_Sales.pdf".
                                string attachName = $"{JobInfo.Name}_{job.ScheduleInfo.ReportBaseName}{Path.GetExtension(JobInfo.DownloadFn)}";
                                mMsg.Attachments.Add(AttachmentHelper.CreateAttachment(contentStream, attachName));
                            }
                            break;
                        case wrExecuteReturnValue.NothingQualified:
                            mMsg.Body = GetLanguageString("ScheduleExecuteNoDataQualifiedMsg");
                            break;
                        case wrExecuteReturnValue.ReportLoadErrors:
                            mMsg.Body = GetLanguageString("ScheduleExecuteLayoutErrorMsg");
                            break;
                        case wrExecuteReturnValue.ExceptionThrown:
                            mMsg.Body = GetLanguageString("ScheduleExecuteErrorMsg");
                            break;
                        default:
                            mMsg.Body = GetLanguageString("ScheduleExecuteUnknownErrorMsg");
                            break;
                    }

                    if (!string.IsNullOrEmpty(Config.EmailAddendum)) {
                        mMsg.Body += Environment.NewLine + Config.EmailAddendum;
                    }

                    // SmtpTimeout is in seconds and SmtpClient expects milliseconds. The sign
                    // switch makes a negative setting count as its absolute value, so 30 and -30
                    // both give 30000.
                    siSmtp.Timeout = Config.SmtpTimeout * (Config.SmtpTimeout >=0 ? 1000 : -1000);

                    siSmtp.Send(mMsg);
                }
            } catch (SmtpFailedRecipientException se) {
                // A rejected recipient ends as Completed, so Execute returns true and no retry is
                // made.
                EventLogger.LogException(log, "Invalid recipient specified for schedule " + JobInfo.JobId, se);
                JobInfo.Status = JobStatus.Completed;
                return;
            } catch(Exception e) {
                // Any other failure marks the attempt Abended and returns before the file cleanup
                // below, so the output file stays for a later attempt.
                log.Error("Caught exception sending email", e);
                JobInfo.Status = JobStatus.Abended;
                return;
            } finally {
                // Runs on every path, and cleanup errors are only logged so they never replace the
                // job's status.
                try {
                    JobInfo.LastExecuteDate = DateTime.Now;
                    if(contentStream != null)
                        contentStream.Close();

                    if (mMsg != null)
                        mMsg.Attachments.Clear();
                } catch (Exception ex) {
                    log.Info("Exception during SendEmailJob Cleanup - not important", ex);
                }
            }

            try {
                if(contentStream != null)
                    contentStream.Close();

                // Reached only when no exception escaped the send, including when SMTP is not
                // configured.
                if (removeDownloadFn && File.Exists(JobInfo.DownloadFn))
                    File.Delete(JobInfo.DownloadFn);
            } catch(Exception ex) {
                log.Error("Failed to delete report output file:"+JobInfo.DownloadFn, ex);
            }
            JobInfo.Status = JobStatus.Completed;
        }


        /// <summary>
        /// A Ready status here means Execute left retries remaining, and the next attempt is set
        /// EmailRetryTime minutes from now.
        /// </summary>
        public override void Reschedule() {
            // if still a ready status
            if (JobInfo.Status==JobStatus.Ready)
                JobInfo.NextExecuteInstant = LanvalinTime.LocalInstant+Duration.FromMinutes(Config.EmailRetryTime);
        }

        public override bool IsScheduleable => true;
        public override bool IsSuspendable => false;
        public override bool IsTopPriority => false;
        public override bool IsSynchronous => false;

        /// <summary>
        /// Reads the schedule XML only to copy the schedule name and any embedded job info into
        /// this job's JobInfo.
        /// </summary>
        protected void LoadJobInfo(bool createNewJobId) {
            PageInfo pageInfo = GetPageInfo();
            SchedulerJob job = new SchedulerJob(pageInfo);
            job.LoadXml(XMLData, false, false);
            JobInfo.Name = job.ScheduleInfo.ScheduleName;
            if (job.JobInfo != null)
                JobInfo.LoadXml(job.JobInfo.GetXml(), createNewJobId);

            if (log.IsInfoEnabled)
                log.InfoFormat("Loading SendEmailJob {0}", JobInfo.Name);
        }

        public override void ReloadJob() {
            LoadJobInfo(false);
        }

        public override void OnScheduleUpdate() { }

        public override bool DoesJobRunReports => false;

        /// <summary>
        /// Builds a base64, non-inline attachment whose display name and file name match.
        /// </summary>
        private class AttachmentHelper {
            public static Attachment CreateAttachment(Stream attachmentStream, string displayName) {
                return new Attachment(attachmentStream, displayName) {
                    TransferEncoding = TransferEncoding.Base64,
                    ContentDisposition = { Inline = false, FileName = displayName },
                    Name = displayName
                };
            }
        }
    }

}
