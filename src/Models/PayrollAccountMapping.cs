/*
 * Maps a string key, unique because it is the primary key, to one chart-of-accounts entry through
 * AccountId and its navigation.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Talnomex.Backend.Models
{
    public class PayrollAccountMapping
    {
        [Key]
        public string MappingKey { get; set; } = string.Empty; // e.g., "Payroll_Gross", "Payroll_Paye", "Payroll_NetPay"
        public Guid AccountId { get; set; }
        public ChartOfAccount? Account { get; set; }
    }
}
