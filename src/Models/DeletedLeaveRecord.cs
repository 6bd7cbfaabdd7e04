/*
 * Keeps a snapshot of one deleted leave entry: who it was for, its type and dates, Period and
 * Yearx, the approval and taken flags, and the application details.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class DeletedLeaveRecord
    {
        /// <summary>
        /// id is a string here, while Melreria_id is a nullable int and StaffIdentity a plain int
        /// that defaults to 0.
        /// </summary>
        public string? id { get; set; }
        public int StaffIdentity { get; set; }
        public string? EmployeeKey { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? StaffNo { get; set; }
        public string? StaffName { get; set; }
        public string? LeaveType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? StopDate { get; set; }
        public int Period { get; set; }
        public int Yearx { get; set; }
        public bool Approved { get; set; }
        public bool NotApproved { get; set; }
        public bool Taken { get; set; }
        public int? Melreria_id { get; set; }

        public DateTime? ApplicationDate { get; set; }
        public string? Memo { get; set; }
        public string? Reliever { get; set; }
        /// <summary>
        /// Days is a float, so fractional days such as 0.5 are held; Period is a separate int.
        /// </summary>
        public float Days { get; set; }
    }
}
