/*
 * Defines a serializable exception that carries a ReportSchedulerExceptionType. Its Message hides
 * the base property and names that type. Reading Message through an Exception-typed reference
 * returns the base text instead.
 */
using System;

namespace QuaneVo.Api.Scheduler
{
    [Serializable]
    public class ReportSchedulerException : System.Exception
    {
        public ReportSchedulerException() : base() { }

        public ReportSchedulerException(ReportSchedulerExceptionType type) : this()
        {
            ExceptionType = type;
        }

        private ReportSchedulerExceptionType m_exceptionType;

        public ReportSchedulerExceptionType ExceptionType
        {
            get
            {
                return m_exceptionType;
            }
            set
            {
                m_exceptionType = value;
            }
        }

        public new string Message
        {
            get
            {
                return "ReportSchedulerException:" + ExceptionType.ToString();
            }
        }
    }
}
