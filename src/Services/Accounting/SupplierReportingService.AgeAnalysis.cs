/*
 * Builds the supplier age analysis from posted lines on the creditors control account, optionally
 * cut off at a chosen period's end and limited to one supplier group. Sub-ledger allocations dated
 * on or before the cutoff are summed per line in home and foreign terms. Each line's open
 * remainder is then placed in an aging bucket on its supplier's row. FX adjustment lines are
 * dropped when their journal carries a realized allocation difference or forms a reversal pair. In
 * base-currency mode without a group filter, lines with no listed supplier are gathered into one
 * extra row.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class SupplierReportingService
{
    public async Task<AgeAnalysisReport> GetAgeAnalysisAsync(Guid? periodId, Guid? supplierGroupId, bool includeZeroBalances, bool useAccountCurrency)
    {
        var report = new AgeAnalysisReport { Title = "Supplier Age Analysis" };
        Currency homeCurrency = await _forexService.GetHomeCurrencyAsync();
        var supplierCurrenciesById = (await _context.Currencies.ToDictionaryAsync(c => c.CurrencyId))!;

        // Periods are sorted by start date so that LastOrDefault gives the latest period, and the
        // whole list is handed to GetAgingBucket for every line.
        var periods = await _context.FinancialPeriods.Include(p => p.FinancialYear).OrderBy(p => p.StartDate).ToListAsync();
        FinancialPeriod? filterPeriod = null;
        // Without a period filter the cutoff stays today, and filterPeriod is only the period
        // containing today or else the latest one. An unknown periodId leaves filterPeriod null
        // and the cutoff at today.
        DateTime referenceDate = DateTime.Today;
        if (periodId.HasValue) {
            filterPeriod = periods.FirstOrDefault(p => p.FinancialPeriodId == periodId.Value);
            if (filterPeriod != null) referenceDate = filterPeriod.EndDate;
        } else {
            filterPeriod = periods.FirstOrDefault(p => DateTime.Today >= p.StartDate && DateTime.Today <= p.EndDate) ?? periods.LastOrDefault();
        }

        var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
        // The balance is read only from account number 2100, so the report cannot run without that
        // account.
        if (creditorsAccount == null) throw new Exception("Creditors Control account (2100) not found.");

        var journalLinesQuery = _context.JournalLines
            .Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
            .Include(l => l.Supplier)
            .Where(l => l.AccountId == creditorsAccount.AccountId && l.Journal.IsPosted);

        // A line passes the cutoff when its journal's period starts on or before the reference
        // date. It passes by journal date only when the journal has no period.
        if (periodId.HasValue) {
            journalLinesQuery = journalLinesQuery.Where(l => 
                l.Journal.FinancialPeriod != null
                    ? l.Journal.FinancialPeriod.StartDate <= referenceDate
                    : l.Journal.JournalDate <= referenceDate);
        }

        if (supplierGroupId.HasValue) journalLinesQuery = journalLinesQuery.Where(l => l.Supplier != null && l.Supplier.SupplierGroupId == supplierGroupId.Value);

        var journalLines = await journalLinesQuery.ToListAsync();
        var lineIds = journalLines.Select(l => l.JournalLineId).ToHashSet();

        // An allocation counts only when both of its lines and any realized FX journal fall on or
        // before the cutoff, and at least one side is among the loaded lines. Unlike the line
        // query, this cutoff applies even without a period filter.
        var allocationsQuery = _context.SubLedgerAllocations
            .Include(a => a.SourceLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
            .Include(a => a.TargetLine).ThenInclude(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
            .Include(a => a.RealizedFxJournal).ThenInclude(j => j.FinancialPeriod)
            .Where(a => a.SourceLine != null && a.SourceLine.Journal != null &&
                      (a.SourceLine.Journal.FinancialPeriod != null ? a.SourceLine.Journal.FinancialPeriod.StartDate <= referenceDate : a.SourceLine.Journal.JournalDate <= referenceDate) &&
                      a.TargetLine != null && a.TargetLine.Journal != null &&
                      (a.TargetLine.Journal.FinancialPeriod != null ? a.TargetLine.Journal.FinancialPeriod.StartDate <= referenceDate : a.TargetLine.Journal.JournalDate <= referenceDate) &&
                      (a.RealizedFxJournal == null || (a.RealizedFxJournal.FinancialPeriod != null ? a.RealizedFxJournal.FinancialPeriod.StartDate <= referenceDate : a.RealizedFxJournal.JournalDate <= referenceDate)) &&
                      (lineIds.Contains(a.SourceLineId) || lineIds.Contains(a.TargetLineId)));

        var allocations = await allocationsQuery.ToListAsync();
        var paymentAllocations = new Dictionary<Guid, decimal>();
        var paymentAllocationsForeign = new Dictionary<Guid, decimal>();
        var fxAdjustmentJournalIds = new HashSet<Guid>();

        foreach (var alloc in allocations)
        {
            var (debitLineId, creditLineId) = ResolveSupplierAllocationPolarity(alloc);

            // The payment side is reduced net of the realized gain or loss, while the invoice side
            // is reduced by the full amount. For example, Amount 1000 with RealizedFxGainLoss 20
            // takes 980 off the payment line and 1000 off the invoice line.
            decimal paymentHomeAbs = alloc.Amount - alloc.RealizedFxGainLoss;
            decimal invoiceHomeAbs = alloc.Amount;

            paymentAllocations[debitLineId] = paymentAllocations.GetValueOrDefault(debitLineId) + paymentHomeAbs;
            paymentAllocations[creditLineId] = paymentAllocations.GetValueOrDefault(creditLineId) + invoiceHomeAbs;

            // When the allocation has no positive foreign amount, the home amounts stand in for
            // the foreign reduction.
            decimal paymentForeignAbs = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : paymentHomeAbs;
            decimal invoiceForeignAbs = alloc.ForeignAmount > 0 ? alloc.ForeignAmount : invoiceHomeAbs;

            paymentAllocationsForeign[debitLineId] = paymentAllocationsForeign.GetValueOrDefault(debitLineId) + paymentForeignAbs;
            paymentAllocationsForeign[creditLineId] = paymentAllocationsForeign.GetValueOrDefault(creditLineId) + invoiceForeignAbs;

            if (alloc.RealizedFxJournalId != null) fxAdjustmentJournalIds.Add(alloc.RealizedFxJournalId.Value);
        }

        var matchedJournalIds = journalLines.Select(l => l.JournalId).ToHashSet();
        
        // An FX adjustment journal that reverses another journal present in the loaded lines is
        // skipped later together with that journal.
        var fxReversalJournalIds = new HashSet<Guid>();
        foreach (var l in journalLines)
        {
            if (l.IsFxAdjustment && l.Journal?.ReversalOfJournalId != null && matchedJournalIds.Contains(l.Journal.ReversalOfJournalId.Value))
            {
                fxReversalJournalIds.Add(l.JournalId);
                fxReversalJournalIds.Add(l.Journal.ReversalOfJournalId.Value);
            }
        }

        var company = await _context.CompanyInformation.FirstOrDefaultAsync();
        report.CompanyName = !string.IsNullOrWhiteSpace(company?.CompanyName) ? company!.CompanyName : "TalnoMex Solutions (PTY) LTD";
        // The name reads as "<YearName> - <PeriodName> (P<number>)", or without the year prefix
        // when the year is not loaded.
        report.PeriodName = filterPeriod == null ? "All Periods" : $"{(filterPeriod.FinancialYear != null ? filterPeriod.FinancialYear.YearName + " - " : "")}{filterPeriod.PeriodName} (P{filterPeriod.PeriodNumber})";
        report.CurrencyMode = useAccountCurrency ? "Account" : "Base";
        report.CurrencyCode = homeCurrency.Code;
        report.CurrencySymbol = homeCurrency.Symbol;

        var suppliersQuery = _context.SupplierAccounts.Include(s => s.SupplierGroup).Include(s => s.DefaultCurrency).AsQueryable();
        if (supplierGroupId.HasValue) suppliersQuery = suppliersQuery.Where(s => s.SupplierGroupId == supplierGroupId.Value);
        var suppliers = await suppliersQuery.OrderBy(s => s.SupplierName).ToListAsync();

        // Lines with no supplier are grouped under Guid.Empty. The known IDs let the unassigned
        // pass find lines whose supplier is null or outside the loaded list.
        var linesBySupplier = journalLines.GroupBy(l => l.SupplierAccountId).ToDictionary(g => g.Key ?? Guid.Empty, g => g.ToList());
        var knownSupplierIds = new HashSet<Guid>(suppliers.Select(s => s.SupplierAccountId));

        foreach (var supplier in suppliers)
        {
            // The currency comes from the loaded navigation first, then from the preloaded
            // dictionary by ID, and falls back to home.
            var supplierCurrency = supplier.DefaultCurrency ?? (supplier.DefaultCurrencyId.HasValue && supplierCurrenciesById.TryGetValue(supplier.DefaultCurrencyId.Value, out var supCurr) ? supCurr : homeCurrency);
            bool isForeign = !supplierCurrency.IsHome && supplierCurrency.CurrencyId != homeCurrency.CurrencyId;

            var row = new AgeAnalysisRow
            {
                AccountId = supplier.SupplierAccountId, AccountName = supplier.SupplierName,
                GroupName = supplier.SupplierGroup != null ? supplier.SupplierGroup.GroupName : "No Group", GroupSortOrder = supplier.SupplierGroup?.SortOrder ?? int.MaxValue,
                CurrencyCode = useAccountCurrency ? supplierCurrency.Code : (isForeign ? supplierCurrency.Code : homeCurrency.Code),

                CurrencySymbol = useAccountCurrency ? supplierCurrency.Symbol : homeCurrency.Symbol
            };

            bool hasLines = linesBySupplier.TryGetValue(supplier.SupplierAccountId, out var supplierLines);
            decimal foreignTotal = 0;
            bool rowHasOpenBalance = false;

            if (hasLines && supplierLines != null)
            {
                foreach (var line in supplierLines)
                {
                    // Lines from realized FX journals or from reversal pairs are dropped, because
                    // their effect is already carried by the payment-side reduction or cancels
                    // out.
                    if (line.IsFxAdjustment && (fxAdjustmentJournalIds.Contains(line.JournalId) || fxReversalJournalIds.Contains(line.JournalId))) continue;

                    paymentAllocations.TryGetValue(line.JournalLineId, out decimal allocatedPaymentHomeAbs);
                    decimal lineHomeSigned = line.Credit - line.Debit;
                    // Balances are credit-positive, and allocations always move the amount toward
                    // zero. A credit of 500 with 200 allocated leaves 300, and a debit of 500
                    // (−500) with 200 allocated leaves −300.
                    decimal homeFifo = lineHomeSigned >= 0 ? lineHomeSigned - allocatedPaymentHomeAbs : lineHomeSigned + allocatedPaymentHomeAbs;
                    
                    decimal foreignFifo = 0;
                    if (!line.IsFxAdjustment)
                    {
                        paymentAllocationsForeign.TryGetValue(line.JournalLineId, out decimal allocatedPaymentForeignAbs);
                        decimal originalForeignAbs = GetLineForeignOriginalAbs(line, homeCurrency.CurrencyId);
                        // The foreign remainder never goes below zero and takes its sign from the
                        // home amount. Only lines in the supplier's own currency add to
                        // foreignTotal.
                        decimal foreignRemainder = Math.Max(0, originalForeignAbs - allocatedPaymentForeignAbs);
                        foreignFifo = lineHomeSigned >= 0 ? foreignRemainder : -foreignRemainder;
                        if (isForeign && line.CurrencyId == supplierCurrency.CurrencyId) foreignTotal += foreignFifo;
                    }

                    decimal displayAmount;
                    // In account-currency mode for a foreign supplier, FX adjustment lines are
                    // left out. A line in the supplier currency with a positive foreign amount
                    // shows its foreign remainder. Any other line converts its home remainder by
                    // its own rate, using 1 when the rate is not positive: 1850 at rate 18.5 shows
                    // 100.00.
                    if (useAccountCurrency && isForeign)
                    {
                        if (line.IsFxAdjustment) continue;
                        if (line.CurrencyId == supplierCurrency.CurrencyId && line.ForeignAmount > 0) displayAmount = foreignFifo;
                        else { decimal fallbackRate = line.ExchangeRate > 0 ? line.ExchangeRate : 1m; displayAmount = fallbackRate > 0 ? Math.Round(homeFifo / fallbackRate, 2) : homeFifo; }
                    }
                    else displayAmount = homeFifo;

                    // Remainders that round to zero at two decimals are not bucketed.
                    if (Math.Round(displayAmount, 2) == 0) continue;
                    rowHasOpenBalance = true;

                    // Bucket 0 is current, 1 to 3 are the 30/60/90 columns, and any other value
                    // goes to 120+. A line without a journal is aged as of today.
                    int bucket = GetAgingBucket(periods, filterPeriod, referenceDate, line.Journal?.FinancialPeriodId, line.Journal?.JournalDate ?? DateTime.Today);
                    if (bucket == 0) row.Current += displayAmount;
                    else if (bucket == 1) row.Days30 += displayAmount;
                    else if (bucket == 2) row.Days60 += displayAmount;
                    else if (bucket == 3) row.Days90 += displayAmount;
                    else row.Days120Plus += displayAmount;
                }
            }

            row.Total = row.Current + row.Days30 + row.Days60 + row.Days90 + row.Days120Plus;
            // For home-currency suppliers the foreign total simply equals the home total.
            row.ForeignTotal = isForeign ? Math.Round(foreignTotal, 2) : row.Total;

            // A row whose buckets all round to zero appears only when zero balances are requested.
            bool rowHasTotals = Math.Round(row.Current, 2) != 0 || Math.Round(row.Days30, 2) != 0 || Math.Round(row.Days60, 2) != 0 || Math.Round(row.Days90, 2) != 0 || Math.Round(row.Days120Plus, 2) != 0 || Math.Round(row.Total, 2) != 0;
            if (includeZeroBalances || rowHasTotals) report.Rows.Add(row);
        }

        // The unassigned row is built only in base-currency mode without a group filter. It uses
        // home amounts and allocations only, and no foreign conversion is applied to it.
        if (!supplierGroupId.HasValue && !useAccountCurrency)
        {
            var unassignedLines = journalLines.Where(l => l.SupplierAccountId == null || !knownSupplierIds.Contains(l.SupplierAccountId.Value)).ToList();
            if (unassignedLines.Any())
            {
                var unassignedRow = new AgeAnalysisRow { AccountName = "Unassigned / General Journal Entries", GroupName = "System Adjustments", CurrencyCode = homeCurrency.Code, CurrencySymbol = homeCurrency.Symbol };
                bool hasOpen = false;

                foreach (var line in unassignedLines)
                {
                    if (line.IsFxAdjustment && (fxAdjustmentJournalIds.Contains(line.JournalId) || fxReversalJournalIds.Contains(line.JournalId))) continue;
                    paymentAllocations.TryGetValue(line.JournalLineId, out decimal allocatedAbs);
                    decimal lineSigned = line.Credit - line.Debit;
                    decimal fifo = lineSigned >= 0 ? lineSigned - allocatedAbs : lineSigned + allocatedAbs;
                    if (Math.Round(fifo, 2) == 0) continue;

                    hasOpen = true;
                    int bucket = GetAgingBucket(periods, filterPeriod, referenceDate, line.Journal?.FinancialPeriodId, line.Journal?.JournalDate ?? DateTime.Today);
                    if (bucket == 0) unassignedRow.Current += fifo;
                    else if (bucket == 1) unassignedRow.Days30 += fifo;
                    else if (bucket == 2) unassignedRow.Days60 += fifo;
                    else if (bucket == 3) unassignedRow.Days90 += fifo;
                    else unassignedRow.Days120Plus += fifo;
                }

                unassignedRow.Total = unassignedRow.Current + unassignedRow.Days30 + unassignedRow.Days60 + unassignedRow.Days90 + unassignedRow.Days120Plus;
                unassignedRow.ForeignTotal = unassignedRow.Total;
                // The row is added only when some line had a non-zero remainder or the total is
                // non-zero; includeZeroBalances does not apply here.
                if (hasOpen || Math.Round(unassignedRow.Total, 2) != 0) report.Rows.Add(unassignedRow);
            }
        }

        return report;
    }
}
