/*
 * Holds one ED code row with a description, TYPE and INPUT strings and two bool flags.
 */
using System;

namespace NorreRio.Models
{
    public class EDCodes
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int CODE { get; set; }

        public string DESC { get; set; }
        public string TYPE { get; set; }
        public string INPUT { get; set; }
        public bool DISP_UNITS { get; set; }
        public bool ALLOW_API_UPDATE { get; set; }
        /// <summary>
        /// EDCODES_Last_Modified and Online_EDCODES_Modified are kept apart, and either may be
        /// null.
        /// </summary>
        public DateTime? EDCODES_Last_Modified { get; set; }
        public DateTime? Online_EDCODES_Modified { get; set; }
    }
}
