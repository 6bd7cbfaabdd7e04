/*
 * Carries one benefit code in the online shape. It mirrors BenefitCodes under lowercase names,
 * with one last_modified where BenefitCodes has two modification stamps.
 */
using System;

namespace NorreRio.Models
{
    public class BenefitCodeOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int yearz { get; set; }
        public int code { get; set; }
        public string desc { get; set; }
        public decimal kra_value { get; set; }
        public decimal two_percent { get; set; }
        public bool car_benefit { get; set; }
        public bool meal_benefit { get; set; }
        public bool allow_api_update { get; set; }
        /// <summary>
        /// This stamp is nullable, so a record can come without one.
        /// </summary>
        public DateTime? last_modified { get; set; }
    }
}
