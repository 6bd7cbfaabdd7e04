/*
 * Names one record by company, division and employee keys plus a nullable API_ID.
 */
namespace NorreRio.Models
{
    public class SyncResetApiID
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public int? API_ID { get; set; }
        public string? EmployeeKey { get; set; }
    }
}
