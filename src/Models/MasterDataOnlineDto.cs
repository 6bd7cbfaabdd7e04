/*
 * Carries one employee period record in the online shape. It holds the same fields as MasterData,
 * in the same order and with the same types, under lowercase snake-case names. The two NETCALC
 * stamps appear here as one last_modified. Only CompanyKey, DivisionKey and EmployeeKey keep their
 * mixed-case names.
 */
using System;

namespace NorreRio.Models
{
    public class MasterDataOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        /// <summary>
        /// num, yearz and monthz correspond by name to NUM, YEARZ and MONTHZ in MasterData.
        /// </summary>
        public string num { get; set; }
        public int yearz { get; set; }
        public int monthz { get; set; }
        /// <summary>
        /// The amounts are decimal throughout, matching the row form's types, so copying a value
        /// across needs no conversion.
        /// </summary>
        public decimal quarters { get; set; }
        public decimal oop { get; set; }
        public decimal hosp { get; set; }
        public decimal exemption { get; set; }
        public decimal insurance { get; set; }
        public decimal nhif_relief { get; set; }
        public decimal cfwd { get; set; }
        public decimal paye { get; set; }
        public decimal nssf { get; set; }
        public decimal nhif { get; set; }
        public decimal emp_pen { get; set; }
        public decimal vol_nssf { get; set; }
        public decimal vol_pension { get; set; }
        public decimal housing_levy { get; set; }
        public decimal ahl_relief { get; set; }
        public decimal tax_adjustment { get; set; }
        public decimal cum_pen { get; set; }
        public decimal comp_pen { get; set; }
        public decimal cum_comp_pen { get; set; }
        /// <summary>
        /// These are plain ints, so a missing provider shows as 0, not null.
        /// </summary>
        public int pension_provider { get; set; }
        public int pension_provider2 { get; set; }
        public decimal balcfwd { get; set; }
        public decimal balbfwd { get; set; }
        public decimal bfwd_this_period { get; set; }
        public decimal prorata_adjust { get; set; }
        public decimal totearn { get; set; }
        public decimal tot_taxable { get; set; }
        public decimal pen_rel { get; set; }
        public decimal liable { get; set; }
        public decimal totch { get; set; }
        public decimal unused { get; set; }
        /// <summary>
        /// These bools cannot be null, as in the row form.
        /// </summary>
        public bool multi_currency { get; set; }
        public bool post_in_fc { get; set; }
        public decimal cum_pen2 { get; set; }
        public decimal emp_pen2 { get; set; }
        public decimal cur_rate { get; set; }
        public decimal leave_bfwd { get; set; }
        public decimal this_month { get; set; }
        public bool leave_flg { get; set; }
        public decimal leave_cfwd { get; set; }
        public decimal offs_cfwd { get; set; }
        public int pay_point { get; set; }
        /// <summary>
        /// This is the one nullable int, as POSTING_GROUP is in the row form.
        /// </summary>
        public int? posting_group { get; set; }
        public int currency { get; set; }
        public int department { get; set; }
        public decimal totded { get; set; }
        public decimal net { get; set; }
        public decimal mpr { get; set; }
        public bool pen_flg { get; set; }
        public decimal comp_pen2 { get; set; }
        public decimal cum_comp_pen2 { get; set; }
        /// <summary>
        /// payment and bank_ac are strings that may be null, while bank_code and branch are ints
        /// that default to 0.
        /// </summary>
        public string payment { get; set; }
        public int bank_code { get; set; }
        public int branch { get; set; }
        public string bank_ac { get; set; }
        public decimal taken { get; set; }
        public decimal sold { get; set; }
        public decimal leave_absence { get; set; }
        public decimal nssf_cumm { get; set; }
        /// <summary>
        /// Both dates may be null, as in the row form.
        /// </summary>
        public DateTime? eng_date { get; set; }
        public DateTime? term_date { get; set; }
        /// <summary>
        /// This stands for the pair of NETCALC stamps in MasterData; unlike the one in
        /// PostingGroupOnlineDto, it is nullable.
        /// </summary>
        public DateTime? last_modified { get; set; }
    }
}
