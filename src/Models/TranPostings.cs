using System;

namespace NorreRio.Models
{
    /// <summary>
    /// One earning or deduction posting for an employee and month, keyed like BenefitPostings.
    /// </summary>
    public class TranPostings
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }
        /// <summary>
        /// Amount, rate, balance and interest are decimal and default to 0 when not set.
        /// </summary>
        public decimal POSTING_AMOUNT { get; set; }
        public decimal POSTING_RATE { get; set; }
        public decimal POSTING_BALANCE { get; set; }
        public decimal POSTING_INTEREST { get; set; }
        public int DEPARTMENT { get; set; }
        public bool RECALC_NEEDED { get; set; }
        /// <summary>
        /// The class holds three stamps: local, online, and a plain last_modified shaped like the
        /// one on the online form.
        /// </summary>
        public DateTime? TRAN_LAST_MODIFIED { get; set; }
        public DateTime? ONLINE_TRAN_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
        /// <summary>
        /// Set on rows read from a company's Melreria files: the file each row came from, and the
        /// TrMaster row id.
        /// </summary>
        public string? DatabaseNameTrMaster { get; set; }
        public string? DatabaseNameTranPosting { get; set; }
        public int TransactionID { get; set; }
    }
}
