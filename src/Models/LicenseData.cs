namespace NorreRio.Models
{
    /// <summary>
    /// License state: IsValid is positive when the license is valid. Nothing in the program
    /// creates one.
    /// </summary>
    public class LicenseData
    {
        public int IsValid { get; set; }
    }
}
