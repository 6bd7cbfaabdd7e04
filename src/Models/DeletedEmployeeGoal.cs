/*
 * Records one deleted employee goal by its three ids and owner keys, with deleted_at and a
 * needs_sync flag that is false unless set.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class DeletedEmployeeGoal
    {
        public int? id { get; set; }
        public int? EMPLOYEE_GOAL_ID { get; set; }
        public int? API_ID { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public string? NUM { get; set; }
        public DateTime? deleted_at { get; set; }
        public bool needs_sync { get; set; }
    }
}
