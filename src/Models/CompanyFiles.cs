/*
 * Holds the settings of one posting period of a company division, which carries lock and close
 * flags, payslip display flags, nullable payment dates and a memo. The period is given by YEARX
 * and MONTHX, the same fields PostingPeriodDeleteRequest sends.
 */
using System;

namespace NorreRio.Models
{
    public class CompanyFiles
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        /// <summary>
        /// The period here uses YEARX/MONTHX, not the YEARZ/MONTHZ names of the posting models.
        /// </summary>
        public int YEARX { get; set; }
        public int MONTHX { get; set; }

        /// <summary>
        /// These are plain bools, so an unset flag is false.
        /// </summary>
        public bool LOCKED { get; set; }
        public bool CLOSED { get; set; }
        public bool SHOW_PENSION_PROVIDER { get; set; }
        public bool SHOW_PAYSLIP_EMPPEN { get; set; }
        public bool SHOW_NSSF_CUMM { get; set; }
        public bool SHOW_ZERO_TAXES { get; set; }
        public bool SUMMARIZE_BENEFITS { get; set; }
        public bool SHOW_BANK_PAYSLIP { get; set; }
        public bool SHOW_LEAVE_PAYSLIP { get; set; }
        public bool SHOW_PAYSLIP_COMPPEN { get; set; }
        public bool PAYSLIP_PAYE_CALC { get; set; }
        public bool PAYSLIP_COMBINE_LOAN_INT { get; set; }
        public bool SHOW_FULL_LEAVE_CALC { get; set; }
        public bool SHOW_OFF_DAYS { get; set; }
        public bool SHOW_PAYSLIP_TOTALPEN { get; set; }

        /// <summary>
        /// Each date is nullable, and null means no date is set.
        /// </summary>
        public DateTime? NSSF_DATE_PAID { get; set; }
        public DateTime? SHA_DATE_PAID { get; set; }
        public DateTime? AHL_DATE_PAID { get; set; }
        public DateTime? PAYE_DATE_PAID { get; set; }
        /// <summary>
        /// HELB_ED_CODE is a nullable int placed among the dates; it is not itself a date.
        /// </summary>
        public int? HELB_ED_CODE { get; set; }
        public DateTime? PENSION_DATE_PAID { get; set; }
        public DateTime? HELB_DATE_PAID { get; set; }
        public DateTime? ADVANCES_DATE_PAID { get; set; }
        public DateTime? FINAL_SALARIES_DATE_PAID { get; set; }
        /// <summary>
        /// MEMO is free text with no length or format limit in this type.
        /// </summary>
        public string MEMO { get; set; }
    }
}
