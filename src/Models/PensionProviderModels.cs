/*
 * Three shapes of a pension provider for a company division: a row with upper-case names and two
 * nullable stamps, an online form with one last_modified, and a read form that adds an int id.
 */
using System;

namespace NorreRio.Models
{
    public class PensionProviders
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int CODE { get; set; }
        public string PENSION_PROVIDER { get; set; }
        public DateTime? PENSION_PROVIDER_Last_Modified { get; set; }
        public DateTime? Online_PENSION_PROVIDER_Modified { get; set; }
    }

    public class PensionProvidersOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public string pension_provider { get; set; }
        public DateTime? last_modified { get; set; }
    }

    public class PensionProvidersReadDto
    {
        public int id { get; set; }
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        /// <summary>
        /// The read form names this field pension_providers, plural, while the online form uses
        /// pension_provider.
        /// </summary>
        public string pension_providers { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
