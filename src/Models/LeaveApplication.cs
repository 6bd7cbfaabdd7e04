/*
 * Holds one leave application: who applied (Num, Staffno and EmployeeKey), the dates and
 * LeaveType, the approval, notification and taken flags, the memo and reliever, and three nullable
 * timestamps.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class LeaveApplication
    {
        public int Yearx { get; set; }
        public int Period { get; set; }
        public string? Num { get; set; }
        public string? Staffno { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? StopDate { get; set; }
        public string? LeaveType { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        /// <summary>
        /// id is a string, while Melreria_ID is a plain int that defaults to 0. Its capital D
        /// differs from Melreria_id in other models, which matters for exact-name copies but not
        /// for case-insensitive Newtonsoft reading.
        /// </summary>
        public string? id { get; set; }
        public int Melreria_ID { get; set; }
        public bool Approved { get; set; }
        public bool NotApproved { get; set; }
        public bool Notified { get; set; }
        public bool Taken { get; set; }
        public DateTime? ApplicationDate { get; set; }
        public string? Memo { get; set; }
        public string? Reliever { get; set; }
        public DateTime? last_modified { get; set; }
        public DateTime? Leave_Last_Modified { get; set; }
        public DateTime? Online_Leave_Modified { get; set; }
    }
}
