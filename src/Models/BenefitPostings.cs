/*
 * Holds one benefit posting row with upper-case names, carrying the same seven fields that
 * DeleteBenefitPostingDto and BenefitPostingDeleteRequest use: company, division, employee, NUM,
 * YEARZ, MONTHZ and CODE.
 */
using System;

namespace NorreRio.Models
{
    public class BenefitPostings
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }

        public decimal VALUE { get; set; }
        public decimal CAR_VALUE { get; set; }
        public string MAKE_OF_CAR { get; set; }
        public string CAR_REG_NO { get; set; }
        public string BODY_TYPE { get; set; }
        public int CC_RATING { get; set; }
        public string TYPE_OF_CAR_COST { get; set; }
        public bool RECALC_NEEDED { get; set; }
        /// <summary>
        /// Three nullable stamps sit side by side, and the lowercase last_modified matches the name
        /// used in BenefitPostingOnlineDto.
        /// </summary>
        public DateTime? BENEFIT_POSTING_LAST_MODIFIED { get; set; }
        public DateTime? ONLINE_BENEFIT_POSTING_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
