namespace QuaneVo.Api.Common
{
    /// <summary>
    /// One line of the performance log written by PerfLog. ToString gives the text logged: the
    /// record kind followed by the record as JSON.
    /// </summary>
    public abstract class PerfRecord
    {
        /// <summary>Id of the timed event.</summary>
        public string Id { get; set; }
        /// <summary>Id of the enclosing event on the same thread, or null at top level.</summary>
        public string ParentId { get; set; }
        /// <summary>Name of the timed event.</summary>
        public string Name { get; set; }
        /// <summary>Managed id of the thread the event ran on.</summary>
        public int ThreadId { get; set; }
        /// <summary>User id of the session, or "?".</summary>
        public string UserId { get; set; }
        /// <summary>Company id of the session, or "?".</summary>
        public string CompanyId { get; set; }
        /// <summary>Session number of the PageInfo, or "?".</summary>
        public string SessionNum { get; set; }
        /// <summary>Web session id.</summary>
        public string SessionId { get; set; }
        /// <summary>Nesting depth on the thread; 1 at top level.</summary>
        public int Depth { get; set; }

        /// <summary>
        /// Record kind written before the JSON, e.g. "PerfEnter".
        /// </summary>
        protected abstract string Kind { get; }

        /// <summary>
        /// The log line: kind and the record's properties as JSON.
        /// </summary>
        public override string ToString()
        {
            return Kind + " " + Json.Serialize(this, false, Json.Encoding.None);
        }
    }

    /// <summary>
    /// Written when a timed event starts.
    /// </summary>
    public class PerfRecordEnter : PerfRecord
    {
        /// <inheritdoc />
        protected override string Kind { get { return "PerfEnter"; } }
    }

    /// <summary>
    /// Written when a timed event ends, with its timings.
    /// </summary>
    public class PerfRecordExit : PerfRecord
    {
        /// <summary>CPU time of the thread, in seconds.</summary>
        public double ThreadTime { get; set; }
        /// <summary>CPU time of the whole process, in seconds.</summary>
        public double ProcessorTime { get; set; }
        /// <summary>Wall-clock time, in seconds.</summary>
        public double ClockTime { get; set; }
        /// <summary>Wall-clock stopwatch, in milliseconds.</summary>
        public long Stopwatch { get; set; }
        /// <summary>Thread execution stopwatch, in milliseconds.</summary>
        public long EStopwatch { get; set; }

        /// <inheritdoc />
        protected override string Kind { get { return "PerfExit"; } }
    }
}
