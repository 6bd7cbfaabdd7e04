/*
 * Carries one transaction posting in the online shape: the same fields as TranPostings up to
 * RECALC_NEEDED, with one last_modified. It has no TRAN stamps, no file name fields and no
 * TransactionID.
 */
using System;

namespace NorreRio.Models
{
    public class TranPostingOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }
        public decimal POSTING_AMOUNT { get; set; }
        public decimal POSTING_RATE { get; set; }
        public decimal POSTING_BALANCE { get; set; }
        public decimal POSTING_INTEREST { get; set; }
        public int DEPARTMENT { get; set; }
        public bool RECALC_NEEDED { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
