/*
 * Holds one employment contract row for an employee: a Current flag, three separate nullable dates
 * (Start_Date, Stop_Date and End_Date), position and detail text, and three timestamps.
 */
namespace NorreRio.Models
{
    public class Contracts
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public bool Current { get; set; }
        public DateTime? Start_Date { get; set; }
        public DateTime? Stop_Date { get; set; }
        public DateTime? End_Date { get; set; }
        public string? Position { get; set; }
        public string? Responsibilities { get; set; }
        public string? Contract_Details { get; set; }
        /// <summary>
        /// Melreria_id is a plain int, so an unset value is 0 and a JSON null fails Newtonsoft
        /// conversion.
        /// </summary>
        public int Melreria_id { get; set; }
        public DateTime? last_modified { get; set; }
        public DateTime? Online_Contracts_Modified { get; set; }
        public DateTime? Contracts_Last_Modified { get; set; }
    }
}
