/*
 * Declares flat row types for profit and loss, sub-ledger balances, management accounts against
 * budget, VAT detail and transaction totals; each holds strings defaulted to empty and decimals
 * left at 0, with no logic of its own.
 */
namespace Talnomex.Backend.Models.Dtos;

// Line rows of the reports in ExtendedReportDtos.cs.

public class PnLAccountLine
{
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal CurrentAmount { get; set; }
    /// <summary>
    /// Amount for the comparison period, beside CurrentAmount.
    /// </summary>
    public decimal PreviousAmount { get; set; }
}

public class SubLedgerLine
{
    public string Name { get; set; } = string.Empty;
    public decimal Balance { get; set; }
    /// <summary>
    /// Currency code and symbol travel with the row, so a foreign balance can be shown in its own
    /// currency next to Balance.
    /// </summary>
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    public decimal ForeignBalance { get; set; }
}

public class ManagementAccountLine
{
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal ActualCurrent { get; set; }
    public decimal BudgetCurrent { get; set; }
    public decimal VarianceCurrent { get; set; }
    public decimal ActualYtd { get; set; }
    public decimal BudgetYtd { get; set; }
    /// <summary>
    /// Actual, budget and variance appear once for the current period and once year to date.
    /// </summary>
    public decimal VarianceYtd { get; set; }
}

public class VatDetailTransactionRowDto
{
    public DateTime TransactionDate { get; set; }
    public string TransactionNo { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string VatRateName { get; set; } = string.Empty;
    public decimal VatRatePercentage { get; set; }
    public decimal AmountExcl { get; set; }
    public decimal AmountVat { get; set; }
}

public class TransactionTotalItemDto
{
    public string TransactionType { get; set; } = string.Empty;
    public string TransactionNumber { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    /// <summary>
    /// Account sits beside AccountCode and AccountName as a third string; each is set
    /// independently.
    /// </summary>
    public string Account { get; set; } = string.Empty;
    public string TransactionDescription { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public decimal Excl { get; set; }
    public decimal Vat { get; set; }
    public decimal Incl { get; set; }
    /// <summary>
    /// Debit and credit are carried in addition to the excl, VAT and incl amounts.
    /// </summary>
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
