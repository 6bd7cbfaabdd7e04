/*
 * Holds one goal category, a CATEGORY name with its id and Melreria_id, scoped by company and
 * division, with a needs_sync flag.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class GoalCategory
    {
        public int? id { get; set; }
        public int? Melreria_id { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? CATEGORY { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }
}
