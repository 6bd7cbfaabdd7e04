/*
 * Holds one employee's period record for a company division, identified by the CompanyKey,
 * DivisionKey, EmployeeKey, YEARZ and MONTHZ fields that MasterDataDeleteRequest carries. It holds
 * decimal amounts, pension, leave and bank fields, int lookup codes, ENG_DATE and TERM_DATE.
 * MasterDataOnlineDto carries the same fields under lowercase names.
 */
using System;

namespace NorreRio.Models
{
    public class MasterData
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        /// <summary>
        /// NUM sits beside EmployeeKey but is not one of the fields that MasterDataDeleteRequest
        /// sends.
        /// </summary>
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        /// <summary>
        /// All amounts are decimal, so a value such as 0.1 keeps exact base-ten digits instead of
        /// being rounded in binary.
        /// </summary>
        public decimal QUARTERS { get; set; }
        public decimal OOP { get; set; }
        public decimal HOSP { get; set; }
        public decimal EXEMPTION { get; set; }
        public decimal INSURANCE { get; set; }
        public decimal NHIF_RELIEF { get; set; }
        public decimal CFWD { get; set; }
        public decimal PAYE { get; set; }
        public decimal NSSF { get; set; }
        public decimal NHIF { get; set; }
        public decimal EMP_PEN { get; set; }
        public decimal VOL_NSSF { get; set; }
        public decimal VOL_PENSION { get; set; }
        public decimal HOUSING_LEVY { get; set; }
        public decimal AHL_RELIEF { get; set; }
        public decimal TAX_ADJUSTMENT { get; set; }
        public decimal CUM_PEN { get; set; }
        public decimal COMP_PEN { get; set; }
        public decimal CUM_COMP_PEN { get; set; }
        /// <summary>
        /// Unlike POSTING_GROUP, the two pension provider ints cannot be null, so an unset one
        /// reads as 0.
        /// </summary>
        public int PENSION_PROVIDER { get; set; }
        public int PENSION_PROVIDER2 { get; set; }
        public decimal BALCFWD { get; set; }
        public decimal BALBFWD { get; set; }
        public decimal BFWD_THIS_PERIOD { get; set; }
        public decimal PRORATA_ADJUST { get; set; }
        public decimal TOTEARN { get; set; }
        public decimal TOT_TAXABLE { get; set; }
        public decimal PEN_REL { get; set; }
        public decimal LIABLE { get; set; }
        public decimal TOTCH { get; set; }
        public decimal UNUSED { get; set; }
        /// <summary>
        /// These bools are non-nullable, so an unset flag reads as false.
        /// </summary>
        public bool MULTI_CURRENCY { get; set; }
        public bool POST_IN_FC { get; set; }
        public decimal CUM_PEN2 { get; set; }
        public decimal EMP_PEN2 { get; set; }
        public decimal CUR_RATE { get; set; }
        public decimal LEAVE_BFWD { get; set; }
        public decimal THIS_MONTH { get; set; }
        public bool LEAVE_FLG { get; set; }
        public decimal LEAVE_CFWD { get; set; }
        public decimal OFFS_CFWD { get; set; }
        public int PAY_POINT { get; set; }
        /// <summary>
        /// POSTING_GROUP is the only nullable int code here, so it can hold no group at all rather
        /// than 0.
        /// </summary>
        public int? POSTING_GROUP { get; set; }
        public int CURRENCY { get; set; }
        public int DEPARTMENT { get; set; }
        public decimal TOTDED { get; set; }
        public decimal NET { get; set; }
        public decimal MPR { get; set; }
        public bool PEN_FLG { get; set; }
        public decimal COMP_PEN2 { get; set; }
        public decimal CUM_COMP_PEN2 { get; set; }
        public string PAYMENT { get; set; }
        public int BANK_CODE { get; set; }
        public int BRANCH { get; set; }
        public string BANK_AC { get; set; }
        public decimal TAKEN { get; set; }
        public decimal SOLD { get; set; }
        public decimal LEAVE_ABSENCE { get; set; }
        public decimal NSSF_CUMM { get; set; }
        /// <summary>
        /// ENG_DATE and TERM_DATE are nullable, so a record can lack either one.
        /// </summary>
        public DateTime? ENG_DATE { get; set; }
        public DateTime? TERM_DATE { get; set; }
        /// <summary>
        /// These two stamps appear as a single last_modified in MasterDataOnlineDto.
        /// </summary>
        public DateTime? NETCALC_LAST_MODIFIED { get; set; }
        public DateTime? ONLINE_NETCALC_MODIFIED { get; set; }
    }
}
