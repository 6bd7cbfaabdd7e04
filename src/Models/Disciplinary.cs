/*
 * Holds one disciplinary entry for an employee: the offence and its record text, who entered and
 * signed it, a set of outcome flags, the suspension length and three nullable timestamps.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class Disciplinary
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public DateTime? DATEZ { get; set; }
        public string? RECORD { get; set; }
        public string? OFFENCE { get; set; }
        public string? ENTERED_BY { get; set; }
        public DateTime? DATE_SIGNED { get; set; }
        /// <summary>
        /// IS_REPRIMAND, IS_WARNING, DISMISSED and SUSPENSION are independent bools, so nothing
        /// here stops several of them being true at once.
        /// </summary>
        public bool EMPLOYEE_SIGNED { get; set; }
        public bool IS_REPRIMAND { get; set; }
        public bool IS_WARNING { get; set; }
        public string? OFFENCE_TYPE { get; set; }
        public int Disciplinary_ID { get; set; }
        public bool DISMISSED { get; set; }
        public bool SUSPENSION { get; set; }
        /// <summary>
        /// SUSPENSION_DAYS is a decimal and can hold part days, for example 2.5.
        /// </summary>
        public decimal SUSPENSION_DAYS { get; set; }
        public string? ACTION { get; set; }
        public DateTime? DISCIPLINARYS_Last_Modified { get; set; }
        public DateTime? Online_DISCIPLINARYS_Modified { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
