/*
 * Mirrors EDCodes under lowercase names, with one last_modified where EDCodes has two stamps. The
 * type and input fields are strings that nothing here checks.
 */
using System;

namespace NorreRio.Models
{
    public class EDCodeOnlineDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int code { get; set; }
        public string desc { get; set; }
        public string type { get; set; }
        public string input { get; set; }
        public bool disp_units { get; set; }
        public bool allow_api_update { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
