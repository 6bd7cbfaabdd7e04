/*
 * Holds one goal grade for a company and division: a GRADE label with DESC text, two ids,
 * Melreria_id and timestamps.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class EmployeeGoalGrade
    {
        /// <summary>
        /// Each JsonProperty fixes the key that Newtonsoft writes. The keys apI_ID and
        /// goaL_GRADES_LAST_MODIFIED are the forms a camelCase naming policy gives the upper-case
        /// names. Melreria_id, last_modified and needs_sync have no attribute and keep their C#
        /// names.
        /// </summary>
        [JsonProperty("id")]
        public int? ID { get; set; }
       
        [JsonProperty("apI_ID")]
        public int? API_ID { get; set; }

        public int? Melreria_id { get; set; }
        [JsonProperty("companyKey")]
        public string? CompanyKey { get; set; }
        [JsonProperty("divisionKey")]
        public string? DivisionKey { get; set; }
        [JsonProperty("grade")]
        public string? GRADE { get; set; }
        [JsonProperty("desc")]
        public string? DESC { get; set; }
        [JsonProperty("goaL_GRADES_LAST_MODIFIED")]
        public DateTime? GOAL_GRADES_LAST_MODIFIED { get; set; }
        [JsonProperty("onlinE_GOAL_GRADES_MODIFIED")]
        public DateTime? ONLINE_GOAL_GRADES_MODIFIED { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }
}
