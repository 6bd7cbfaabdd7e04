/*
 * Holds one bank row: bankID and bankName scoped by CompanyKey and DivisionKey, with three
 * nullable timestamps and no behaviour.
 */
using System;
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class Banks
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public int bankID { get; set; }
        public string? bankName { get; set; }
        public DateTime? last_modified { get; set; }
        public DateTime? Banks_Last_Modified { get; set; }
        public DateTime? Online_Banks_Modified { get; set; }
    }
}
