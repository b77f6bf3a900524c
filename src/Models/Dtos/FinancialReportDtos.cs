/*
 * Describes a DSCR report for one accounting period. Profit components and add-backs lead to
 * EBITDA, and debt service totals sit beside a list of commitment lines giving each loan's
 * schedule figures for the period. Coverage ratios carry a status code and label, and a trend list
 * repeats the key figures for earlier periods. All three types are plain property bags filled in
 * by whatever builds the report.
 */
namespace Talnomex.Backend.Models.Dtos
{
    public class DscrReportDto
    {
        public Guid PeriodId { get; set; }
        public string PeriodName { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        // Operating Profit Components
        public decimal Revenue { get; set; }
        public decimal CostOfSales { get; set; }
        public decimal GrossProfit { get; set; }
        public decimal OperatingExpenses { get; set; }
        public decimal NetProfitBeforeTax { get; set; }

        // Non-Cash Operating Add-Backs
        public decimal DepreciationAddBack { get; set; }
        public decimal AmortizationAddBack { get; set; }
        public decimal InterestExpenseAddBack { get; set; }

        // EBITDA Metrics
        public decimal Ebitda { get; set; }
        public decimal NetOperatingIncome { get; set; }

        // Debt Service Commitments
        public decimal TotalPrincipalRepaid { get; set; }
        public decimal TotalInterestPaid { get; set; }
        public decimal TotalServiceFees { get; set; }
        public decimal TotalDebtService { get; set; }

        // Ratios
        public decimal DscrRatio { get; set; }
        public decimal SafetyBufferAmount { get; set; }
        public decimal InterestCoverageRatio { get; set; }

        // Status Classification
        public string DscrStatus { get; set; } = "Healthy";
        public string DscrStatusLabel { get; set; } = "Strong Coverage (Headroom > 25%)";

        // Detailed list of loans/HP commitments
        public List<DebtCommitmentItemDto> DebtCommitments { get; set; } = new();

        // Historical/Trend comparison over previous accounting periods
        public List<DscrPeriodTrendDto> PeriodTrends { get; set; } = new();
    }

    public class DebtCommitmentItemDto
    {
        /// <summary>
        /// AssetId is nullable, so a commitment need not point at an asset.
        /// </summary>
        public Guid? AssetId { get; set; }
        public string CommitmentCode { get; set; } = string.Empty;
        public string CommitmentName { get; set; } = string.Empty;
        /// <summary>
        /// CommitmentType defaults to the asset finance label, so any other kind of commitment has
        /// to set it explicitly.
        /// </summary>
        public string CommitmentType { get; set; } = "Asset Finance (HP)";
        public string SourceBankName { get; set; } = string.Empty;
        public string LiabilityAccountName { get; set; } = string.Empty;

        // Amortized Schedule Line Values for THIS period
        public decimal OpeningBalance { get; set; }
        public decimal MonthlyInstallment { get; set; }
        public decimal PrincipalPortion { get; set; }
        public decimal InterestPortion { get; set; }
        public decimal ServiceFee { get; set; }
        public decimal TotalPeriodPayment { get; set; }
        public decimal ClosingBalance { get; set; }
        /// <summary>
        /// InterestRate and NextDueDate are nullable, so a line can omit either one without a
        /// placeholder value.
        /// </summary>
        public decimal? InterestRate { get; set; }
        public int RemainingMonths { get; set; }
        public DateTime? NextDueDate { get; set; }
    }

    public class DscrPeriodTrendDto
    {
        public Guid PeriodId { get; set; }
        public string PeriodName { get; set; } = string.Empty;
        public DateTime EndDate { get; set; }
        public decimal Revenue { get; set; }
        public decimal Ebitda { get; set; }
        public decimal TotalDebtService { get; set; }
        public decimal DscrRatio { get; set; }
        /// <summary>
        /// Defaults to "Healthy" like the main report's status, so an unset trend point matches
        /// that default.
        /// </summary>
        public string DscrStatus { get; set; } = "Healthy";
    }
}
