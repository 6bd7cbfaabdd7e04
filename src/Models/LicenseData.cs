namespace NorreRio.Models
{
    /// <summary>
    /// Licence state: IsValid is positive when the licence is valid. Nothing in the program
    /// creates one.
    /// </summary>
    public class LicenseData
    {
        public int IsValid { get; set; }
    }
}
