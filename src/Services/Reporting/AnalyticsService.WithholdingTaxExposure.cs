/*
 * Estimates the withholding tax due to suppliers flagged as subject to it, based on their posted
 * invoice spend in the current financial year. The method loads the flagged suppliers, works out
 * the year start, sums net invoice totals per supplier from that date, and then joins those sums
 * back to the supplier list in memory. The result is ordered by largest estimated withholding. A
 * plain data class of per-period cash flow figures sits alongside it.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Reporting;

public partial class AnalyticsService
{
    public async Task<object> GetWithholdingTaxExposureAsync()
    {
        var suppliers = await _context.SupplierAccounts
            .Where(s => s.SubjectToWithholdingTax)
            .Select(s => new { s.SupplierAccountId, s.SupplierName, s.WithholdingTaxRate })
            .ToListAsync();
        var supplierIds = suppliers.Select(s => s.SupplierAccountId).ToList();

        // Takes the first open year whose date range contains today; if none matches, the fallback
        // below supplies the start date.
        var currentYear = await _context.FinancialYears
            .Where(y => !y.IsClosed && DateTime.Today >= y.StartDate.Date && DateTime.Today <= y.EndDate.Date)
            .FirstOrDefaultAsync();

        // Without a matching year, the start defaults to 1 March: in February 2024 that gives 1
        // March 2023, and in May 2024 it gives 1 March 2024.
        var startOfYear = currentYear == null
            ? new DateTime(DateTime.Today.Month < 3 ? DateTime.Today.Year - 1 : DateTime.Today.Year, 3, 1)
            : currentYear.StartDate.Date;

        // Only a lower date bound is applied. If no suppliers are flagged, the dictionary comes
        // back empty.
        var spend = await _context.SupplierTransactions
            .Where(t => supplierIds.Contains(t.SupplierAccountId)
                && t.DocumentType == PurchaseDocumentType.SupplierInvoice
                && t.Status == PurchaseDocumentStatus.Posted
                && t.DocumentDate >= startOfYear)
            .GroupBy(t => t.SupplierAccountId)
            .ToDictionaryAsync(g => g.Key, g => g.Sum(t => t.TotalNet));

        return suppliers
            .Select(s =>
            {
                // Suppliers with no posted invoices get zero spend and are then dropped by the
                // YtdSpend filter.
                var ytdSpend = spend.TryGetValue(s.SupplierAccountId, out var amount) ? amount : 0m;
                // The rate is treated as a percentage: a spend of 20,000 at rate 7.5 gives 1,500.
                return new
                {
                    s.SupplierName,
                    s.WithholdingTaxRate,
                    YtdSpend = ytdSpend,
                    EstimatedWithholding = ytdSpend * s.WithholdingTaxRate / 100m
                };
            })
            .Where(x => x.YtdSpend > 0)
            .OrderByDescending(x => x.EstimatedWithholding)
            .ToList();
    }
}

/// <summary>
/// Has only settable properties, and its strings default to empty rather than null; no figure here
/// is derived from another.
/// </summary>
public class FinancialYearCashFlowPeriodDto
{
    public int PeriodNumber { get; set; }
    public Guid? PeriodId { get; set; }
    public string PeriodName { get; set; } = string.Empty;
    public string ShortMonth { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal OpeningCashBalance { get; set; }
    public decimal ActualInflows { get; set; }
    public decimal ForecastedRemainingInflows { get; set; }
    public decimal CustomerCollections { get; set; }
    public decimal OtherInflows { get; set; }
    public decimal TotalInflows { get; set; }
    public decimal ActualOutflows { get; set; }
    public decimal ForecastedRemainingOutflows { get; set; }
    public decimal OperatingOutflows { get; set; }
    public decimal TaxAndStatutoryOutflows { get; set; }
    public decimal DebtAndCapexOutflows { get; set; }
    public decimal TotalOutflows { get; set; }
    public decimal ActualNetCashFlow { get; set; }
    public decimal ForecastedRemainingNetCashFlow { get; set; }
    public decimal NetCashFlow { get; set; }
    public decimal ClosingCashBalance { get; set; }
    public decimal NetCashMarginPct { get; set; }
    public decimal CumulativeInflows { get; set; }
    public decimal CumulativeOutflows { get; set; }
    public decimal CumulativeNetCashFlow { get; set; }
}
