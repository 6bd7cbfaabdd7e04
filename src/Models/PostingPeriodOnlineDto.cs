/*
 * Carries one posting period in the online shape. Its flags, dates, helb_ed_code and memo match
 * CompanyFiles in order and type but use lowercase names. It adds a last_modified that has no
 * counterpart in CompanyFiles.
 */
using System;

namespace NorreRio.Models
{
    public class PostingPeriodOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        /// <summary>
        /// Together with the company and division, yearx and monthx match the YEARX and MONTHX
        /// fields that PostingPeriodDeleteRequest uses.
        /// </summary>
        public int yearx { get; set; }
        public int monthx { get; set; }
        public bool locked { get; set; }
        public bool closed { get; set; }
        public bool show_pension_provider { get; set; }
        public bool show_payslip_emppen { get; set; }
        public bool show_nssf_cumm { get; set; }
        public bool show_zero_taxes { get; set; }
        public bool summarize_benefits { get; set; }
        public bool show_bank_payslip { get; set; }
        public bool show_leave_payslip { get; set; }
        public bool show_payslip_comppen { get; set; }
        public bool payslip_paye_calc { get; set; }
        public bool payslip_combine_loan_int { get; set; }
        public bool show_full_leave_calc { get; set; }
        public bool show_off_days { get; set; }
        public bool show_payslip_totalpen { get; set; }

        public DateTime? nssf_date_paid { get; set; }
        public DateTime? sha_date_paid { get; set; }
        public DateTime? ahl_date_paid { get; set; }
        public DateTime? paye_date_paid { get; set; }
        /// <summary>
        /// As in CompanyFiles, this is a nullable int placed among nullable dates.
        /// </summary>
        public int? helb_ed_code { get; set; }
        public DateTime? pension_date_paid { get; set; }
        public DateTime? helb_date_paid { get; set; }
        public DateTime? advances_date_paid { get; set; }
        public DateTime? final_salaries_date_paid { get; set; }
        public string memo { get; set; }

        /// <summary>
        /// It is non-nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime last_modified { get; set; }
    }
}
