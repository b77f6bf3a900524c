using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// One pairing of a source line against a target line.
    /// </summary>
    public class SubLedgerAllocationItemRequest
    {
        public Guid SourceLineId { get; set; } // Receipt/Debit Note/Advance
        public Guid TargetLineId { get; set; } // Invoice/Credit Note
        public decimal Amount { get; set; } // Allocated amount in base currency
        public decimal? ForeignAmount { get; set; } // Allocated amount in foreign currency
        /// <summary>
        /// Absent unless the source and target lines are in different foreign currencies; how it
        /// converts ForeignAmount is not set here.
        /// </summary>
        public decimal? CrossCurrencyExchangeRate { get; set; } // Optional FX rate for split amounts
        public string? Notes { get; set; }
    }

    public class SubLedgerAllocationResult
    {
        public List<SubLedgerAllocation> Allocations { get; set; } = new List<SubLedgerAllocation>();
        /// <summary>
        /// May differ from TotalBaseSourceCleared when the two sides carry different exchange
        /// rates; TotalRealizedFxGainLoss holds that gap.
        /// </summary>
        public decimal TotalBaseTargetCleared { get; set; } // Total value cleared from items (Target)
        public decimal TotalBaseSourceCleared { get; set; } // Total value cleared from source (Source)
        public decimal TotalRealizedFxGainLoss { get; set; } // Net FX variance calculated in base currency
    }
}
