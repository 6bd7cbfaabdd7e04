/*
 * Holds one progress status option, GoalProgressID with a PROGRESS_STATUS label, scoped by company
 * and division, with three nullable timestamps.
 */
namespace NorreRio.Models
{
    public class GoalProgress
    {
        public int GoalProgressID { get; set; }
        public string? PROGRESS_STATUS { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public DateTime? GOAL_PROGRESS_Last_Modified { get; set; }
        public DateTime? Online_GOAL_PROGRESS_Modified { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
