/*
 * Request shapes that name what an operation works on: a company and division, sometimes with an
 * employee, period, record, code or posting. Two sync requests add a mode string. Where the target
 * fields are nullable ints, a caller can leave them out, and the receiver sees null rather than 0.
 */
namespace NorreRio.Models
{
    public class CompanyDivisionRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
    }

    public class CompanyDivisionEmployeeRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
    }

    /// <summary>
    /// The period is given as YEARX and MONTHX, matching CompanyFiles.
    /// </summary>
    public class PostingPeriodDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int YEARX { get; set; }
        public int MONTHX { get; set; }
    }

    /// <summary>
    /// PostingGroupID is a plain int, so an omitted one reads as 0.
    /// </summary>
    public class PostingGroupDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int PostingGroupID { get; set; }
    }

    /// <summary>
    /// Unlike PostingGroupID, both code here and RecordID below are nullable.
    /// </summary>
    public class CompanyDivisionCodeDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int? code { get; set; }
    }

    public class CompanyDivisionRecordDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int? RecordID { get; set; }
    }

    /// <summary>
    /// Both yearz and code may be null; they correspond to YEARZ and CODE in BenefitCodes.
    /// </summary>
    public class BenefitCodeDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public int? yearz { get; set; }
        public int? code { get; set; }
    }

    /// <summary>
    /// YEARZ and MONTHZ are non-nullable here, unlike in the posting requests below.
    /// </summary>
    public class MasterDataDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
    }

    public class BenefitPostingDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int? YEARZ { get; set; }
        public int? MONTHZ { get; set; }
        public int? CODE { get; set; }
    }

    /// <summary>
    /// It has the same fields as BenefitPostingDeleteRequest but is a distinct type.
    /// </summary>
    public class TranDeleteRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string NUM { get; set; }
        public int? YEARZ { get; set; }
        public int? MONTHZ { get; set; }
        public int? CODE { get; set; }
    }

    /// <summary>
    /// SyncMode is a plain string with no fixed set of values in this code.
    /// </summary>
    public class FastApiSyncRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string SyncMode { get; set; }
    }

    /// <summary>
    /// It has the same three fields as FastApiSyncRequest, with the mode under the name Mode.
    /// </summary>
    public class MelreriaApiSyncRequest
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string Mode { get; set; }
    }
}
