/*
 * Names one posting by company, division, employee, num, YEARZ, MONTHZ and CODE, then carries
 * nullable columns describing the posting row it relates to.
 */
namespace NorreRio.Models
{
    public class PostingSyncResetDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        /// <summary>
        /// Among the seven leading fields, only num is lowercase.
        /// </summary>
        public string num { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }
        /// <summary>
        /// A posting-sync-reset row of a company's Melreria TranPosting.mdb, with the file, client
        /// and installation it is sent for.
        /// </summary>
        public string? WmFileName { get; set; }
        /// <summary>
        /// Every field from WmFileName down is nullable, so any of them may be absent, while YEARZ,
        /// MONTHZ and CODE read as 0 when unset.
        /// </summary>
        public string? PostRef { get; set; }
        public DateTime? PayrollDate { get; set; }
        public string? PayrollCategory { get; set; }
        public int? PayrollRun { get; set; }
        public string? EmployeeNumber { get; set; }
        public string? OcNumber { get; set; }
        public decimal? Amount { get; set; }
        public string? LineType { get; set; }
        public string? Description { get; set; }
        public int? MovementID { get; set; }
        /// <summary>
        /// These nullable bools hold true, false or no value.
        /// </summary>
        public bool? PreviousPeriod { get; set; }
        public bool? Superseded { get; set; }
        public string? ClientID { get; set; }
        public string? InstallationCode { get; set; }
    }
}
