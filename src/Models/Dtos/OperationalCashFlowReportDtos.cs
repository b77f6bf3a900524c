/*
 * Shapes an operational cash flow report for one period. It holds summary inflow and outflow
 * metrics, an opening-to-closing cash reconciliation, a breakdown of movements by kind, grouped
 * statement sections, per-bank summaries, a runway result and data warnings. The only derived
 * values are the net non-operating flow, the reconciliation discrepancy and each line's variance.
 * Everything else is stored as assigned.
 */
namespace Talnomex.Backend.Models.Dtos
{
    public class OperationalCashFlowReportDto
    {
        public Guid PeriodId { get; set; }
        public string PeriodName { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        // -------------------------------------------------------------
        // Summary Metrics
        // -------------------------------------------------------------
        public decimal TotalInflows { get; set; }
        public decimal TotalDirectOperatingOutflows { get; set; }
        public decimal OperatingCashMargin { get; set; }
        public decimal TotalDebtServiceOutflows { get; set; }
        public decimal NetCashSurplusDeficit { get; set; }

        // -------------------------------------------------------------
        // Direct Indirect Method Reconciliation & Runway
        // -------------------------------------------------------------
        public decimal OpeningCashBalance { get; set; }
        public decimal NonOperatingInflows { get; set; }
        public decimal NonOperatingOutflows { get; set; }
        /// <summary>
        /// Read-only and recomputed on every read, so it cannot drift from its two inputs; for
        /// example, 300 in and 500 out gives -200.
        /// </summary>
        public decimal NetNonOperatingCashFlow => NonOperatingInflows - NonOperatingOutflows;
        public decimal ClosingCashBalance { get; set; }
        public decimal ReconciledEndingCashBalance { get; set; }
        /// <summary>
        /// Positive when the stored closing balance exceeds the reconciled figure: a closing
        /// balance of 5000 against a reconciled 4950 gives 50, and zero means the two agree.
        /// </summary>
        public decimal ReconciliationDiscrepancy => ClosingCashBalance - ReconciledEndingCashBalance;

        // -------------------------------------------------------------
        // Lower Box Working Capital & Capital Breakdowns
        // -------------------------------------------------------------
        public decimal NetOperatingCashFlow { get; set; }
        public decimal DebtPrincipalOutflows { get; set; }
        public decimal FinanceCostOutflows { get; set; }
        public decimal CapexOutflows { get; set; }
        public decimal DividendsDrawingsOutflows { get; set; }
        public decimal FinancingInflows { get; set; }
        public decimal UnclassifiedNetFlows { get; set; }
        public decimal NetCashMovement { get; set; }
        public decimal DsoDays { get; set; }

        // -------------------------------------------------------------
        // Hierarchical Grouped Statement Lines
        // -------------------------------------------------------------
        public List<OperationalCashFlowSectionDto> Sections { get; set; } = new();
        public List<OperationalCashFlowBankSummaryDto> BankAccounts { get; set; } = new();
        public RunwayResultDto Runway { get; set; } = new();
        /// <summary>
        /// Free-text warnings returned beside the figures; the list starts empty rather than null.
        /// </summary>
        public List<string> DataWarnings { get; set; } = new();
    }

    public class OperationalCashFlowLineDto
    {
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string AccountNumber { get; set; } = string.Empty;
        public decimal ActualAmount { get; set; }
        public decimal? BudgetAmount { get; set; }
        /// <summary>
        /// Null whenever BudgetAmount is null, so a line without a budget shows no variance rather
        /// than its full actual. With an actual of 1200 and a budget of 1000 it gives 200.
        /// </summary>
        public decimal? VarianceAmount => BudgetAmount.HasValue ? ActualAmount - BudgetAmount.Value : null;
        public bool IsBold { get; set; }
        public bool IsSubtotal { get; set; }
        public bool IsInflow { get; set; }
        /// <summary>
        /// Nullable like BudgetAmount, so a missing comparison figure is null rather than zero.
        /// </summary>
        public decimal? PriorAmount { get; set; }
        public string Notes { get; set; } = string.Empty;
        public int TransactionCount { get; set; }
    }
}
