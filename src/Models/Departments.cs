/*
 * Gathers the department and pay point shapes. Each comes in three forms: a row with upper-case
 * names and two modification stamps, an online form with lowercase names and one last_modified,
 * and a read form that adds an int id. CompanyDivisionMode, which pairs a company and division
 * with a Mode string, also sits here.
 */
using System;

namespace NorreRio.Models
{
    public class Departments
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int CODE { get; set; }
        public string DESC { get; set; }
        /// <summary>
        /// These are separate nullable stamps, and either can be null independently of the other.
        /// </summary>
        public DateTime? DEPARTMENT_Last_Modified { get; set; }
        public DateTime? Online_DEPARTMENT_Modified { get; set; }
    }

    public class DepartmentOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public string desc { get; set; }
        public DateTime? last_modified { get; set; }
    }

    public class PayPointOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public string pay_point { get; set; }
        public DateTime? last_modified { get; set; }
    }

    /// <summary>
    /// Paypoints is the row form matching PayPointOnlineDto, with PAY_POINT holding the text.
    /// </summary>
    public class Paypoints
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int CODE { get; set; }
        public string PAY_POINT { get; set; }
        public DateTime? PAYPOINT_Last_Modified { get; set; }
        public DateTime? Online_PAYPOINT_Modified { get; set; }
    }

    /// <summary>
    /// Only the read forms carry an id; the online forms have none.
    /// </summary>
    public class DepartmentReadDto
    {
        public int id { get; set; }
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public string desc { get; set; }
        public DateTime? last_modified { get; set; }
    }

    public class PayPointReadDto
    {
        public int id { get; set; }
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public string pay_point { get; set; }
        public DateTime? last_modified { get; set; }
    }

    /// <summary>
    /// It is like CompanyDivisionModePeriod without the YEARZ/MONTHZ period.
    /// </summary>
    public class CompanyDivisionMode
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string Mode { get; set; }
    }
}
