/*
 * Names one advance by its employee keys, Yearz, Monthz and the nullable Melreria_id and id, with
 * no timestamps or amounts.
 */
namespace NorreRio.Models
{
    public class SyncResetAdvancesInput
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public int Yearz { get; set; }
        public int Monthz { get; set; }
        public int? Melreria_id { get; set; }
        public int? id { get; set; }
    }
}
