using System.Text.Json.Serialization;

namespace NorreRio.Models
{
    /// <summary>
    /// Notice (message) record; the ids default to 0, not null, when not supplied.
    /// </summary>
    public class Notices
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public DateTime? DATEZ { get; set; }
        public string? DESC { get; set; }
        public string? MESSAGE_SUBJECT { get; set; }
        public string? MESSAGE { get; set; }
        public int? MESSAGE_ID { get; set; } = 0;
        public DateTime? MESSAGE_Last_Modified { get; set; }
        public DateTime? Online_MESSAGE_Modified { get; set; }
        public int? API_ID { get; set; } = 0;
        public int? id { get; set; } = 0;
        public int? ORIGINAL_ID { get; set; } = 0;
    }


    /// <summary>
    /// Links a notice to one recipient employee, with its own ids separate from the notice's.
    /// </summary>
    public class Notice_Employees
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        /// <summary>
        /// Defaults to 0, so 0 means not yet assigned.
        /// </summary>
        public int? NOTICE_ID { get; set; } = 0;
        public DateTime? DATE_SENT { get; set; }
        public int? MESSAGE_ID { get; set; } = 0;
        public DateTime? MESSAGE_EMPLOYEES_Last_Modified { get; set; }
        public DateTime? Online_MESSAGE_EMPLOYEES_Modified { get; set; }
        public int? API_ID { get; set; } = 0;
        public int? Melreria_id { get; set; } = 0;
        public int? id { get; set; } = 0;
        public int? ORIGINAL_ID { get; set; } = 0;
    }
}
