/*
 * Carries one benefit posting for one employee, YEARZ/MONTHZ period and CODE, in the online shape
 * of BenefitPostings. The key fields keep upper case while the car fields are lowercase, and a
 * single last_modified stands where BenefitPostings has its posting stamps.
 */
using System;

namespace NorreRio.Models
{
    public class BenefitPostingOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }
        public bool RECALC_NEEDED { get; set; }
        public decimal VALUE { get; set; }
        public decimal car_value { get; set; }
        public string make_of_car { get; set; }
        public string car_reg_no { get; set; }
        public string body_type { get; set; }
        /// <summary>
        /// cc_rating is a plain int, so an unset value is 0 rather than null.
        /// </summary>
        public int cc_rating { get; set; }
        public string type_of_car_cost { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
