/*
 * Builds supplier reports and manages supplier allocations, which pair supplier credit lines with
 * debit lines. Allocation creation and removal are handed to the allocation service, and
 * allocations and invoices are read straight from the database context. When the forex and
 * allocation services are not supplied, both are built on the same context, so they share one unit
 * of work with these queries. The private helpers compute aging buckets against a list of fiscal
 * periods, find foreign-currency journal lines and their original amounts, and decide which
 * allocation line is the credit side.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class SupplierReportingService
    {
        private readonly CompanyDbContext _context;
        private readonly ForexService _forexService;
        private readonly SubLedgerAllocationService _allocationService;

        /// <summary>
        /// The allocation service receives _forexService, so a defaulted allocation service and
        /// this class use the same forex instance.
        /// </summary>
        public SupplierReportingService(CompanyDbContext context, ForexService? forexService = null, SubLedgerAllocationService? allocationService = null)
        {
            _context = context;
            _forexService = forexService ?? new ForexService(context);
            _allocationService = allocationService ?? new SubLedgerAllocationService(context, _forexService);
        }

        // ----------------------------------------------------------------
        // Aging Bucket Calculation using First-of-Month Heuristic
        // ----------------------------------------------------------------
        private int GetAgingBucket(List<FinancialPeriod> periods, FinancialPeriod? referencePeriod, DateTime referenceDate, Guid? linePeriodId, DateTime docDate)
        {
            // Attach document to its fiscal period. Age relative to current reference period index.
            FinancialPeriod? docPeriod = null;
            // An explicit period id takes priority over the document date. An id that matches
            // nothing in periods falls through to the date search.
            if (linePeriodId.HasValue)
            {
                docPeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == linePeriodId.Value);
            }

            // Both period bounds are inclusive. If periods overlap, the first match in list order
            // wins.
            if (docPeriod == null && periods.Any())
            {
                // Find period where docDate belongs
                docPeriod = periods.FirstOrDefault(p => docDate >= p.StartDate && docDate <= p.EndDate);
            }

            if (referencePeriod != null && docPeriod != null)
            {
                // IndexOf matches by Equals, so referencePeriod must be an element of periods for
                // this branch to run. The result counts list positions, so it only equals elapsed
                // periods when the list is in date order.
                var currentIndex = periods.IndexOf(referencePeriod);
                var docIndex = periods.IndexOf(docPeriod);
                // Example: reference at index 5 and document at index 2 gives bucket 3. A document
                // at index 7 gives -2, which is clamped to 0.
                if (currentIndex >= 0 && docIndex >= 0)
                {
                    // Handle future-period transactions (negative age) -> Force to 0
                    return Math.Max(0, currentIndex - docIndex);
                }
            }

            // Fallback: actual month difference
            int monthDiff;
            if (referencePeriod != null)
            {
                // Only year and month count and the day is ignored. Example: a November document
                // against a reference period starting the following March gives 12 + (3 - 11) = 4.
                monthDiff = (referencePeriod.StartDate.Year - docDate.Year) * 12 + (referencePeriod.StartDate.Month - docDate.Month);
            }
            else
            {
                monthDiff = (referenceDate.Year - docDate.Year) * 12 + (referenceDate.Month - docDate.Month);
            }

            return Math.Max(0, monthDiff); // Force negative age -> 0
        }

        // Helper to check if a line is denominated in foreign currency
        private static bool IsLineForeign(JournalLine line, Guid homeCurrencyId)
        {
            // A line with a zero or negative ForeignAmount counts as home currency, even when it
            // carries a non-home CurrencyId.
            return line.CurrencyId != null && line.CurrencyId != Guid.Empty && line.CurrencyId != homeCurrencyId && line.ForeignAmount > 0m;
        }

        // Helper to get the absolute original transaction foreign amount (excluding FX adjustments)
        private static decimal GetLineForeignOriginalAbs(JournalLine line, Guid homeCurrencyId)
        {
            // FX adjustment lines add nothing to the original amount, so revaluations do not
            // inflate it.
            if (line.IsFxAdjustment) return 0m;
            // Credit wins when it is positive. A line with neither side positive returns 0.
            decimal localAbs = line.Credit > 0 ? line.Credit : line.Debit;
            if (!IsLineForeign(line, homeCurrencyId))
            {
                return localAbs;
            }
            return line.ForeignAmount; // Original foreign currency amount is maintained in ForeignAmount
        }

        // Helper to resolve purchase reversal settlement polarity for Suppliers
        private static (Guid creditLineId, Guid debitLineId) ResolveSupplierAllocationPolarity(SubLedgerAllocation alloc)
        {
            // If SourceLine is a Credit (Debit Memo / Supplier Credit Note) and TargetLine is a Debit (Payment/Receipt),
            // map SourceLine to the Debit side (DebitLineId) and TargetLine to the Credit side (CreditLineId).
            if (alloc.SourceLine != null && alloc.SourceLine.Credit > 0m && alloc.TargetLine != null && alloc.TargetLine.Debit > 0m)
            {
                // Swapped so that a supplier credit note settling against a payment still reports
                // the payment as the credit line.
                return (alloc.TargetLineId, alloc.SourceLineId); // (CreditLineId, DebitLineId)
            }
            // Default mapping: the source line is treated as the credit side.
            return (alloc.SourceLineId, alloc.TargetLineId); // (CreditLineId, DebitLineId)
        }

        // One-click allocation automation directly from computed UI state
        // Processes bulk allocation requests by creating real SubLedgerAllocation records
        public async Task AllocateTransactionsAsync(CreateAllocationRequest request)
        {
            // Fails before any mapping or database work if no supplier is given.
            if (request.SupplierAccountId == null) throw new Exception("Supplier ID required.");

            // Matches map one to one without validation here. Amount checks, if any, are left to
            // AllocateSupplierTransactionsAsync.
            var items = request.Matches.Select(m => new SubLedgerAllocationItemRequest
            {
                SourceLineId = m.SourceLineId,
                TargetLineId = m.TargetLineId,
                Amount = m.Amount,
                ForeignAmount = m.ForeignAmount,
                Notes = m.Notes
            }).ToList();

            await _allocationService.AllocateSupplierTransactionsAsync(request.SupplierAccountId.Value, items, request.AllocationDate);
        }

        // Returns the complete allocation ledger for reconciliation
        public async Task<List<SubLedgerAllocation>> GetAllocationsAsync(Guid supplierId)
        {
            // SourceLine and TargetLine are each included twice so that both Journal and Currency
            // load on each line. Results are ordered newest allocation first.
            return await _context.SubLedgerAllocations
                .Include(a => a.Currency)
                .Include(a => a.SourceLine).ThenInclude(l => l!.Journal)
                .Include(a => a.SourceLine).ThenInclude(l => l!.Currency)
                .Include(a => a.TargetLine).ThenInclude(l => l!.Journal)
                .Include(a => a.TargetLine).ThenInclude(l => l!.Currency)
                .Include(a => a.RealizedFxJournal)
                .Where(a => a.SupplierAccountId == supplierId)
                .OrderByDescending(a => a.DateAllocated)
                .ToListAsync();
        }

        public async Task UnallocateTransactionAsync(Guid allocationId)
        {
            await _allocationService.UnallocateAsync(allocationId);
        }

        // Returns supplier invoices report
        public async Task<SupplierInvoiceReportDto> GetSupplierInvoicesReportAsync(Guid? periodId, Guid? supplierId = null, string? status = null)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            FinancialPeriod? period = null;
            // An empty Guid is treated like null, so the report covers all periods.
            if (periodId.HasValue && periodId.Value != Guid.Empty)
            {
                period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId.Value);
            }

            var query = _context.SupplierTransactions
                .Include(t => t.Supplier)
                .Include(t => t.FinancialPeriod)
                .Include(t => t.Currency)
                .Where(t =>
                    t.DocumentType == PurchaseDocumentType.SupplierInvoice &&
                    t.Status != PurchaseDocumentStatus.Void &&
                    t.Status != PurchaseDocumentStatus.Cancelled
                );

            // isDraftOnly changes only the report title. Status values other than Draft or Posted
            // apply no extra filter.
            bool isDraftOnly = false;
            if (!string.IsNullOrWhiteSpace(status))
            {
                if (status.Equals("Draft", StringComparison.OrdinalIgnoreCase))
                {
                    isDraftOnly = true;
                    query = query.Where(t => t.Status == PurchaseDocumentStatus.Draft);
                }
                else if (status.Equals("Posted", StringComparison.OrdinalIgnoreCase))
                {
                    // Posted means any status other than Draft that survived the earlier exclusion
                    // of Void and Cancelled documents.
                    query = query.Where(t => t.Status != PurchaseDocumentStatus.Draft);
                }
            }

            if (period != null)
            {
                var pId = period.FinancialPeriodId;
                var startDate = period.StartDate;
                var endDate = period.EndDate;
                // A document is included if it is assigned to the period or its date falls inside
                // the period's inclusive bounds. This catches documents with no period id or a
                // mismatched one.
                query = query.Where(t => t.FinancialPeriodId == pId || (t.DocumentDate >= startDate && t.DocumentDate <= endDate));
            }

            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                query = query.Where(t => t.SupplierAccountId == supplierId.Value);
            }

            // Documents without a supplier sort under an empty name, so they come first.
            var docs = await query
                .OrderBy(t => t.Supplier != null ? t.Supplier.SupplierName : "")
                .ThenBy(t => t.DocumentDate)
                .ThenBy(t => t.DocumentNumber)
                .ToListAsync();

            var rows = docs.Select(t =>
            {
                // A document with no currency is reported in home currency.
                var curr = t.Currency ?? homeCurrency;
                // A currency counts as foreign only when it is not flagged as home and its id also
                // differs from the home currency id.
                bool isForeign = !curr.IsHome && curr.CurrencyId != homeCurrency.CurrencyId;

                // Foreign totals and the rate fall back to the local totals and 1.0 when the
                // document is not foreign or the foreign value is not positive. This keeps the
                // foreign columns filled for every row.
                return new SupplierInvoiceReportRow
                {
                    DocumentId = t.DocumentId,
                    SupplierAccountId = t.SupplierAccountId,
                    SupplierName = t.Supplier != null ? t.Supplier.SupplierName : "Unknown Supplier",
                    DocumentDate = t.DocumentDate,
                    DocumentNumber = t.DocumentNumber,
                    Reference = t.Reference,
                    CurrencyCode = curr.Code,
                    CurrencySymbol = curr.Symbol,
                    ExchangeRate = isForeign && t.ExchangeRate > 0 ? t.ExchangeRate : 1.0m,
                    ForeignTotalNet = isForeign && t.ForeignTotalNet > 0 ? t.ForeignTotalNet : t.TotalNet,
                    ForeignTotalVat = isForeign && t.ForeignTotalVat > 0 ? t.ForeignTotalVat : t.TotalVat,
                    ForeignTotalGross = isForeign && t.ForeignTotalGross > 0 ? t.ForeignTotalGross : t.TotalGross,
                    TotalGross = t.TotalGross,
                    TotalNet = t.TotalNet,
                    TotalVat = t.TotalVat,
                    Status = t.Status.ToString()
                };
            }).ToList();

            // Report totals sum local amounts only, because rows may mix currencies.
            return new SupplierInvoiceReportDto
            {
                Title = isDraftOnly ? "Supplier Draft Invoices Report" : "Supplier Invoices Report",
                PeriodName = period != null ? $"{period.PeriodName} (P{period.PeriodNumber})" : "All Periods",
                StartDate = period?.StartDate,
                EndDate = period?.EndDate,
                Rows = rows,
                TotalNet = rows.Sum(r => r.TotalNet),
                TotalVat = rows.Sum(r => r.TotalVat),
                TotalGross = rows.Sum(r => r.TotalGross)
            };
        }

        // Restores the balance before allocations were deducted
        internal static decimal AddBackAllocation(decimal netBalance, decimal allocatedAmt)
        {
            // Example: a net balance of 40 with 60 already allocated gives 100, the amount before
            // any allocation.
            return netBalance + allocatedAmt;
        }
    }
}
