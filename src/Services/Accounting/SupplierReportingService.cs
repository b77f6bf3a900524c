using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Report queries over posted journal lines, supplier allocations and supplier invoices.
    /// Balances are signed credit minus debit, so a positive balance is an amount owed to the
    /// supplier.
    /// </summary>
    public class SupplierReportingService
    {
        private readonly CompanyDbContext _context;
        private readonly ForexService _forexService;
        private readonly SubLedgerAllocationService _allocationService;

        /// <summary>
        /// When no collaborators are passed in, both are built on the same context, so every read
        /// in this service shares one unit of work.
        /// </summary>
        public SupplierReportingService(CompanyDbContext context, ForexService? forexService = null, SubLedgerAllocationService? allocationService = null)
        {
            _context = context;
            // The allocation service fallback uses this resolved forex instance, so this line has
            // to run before the next one.
            _forexService = forexService ?? new ForexService(context);
            _allocationService = allocationService ?? new SubLedgerAllocationService(context, _forexService);
        }

        // ----------------------------------------------------------------
        // TASK 14.1: Aging Bucket Calculation using First-of-Month Heuristic
        // ----------------------------------------------------------------
        private int GetAgingBucket(List<FinancialPeriod> periods, FinancialPeriod? referencePeriod, DateTime referenceDate, Guid? linePeriodId, DateTime docDate)
        {
            // Attach document to its fiscal period. Age relative to current reference period index.
            FinancialPeriod? docPeriod = null;
            // A line's own period id takes precedence. Its date is only used when the id is
            // missing or matches no loaded period.
            if (linePeriodId.HasValue)
            {
                docPeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == linePeriodId.Value);
            }

            // The first period whose inclusive StartDate..EndDate range holds the date wins. If
            // periods overlap, list order decides, so the caller passes them sorted by StartDate.
            if (docPeriod == null && periods.Any())
            {
                // Find period where docDate belongs
                docPeriod = periods.FirstOrDefault(p => docDate >= p.StartDate && docDate <= p.EndDate);
            }

            if (referencePeriod != null && docPeriod != null)
            {
                // Age is the distance between list positions, so the list must be in chronological
                // order. For example, reference index 5 and document index 2 give 3, which lands
                // in Days61to90.
                var currentIndex = periods.IndexOf(referencePeriod);
                var docIndex = periods.IndexOf(docPeriod);
                // IndexOf returns -1 for an instance that is not in the list. Either lookup
                // failing drops through to the calendar month difference below.
                if (currentIndex >= 0 && docIndex >= 0)
                {
                    // TASK 14.2: Handle future-period transactions (negative age) -> Force to 0
                    return Math.Max(0, currentIndex - docIndex);
                }
            }

            // Fallback: actual month difference
            int monthDiff;
            // Only year and month are compared; the day is ignored. For example, a reference in
            // month 1 of year Y+1 and a document in month 11 of year Y give 12 + (1 - 11) = 2.
            if (referencePeriod != null)
            {
                monthDiff = (referencePeriod.StartDate.Year - docDate.Year) * 12 + (referencePeriod.StartDate.Month - docDate.Month);
            }
            else
            {
                // referenceDate is used only when no reference period was selected.
                monthDiff = (referenceDate.Year - docDate.Year) * 12 + (referenceDate.Month - docDate.Month);
            }

            return Math.Max(0, monthDiff); // Force negative age -> 0
        }

        // Helper to check if a line is denominated in foreign currency
        private static bool IsLineForeign(JournalLine line, Guid homeCurrencyId)
        {
            // A line counts as foreign only if it carries a non-empty currency other than home and
            // a positive ForeignAmount. A zero foreign amount is treated as a home-currency line.
            return line.CurrencyId != null && line.CurrencyId != Guid.Empty && line.CurrencyId != homeCurrencyId && line.ForeignAmount > 0m;
        }

        // Helper to get the absolute original transaction foreign amount (excluding FX adjustments)
        private static decimal GetLineForeignOriginalAbs(JournalLine line, Guid homeCurrencyId)
        {
            // FX adjustment lines contribute nothing to the original transaction amount.
            if (line.IsFxAdjustment) return 0m;
            // A line is expected to use one side only. Credit takes precedence if both are set.
            decimal localAbs = line.Credit > 0 ? line.Credit : line.Debit;
            if (!IsLineForeign(line, homeCurrencyId))
            {
                return localAbs;
            }
            return line.ForeignAmount; // Original foreign currency amount is maintained in ForeignAmount
        }

        // TASK 11.2 & 18: Helper to resolve purchase reversal settlement polarity for Suppliers
        private static (Guid creditLineId, Guid debitLineId) ResolveSupplierAllocationPolarity(SubLedgerAllocation alloc)
        {
            // If SourceLine is a Credit (Debit Memo / Supplier Credit Note) and TargetLine is a Debit (Payment/Receipt),
            // map SourceLine to the Debit side (DebitLineId) and TargetLine to the Credit side (CreditLineId).
            if (alloc.SourceLine != null && alloc.SourceLine.Credit > 0m && alloc.TargetLine != null && alloc.TargetLine.Debit > 0m)
            {
                // This swap makes a credit-side source settled by a debit-side target report the
                // target as the credit line.
                return (alloc.TargetLineId, alloc.SourceLineId); // (CreditLineId, DebitLineId)
            }
            return (alloc.SourceLineId, alloc.TargetLineId); // (CreditLineId, DebitLineId)
        }

        // TASK 11: Age analysis grid/report with age-newest allocations subtracted from age-oldest buckets
        public async Task<AgeAnalysisReport> GetAgeAnalysisAsync(Guid? periodId, Guid? supplierGroupId, bool includeZeroBalances = false, bool useAccountCurrency = false)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            FinancialPeriod? selectedPeriod = null;
            if (periodId.HasValue && periodId.Value != Guid.Empty)
            {
                selectedPeriod = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId.Value);
            }
            // If no period is selected, periodId will be Guid.Empty or null and selectedPeriod will remain null.
            // Aging will fallback to use actual document date vs latest system date.

            // Load all financial periods in chronological order for aging
            var allPeriods = await _context.FinancialPeriods.OrderBy(p => p.StartDate).ToListAsync();

            // Restrict to suppliers of the selected group
            List<Guid>? groupSupplierIds = null;
            // A null group means all suppliers. A group with no suppliers yields an empty id list,
            // and that matches no lines.
            if (supplierGroupId.HasValue)
            {
                var groupSuppliers = await _context.SupplierAccounts.Where(s => s.SupplierGroupId == supplierGroupId.Value).ToListAsync();
                groupSupplierIds = groupSuppliers.Select(s => s.SupplierAccountId).ToList();
            }

            // 1. Load all posted, non-voided journal lines within range
            var rawLines = await _context.JournalLines
                .Include(l => l.Journal)
                .Where(l =>
                    l.Journal != null && l.Journal.Status == JournalEntryStatus.Posted && !l.Journal.IsVoided &&
                    l.SupplierAccountId.HasValue &&
                    (selectedPeriod == null || l.Journal.EntryDate <= selectedPeriod.EndDate) &&
                    (groupSupplierIds == null || groupSupplierIds.Contains(l.SupplierAccountId.Value))
                )
                .ToListAsync();

            // 2. Load all allocations involving these lines
            var lineIds = rawLines.Select(l => l.JournalLineId).ToList();
            var allocations = await _context.SubLedgerAllocations
                .Include(a => a.SourceLine)
                .Include(a => a.TargetLine)
                .Where(a =>
                    lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId)
                )
                .ToListAsync();

            // Index allocations by JournalLineId
            var lineAllocationsMap = new Dictionary<Guid, List<SubLedgerAllocation>>();
            foreach (var alloc in allocations)
            {
                // Each allocation is indexed under both of its lines, so one allocation appears in
                // two lists.
                if (!lineAllocationsMap.ContainsKey(alloc.SourceLineId))
                    lineAllocationsMap[alloc.SourceLineId] = new List<SubLedgerAllocation>();
                lineAllocationsMap[alloc.SourceLineId].Add(alloc);

                if (!lineAllocationsMap.ContainsKey(alloc.TargetLineId))
                    lineAllocationsMap[alloc.TargetLineId] = new List<SubLedgerAllocation>();
                lineAllocationsMap[alloc.TargetLineId].Add(alloc);
            }

            // Group raw lines by SupplierAccountId
            var grouped = rawLines.GroupBy(l => l.SupplierAccountId ?? Guid.Empty).ToList();

            var rows = new List<AgeAnalysisRow>();

            foreach (var g in grouped)
            {
                var supplierId = g.Key;
                // Lines without a supplier were grouped under Guid.Empty and are skipped.
                if (supplierId == Guid.Empty) continue;

                // Determine selected supplier currency
                var supplierLineFx = g.FirstOrDefault(l => IsLineForeign(l, homeCurrency.CurrencyId));
                // The first foreign line fixes the currency for the whole supplier row. If a
                // supplier has lines in several currencies, all of them are labelled with that
                // one.
                Guid effectiveCurrencyId = supplierLineFx != null ? supplierLineFx.CurrencyId!.Value : homeCurrency.CurrencyId;
                bool isForeignSupplier = supplierLineFx != null;

                decimal currentPhysicalBalance = 0m;

                // Aging bucket tracking
                decimal current = 0m;
                decimal days1to30 = 0m;
                decimal days31to60 = 0m;
                decimal days61to90 = 0m;
                decimal days91to120 = 0m;
                decimal daysOver120 = 0m;

                foreach (var l in g)
                {
                    bool isLineForeign = IsLineForeign(l, homeCurrency.CurrencyId);
                    decimal remainingForeignBalance;
                    // Open foreign originals are aged in foreign units. FX adjustments and home
                    // lines are aged in home units, as credit - debit - allocated. For example,
                    // credit 1000, debit 0 and allocated 400 leave 600.
                    if (isLineForeign && !l.IsFxAdjustment)
                    {
                        remainingForeignBalance = l.ForeignAmount - l.AllocatedForeignAmount;
                    }
                    else
                    {
                        decimal remainingBalance = l.Credit - l.Debit - l.AllocatedAmount;
                        remainingForeignBalance = remainingBalance;
                    }

                    // Check if supplier has ANY transaction or non-zero balance
                    bool isActiveDoc = l.Credit > 0m || l.Debit > 0m || Math.Abs(remainingForeignBalance) > 0.001m;
                    // 0.001 is the rounding tolerance used throughout for "zero".
                    if (!isActiveDoc) continue;

                    decimal lineBalance = remainingForeignBalance;
                    // Fully allocated documents are dropped, so the buckets hold only open
                    // amounts.
                    if (Math.Abs(lineBalance) <= 0.001m) continue; // Exclude fully allocated/zero docs

                    // Compute age bucket using First-of-Month Heuristic
                    var ageMonths = GetAgingBucket(allPeriods, selectedPeriod, DateTime.UtcNow, l.FinancialPeriodId, l.Journal.EntryDate);
                    // The bucket is the number of periods or months old. Label 1to30 means one
                    // period back, and 5 or more goes to DaysOver120.
                    if (ageMonths == 0) current += lineBalance;
                    else if (ageMonths == 1) days1to30 += lineBalance;
                    else if (ageMonths == 2) days31to60 += lineBalance;
                    else if (ageMonths == 3) days61to90 += lineBalance;
                    else if (ageMonths == 4) days91to120 += lineBalance;
                    else daysOver120 += lineBalance;

                    currentPhysicalBalance += lineBalance;
                }

                // Exclude if zero balance and includeZeroBalances = false
                if (!includeZeroBalances && Math.Abs(currentPhysicalBalance) < 0.001m)
                {
                    continue;
                }

                // Fetch supplier account for details
                var supplierAccount = await _context.SupplierAccounts.FirstOrDefaultAsync(s => s.SupplierAccountId == supplierId);

                // Resolve currency code & symbol
                var curr = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyId == effectiveCurrencyId);
                // These fallback code and symbol values apply when the currency row is not found.
                string currCode = curr?.Code ?? "ZAR";
                string currSymbol = curr?.Symbol ?? "R";

                rows.Add(new AgeAnalysisRow
                {
                    SupplierAccountId = supplierId,
                    SupplierCode = supplierAccount?.AccountNumber ?? "SUP",
                    SupplierName = supplierAccount?.SupplierName ?? "Unknown Supplier",
                    CurrencyCode = currCode,
                    CurrencySymbol = currSymbol,
                    TotalBalance = currentPhysicalBalance,
                    Current = current,
                    Days1to30 = days1to30,
                    Days31to60 = days31to60,
                    Days61to90 = days61to90,
                    Days91to120 = days91to120,
                    DaysOver120 = daysOver120
                });
            }


            // Code and symbol are joined with '|' for grouping and split back afterwards. A code
            // containing '|' would break that split.
            var totalsByCurrency = rows.GroupBy(r => r.CurrencyCode + "|" + r.CurrencySymbol)
                .Select(g => new AgeAnalysisCurrencyTotals
                {
                    CurrencyCode = g.Key.Split('|')[0],
                    CurrencySymbol = g.Key.Split('|')[1],
                    TotalBalance = g.Sum(x => x.TotalBalance),
                    Current = g.Sum(x => x.Current),
                    Days1to30 = g.Sum(x => x.Days1to30),
                    Days31to60 = g.Sum(x => x.Days31to60),
                    Days61to90 = g.Sum(x => x.Days61to90),
                    Days91to120 = g.Sum(x => x.Days91to120),
                    DaysOver120 = g.Sum(x => x.DaysOver120)
                }).ToList();

            return new AgeAnalysisReport
            {
                PeriodName = selectedPeriod != null ? selectedPeriod.PeriodName : "Current Balance",
                Rows = rows,
                TotalsByCurrency = totalsByCurrency
            };
        }

        // TASK 12: All supplier documents with IsDocumentFullyAllocated checkbox and BalanceSource selection
        public async Task<StatementReport> GetRemittanceAsync(Guid? supplierId, DateTime start, DateTime end, bool includeZeroBalances = false, bool useAccountCurrency = true)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            // Load all posted journal lines associated with supplier
            var rawLines = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Currency)
                .Where(l =>
                    l.Journal != null && l.Journal.Status == JournalEntryStatus.Posted && !l.Journal.IsVoided &&
                    l.SupplierAccountId == supplierId
                )
                .ToListAsync();

            // Load all allocations involving these lines
            var allocations = await _context.SubLedgerAllocations
                .Include(a => a.SourceLine)
                .Include(a => a.TargetLine)
                .Where(a => a.SourceLine != null && a.TargetLine != null &&
                    rawLines.Select(l => l.JournalLineId).ToList().Contains(a.SourceLineId) ||
                    rawLines.Select(l => l.JournalLineId).ToList().Contains(a.TargetLineId)
                )
                .ToListAsync();

            // Index allocations by JournalLineId
            var lineAllocationsMap = new Dictionary<Guid, List<SubLedgerAllocation>>();
            foreach (var alloc in allocations)
            {
                if (!lineAllocationsMap.ContainsKey(alloc.SourceLineId))
                    lineAllocationsMap[alloc.SourceLineId] = new List<SubLedgerAllocation>();
                lineAllocationsMap[alloc.SourceLineId].Add(alloc);

                if (!lineAllocationsMap.ContainsKey(alloc.TargetLineId))
                    lineAllocationsMap[alloc.TargetLineId] = new List<SubLedgerAllocation>();
                lineAllocationsMap[alloc.TargetLineId].Add(alloc);
            }

            // Group rows by SupplierAccountId
            var rowsGrouped = rawLines.GroupBy(l => l.SupplierAccountId!.Value).ToList();

            // Determine selected supplier currency
            var supplierLineFx = rawLines.FirstOrDefault(l => IsLineForeign(l, homeCurrency.CurrencyId));
            Guid effectiveCurrencyId = supplierLineFx != null ? supplierLineFx.CurrencyId!.Value : homeCurrency.CurrencyId;
            bool isForeignSupplier = supplierLineFx != null;

            var transactions = new List<GenericStatementTransaction>();

            foreach (var g in rowsGrouped)
            {
                decimal currentBalance = 0m;

                foreach (var l in g)
                {
                    bool isLineForeign = IsLineForeign(l, homeCurrency.CurrencyId);
                    decimal remainingForeignBalance;
                    if (isLineForeign && !l.IsFxAdjustment)
                    {
                        remainingForeignBalance = l.ForeignAmount - l.AllocatedForeignAmount;
                    }
                    else
                    {
                        decimal remainingBalance = l.Credit - l.Debit - l.AllocatedAmount;
                        remainingForeignBalance = remainingBalance;
                    }

                    // Check if supplier has ANY transaction or non-zero balance
                    bool isActiveDoc = l.Credit > 0m || l.Debit > 0m || Math.Abs(remainingForeignBalance) > 0.001m;

                    // Exclude as per TASK 12.2
                    if (!isActiveDoc && !includeZeroBalances) continue;

                    decimal lineBalance = remainingForeignBalance;
                    decimal signedAmount = l.Credit - l.Debit;
                    // For foreign lines the original amount mixes ForeignAmount with the
                    // home-currency Debit. For example, foreign 100 on a credit line with debit 0
                    // gives 100.
                    decimal origSignedAmount = isLineForeign && !l.IsFxAdjustment ? (l.ForeignAmount - l.Debit) : (l.Credit - l.Debit);

                    // The running balance is in home currency and ignores allocations. It
                    // accumulates in query order, not date order.
                    currentBalance += signedAmount;

                    var refStr = l.Narration ?? "";
                    // Keyword checks run in this order, so narration containing both "Payment" and
                    // "Credit" is typed Payment. Anything unmatched becomes Invoice.
                    if (refStr.Contains("Payment", StringComparison.OrdinalIgnoreCase)) refStr = "Payment";
                    else if (refStr.Contains("Credit", StringComparison.OrdinalIgnoreCase)) refStr = "Credit";
                    else if (refStr.Contains("Debit", StringComparison.OrdinalIgnoreCase)) refStr = "Debit";
                    else if (refStr.Contains("Adjustment", StringComparison.OrdinalIgnoreCase)) refStr = "Journal";
                    else refStr = "Invoice";

                    transactions.Add(new GenericStatementTransaction
                    {
                        JournalLineId = l.JournalLineId,
                        JournalId = l.JournalId,
                        TransactionDate = l.Journal?.EntryDate ?? DateTime.UtcNow,
                        Reference = l.Journal?.ReferenceNumber ?? refStr,
                        Narration = l.Narration,
                        Amount = signedAmount,
                        OriginalAmount = origSignedAmount,
                        Balance = currentBalance,
                        OriginalBalance = currentBalance,
                        TransactionType = refStr,
                        IsFullyAllocated = useAccountCurrency ? (isLineForeign && Math.Abs(remainingForeignBalance) <= 0.001m) : (Math.Abs(lineBalance) <= 0.001m)
                    });
                }
            }

            return new StatementReport
            {
                PeriodName = $"{start:yyyy-MM-dd} to {end:yyyy-MM-dd}",
                OpeningBalance = 0m,
                ClosingBalance = transactions.LastOrDefault()?.Balance ?? 0m,
                Transactions = transactions
            };
        }

        // TASK 13: One-click allocation automation directly from computed UI state
        // Scans unallocated supplier items and suggests matching offsets for open invoices
        public async Task<List<AllocationCandidate>> GetAllocationCandidatesAsync(Guid supplierId)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            // Load all posted, unallocated journal lines
            var rawLines = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Currency)
                .Where(l =>
                    l.Journal != null && l.Journal.Status == JournalEntryStatus.Posted && !l.Journal.IsVoided &&
                    l.SupplierAccountId == supplierId
                )
                .ToListAsync();

            // Open amount is the absolute net minus allocated. Lines with 0.001 or less open are
            // not candidates.
            var lines = rawLines.Where(l => (Math.Abs(l.Credit - l.Debit) - l.AllocatedAmount) > 0.001m).ToList();

            var docs = lines.Select(l => new AllocationCandidate
            {
                JournalId = l.JournalId,
                JournalLineId = l.JournalLineId,
                Date = l.Journal?.EntryDate ?? DateTime.UtcNow,
                Reference = l.Narration ?? l.Journal?.ReferenceNumber ?? "",
                Amount = Math.Abs(l.Credit - l.Debit),
                RemainingAmount = (Math.Abs(l.Credit - l.Debit) - l.AllocatedAmount) * (l.Credit - l.Debit >= 0 ? 1m : -1m),
                Type = IsLineForeign(l, homeCurrency.CurrencyId) ? (l.SourceSubledger ?? "Supplier") : (l.SourceSubledger ?? "Ledger"),
                SettlementOrDiscountDate = l.Journal?.SettlementOrDiscountDate,
                WeightedAverageDays = l.Journal?.WeightedAverageDays
            }).ToList();

            // Sort to find suggested allocations based on Allocation Reference Logic:
            // Matches original invoices with offsetting payments, credits, and debits via downward proportional processing.
            var invoices = docs.Where(d => d.RemainingAmount > 0m)
                               .OrderByDescending(d => d.SettlementOrDiscountDate.HasValue)
                               .ThenBy(d => d.WeightedAverageDays ?? 0)
                               .ThenBy(d => d.Date)
                               .ToList();

            // Offsets are consumed oldest first.
            var offsets = docs.Where(d => d.RemainingAmount < 0m)
                              .OrderBy(d => d.Date)
                              .ToList();

            // Map to hold actual database field polarity
            var allocationPolarityMap = new Dictionary<Guid, (Guid creditLineId, Guid debitLineId)>();

            foreach (var invoice in invoices)
            {
                if (Math.Abs(invoice.RemainingAmount) <= 0.001m) continue;

                foreach (var offset in offsets)
                {
                    if (Math.Abs(offset.RemainingAmount) <= 0.001m) continue;

                    // Proportional matching gap reduction
                    var gap = invoice.RemainingAmount + offset.RemainingAmount;
                    // An exact gap of zero is skipped here and never reaches the equal-amount
                    // branch below.
                    if (gap == 0m) continue;

                    bool canAllocate = gap > 0m ? offset.RemainingAmount < 0m : invoice.RemainingAmount > 0m;
                    if (!canAllocate) continue;

                    decimal allocateAmount = 0m;
                    bool isOffsetFullyAllocated = false;
                    bool isInvoiceFullyAllocated = false;

                    if (Math.Abs(gap) <= 0.001m)
                    {
                        allocateAmount = Math.Abs(invoice.RemainingAmount);
                        isOffsetFullyAllocated = true;
                        isInvoiceFullyAllocated = true;
                    }
                    else if (gap > 0m)
                    {
                        // Payment < invoice -> offset fully allocated
                        allocateAmount = Math.Abs(offset.RemainingAmount);
                        isOffsetFullyAllocated = true;
                        isInvoiceFullyAllocated = false;
                    }
                    else
                    {
                        // Payment > invoice -> invoice fully allocated
                        allocateAmount = Math.Abs(invoice.RemainingAmount);
                        isOffsetFullyAllocated = false;
                        isInvoiceFullyAllocated = true;
                    }

                    // Allocations of 0.001 or less are ignored as rounding.
                    if (allocateAmount <= 0.001m) continue;

                    // Decrement running RemainingAmount tracking
                    if (isInvoiceFullyAllocated)
                    {
                        invoice.RemainingAmount = 0m;
                    }
                    else
                    {
                        invoice.RemainingAmount = gap > 0m ? invoice.RemainingAmount - allocateAmount : 0m;
                    }

                    if (isOffsetFullyAllocated)
                    {
                        offset.RemainingAmount = 0m;
                    }
                    else
                    {
                        // Offsets are negative, so the partial branch sets them to zero.
                        offset.RemainingAmount = offset.RemainingAmount > 0m ? offset.RemainingAmount - allocateAmount : 0m;
                    }

                    // Assign values
                    invoice.MatchedWith = $"{offset.Date:yyyy-MM-dd} - {offset.Type} ({offset.Reference})";
                    // A negative gap flips the invoice's remainder negative. Later offsets then
                    // see it as closed, because only positive remainders are kept as open below.
                    invoice.RemainingAmount = Math.Max(invoice.RemainingAmount, 0m) * (gap > 0m ? 1m : -1m);

                    // Only the last matched offset per invoice is kept. This map is never
                    // returned.
                    allocationPolarityMap[invoice.JournalLineId] = (invoice.JournalLineId, offset.JournalLineId);
                }
            }

            // Mark Match Status
            var resultCandidates = invoices.Where(i => i.RemainingAmount > 0.001m).ToList();
            var fullyAllocated = invoices.Where(i => i.RemainingAmount <= 0.001m).ToList();

            foreach (var f in fullyAllocated)
            {
                f.HasMatch = true;
                resultCandidates.Add(f);
            }

            // HasMatch is recomputed from MatchedWith, so this value replaces the one set in the
            // loop above.
            foreach (var inv in invoices)
            {
                inv.HasMatch = !string.IsNullOrWhiteSpace(inv.MatchedWith) && inv.MatchedWith != "Credit Remaining";
            }

            return resultCandidates;
        }

        // Processes bulk allocation requests by creating real SubLedgerAllocation records
        public async Task AllocateTransactionsAsync(CreateAllocationRequest request)
        {
            // Each match becomes an allocation item for the sub-ledger service. Amounts are passed
            // through unchanged.
            if (request.SupplierAccountId == null) throw new Exception("Supplier ID required.");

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

        // Returns full point-in-time ledger details for the selected supplier and date range
        public async Task<SupplierLedgerReport> GetLedgerDetailsAsync(Guid? supplierId, DateTime start, DateTime end, bool useAccountCurrency = false)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            var supplier = await _context.SupplierAccounts.FirstOrDefaultAsync(s => s.SupplierAccountId == supplierId);

            double exchangeRateToAccount = 1.0;
            if (supplier?.CurrencyId != null && supplier.CurrencyId != homeCurrency.CurrencyId)
            {
                var acctCurr = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyId == supplier.CurrencyId);
                // The account currency rate is normalised to be 1 or more by inverting rates below
                // 1. For example, 0.05 becomes 20, and a missing rate stays 1.
                exchangeRateToAccount = (double)(((double)(acctCurr?.ExchangeRate ?? 1.0) > 1.0)
                    ? (acctCurr?.ExchangeRate ?? 1.0)
                    : (1.0 / (double)(acctCurr?.ExchangeRate ?? 1.0)));

                // Find actual exchange rate snapshot on the supplier invoice journal
                var invJournal = await _context.JournalEntries
                    .Where(j => j.SupplierAccountId == supplierId && j.CurrencyId == supplier.CurrencyId && j.ForeignExchangeRate1 > 0)
                    .OrderBy(j => j.EntryDate)
                    .FirstOrDefaultAsync();
                if (invJournal != null)
                {
                    // Which snapshot field is used depends on whether the table rate is above 1,
                    // mirroring the inversion above.
                    exchangeRateToAccount = (double)(((double)(acctCurr?.ExchangeRate ?? 0.0) > 1.0)
                        ? invJournal.ForeignExchangeRate2
                        : invJournal.ForeignExchangeRate1);
                }
            }

            // Load raw posted lines (within start period)
            var rawLines = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Currency)
                .Where(l =>
                    l.Journal != null && l.Journal.Status == JournalEntryStatus.Posted && !l.Journal.IsVoided &&
                    l.SupplierAccountId == supplierId && l.Journal.EntryDate <= end
                )
                .ToListAsync();

            // Load all allocations involving these lines
            var allocations = await _context.SubLedgerAllocations
                .Where(a => a.SourceLine != null && a.TargetLine != null &&
                    rawLines.Select(l => l.JournalLineId).ToList().Contains(a.SourceLineId) ||
                    rawLines.Select(l => l.JournalLineId).ToList().Contains(a.TargetLineId)
                )
                .ToListAsync();

            // Map journal -> latest allocation date
            var journalLastAlloc = new Dictionary<Guid, DateTime>();
            foreach (var l in rawLines)
            {
                // This records each journal's latest allocation date across all of its supplier
                // lines.
                var lAllocs = allocations.Where(a => a.SourceLineId == l.JournalLineId || a.TargetLineId == l.JournalLineId).ToList();
                var maxLineAlloc = lAllocs.Any() ? lAllocs.Max(a => a.DateAllocated) : (DateTime?)null;
                if (maxLineAlloc.HasValue)
                {
                    if (!journalLastAlloc.ContainsKey(l.JournalId) || (journalLastAlloc[l.JournalId] < maxLineAlloc.Value))
                    {
                        journalLastAlloc[l.JournalId] = maxLineAlloc.Value;
                    }
                }
            }

            // Allocation DB mapping of Journal -> Realized FX Sum
            var fxAllocsMap = new Dictionary<Guid, decimal>();
            var fxJournalIds = allocations.Where(a => a.RealizedFxJournalId != null).Select(a => a.RealizedFxJournalId!.Value).Distinct().ToList();
            if (fxJournalIds.Count > 0)
            {
                var fxJournals = await _context.JournalEntries.Where(j => fxJournalIds.Contains(j.JournalId)).Include(j => j.Lines).ToListAsync();
                foreach (var fj in fxJournals)
                {
                    // Realised FX is credited to both lines of the first allocation that produced
                    // the FX journal. Other allocations sharing that journal add nothing.
                    var leadAlloc = allocations.FirstOrDefault(a => a.RealizedFxJournalId == fj.JournalId);
                    if (leadAlloc != null)
                    {
                        decimal sumFxLine = fj.Lines.Where(l => l.IsFxAdjustment).Sum(l => l.Credit - l.Debit);
                        fxAllocsMap[leadAlloc.SourceLineId] = sumFxLine;
                        fxAllocsMap[leadAlloc.TargetLineId] = sumFxLine;
                    }
                }
            }

            // Lines before start only build the opening balance. Later lines up to end form the
            // table.
            var prevLines = rawLines.Where(l => l.Journal!.EntryDate < start).ToList();
            var currentLines = rawLines.Where(l => l.Journal!.EntryDate >= start).ToList();

            var transactions = new List<SupplierLedgerTransaction>();
            decimal runningBalance = 0;

            // Process previous lines to establish running balance
            foreach (var l in prevLines)
            {
                decimal amt = l.Credit - l.Debit;
                runningBalance += amt;
            }

            var openingBalance = runningBalance;

            // Process current lines for ledger table
            foreach (var l in currentLines)
            {
                // origSignedAmount for foreign lines is the unallocated foreign remainder with the
                // home amount's sign, not the full original amount.
                decimal signedAmount = l.Credit - l.Debit;
                decimal origSignedAmount = IsLineForeign(l, homeCurrency.CurrencyId)
                    ? (l.ForeignAmount - l.AllocatedForeignAmount) * (signedAmount >= 0 ? 1m : -1m)
                    : signedAmount;

                decimal allocatedAmt = l.AllocatedAmount + (fxAllocsMap.ContainsKey(l.JournalLineId) ? fxAllocsMap[l.JournalLineId] : 0m);

                // TASK 5.3: Fix NetBalance Double-Application & Incomplete Allocation Closing Balance
                // Use RunningBalance directly, deducting outstanding credit to give exact ledger NetBalance
                decimal netBalance = runningBalance - allocatedAmt;

                var d = new SupplierLedgerTransaction
                {
                    JournalLineId = l.JournalLineId,
                    JournalId = l.JournalId,
                    DocumentDate = l.Journal?.EntryDate ?? DateTime.UtcNow,
                    DocumentType = l.Journal?.TransactionType ?? "Journal",
                    DocumentNumber = l.Journal?.ReferenceNumber ?? "",
                    Description = l.Narration ?? l.Journal?.Narration ?? "General Entry",
                    CurrencyCode = l.Currency?.Code ?? homeCurrency.Code,
                    ExchangeRateToAccount = (decimal)exchangeRateToAccount,
                    ForeignDebit = l.Debit, // Native debit value
                    ForeignCredit = l.Credit, // Native credit value
                    QcDebit = IsLineForeign(l, homeCurrency.CurrencyId) ? l.ForeignAmount : (l.Debit * (decimal)exchangeRateToAccount),
                    QcCredit = IsLineForeign(l, homeCurrency.CurrencyId) ? l.ForeignAmount : (l.Credit * (decimal)exchangeRateToAccount),
                    Debit = l.Debit, // Native debit field (as per original request design)
                    Credit = l.Credit, // Native credit field (as per original request design)
                    RunningBalance = runningBalance,
                    AllocatedAmount = allocatedAmt,
                    BalanceOutstanding = netBalance,
                    LastAllocationDate = journalLastAlloc.TryGetValue(l.JournalId, out DateTime lastAllocDt) ? lastAllocDt : null,
                    IsFullyAllocated = useAccountCurrency ? (IsLineForeign(l, homeCurrency.CurrencyId) && Math.Abs(l.ForeignAmount - l.AllocatedForeignAmount) <= 0.001m) : (Math.Abs(netBalance) <= 0.001m),
                    Amount = origSignedAmount
                };

                // Incrementing after the row is built means RunningBalance shows the balance
                // before this line. The closing balance includes every line.
                runningBalance += signedAmount;

                transactions.Add(d);
            }

            return new SupplierLedgerReport
            {
                SupplierId = supplierId ?? Guid.Empty,
                SupplierAccountId = supplierId ?? Guid.Empty,
                SupplierNumber = supplier?.AccountNumber ?? "",
                SupplierName = supplier?.SupplierName ?? "Unknown Supplier",
                CurrencyCode = supplier?.Currency?.Code ?? homeCurrency.Code,
                AccountCurrencyCode = supplier?.Currency?.Code ?? homeCurrency.Code,
                StartDate = start,
                EndDate = end,
                OpeningBalance = openingBalance,
                ClosingBalance = runningBalance,
                Transactions = transactions
            };
        }

        // Returns the complete allocation ledger for reconciliation
        public async Task<List<SubLedgerAllocation>> GetAllocationsAsync(Guid supplierId)
        {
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
            if (periodId.HasValue && periodId.Value != Guid.Empty)
            {
                period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId.Value);
            }

            // Void and cancelled invoices are always excluded, whatever status filter is given.
            var query = _context.SupplierTransactions
                .Include(t => t.Supplier)
                .Include(t => t.FinancialPeriod)
                .Include(t => t.Currency)
                .Where(t =>
                    t.DocumentType == PurchaseDocumentType.SupplierInvoice &&
                    t.Status != PurchaseDocumentStatus.Void &&
                    t.Status != PurchaseDocumentStatus.Cancelled
                );

            bool isDraftOnly = false;
            if (!string.IsNullOrWhiteSpace(status))
            {
                // "Draft" keeps only drafts and "Posted" keeps every non-draft. Any other text
                // applies no status filter.
                if (status.Equals("Draft", StringComparison.OrdinalIgnoreCase))
                {
                    isDraftOnly = true;
                    query = query.Where(t => t.Status == PurchaseDocumentStatus.Draft);
                }
                else if (status.Equals("Posted", StringComparison.OrdinalIgnoreCase))
                {
                    query = query.Where(t => t.Status != PurchaseDocumentStatus.Draft);
                }
            }

            if (period != null)
            {
                var pId = period.FinancialPeriodId;
                var startDate = period.StartDate;
                var endDate = period.EndDate;
                // An invoice matches the period either by its period id or by a document date
                // inside the period, so a mismatched period id still includes it.
                query = query.Where(t => t.FinancialPeriodId == pId || (t.DocumentDate >= startDate && t.DocumentDate <= endDate));
            }

            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                query = query.Where(t => t.SupplierAccountId == supplierId.Value);
            }

            var docs = await query
                .OrderBy(t => t.Supplier != null ? t.Supplier.SupplierName : "")
                .ThenBy(t => t.DocumentDate)
                .ThenBy(t => t.DocumentNumber)
                .ToListAsync();

            var rows = docs.Select(t =>
            {
                var curr = t.Currency ?? homeCurrency;
                // A currency counts as foreign only if it is neither flagged home nor the home id.
                // Foreign totals fall back to home totals when they are not positive.
                bool isForeign = !curr.IsHome && curr.CurrencyId != homeCurrency.CurrencyId;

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
            // Reverses the outstanding calculation in the ledger report, where outstanding equals
            // running balance minus allocated.
            return netBalance + allocatedAmt;
        }
    }
}
