/*
 * Names a company, division and YEARZ/MONTHZ period, together with a Mode string that nothing here
 * checks.
 */
namespace NorreRio.Models
{
    public class CompanyDivisionModePeriod
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public string Mode { get; set; }
    }
}
