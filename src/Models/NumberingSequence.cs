using System.ComponentModel.DataAnnotations;

namespace Talnomex.Backend.Models
{
    /// <summary>
    /// One counter row per module, keyed by the module name.
    /// </summary>
    public class NumberingSequence
    {
        [Key]
        public string ModuleKey { get; set; } = string.Empty; // e.g., "Leasing", "Equipment"

        [Required]
        [MaxLength(4)] // the default supplier-invoice prefix "SINV" has four letters
        public string Prefix { get; set; } = string.Empty; // e.g., "LST", "ASS"

        /// <summary>
        /// Last number handed out; starts at 0, so the first issued number is 1.
        /// </summary>
        public int LastNumber { get; set; } = 0;

        /// <summary>
        /// Minimum digit width; with 6, number 1 is written as 000001.
        /// </summary>
        public int Padding { get; set; } = 6; // 6 Digits: LST-202601-000001

        public string? Description { get; set; }
    }
}
