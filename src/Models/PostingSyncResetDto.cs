namespace NorreRio.Models
{
    /// <summary>
    /// Identifies one posting by its full key. Every part other than num and the string keys is a
    /// plain int.
    /// </summary>
    public class PostingSyncResetDto
    {
        public string CompanyKey { get; set; }
        public string DivisionKey { get; set; }
        public string EmployeeKey { get; set; }
        public string num { get; set; }
        public int YEARZ { get; set; }
        public int MONTHZ { get; set; }
        public int CODE { get; set; }
    }
}
