/*
 * Names one record by its employee keys and a nullable API_ID, plus an optional syncDateTime.
 */
using System;

namespace NorreRio.Models
{
    public class SyncResetInputID
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public int? API_ID { get; set; }
        public DateTime? syncDateTime { get; set; }
    }
}
