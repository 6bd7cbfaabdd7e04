/*
 * Two models hold a notice and its delivery to one employee. Each keeps its stored fields under
 * upper-case names and adds alias properties that read and write the same backing member under
 * another name. Each alias's ShouldSerialize method returns false, which under Newtonsoft's
 * convention leaves the alias out of output. Reading JSON still fills an alias, and the value
 * lands on the original member.
 */
using System.Text.Json.Serialization;

namespace NorreRio.Models
{
    public class Notices
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public DateTime? DATEZ { get; set; }
        public string? DESC { get; set; }
        public string? MESSAGE_SUBJECT { get; set; }
        public string? MESSAGE { get; set; }
        /// <summary>
        /// These int? ids start at 0, not null, so a new notice carries 0 until set; a JSON null
        /// still overwrites them to null.
        /// </summary>
        public int? MESSAGE_ID { get; set; } = 0;
        public DateTime? MESSAGE_Last_Modified { get; set; }
        public DateTime? Online_MESSAGE_Modified { get; set; }
        public int? API_ID { get; set; } = 0;
        public int? id { get; set; } = 0;
        public int? ORIGINAL_ID { get; set; } = 0;
        /// <summary>
        /// The SQL-bridge send's names for MESSAGE_ID (the desktop notice key), DATEZ and MESSAGE;
        /// only the original names go into JSON.
        /// </summary>
        public int? Notice_ID { get => MESSAGE_ID; set => MESSAGE_ID = value; }
        /// <summary>
        /// For example, setting Notice_ID to 12 sets MESSAGE_ID to 12, and the output holds
        /// MESSAGE_ID 12 with no Notice_ID key.
        /// </summary>
        public bool ShouldSerializeNotice_ID() => false;
        public DateTime? Noti_Date { get => DATEZ; set => DATEZ = value; }
        public bool ShouldSerializeNoti_Date() => false;
        public string? Details { get => MESSAGE; set => MESSAGE = value; }
        public bool ShouldSerializeDetails() => false;
        /// <summary>
        /// These fields have no alias and are written under their own names.
        /// </summary>
        public string? Notice_No { get; set; }
        public string? Notice_Type { get; set; }
        public string? Notice_Reason { get; set; }
        public bool? Hide_Notice { get; set; }
        public string? Noti_From { get; set; }
        public string? Noti_Time { get; set; }
        public string? User_Status { get; set; }
        public string? Noti_Author { get; set; }
    }


    public class Notice_Employees
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        /// <summary>
        /// NOTICE_ID and Notice_ID differ only in case but hold different values. A key spelled
        /// exactly like one of them is matched to that property first.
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
        /// <summary>
        /// The SQL-bridge send's name for MESSAGE_ID, the desktop key of the notice (NOTICE_ID is the
        /// online one); only MESSAGE_ID goes into JSON.
        /// </summary>
        public int? Notice_ID { get => MESSAGE_ID; set => MESSAGE_ID = value; }
        public bool ShouldSerializeNotice_ID() => false;
        public bool? Is_Read { get; set; }
        public bool? Delivered { get; set; }
        public DateTime? Read_Date { get; set; }
        public string? Read_Time { get; set; }
    }
}
