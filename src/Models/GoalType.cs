/*
 * Holds one goal type with a name and description. Here CATEGORY is a nullable int, unlike the
 * string CATEGORY in GoalCategory.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class GoalType
    {
        public int? id { get; set; }
        public int? Melreria_id { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? GOAL_NAME { get; set; }
        public string? DESCRIPTION { get; set; }
        public int? CATEGORY { get; set; }
        public DateTime? last_modified { get; set; }
        public bool needs_sync { get; set; }
    }
}
