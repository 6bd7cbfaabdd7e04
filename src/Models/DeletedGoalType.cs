/*
 * Records one deleted goal type with the same seven fields as DeletedGoalCategory: ids, company
 * and division keys, deleted_at and needs_sync.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class DeletedGoalType
    {
        public int? id { get; set; }
        public int? Melreria_id { get; set; }
        public int? API_ID { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public DateTime? deleted_at { get; set; }
        public bool needs_sync { get; set; }
    }
}
