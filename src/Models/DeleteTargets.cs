/*
 * Two request shapes name one benefit posting or transaction by company, division, employee, num,
 * yearz, monthz and code, and another carries only an int id. Two read shapes add an id and a
 * nullable DELETED_AT to those same seven fields. DeletedTranDto also carries nullable columns of
 * a deletion record.
 */
namespace NorreRio.Models
{
    /// <summary>
    /// This type uses lowercase num, yearz, monthz and code, unlike the upper-case names of
    /// BenefitPostings.
    /// </summary>
    public class DeleteBenefitPostingDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string num { get; set; }
        public int yearz { get; set; }
        public int monthz { get; set; }
        public int code { get; set; }
    }

    /// <summary>
    /// Field for field it matches DeleteBenefitPostingDto, but the two are distinct types.
    /// </summary>
    public class DeleteTranDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string num { get; set; }
        public int yearz { get; set; }
        public int monthz { get; set; }
        public int code { get; set; }
    }

    public class DeleteByIdDto
    {
        public int id { get; set; }
    }

    /// <summary>
    /// Its id is separate from the DeletionID and OriginalTransactionID further down.
    /// </summary>
    public class DeletedTranDto
    {
        public int id { get; set; }
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }
        /// <summary>
        /// When the posting was deleted online; null when the service leaves it out.
        /// </summary>
        public DateTime? DELETED_AT { get; set; }
        /// <summary>
        /// A deleted transaction of a company's Melreria TranDeletions.mdb: OriginalTransactionID is
        /// the TrMaster row it removed.
        /// </summary>
        public string? WmFileName { get; set; }
        /// <summary>
        /// DeletionID and OriginalTransactionID are non-nullable ints, so they read as 0 when
        /// unset, while every field after them is nullable.
        /// </summary>
        public int DeletionID { get; set; }
        public int OriginalTransactionID { get; set; }
        public DateTime? PayrollDate { get; set; }
        public string? Description { get; set; }
        public string? PayrollCategory { get; set; }
        public int? PayrollRun { get; set; }
        public string? EmployeeNumber { get; set; }
        public string? OcNumber { get; set; }
        public decimal? Amount { get; set; }
        public string? LineType { get; set; }
        public int? MovementID { get; set; }
        /// <summary>
        /// Nullable bools hold three states: true, false and not given.
        /// </summary>
        public bool? PreviousPeriodFlag { get; set; }
        public bool? RecreatedFlag { get; set; }
        public string? ClientID { get; set; }
        public string? InstallationCode { get; set; }
    }

    /// <summary>
    /// It matches the leading part of DeletedTranDto up to DELETED_AT, without the deletion-record
    /// columns.
    /// </summary>
    public class DeletedBenefitPostingDto
    {
        public int id { get; set; }
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }
        public DateTime? DELETED_AT { get; set; }
    }
}
