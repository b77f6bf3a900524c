/*
 * Declares the row and report shapes for the trial balance, general ledger, GRN accruals, sales
 * analysis, operational cash flow, age analysis, allocation candidates, invoice reports, customer
 * and supplier ledgers and project reports. The types hold data only: strings default to empty,
 * lists to new empty lists, and exchange rates to 1, so rows built without a rate do not read as
 * 0. Invoice reports share a generic base over their row type, and the customer and supplier
 * ledgers share an abstract base with the header fields and a list of LedgerLineDto lines.
 */
namespace Talnomex.Backend.Models.Dtos;

// Rows and sub-objects of the GL, ledger and cash-flow reports, with the members their producers set.

public class TrialBalanceRow
{
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable int, matching ChartOfAccount.CategoryId; CategoryName stays empty unless set.
    /// </summary>
    public int? CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public bool IsBalanceSheet { get; set; }
    /// <summary>
    /// Opening, period debit and credit, closing, year-to-date and prior-year figures sit side by
    /// side; the row itself does not compute one from another.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal ClosingBalance { get; set; }
    public decimal YtdBalance { get; set; }
    public decimal PriorYearBalance { get; set; }
}

public class GlDetailLine
{
    public DateTime Date { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
}

public class GlLedgerReport
{
    public Guid AccountId { get; set; }
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string MainCategoryName { get; set; } = string.Empty;
    /// <summary>
    /// The opening and closing figures each come as a debit, a credit and a single balance,
    /// alongside the period movements.
    /// </summary>
    public decimal OpeningDebit { get; set; }
    public decimal OpeningCredit { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal PeriodDebit { get; set; }
    public decimal PeriodCredit { get; set; }
    public decimal ClosingDebit { get; set; }
    public decimal ClosingCredit { get; set; }
    public decimal ClosingBalance { get; set; }
    /// <summary>
    /// Starts as an empty list, so a report with no transactions serialises as [] rather than null.
    /// </summary>
    public List<GlLedgerTransaction> Transactions { get; set; } = new();
}

public class GlLedgerTransaction
{
    public DateTime Date { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// Balance after this transaction, as set by the report's producer.
    /// </summary>
    public decimal RunningBalance { get; set; }
}

public class GrnAccrualRow
{
    public Guid GrnId { get; set; }
    public string GrnNumber { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    /// <summary>
    /// A single value with no VAT split.
    /// </summary>
    public decimal TotalValue { get; set; }
}

public class SalesAnalysisRow
{
    public string CategoryName { get; set; } = string.Empty;
    public string ItemCode { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// No margin field is kept; it would be TotalRevenue minus TotalCost, for example 1,000 less
    /// 600 gives 400.
    /// </summary>
    public decimal TotalCost { get; set; }
}

public class OperationalCashFlowSectionDto
{
    public string SectionKey { get; set; } = string.Empty;
    public string SectionTitle { get; set; } = string.Empty;
    /// <summary>
    /// Flags whether the section is an inflow; SectionTotal is a plain number set by the producer.
    /// </summary>
    public bool IsPositiveFlow { get; set; }
    public List<OperationalCashFlowLineDto> Lines { get; set; } = new();
    public decimal SectionTotal { get; set; }
}

/// <summary>
/// Per bank account: opening balance, inflows, outflows and closing balance as separate figures.
/// </summary>
public class OperationalCashFlowBankSummaryDto
{
    public Guid AccountId { get; set; }
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public decimal Inflows { get; set; }
    public decimal Outflows { get; set; }
    public decimal ClosingBalance { get; set; }
}

public class AgeAnalysisRow
{
    /// <summary>
    /// Nullable, so a row need not name an account.
    /// </summary>
    public Guid? AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    /// <summary>
    /// Int position of the row's group, matching the int SortOrder of CustomerGroup.
    /// </summary>
    public int GroupSortOrder { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    /// <summary>
    /// Five age buckets, from Current to Days120Plus, then Total in home currency and ForeignTotal
    /// in the row's currency.
    /// </summary>
    public decimal Current { get; set; }
    public decimal Days30 { get; set; }
    public decimal Days60 { get; set; }
    public decimal Days90 { get; set; }
    public decimal Days120Plus { get; set; }
    public decimal Total { get; set; }
    public decimal ForeignTotal { get; set; }
}

public class AllocationCandidate
{
    /// <summary>
    /// JournalLineId is required and DocumentId optional; a CashBankLineAllocation names a journal
    /// line through TargetLineId or a document through InvoiceId.
    /// </summary>
    public Guid JournalLineId { get; set; }
    public Guid? DocumentId { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal OriginalAmount { get; set; }
    /// <summary>
    /// Original and remaining amounts are each kept in home and foreign form.
    /// </summary>
    public decimal RemainingAmount { get; set; }
    public Guid CurrencyId { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    public bool IsHomeCurrency { get; set; }
    public decimal ExchangeRate { get; set; } = 1m;
    public decimal ForeignOriginalAmount { get; set; }
    public decimal ForeignRemainingAmount { get; set; }
}

/// <summary>
/// Totals are set fields, not sums over Rows, so they stay 0 unless the producer fills them.
/// </summary>
public class InvoiceReportDto<TRow>
{
    public string Title { get; set; } = string.Empty;
    public string PeriodName { get; set; } = string.Empty;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public List<TRow> Rows { get; set; } = new();
    public decimal TotalNet { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalGross { get; set; }
}

/// <summary>
/// Closes the generic over CustomerInvoiceReportRow and adds nothing.
/// </summary>
public class CustomerInvoiceReportDto : InvoiceReportDto<CustomerInvoiceReportRow> { }

public class CustomerInvoiceReportRow
{
    public Guid DocumentId { get; set; }
    public Guid CustomerAccountId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public string? Reference { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1; home and foreign net, VAT and gross are kept side by side, with Status as
    /// text.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;
    public decimal ForeignTotalNet { get; set; }
    public decimal ForeignTotalVat { get; set; }
    public decimal ForeignTotalGross { get; set; }
    public decimal TotalGross { get; set; }
    public decimal TotalNet { get; set; }
    public decimal TotalVat { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Closes the generic over SupplierInvoiceReportRow and adds nothing.
/// </summary>
public class SupplierInvoiceReportDto : InvoiceReportDto<SupplierInvoiceReportRow> { }

/// <summary>
/// Abstract, so only CustomerLedgerDto or SupplierLedgerDto can be created; both add just the party
/// id and name.
/// </summary>
public abstract class LedgerDtoBase
{
    public string AccountNumber { get; set; } = string.Empty;
    public string VatNumber { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    /// <summary>
    /// Opening and closing balances come in home and foreign form, while total debit and credit are
    /// home only.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public decimal ForeignOpeningBalance { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal ClosingBalance { get; set; }
    public decimal ForeignClosingBalance { get; set; }
    public List<LedgerLineDto> Lines { get; set; } = new();
}

public class CustomerLedgerDto : LedgerDtoBase
{
    public Guid CustomerAccountId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
}

public class SupplierLedgerDto : LedgerDtoBase
{
    public Guid SupplierAccountId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
}

public class LedgerLineDto
{
    public DateTime Date { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// Each line carries home and foreign debit, credit and running balance with its own currency
    /// and rate, so one ledger can mix currencies line by line.
    /// </summary>
    public decimal RunningBalance { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    public decimal ExchangeRate { get; set; } = 1m;
    public decimal ForeignDebit { get; set; }
    public decimal ForeignCredit { get; set; }
    public decimal ForeignRunningBalance { get; set; }
    /// <summary>
    /// Marks an exchange-rate adjustment line apart from ordinary entries.
    /// </summary>
    public bool IsFxAdjustment { get; set; }
    /// <summary>
    /// Both nullable, so a line need not point at a document.
    /// </summary>
    public Guid? DocumentId { get; set; }
    public string? DocumentType { get; set; }
}

/// <summary>
/// One journal line as seen from a project, with period, account, category, party and cost center
/// names flattened to strings.
/// </summary>
public class ProjectTransactionLineDto
{
    public Guid JournalId { get; set; }
    public Guid JournalLineId { get; set; }
    public DateTime TransactionDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public string PeriodName { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public int? CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string PartyType { get; set; } = string.Empty;
    public string CostCenterName { get; set; } = string.Empty;
    public string Narration { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// Revenue, cost and net profit impact are separate fields next to the raw debit and credit;
    /// the DTO does not derive one from another.
    /// </summary>
    public decimal RevenueAmount { get; set; }
    public decimal CostAmount { get; set; }
    public decimal NetProfitImpact { get; set; }
}

public class ProjectPartyBreakdownDto
{
    /// <summary>
    /// Nullable, so a breakdown row can stand for activity with no party.
    /// </summary>
    public Guid? PartyId { get; set; }
    public string PartyCode { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string PartyType { get; set; } = string.Empty;
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal NetAmount { get; set; }
    /// <summary>
    /// Count and last date summarise the party's transactions; the date stays null unless set.
    /// </summary>
    public int TransactionCount { get; set; }
    public DateTime? LastTransactionDate { get; set; }
}

/// <summary>
/// A document for a project, with excl, VAT and incl amounts and its status as text.
/// </summary>
public class ProjectCommittedOrPipelineLineDto
{
    public Guid TransactionId { get; set; }
    public DateTime DocumentDate { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public string DocumentType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal AmountExcl { get; set; }
    public decimal VatAmount { get; set; }
    public decimal AmountIncl { get; set; }
}

public class ProjectComparativeColumnDto
{
    /// <summary>
    /// A string id, as CostCenterColumn uses for cost centers; each column carries its own budget.
    /// </summary>
    public string ProjectId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public decimal Budget { get; set; }
}
