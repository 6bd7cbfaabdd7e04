/*
 * Carries one employee's leave figures for a Yearz and Monthz under Pascal-case names. Compared
 * with LeaveBalance it adds Offs pairs, drops paternity, and has a nullable last_modified.
 */
namespace NorreRio.Models
{
    public class LeaveBalanceUpdate
    {
        public string? EmployeeKey { get; set; }
        public int Yearz { get; set; }
        public int Monthz { get; set; }
        /// <summary>
        /// The float fields default to 0, so a figure left unset is sent as zero, not omitted.
        /// </summary>
        public float AnnualBfwd { get; set; }
        public float AnnualCfwd { get; set; }
        public float Earned { get; set; }
        public float Taken { get; set; }
        public float Sold { get; set; }
        public float Adjustment { get; set; }
        public float Absence { get; set; }
        public float OffsBfwd { get; set; }
        public float OffsCfwd { get; set; }
        public float MaternityBfwd { get; set; }
        public float MaternityCfwd { get; set; }
        public float SickFull { get; set; }
        public float SickHalf { get; set; }
        public DateTime? last_modified { get; set; }
    }
}
