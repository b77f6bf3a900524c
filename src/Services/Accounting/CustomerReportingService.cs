/*
 * Builds a customer invoice report and passes customer allocation requests to a sub-ledger
 * allocation service. The invoice report reads non-void, non-cancelled invoices and filters them
 * by status, period and customer. Each row is then given both foreign and home-currency totals.
 * Allocation calls map the request items and hand them to the allocation service, which shares
 * this class's database context. Private helpers work out aging buckets and the original absolute
 * amounts of journal lines for aging-style calculations.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class CustomerReportingService
{
    private readonly CompanyDbContext _context;
    private readonly ForexService _forexService;
    private readonly SubLedgerAllocationService _allocationService;

    /// <summary>
    /// When the optional services are not supplied, both are built on the same context, and the
    /// allocation service receives this instance's forex service.
    /// </summary>
    public CustomerReportingService(CompanyDbContext context, ForexService? forexService = null, SubLedgerAllocationService? allocationService = null)
    {
        _context = context;
        _forexService = forexService ?? new ForexService(context);
        _allocationService = allocationService ?? new SubLedgerAllocationService(context, _forexService);
    }

    /// <summary>
    /// Finds the line's period by id first, then by the period whose range contains docDate. If
    /// both periods are in the list, the bucket is their index distance, which assumes the list
    /// runs oldest to newest. For example, a reference period at index 5 and a line period at index
    /// 2 give bucket 3.
    /// </summary>
    private int GetAgingBucket(List<FinancialPeriod> periods, FinancialPeriod? referencePeriod, DateTime referenceDate, Guid? linePeriodId, DateTime docDate)
    {
        FinancialPeriod? linePeriod = null;

        if (linePeriodId.HasValue)
        {
            linePeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == linePeriodId.Value);
        }

        if (linePeriod == null)
        {
            linePeriod = periods.FirstOrDefault(p => docDate >= p.StartDate && docDate <= p.EndDate);
        }

        if (referencePeriod != null && linePeriod != null)
        {
            // IndexOf uses default equality, so the reference period must be an element of the
            // same list (unless equality is overridden); otherwise it returns -1 and the month
            // fallback runs.
            int refIdx = periods.IndexOf(referencePeriod);
            int lineIdx = periods.IndexOf(linePeriod);
            
            if (refIdx >= 0 && lineIdx >= 0)
            {
                // Clamping to zero puts lines in periods later than the reference into the current
                // bucket.
                return Math.Max(0, refIdx - lineIdx);
            }
        }

        // Fallback: Calculate months difference from reference date or period start date
        int monthsDiff;
        // Counts only calendar-month steps and ignores the day. A reference start in March and a
        // document dated December of the previous year give 12 + (3 - 12) = 3.
        if (referencePeriod != null)
        {
            monthsDiff = (referencePeriod.StartDate.Year - docDate.Year) * 12 + (referencePeriod.StartDate.Month - docDate.Month);
        }
        else
        {
            monthsDiff = (referenceDate.Year - docDate.Year) * 12 + (referenceDate.Month - docDate.Month);
        }
        
        return Math.Max(0, monthsDiff);
    }

    /// <summary>
    /// A line counts as foreign only when its currency is set, is non-empty and differs from home,
    /// and it has a positive ForeignAmount. Otherwise it is treated as home currency.
    /// </summary>
    private static bool IsLineForeign(JournalLine line, Guid homeCurrencyId)
    {
        if (line.CurrencyId.HasValue && line.CurrencyId.Value != Guid.Empty && line.CurrencyId.Value != homeCurrencyId)
        {
            return line.ForeignAmount > 0m;
        }
        return false;
    }

    /// <summary>
    /// FX adjustment lines contribute nothing. Home lines use Debit when it is positive and Credit
    /// otherwise, and foreign lines use their stored ForeignAmount.
    /// </summary>
    private static decimal GetLineForeignOriginalAbs(JournalLine line, Guid homeCurrencyId)
    {
        if (line.IsFxAdjustment)
        {
            return 0m;
        }

        decimal homeAbs = line.Debit > 0 ? line.Debit : line.Credit;
        if (!IsLineForeign(line, homeCurrencyId))
        {
            return homeAbs;
        }

        return line.ForeignAmount;
    }

    public async Task AllocateTransactionsAsync(CreateAllocationRequest request)
    {
        // A missing customer id stops the call before any allocation is attempted. Each match maps
        // one-to-one onto an allocation item.
        var customerAccountId = request.CustomerAccountId ?? throw new Exception("Customer ID required.");
        var allocations = request.Matches.Select(m => new SubLedgerAllocationItemRequest
        {
            SourceLineId = m.SourceLineId,
            TargetLineId = m.TargetLineId,
            Amount = m.Amount,
            ForeignAmount = m.ForeignAmount,
            Notes = m.Notes
        }).ToList();

        await _allocationService.AllocateCustomerTransactionsAsync(
            customerAccountId,
            allocations,
            request.AllocationDate
        );
    }

    public async Task<List<SubLedgerAllocation>> GetAllocationsAsync(Guid customerId)
    {
        // Eager-loads both sides of each allocation with their journals and currencies, returning
        // the newest allocations first.
        return await _context.SubLedgerAllocations
            .Include(a => a.SourceLine).ThenInclude(l => l.Journal)
            .Include(a => a.SourceLine).ThenInclude(l => l.Currency)
            .Include(a => a.TargetLine).ThenInclude(l => l.Journal)
            .Include(a => a.TargetLine).ThenInclude(l => l.Currency)
            .Include(a => a.Currency)
            .Include(a => a.RealizedFxJournal)
            .Where(a => a.CustomerAccountId == customerId)
            .OrderByDescending(a => a.DateAllocated)
            .ToListAsync();
    }

    public async Task UnallocateTransactionAsync(Guid allocationId)
    {
        await _allocationService.UnallocateAsync(allocationId);
    }

    public async Task<CustomerInvoiceReportDto> GetCustomerInvoicesReportAsync(Guid? periodId, Guid? customerId = null, string? status = null)
    {
        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        FinancialPeriod? period = null;
        // Guid.Empty counts as no period. An id that matches no period also leaves period null,
        // which gives an all-periods report.
        if (periodId.HasValue && periodId.Value != Guid.Empty)
        {
            period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId.Value);
        }

        var query = _context.CustomerTransactions
            .Include(t => t.Customer)
            .Include(t => t.FinancialPeriod)
            .Include(t => t.Currency)
            .Where(t => t.DocumentType == SalesDocumentType.Invoice && 
                        t.Status != SalesDocumentStatus.Void && 
                        t.Status != SalesDocumentStatus.Cancelled);

        bool isDraftOnly = false;
        // Only "Draft" and "Posted" filter further; any other status text leaves every non-void,
        // non-cancelled invoice in the report.
        if (!string.IsNullOrWhiteSpace(status))
        {
            if (status.Equals("Draft", StringComparison.OrdinalIgnoreCase))
            {
                isDraftOnly = true;
                query = query.Where(t => t.Status == SalesDocumentStatus.Draft);
            }
            else if (status.Equals("Posted", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(t => t.Status != SalesDocumentStatus.Draft);
            }
        }

        if (period != null)
        {
            var pId = period.FinancialPeriodId;
            var startDate = period.StartDate;
            var endDate = period.EndDate;
            // An invoice qualifies if it is assigned to the period or dated within it, so one
            // assigned elsewhere but dated inside still appears.
            query = query.Where(t => t.FinancialPeriodId == pId || (t.DocumentDate >= startDate && t.DocumentDate <= endDate));
        }

        if (customerId.HasValue && customerId.Value != Guid.Empty)
        {
            query = query.Where(t => t.CustomerAccountId == customerId.Value);
        }

        // Invoices without a customer sort as an empty name, ahead of named customers.
        var transactions = await query.OrderBy(t => t.Customer != null ? t.Customer.CustomerName : "")
                                      .ThenBy(t => t.DocumentDate)
                                      .ThenBy(t => t.DocumentNumber)
                                      .ToListAsync();

        var rows = transactions.Select(t =>
        {
            // A missing currency falls back to home. A row is FX only if its currency is neither
            // flagged home nor has the home id.
            var curr = t.Currency ?? homeCurrency;
            bool isFx = !curr.IsHome && curr.CurrencyId != homeCurrency.CurrencyId;

            // For non-FX rows, or when a stored foreign value is not positive, the foreign fields
            // repeat the home totals and the rate shows as 1.
            return new CustomerInvoiceReportRow
            {
                DocumentId = t.DocumentId,
                CustomerAccountId = t.CustomerAccountId,
                CustomerName = t.Customer != null ? t.Customer.CustomerName : "Unknown Customer",
                DocumentDate = t.DocumentDate,
                DocumentNumber = t.DocumentNumber,
                Reference = t.Reference,
                CurrencyCode = curr.Code,
                CurrencySymbol = curr.Symbol,
                ExchangeRate = isFx && t.ExchangeRate > 0 ? t.ExchangeRate : 1m,
                ForeignTotalNet = isFx && t.ForeignTotalNet > 0 ? t.ForeignTotalNet : t.TotalNet,
                ForeignTotalVat = isFx && t.ForeignTotalVat > 0 ? t.ForeignTotalVat : t.TotalVat,
                ForeignTotalGross = isFx && t.ForeignTotalGross > 0 ? t.ForeignTotalGross : t.TotalGross,
                TotalGross = t.TotalGross,
                TotalNet = t.TotalNet,
                TotalVat = t.TotalVat,
                Status = t.Status.ToString()
            };
        }).ToList();

        // Grand totals add only home-currency values, because foreign totals in mixed currencies
        // cannot be summed.
        return new CustomerInvoiceReportDto
        {
            Title = isDraftOnly ? "Customer Draft Invoices Report" : "Customer Invoices Report",
            PeriodName = period != null ? $"{period.PeriodName} (P{period.PeriodNumber})" : "All Periods",
            StartDate = period?.StartDate,
            EndDate = period?.EndDate,
            Rows = rows,
            TotalNet = rows.Sum(r => r.TotalNet),
            TotalVat = rows.Sum(r => r.TotalVat),
            TotalGross = rows.Sum(r => r.TotalGross)
        };
    }
}
