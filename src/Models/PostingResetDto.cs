namespace NorreRio.Models
{
    /// <summary>
    /// A posting reset requested online. Any part may be missing, so the period parts are
    /// nullable and CODE is text.
    /// </summary>
    public class PostingResetDto
    {
        public string? EmployeeKey { get; set; }
        public int? YEARZ { get; set; }
        public int? MONTHZ { get; set; }
        public string? CODE { get; set; }
    }
}
