/*
 * Four plain property bags carry one advance row in different shapes. The first is the full row
 * with three timestamps and both id kinds. Two are upload shapes: one keyed by EmployeeKey and one
 * keyed by CompanyKey, DivisionKey and Num. The last holds a deleted row. None holds logic or
 * shared state, and with no JSON attributes each property keeps its C# name in Newtonsoft output
 * under default settings.
 */
using Newtonsoft.Json;
using System;

namespace NorreRio.Models
{
    public class AdvancesData
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public string? Num { get; set; }
        /// <summary>
        /// Yearz and Monthz are plain ints, so a row read without them holds 0 rather than null.
        /// </summary>
        public int Yearz { get; set; }
        public int Monthz { get; set; }
        public decimal Amount { get; set; }
        public bool Approved { get; set; }
        public bool Denied { get; set; }
        public int? Melreria_id { get; set; }
        public DateTime? Advance_Last_Modified { get; set; }
        public DateTime? Online_Advance_Modified { get; set; }
        public DateTime? last_modified { get; set; }
        public int? id { get; set; }
        public int? API_ID { get; set; }

    }
}


namespace NorreRio.Models
{
        /// <summary>
        /// This shape has no CompanyKey, DivisionKey or Num, so EmployeeKey is its only employee
        /// field.
        /// </summary>
        public class AdvanceUploadToOnline
        {
            public string?  EmployeeKey   { get; set; }
            public int   Yearz          { get; set; }
            public int   Monthz         { get; set; }
            public decimal Amount       { get; set; }
            public bool  Approved       { get; set; }
            public bool  Denied         { get; set; }
            public int?  Melreria_id  { get; set; }
            public int?  id             { get; set; }
            public DateTime? last_modified { get; set; }
        }
}

namespace NorreRio.Models
{
    public class AdvanceUploadToAccess
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? Num { get; set; }
        public int Yearz { get; set; }
        public int Monthz { get; set; }
        public decimal Amount { get; set; }
        public bool Approved { get; set; }
        public bool Denied { get; set; }
        public int? Melreria_id { get; set; }
        public DateTime? Advance_Last_Modified { get; set; }
        public DateTime? Online_Advance_Modified { get; set; }
        public int? API_ID { get; set; }
        /// <summary>
        /// This property is spelled last_Modified, unlike last_modified elsewhere. Newtonsoft
        /// matches JSON keys case-insensitively when reading, but it writes this exact casing, and
        /// an exact-name copy between models would miss it.
        /// </summary>
        public DateTime? last_Modified { get; set; }
    }
}

namespace NorreRio.Models
{
    public class DeletedAdvanceRecord
    {
        public string? EmployeeKey { get; set; }
        public string? StaffNo { get; set; }
        public int Yearz { get; set; }
        public int Monthz { get; set; }
        public decimal Amount { get; set; }
        public bool Approved { get; set; }
        public bool Denied { get; set; }
        /// <summary>
        /// Melreria_id and original_id are non-nullable here, though Melreria_id is nullable in
        /// AdvancesData. A missing value reads as 0, and a JSON null fails Newtonsoft's conversion
        /// to int.
        /// </summary>
        public int Melreria_id { get; set; }
        public int original_id { get; set; }
    }
}
