/*
 * Holds one review of an employee goal, plus a request and response pair for looking up review
 * ids. The request sends a company, a division and a list of API_ID values. Each response row
 * pairs one API_ID with its REVIEW_ID and EmployeeKey, so a list of API_IDs such as 4 and 9 maps
 * back to two review ids.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class EmployeeGoalReview
    {
        public int? id { get; set; }
        public int? REVIEW_ID { get; set; }
        public int? goal { get; set; }
        public int? EMPLOYEE_GOAL_ID { get; set; }
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public string? NUM { get; set; }
        public DateTime? REVIEW_DATE { get; set; }
        public string? REVIEWER { get; set; }
        /// <summary>
        /// PROGRESS is a plain int, unlike the nullable SCORE and GRADE, so a review read without
        /// it shows 0.
        /// </summary>
        public int PROGRESS { get; set; }
        public string? COMMENTS { get; set; }
        public DateTime? NEXT_REVIEW_DATE { get; set; }
        public decimal? SCORE { get; set; }
        public int? GRADE { get; set; }
        public string? EMPLOYEE_COMMENTS { get; set; }
        public DateTime? EMPLOYEE_COMMENTS_DATE { get; set; }
        public DateTime? EMPLOYEE_GOALS_REVIEWS_Last_Modified { get; set; }
        public DateTime? Online_EMPLOYEE_GOALS_REVIEWS_Modified { get; set; }
        public int? API_ID { get; set; } 
        public DateTime? last_modified { get; set; }
    }

    public sealed class ReviewIdRequest
    {
        /// <summary>
        /// The strings start empty and ApiIds starts as an empty list, so these members are not
        /// null on a new request until a caller or a JSON null sets them.
        /// </summary>
        public string CompanyKey { get; set; } = "";
        public string DivisionKey { get; set; } = "";
        public List<int> ApiIds { get; set; } = new();
    }

    public sealed class ReviewIdResponse
    {
        public int API_ID { get; set; }
        public int REVIEW_ID { get; set; }
        public string EmployeeKey { get; set; } = "";
    }
}
