/*
 * Holds one employee's leave balances for a yearz and monthz: Bfwd and Cfwd pairs for annual,
 * maternity and paternity, the two sick balances, and the earned, taken, sold, adjustment and
 * absence figures.
 */
namespace NorreRio.Models
{
    public class LeaveBalance
    {
        public string? num { get; set; }
        public int yearz { get; set; }
        public int monthz { get; set; }
        /// <summary>
        /// All figures are floats, so a half day such as 0.5 is kept, and unset figures are 0.
        /// Names here are lower camel case, unlike LeaveBalanceUpdate.
        /// </summary>
        public float annual_Bfwd { get; set; }
        public float annual_Cfwd { get; set; }
        public float maternity_Bfwd { get; set; }
        public float maternity_Cfwd { get; set; }
        public float paternity_Bfwd { get; set; }
        public float paternity_Cfwd { get; set; }
        public float full_Sick_Bal { get; set; }
        public float half_Sick_Bal { get; set; }
        public float earned { get; set; }
        public float taken { get; set; }
        public float sold { get; set; }
        public float adjustment { get; set; }
        public float absence { get; set; }

        public string? companyKey { get; set; }
        public string? divisionKey { get; set; }
        public string? employeeKey { get; set; }
    }
}
