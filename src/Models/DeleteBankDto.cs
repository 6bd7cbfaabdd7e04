/*
 * Carry a company, division and nullable Bank, plus a nullable BranchID in the branch form. A
 * reader gets null rather than 0 when either int is left out.
 */
namespace NorreRio.Models
{
    public class DeleteBankDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int? Bank { get; set; }
    }

    public class DeleteBranchDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int? Bank { get; set; }
        public int? BranchID { get; set; }
    }
}
