/*
 * Holds monthly payroll totals for one year and month: PAYE, SDL, UIF, ETI and net payable, along
 * with employee and batch counts.
 */
namespace Talnomex.Backend.Models
{
    public class Emp201Summary
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal TotalPAYE { get; set; }
        public decimal TotalSDL { get; set; }
        public decimal TotalUIF { get; set; }
        public decimal TotalETI { get; set; }
        public decimal TotalNetPayable { get; set; }
        public int EmployeeCount { get; set; }
        public int BatchCount { get; set; }
    }
}
