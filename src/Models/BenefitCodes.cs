/*
 * Holds one benefit code row with upper-case names, the row counterpart of BenefitCodeOnlineDto.
 */
using System;

namespace NorreRio.Models
{
    public class BenefitCodes
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        /// <summary>
        /// YEARZ and CODE are plain ints, so each reads as 0 when unset.
        /// </summary>
        public int YEARZ { get; set; }
        public int CODE { get; set; }

        public string DESC { get; set; }
        public decimal KRA_VALUE { get; set; }
        public decimal TWO_PERCENT { get; set; }
        public bool CAR_BENEFIT { get; set; }
        public bool MEAL_BENEFIT { get; set; }
        public bool ALLOW_API_UPDATE { get; set; }
        /// <summary>
        /// BENEFIT_CODES_Last_Modified and Online_BENEFIT_CODES_Modified are separate nullable
        /// stamps, and either can be null on its own.
        /// </summary>
        public DateTime? BENEFIT_CODES_Last_Modified { get; set; }
        public DateTime? Online_BENEFIT_CODES_Modified { get; set; }
    }
}
