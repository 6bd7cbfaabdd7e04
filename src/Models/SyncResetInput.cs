/*
 * Names one employee by CompanyKey, DivisionKey and EmployeeKey only.
 */
namespace NorreRio.Models
{
    public class SyncResetInput
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
    }
}
