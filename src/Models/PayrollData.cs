/*
 * Holds one employee's payroll details: Bank and Branch as int ids, account and mobile numbers,
 * identity and registration numbers as strings, and three nullable timestamps.
 */
using Newtonsoft.Json;
using System;

namespace NorreRio.Models
{
    public class PayrollData
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public string? Num { get; set; }
        /// <summary>
        /// Bank and Branch default to 0 when unset.
        /// </summary>
        public int Bank { get; set; }
        public int Branch { get; set; }
        public string? BankAc { get; set; }
        public string? Mobile { get; set; }
        public string? IDNO { get; set; }
        public string? PIN { get; set; }
        public string? NSSFNO { get; set; }
        public string? NHIFNO { get; set; }
        public DateTime? Payroll_Last_Modified { get; set; }
        public DateTime? Online_Payroll_Modified { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
