/*
 * Holds one leave entry with its dates, type, approval and taken flags, Days, and three nullable
 * timestamps.
 */
namespace NorreRio.Models
{
    public class LeaveRecord
    {
        public int Yearx { get; set; }
        public int Period { get; set; }
        public string? num { get; set; }
        public string? EmployeeKey { get; set; }
        public string? LeaveType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? StopDate { get; set; }
        public bool Approved { get; set; }
        public bool NotApproved { get; set; }
        public bool Taken { get; set; }

        public int? Melreria_id { get; set; }

        /// <summary>
        /// Api_id is a string here, while Melreria_id is a nullable int.
        /// </summary>
        public string? Api_id { get; set; }
        public float Days { get; set; }
        /// <summary>
        /// databasePath and RecalcNeeded travel with each record, and RecalcNeeded is false unless
        /// set.
        /// </summary>
        public string? databasePath { get; set; }
        public bool RecalcNeeded { get; set; }
        public DateTime? ApplicationDate { get; set; }
        public string? Memo { get; set; }
        public string? Reliever { get; set; }
        public DateTime? last_modified { get; set; }
        public DateTime? Leave_Last_Modified { get; set; }
        public DateTime? Online_Leave_Modified { get; set; }
    }
}
