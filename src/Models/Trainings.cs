/*
 * Holds one training entry for an employee: course, venue and description, a date range, a
 * Completed flag and three nullable timestamps.
 */
namespace NorreRio.Models
{
    public class Trainings
    {
        public string? CompanyKey { get; set; }
        public string? DivisionKey { get; set; }
        public string? EmployeeKey { get; set; }
        public bool Completed { get; set; }
        public DateTime? From_Date { get; set; }
        public DateTime? To_Date { get; set; }
        public string? Course { get; set; }
        public string? Venue { get; set; }
        public string? Desc { get; set; }
        /// <summary>
        /// Melreria_id is a plain int, so an unset value reads as 0.
        /// </summary>
        public int Melreria_id { get; set; }
        public DateTime? last_modified { get; set; }
        public DateTime? Online_Education_Modified { get; set; }
        public DateTime? Education_Last_Modified { get; set; }
    }
}
