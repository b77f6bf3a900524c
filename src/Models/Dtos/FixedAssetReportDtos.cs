/*
 * Carries the data for fixed-asset previews and depreciation runs. The preview gathers an asset's
 * cost, its depreciation split by financial year, tax wear and tear figures, financing details,
 * the journals that would be posted, and two schedules of loan amortization rows and monthly
 * depreciation rows. A run request names a financial period. The run result reports counts and
 * string lists for processed and already-processed assets, together with a message.
 */
namespace Talnomex.Backend.Models.Dtos
{
    public class FixedAssetCalculationPreviewDto
    {
        public bool IsHistoricalAsset { get; set; }
        public DateTime FinancialYearStartDate { get; set; }

        public decimal PurchasePrice { get; set; }
        public decimal VatAmount { get; set; }
        public decimal CostBasis { get; set; }
        public decimal ResidualValue { get; set; }
        public decimal AnnualDepreciationRate { get; set; }
        public decimal MonthlyDepreciationAmount { get; set; }
        public string DepreciationMethodName { get; set; } = string.Empty;

        // Accounting Depreciation Elapsed Breakdown
        public int PriorFinancialYearMonths { get; set; }
        public decimal PriorFinancialYearDepreciation { get; set; }
        public int CurrentFinancialYearElapsedMonths { get; set; }
        public decimal CurrentFinancialYearElapsedDepreciation { get; set; }
        public decimal TotalAccumulatedDepreciation { get; set; }
        public decimal AccountingNetBookValue { get; set; }

        // SARS Wear & Tear Tax Metrics
        public decimal TaxCostBasis { get; set; }
        public decimal TaxAnnualRate { get; set; }
        public decimal TaxAccumulatedDepreciation { get; set; }
        public decimal TaxNetBookValue { get; set; }

        // Debt / Financing Details
        public DateTime? FirstPaymentDate { get; set; }
        public decimal FinancingPrincipal { get; set; }
        public decimal MonthlyServiceFee { get; set; }
        public decimal MonthlyRepaymentAmount { get; set; }
        public decimal InterimInterest { get; set; }
        public decimal FinancingMonthlyRepayment { get; set; }
        public decimal FinancingTotalInterest { get; set; }
        public decimal OutstandingLoanBalanceAtFyStart { get; set; }
        public decimal OpeningBalanceEquity { get; set; }

        // Journals & Schedules
        public ProposedJournalDto? ProposedOpeningJournal { get; set; }
        public List<ProposedJournalDto> ProposedMonthlyDepreciationJournals { get; set; } = new();
        public List<AmortizationScheduleItemDto> AmortizationSchedule { get; set; } = new();
        public List<DepreciationScheduleItemDto> DepreciationSchedule { get; set; } = new();
    }

    /// <summary>
    /// One row of a financing repayment schedule: the balance before and after the payment, with
    /// the payment split into interest, principal and service fee.
    /// </summary>
    public class AmortizationScheduleItemDto
    {
        public int PaymentNumber { get; set; }
        public DateTime DueDate { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal? InterestRate { get; set; }
        public decimal InterestPortion { get; set; }
        public decimal PrincipalPortion { get; set; }
        public decimal ServiceFee { get; set; }
        public decimal TotalPayment { get; set; }
        public decimal ClosingBalance { get; set; }
        /// <summary>
        /// IsSkipPayment marks a skipped instalment row. IsBeforeFyStart marks a row that falls
        /// before the financial-year start used in the preview.
        /// </summary>
        public bool IsSkipPayment { get; set; }
        public bool IsBeforeFyStart { get; set; }
    }

    /// <summary>
    /// One month of a depreciation schedule: the month's amount, the book value left after it, and
    /// flags that place the month in the prior financial year or in the elapsed part of the current
    /// one.
    /// </summary>
    public class DepreciationScheduleItemDto
    {
        public int MonthIndex { get; set; }
        public string PeriodName { get; set; } = string.Empty;
        public DateTime MonthDate { get; set; }
        public decimal Amount { get; set; }
        public bool IsPriorFinancialYear { get; set; }
        public bool IsCurrentFinancialYearElapsed { get; set; }
        public decimal BookValueAfter { get; set; }
    }

    public class DepreciationRunRequest
    {
        public Guid FinancialPeriodId { get; set; }
    }

    /// <summary>
    /// Success starts true, so a result built without touching it reads as successful.
    /// </summary>
    public class DepreciationRunResultDto
    {
        public bool Success { get; set; } = true;
        /// <summary>
        /// Count and the two per-outcome counts are plain integers, not derived from the string
        /// lists below, so each is set independently of those lists.
        /// </summary>
        public int Count { get; set; }
        public int ProcessedCount { get; set; }
        public int AlreadyProcessedCount { get; set; }
        public List<string> ProcessedAssets { get; set; } = new();
        public List<string> AlreadyProcessedAssets { get; set; } = new();
        public string PeriodName { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// A journal the asset calculations would post, shown before anything is saved.
    /// </summary>
    public class ProposedJournalDto
    {
        public string Reference { get; set; } = string.Empty;
        public DateTime JournalDate { get; set; }
        public string Description { get; set; } = string.Empty;
        public string PeriodName { get; set; } = string.Empty;
        /// <summary>
        /// TotalDebit and TotalCredit are stored values rather than sums computed from Lines, so
        /// they hold whatever was assigned.
        /// </summary>
        public decimal TotalDebit { get; set; }
        public decimal TotalCredit { get; set; }
        public List<ProposedJournalLineDto> Lines { get; set; } = new();
    }

    /// <summary>
    /// A single debit or credit line of a proposed journal, identified by account number and name,
    /// since it has no account id.
    /// </summary>
    public class ProposedJournalLineDto
    {
        public string AccountNumber { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Narration { get; set; } = string.Empty;
    }
}
