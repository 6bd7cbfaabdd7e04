/*
 * Holds one goal assigned to an employee: the goal_type it refers to, assigned and review dates,
 * progress, weight and score for a period, a COMPLETED flag and three nullable timestamps.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class EmployeeGoal
    {
        /// <summary>
        /// Two ids sit side by side, id and EMPLOYEE_GOAL_ID, and both are nullable, so either can
        /// be absent.
        /// </summary>
        public int?  id { get; set; }
        public int? EMPLOYEE_GOAL_ID { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public string? NUM { get; set; }
        public int? goal_type { get; set; }
        public DateTime? ASSIGNED_DATE { get; set; }
        public DateTime? REVIEW_DATE { get; set; }
        public int? PROGRESS { get; set; }
        public string? COMMENTS { get; set; }
        public bool COMPLETED { get; set; }
        /// <summary>
        /// WEIGHT and SCORE are nullable decimals, so an unscored goal stays null rather than 0.
        /// </summary>
        public decimal? WEIGHT { get; set; }
        public decimal? SCORE { get; set; }
        public DateTime? PERIOD_START_DATE { get; set; }
        public DateTime? PERIOD_END_DATE { get; set; }
        public DateTime? EMPLOYEE_GOALS_Last_Modified { get; set; }
        public DateTime? Online_EMPLOYEE_GOALS_Modified { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
