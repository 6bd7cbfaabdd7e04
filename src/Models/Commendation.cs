/*
 * Holds one commendation entry for an employee, keyed by CompanyKey, DivisionKey, EmployeeKey and
 * Commendation_ID, with a date, details, a manager and three nullable timestamps.
 */
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class Commendation
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public int Commendation_ID { get; set; }
        public DateTime? DATEZ { get; set; }
        public string? DETAILS { get; set; }
        public string? MANAGER { get; set; }
        public DateTime? COMMENDATIONS_Last_Modified { get; set; }
        public DateTime? Online_COMMENDATIONS_Modified { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
