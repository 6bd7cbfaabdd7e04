/*
 * Holds one bank branch row scoped by CompanyKey and DivisionKey. It carries Bank and bankID as
 * two separate ints, and nothing here ties one to the other; both default to 0 when unset.
 */
using System;
using Newtonsoft.Json;

namespace NorreRio.Models
{
    public class Branches
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public int Bank { get; set; }
        public int BranchID { get; set; }
        public int bankID { get; set; }
        public string? BranchName { get; set; }
        public DateTime? last_modified { get; set; }
        public DateTime? Branches_Last_Modified { get; set; }
        public DateTime? Online_Branches_Modified { get; set; }
    }
}
