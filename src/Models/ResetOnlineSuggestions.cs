/*
 * Names one suggestion by its employee keys and API_ID, with a nullable last_modified. API_ID is a
 * plain int that defaults to 0.
 */
namespace NorreRio.Models
{
    public class ResetOnlineSuggestions
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public int API_ID { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
