namespace NorreRio.Models
{
    /// <summary>
    /// Which local rows the SQL-bridge send queues. New rows are queued in every mode, changed
    /// rows in every mode but RetryFailed.
    /// </summary>
    public enum SyncMode
    {
        Full,
        NewAndUpdated,
        Intelligent,
        RetryFailed,
        UpdatedOnly
    }

    /// <summary>
    /// A remote row found by its portal id through the SQL bridge.
    /// </summary>
    public class ExistingRecord
    {
        public int? API_ID { get; set; }
    }

    /// <summary>
    /// A row of ids returned by the SQL bridge. Besides API_ID, the notice write-backs read
    /// Notice_ID (the desktop notice key) and id by name, so they are kept when the bridge returns
    /// them.
    /// </summary>
    public class ApiIdResponse
    {
        public long API_ID { get; set; }
        public int? Notice_ID { get; set; }
        public long? id { get; set; }
        /// <summary>
        /// The notice sends' column name for API_ID, the portal id; only API_ID goes into JSON.
        /// </summary>
        public long NoticeID { get => API_ID; set => API_ID = value; }
        public bool ShouldSerializeNoticeID() => false;
    }

    /// <summary>
    /// A loaded job-details row, used to look up an employee's first name by number.
    /// </summary>
    public class JobDetailsItem
    {
        public int EmployeeNo { get; set; }
        public string? FirstName { get; set; }
    }
}
