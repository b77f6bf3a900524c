/*
 * Builds a debt service coverage report for one financial period. Net profit before tax is built
 * from the profit-and-loss category totals of `GlReportingService`, sorted into buckets by
 * category name. Depreciation, amortization and interest found in posted journal lines are added
 * back to give EBITDA. Debt service combines two sources: hire purchase schedules of active
 * financed assets, and debits to loan liability accounts that are not linked to any such asset.
 * EBITDA is divided by total debt service and the ratio is graded. A simpler version of the same
 * calculation is then repeated for recent earlier periods to build a trend.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Holds no state beyond the injected context and ledger reporting service, so each call reads
    /// the database afresh.
    /// </summary>
    public class DebtServiceReportingService
    {
        private readonly CompanyDbContext _context;
        /// <summary>
        /// Supplies the per-category profit-and-loss totals for the requested period and again for
        /// each trend period.
        /// </summary>
        private readonly GlReportingService _glReportingService;

        public DebtServiceReportingService(CompanyDbContext context, GlReportingService glReportingService)
        {
            _context = context;
            _glReportingService = glReportingService;
        }

        /// <summary>
        /// trendPeriods counts the requested period itself. With the default of 6, the trend holds
        /// the requested period and up to five earlier ones. A value of 0 leaves the trend list
        /// empty.
        /// </summary>
        public async Task<DscrReportDto> GetDscrReportAsync(Guid periodId, int trendPeriods = 6)
        {
            // 1. Resolve requested period
            var period = await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId);

            // An unknown period id stops the whole report with a general exception; no partial
            // report is returned.
            if (period == null)
                throw new Exception("Financial period not found.");

            var report = new DscrReportDto
            {
                PeriodId = period.FinancialPeriodId,
                PeriodName = period.PeriodName,
                StartDate = period.StartDate,
                EndDate = period.EndDate
            };

            // ═══════════════════════════════════════════════════════════════
            // 2. AMORTIZED NET PROFIT BRIDGE & ADD-BACK COMPUTATION
            // ═══════════════════════════════════════════════════════════════

            // a) Fetch the accrual-based Net Profit / (Loss) from standard Profit-and-Loss
            var pnlRows = await _glReportingService.GetProfitLossAsync(periodId);
            
            // These three buckets receive every profit-and-loss category except those naming tax.
            // Each category lands in the first bucket whose name test it passes.
            decimal totalRevenue = 0m;
            decimal totalCostOfSales = 0m;
            decimal totalOpExAndOtherExpenses = 0m;

            foreach (var row in pnlRows)
            {
                // Lower-casing with the invariant culture makes every name test below
                // case-insensitive.
                var catName = row.CategoryName.ToLowerInvariant();
                var catAmt = row.CategoryTotalCurrent;

                // Categories naming a cost or tax are kept out of revenue, so "cost of sales"
                // counts as cost of sales. Revenue keeps
                // its sign, while the other buckets take Math.Abs.
                if ((catName.Contains("revenue") || catName.Contains("income") ||
                     catName.Contains("sales") || catName.Contains("turnover")) &&
                    !catName.Contains("cost") && !catName.Contains("tax"))
                {
                    totalRevenue += catAmt;
                }
                else if (catName.Contains("cost of sale") || catName.Contains("cost of good") ||
                         catName.Split(' ').Contains("cos") || catName.Contains("direct cost"))
                {
                    // Splitting on spaces matches "cos" only as a whole word. "cos of sales" is
                    // counted here, but "cosmetics" falls through to operating expenses.
                    totalCostOfSales += Math.Abs(catAmt);
                }
                else if (!catName.Contains("tax"))
                {
                    // Operating expenses, finance costs, amortization, depreciation; tax
                    // categories stay out, so the profit is before tax
                    totalOpExAndOtherExpenses += Math.Abs(catAmt);
                }
            }

            // Each figure is rounded before it feeds the next. Example: revenue 500,000, cost of
            // sales 300,000 and expenses 150,000 give gross profit 200,000 and net profit before
            // tax 50,000.
            report.Revenue = Math.Round(totalRevenue, 2);
            report.CostOfSales = Math.Round(totalCostOfSales, 2);
            report.GrossProfit = Math.Round(report.Revenue - report.CostOfSales, 2);
            report.OperatingExpenses = Math.Round(totalOpExAndOtherExpenses, 2);
            report.NetProfitBeforeTax = Math.Round(report.GrossProfit - report.OperatingExpenses, 2);

            // b) EXTRACT NON-CASH ADD-BACKS
            // Source A: Depreciation Add-back
            var depreciationExpense = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .Where(l => l.Journal.IsPosted &&
                            (l.Journal.FinancialPeriodId == periodId ||
                             (l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= period.StartDate && l.Journal.JournalDate <= period.EndDate)) &&
                            !l.Account.Category.IsBalanceSheet &&
                            (l.Narration.Contains("Depreciation") || (l.Account != null && l.Account.AccountName.Contains("Depreciation"))))
                .SumAsync(l => l.Debit - l.Credit);

            // A line counts if its journal carries this period's id, or has no period and is dated
            // inside the period. Only income-statement accounts whose narration or name mentions
            // depreciation are included. A net credit is clamped to zero, so reversals can never
            // reduce EBITDA.
            report.DepreciationAddBack = Math.Max(0m, Math.Round(depreciationExpense, 2));

            // Source B: Amortization Add-back
            var amortizationExpense = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .Where(l => l.Journal.IsPosted &&
                            (l.Journal.FinancialPeriodId == periodId ||
                             (l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= period.StartDate && l.Journal.JournalDate <= period.EndDate)) &&
                            !l.Account.Category.IsBalanceSheet &&
                            (l.Narration.Contains("Amortisation") || l.Narration.Contains("Amortization") ||
                             (l.Account != null && l.Account.AccountName.Contains("Amortiz"))))
                .SumAsync(l => l.Debit - l.Credit);

            // Narrations are tested for both spellings of amortization, but account names only for
            // the "Amortiz" form. A net credit is clamped to zero, as for depreciation.
            report.AmortizationAddBack = Math.Max(0m, Math.Round(amortizationExpense, 2));

            // Source C: Interest Expense
            var finApply = await _context.JournalLines
                .Include(l => l.Journal)
                .Include(l => l.Account)
                .Where(l => l.Journal.IsPosted &&
                            (l.Journal.FinancialPeriodId == periodId ||
                             (l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= period.StartDate && l.Journal.JournalDate <= period.EndDate)) &&
                            l.Account != null &&
                            (l.Account.AccountNumber == "6400" || l.Account.AccountName.Contains("Interest Paid") ||
                             l.Account.AccountName.Contains("Finance Charge") ||
                             l.Account.AccountName.Contains("Loan Interest")))
                .SumAsync(l => l.Debit - l.Credit);

            // Unlike the two queries above, this one has no balance-sheet filter. Any line on
            // account 6400, or on an account whose name mentions interest paid, a finance charge
            // or loan interest, counts.
            report.InterestExpenseAddBack = Math.Max(0m, Math.Round(finApply, 2));

            // c) Calculate Clean Add-Back EBITDA
            report.Ebitda = Math.Round(report.NetProfitBeforeTax +
                                       report.DepreciationAddBack +
                                       report.AmortizationAddBack +
                                       report.InterestExpenseAddBack, 2);

            // No further adjustment is made, so net operating income is reported equal to EBITDA.
            report.NetOperatingIncome = report.Ebitda;

            // ═══════════════════════════════════════════════════════════════
            // 3. COMPOSITE DEBT COMMITMENT EXTRACTION (HP & LOANS)
            // ═══════════════════════════════════════════════════════════════
            var activeSchedules = new List<DebtCommitmentItemDto>();

            // A. Asset Financing Agreements (Hire Purchase schedules)
            var activeAssets = await _context.FixedAssets
                .Include(a => a.BankAccount)
                .Include(a => a.LiabilityAccount)
                .Include(a => a.FinancingSchedules)
                .Where(a => a.Status == AssetStatus.Active && a.FinancePeriodMonths != null && a.FinancePeriodMonths > 0)
                .ToListAsync();

            // The loan loop below also adds into these principal and interest totals, so by the
            // end they cover all debt, not just assets.
            decimal totalAssetPrincipal = 0m;
            decimal totalAssetInterest = 0m;
            decimal totalAssetFees = 0m;

            // Only assets that are active and have a positive finance term are loaded. These same
            // loaded assets are reused for the trend periods.
            foreach (var asset in activeAssets)
            {
                // An asset bought after the period ends owes nothing in it and is skipped.
                if (asset.PurchaseDate.Date > period.EndDate.Date) continue; // Asset acquired after period end

                // Sorting by payment number matters: the first and last in-period picks below rely
                // on it.
                var allSchedules = asset.FinancingSchedules
                    .OrderBy(s => s.PaymentNumber)
                    .ToList();

                // Skipped payments are left out, so they add nothing to the period totals.
                var inPeriodSchedules = allSchedules.Where(s =>
                    s.DueDate.Date >= period.StartDate.Date && s.DueDate.Date <= period.EndDate.Date && !s.IsSkipPayment)
                    .ToList();

                decimal assetPrincipal = 0m;
                decimal assetInterest = 0m;
                decimal assetFee = 0m;
                decimal assetTotalPeriod = 0m;
                decimal openingBal = 0m;
                decimal closingBal = 0m;
                int remainingMonths = 0;
                DateTime? nextDueDate = null;

                // Example: on a 36-payment schedule, payments 13 and 14 fall in the period. The
                // opening balance comes from payment 13 and the closing balance from payment 14.
                // Remaining months counts the non-skipped payments numbered above 14.
                if (inPeriodSchedules.Any())
                {
                    var firstInPeriod = inPeriodSchedules.First();
                    var lastInPeriod = inPeriodSchedules.Last();

                    assetPrincipal = inPeriodSchedules.Sum(s => s.PrincipalPortion);
                    assetInterest = inPeriodSchedules.Sum(s => s.InterestPortion);
                    assetFee = inPeriodSchedules.Sum(s => s.ServiceFee);
                    assetTotalPeriod = inPeriodSchedules.Sum(s => s.TotalPayment);
                    openingBal = firstInPeriod.OpeningBalance;
                    closingBal = lastInPeriod.ClosingBalance;

                    // Months Remaining & Next Due Date computed after the period end
                    var remainingSchedules = allSchedules
                        .Where(s => s.PaymentNumber > lastInPeriod.PaymentNumber && !s.IsSkipPayment)
                        .ToList();
                    // Remaining months are counted by payment number after the last in-period
                    // payment, not by due date.
                    remainingMonths = remainingSchedules.Count;
                    nextDueDate = remainingSchedules.FirstOrDefault()?.DueDate;
                }
                else
                {
                    // Carry forward last prior schedule if no payments fall within the periods dates
                    var lastSched = allSchedules.Where(s => s.DueDate.Date <= period.EndDate.Date)
                        .OrderByDescending(s => s.PaymentNumber).FirstOrDefault();

                    // No payment is due in the period, so the balance left after the latest
                    // earlier payment is carried in as both opening and closing.
                    if (lastSched != null)
                    {
                        openingBal = lastSched.ClosingBalance;
                        closingBal = lastSched.ClosingBalance;
                        var nextSched = allSchedules.Where(s => s.PaymentNumber > lastSched.PaymentNumber && !s.IsSkipPayment).FirstOrDefault();
                        nextDueDate = nextSched?.DueDate;
                    }
                    else
                    {
                        // No payment is due yet, so the schedule's starting balance stands as both
                        // opening and closing, and the first payment is the next due.
                        var firstSchedule = allSchedules.FirstOrDefault();
                        if (firstSchedule != null)
                        {
                            openingBal = firstSchedule.OpeningBalance;
                            closingBal = firstSchedule.OpeningBalance;
                            nextDueDate = firstSchedule.DueDate;
                        }
                    }
                    // In this branch, remaining months are counted by due date after the period
                    // end.
                    remainingMonths = allSchedules.Count(s => s.DueDate.Date > period.EndDate.Date && !s.IsSkipPayment);
                }

                // An asset with no balance outstanding and no payment in the period is left out of
                // both the totals and the list.
                if (openingBal <= 0m && closingBal <= 0m && assetTotalPeriod <= 0m) continue;

                // Only assets that pass the test above add to the totals, so every total matches
                // the listed commitments.
                totalAssetPrincipal += assetPrincipal;
                totalAssetInterest += assetInterest;
                totalAssetFees += assetFee;

                // MonthlyInstallment is the total paid in the period. For a period longer than a
                // month, it is the sum of several installments.
                activeSchedules.Add(new DebtCommitmentItemDto
                {
                    AssetId = asset.AssetId,
                    CommitmentCode = asset.AssetNumber,
                    CommitmentName = $"{asset.AssetName} ({asset.SerialNumber ?? "Financed Asset"})",
                    CommitmentType = "Asset Finance (HP)",
                    SourceBankName = asset.BankAccount?.AccountName ?? "Primary Operating Bank",
                    LiabilityAccountName = asset.LiabilityAccount?.AccountName ?? "Hire Purchase Liability",
                    OpeningBalance = Math.Round(openingBal, 2),
                    MonthlyInstallment = Math.Round(assetTotalPeriod, 2),
                    PrincipalPortion = Math.Round(assetPrincipal, 2),
                    InterestPortion = Math.Round(assetInterest, 2),
                    ServiceFee = Math.Round(assetFee, 2),
                    TotalPeriodPayment = Math.Round(assetTotalPeriod, 2),
                    ClosingBalance = Math.Round(closingBal, 2),
                    InterestRate = asset.InterestRate,
                    RemainingMonths = remainingMonths,
                    NextDueDate = nextDueDate
                });
            }

            // B. Commercial Loan Facilities / Corporate Term Loans tracking
            var longTermLiabilities = await _context.ChartOfAccounts
                .Where(a => (a.CategoryId == AccountCategory.NonCurrentLiability || a.CategoryId == AccountCategory.CurrentLiability) && 
                            !a.IsGroup && 
                            (a.AccountName.Contains("Loan") || a.AccountName.Contains("Facility") ||
                             a.AccountName.Contains("WesBank") || a.AccountNumber.StartsWith("230") ||
                             a.AccountNumber.StartsWith("BNK007")))
                .ToListAsync();

            // This set is built from every loaded active financed asset, including any skipped
            // above. A loan account serving as such an asset's liability is never counted again as
            // a standalone loan.
            var linkedLiabilityAccountIds = activeAssets
                .Where(a => a.LiabilityAccountId.HasValue)
                .Select(a => a.LiabilityAccountId!.Value)
                .ToHashSet();

            // Each candidate is a non-group current or non-current liability account whose name or
            // number matched the loan tests.
            foreach (var loan in longTermLiabilities)
            {
                // Without this skip, the repayment would be counted twice: once as an asset
                // schedule payment and once as a loan.
                if (linkedLiabilityAccountIds.Contains(loan.AccountId)) continue;

                // The related journals' other lines and their accounts are loaded here because the
                // interest and source-bank lookups below read them in memory.
                var periodLines = await _context.JournalLines
                    .Include(l => l.Journal)
                        .ThenInclude(j => j.Lines)
                            .ThenInclude(jl => jl.Account)
                    .Where(l => l.AccountId == loan.AccountId && 
                                l.Journal.IsPosted && 
                                (l.Journal.FinancialPeriodId == periodId ||
                                 (l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= period.StartDate && l.Journal.JournalDate <= period.EndDate)))
                    .ToListAsync();

                // Debits to a liability account reduce the loan and are treated as repayments;
                // credits are new borrowing or charges.
                var periodDebits = periodLines.Sum(l => l.Debit);
                var periodCredits = periodLines.Sum(l => l.Credit);

                // This is the cumulative credit-minus-debit balance of all posted lines up to the
                // period end. Journals with a period are taken by that period's end date; the rest
                // by their journal date.
                var closingBalance = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == loan.AccountId && l.Journal.IsPosted && 
                                ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.EndDate <= period.EndDate) ||
                                 (l.Journal.FinancialPeriod == null && l.Journal.JournalDate <= period.EndDate)))
                    .SumAsync(l => l.Credit - l.Debit);

                // A loan with no credit balance and no repayment in the period is not a commitment
                // and is left out.
                if (closingBalance <= 0m && periodDebits <= 0m) continue;

                // All repayment debits are counted as principal; interest is found separately on
                // the other legs of the same journals.
                var portionOfPrincipal = periodDebits;

                // Determine if journal entry has an interest split leg linked
                var repaymentJournalIds = periodLines.Where(l => l.Debit > 0).Select(l => l.JournalId).ToHashSet();

                // Interest is the debit on other lines of repayment journals whose account is 6400
                // or is named with interest or finance. Grouping by line id matters: two loan
                // debits in one journal each reach that journal's lines, and the interest leg
                // would otherwise be counted twice.
                var portionOfInterest = periodLines
                    .Where(l => repaymentJournalIds.Contains(l.JournalId) && l.Journal?.Lines != null)
                    .SelectMany(l => l.Journal!.Lines)
                    .Where(jl => jl.AccountId != loan.AccountId && jl.Debit > 0 && jl.Account != null && 
                                 (jl.Account.AccountNumber == "6400" || jl.Account.AccountName.Contains("Interest", StringComparison.OrdinalIgnoreCase) ||
                                  jl.Account.AccountName.Contains("Finance", StringComparison.OrdinalIgnoreCase)))
                    .GroupBy(jl => jl.JournalLineId) // De-duplicate journal lines reached through several legs
                    .Sum(g => g.First().Debit);

                // The source bank is the first credited liquid account found among the other lines
                // of journals touching the loan. "General Ledger" is used when none exists.
                var sourceBankName = periodLines
                    .Where(l => l.Journal?.Lines != null)
                    .SelectMany(l => l.Journal!.Lines)
                    .Where(jl => jl.AccountId != loan.AccountId && jl.Credit > 0 && jl.Account != null && 
                                 CashMovementClassifier.IsLiquidAccount(jl.Account))
                    .Select(jl => jl.Account.AccountName)
                    .FirstOrDefault() ?? "General Ledger";

                // The opening balance is worked back from the closing one. Example: closing
                // 80,000, period debits 10,000 and credits 0 give opening 90,000.
                activeSchedules.Add(new DebtCommitmentItemDto
                {
                    CommitmentCode = loan.AccountNumber,
                    CommitmentName = loan.AccountName,
                    CommitmentType = "Commercial Term Loan",
                    SourceBankName = sourceBankName,
                    LiabilityAccountName = loan.AccountName,
                    OpeningBalance = Math.Round(closingBalance + periodDebits - periodCredits, 2),
                    MonthlyInstallment = Math.Round(portionOfPrincipal + portionOfInterest, 2),
                    PrincipalPortion = Math.Round(portionOfPrincipal, 2),
                    InterestPortion = Math.Round(portionOfInterest, 2),
                    ServiceFee = 0m,
                    TotalPeriodPayment = Math.Round(portionOfPrincipal + portionOfInterest, 2),
                    ClosingBalance = Math.Round(closingBalance, 2),
                    InterestRate = null,
                    RemainingMonths = 0, // Cannot forecast fixed terms for unstructured loans
                    NextDueDate = null
                });

                // Loan principal and interest are added to the totals named for assets, so
                // TotalPrincipalRepaid and TotalInterestPaid cover both sources.
                totalAssetPrincipal += portionOfPrincipal;
                totalAssetInterest += portionOfInterest;
            }

            report.DebtCommitments = activeSchedules;
            report.TotalPrincipalRepaid = Math.Round(totalAssetPrincipal, 2);
            // When neither schedules nor loan journals yield any interest, the ledger interest
            // add-back is used as interest paid instead.
            report.TotalInterestPaid = Math.Round(totalAssetInterest > 0 ? totalAssetInterest : report.InterestExpenseAddBack, 2);
            report.TotalServiceFees = Math.Round(totalAssetFees, 2);

            // Service fees come only from asset schedules; loans always contribute zero fees.
            report.TotalDebtService = Math.Round(report.TotalPrincipalRepaid + report.TotalInterestPaid + report.TotalServiceFees, 2);

            // 4. DSCR KPI METRICS CALCULATIONS
            if (report.TotalDebtService > 0)
            {
                // Example: EBITDA 125,000 over debt service 100,000 gives 1.25, which reaches the
                // Healthy threshold; 1.10 would be Caution and 0.90 Deficit.
                report.DscrRatio = Math.Round(report.Ebitda / report.TotalDebtService, 2);
                
                if (report.DscrRatio >= 1.25m)
                {
                    report.DscrStatus = "Healthy";
                    report.DscrStatusLabel = $"Strong Coverage ({report.DscrRatio:N2}x - Buffer > 25%)";
                }
                else if (report.DscrRatio >= 1.00m)
                {
                    report.DscrStatus = "Caution";
                    report.DscrStatusLabel = $"Tight Headroom ({report.DscrRatio:N2}x - Vulnerable to Revenue Dips)";
                }
                else
                {
                    report.DscrStatus = "Deficit";
                    report.DscrStatusLabel = $"Critical Deficit ({report.DscrRatio:N2}x - Operating Income Below Debt Payments)";
                }
            }
            else
            {
                // With nothing to divide by, the ratio is reported as 0. The status depends only
                // on whether EBITDA is negative, so a zero-debt period is never graded Deficit.
                report.DscrRatio = 0m;
                report.DscrStatus = report.Ebitda >= 0 ? "Healthy" : "Caution";
                report.DscrStatusLabel = report.Ebitda >= 0
                    ? "No Debt Service Due in Period"
                    : "No Debt Service Due (Operating Loss)";
            }

            // A negative buffer means debt service exceeded EBITDA by that amount.
            report.SafetyBufferAmount = Math.Round(report.Ebitda - report.TotalDebtService, 2);
            // EBITDA already includes the interest add-back, so this ratio works out to (net
            // profit before tax + interest add-back) / interest paid. It is 0 when no interest was
            // paid.
            report.InterestCoverageRatio = report.TotalInterestPaid > 0
                ? Math.Round((report.Ebitda - report.DepreciationAddBack - report.AmortizationAddBack) / report.TotalInterestPaid, 2)
                : 0m;

            // 5. COMPUTE HISTORICAL PERIOD TREND TIMELINES
            var prevPeriods = await _context.FinancialPeriods
                .Where(p => p.StartDate <= period.StartDate)
                .OrderByDescending(p => p.StartDate)
                .Take(trendPeriods)
                .OrderBy(p => p.StartDate)
                .ToListAsync();

            // Loan accounts not linked to a financed asset
            var unlinkedLoanAccountIds = longTermLiabilities
                .Where(l => !linkedLiabilityAccountIds.Contains(l.AccountId))
                .Select(l => l.AccountId)
                .ToHashSet();

            // The loop covers the most recent periods that start on or before the requested one,
            // oldest first. Loan debits in these periods are taken only from loan accounts not
            // linked to a financed asset.
            foreach (var p in prevPeriods)
            {
                // The requested period reuses the figures computed above rather than running the
                // simpler trend calculation.
                if (p.FinancialPeriodId == period.FinancialPeriodId)
                {
                    report.PeriodTrends.Add(new DscrPeriodTrendDto
                    {
                        PeriodId = p.FinancialPeriodId,
                        PeriodName = p.PeriodName,
                        EndDate = p.EndDate,
                        Revenue = report.Revenue,
                        Ebitda = report.Ebitda,
                        TotalDebtService = report.TotalDebtService,
                        DscrRatio = report.DscrRatio,
                        DscrStatus = report.DscrStatus
                    });
                    // This skips the recomputation, so the requested period's trend row always
                    // matches the main report.
                    continue;
                }

                var pPnl = await _glReportingService.GetProfitLossAsync(p.FinancialPeriodId);
                // Revenue uses the same name rule as the main calculation, keeping its sign.
                var pRev = pPnl.Where(c => (c.CategoryName.ToLower().Contains("revenue") || c.CategoryName.ToLower().Contains("income") ||
                                           c.CategoryName.ToLower().Contains("sales") || c.CategoryName.ToLower().Contains("turnover")) &&
                                           !c.CategoryName.ToLower().Contains("cost") && !c.CategoryName.ToLower().Contains("tax"))
                              .Sum(c => c.CategoryTotalCurrent);
                
                // This cost rule is broader than the main one. Any category containing "cos",
                // which includes every name containing "cost", is summed as cost of sales.
                var pCogs = pPnl.Where(c => c.CategoryName.ToLower().Contains("cost") || c.CategoryName.ToLower().Contains("cos") || c.CategoryName.ToLower().Contains("direct cost"))
                                .Sum(c => Math.Abs(c.CategoryTotalCurrent));
                
                // Categories counted as cost of sales are left out of this sum, so each category
                // lands in only one bucket. A category naming both revenue and cost (e.g. "Cost of
                // Revenue") is summed as cost only.
                var pOpExOther = pPnl.Where(c => !c.CategoryName.ToLower().Contains("revenue") && !c.CategoryName.ToLower().Contains("income") &&
                                                 !c.CategoryName.ToLower().Contains("sales") && !c.CategoryName.ToLower().Contains("turnover") &&
                                                 !c.CategoryName.ToLower().Contains("cost") && !c.CategoryName.ToLower().Contains("cos") &&
                                                 !c.CategoryName.ToLower().Contains("tax"))
                                     .Sum(c => Math.Abs(c.CategoryTotalCurrent));

                // Tax categories fall into none of the three sums, so this is a pre-tax profit, as
                // in the main report.
                var pNpb = pRev - pCogs - pOpExOther;

                // All posted lines for the period are loaded once, with account categories, and
                // then filtered in memory for each add-back and for loan debits.
                var pLines = await _context.JournalLines
                    .Include(l => l.Journal)
                    .Include(l => l.Account)
                        .ThenInclude(a => a.Category)
                    .Where(l => l.Journal.IsPosted &&
                                (l.Journal.FinancialPeriodId == p.FinancialPeriodId ||
                                 (l.Journal.FinancialPeriodId == null && l.Journal.JournalDate >= p.StartDate && l.Journal.JournalDate <= p.EndDate)))
                    .ToListAsync();

                // A line whose account or category is missing fails the `== false` test and is
                // excluded. The sum can be negative here; it is clamped when EBITDA is formed.
                var pDep = pLines
                    .Where(l => l.Account?.Category?.IsBalanceSheet == false &&
                                ((l.Narration != null && l.Narration.Contains("Depreciation")) ||
                                 (l.Account != null && l.Account.AccountName.Contains("Depreciation"))))
                    .Sum(l => l.Debit - l.Credit);

                // The amortization sum is unclamped here as well; the clamp is applied when EBITDA
                // is formed.
                var pAmort = pLines
                    .Where(l => l.Account?.Category?.IsBalanceSheet == false &&
                                ((l.Narration != null && (l.Narration.Contains("Amortisation") || l.Narration.Contains("Amortization"))) ||
                                 (l.Account != null && l.Account.AccountName.Contains("Amortiz"))))
                    .Sum(l => l.Debit - l.Credit);

                // As in the main report, interest lines are not limited to income-statement
                // accounts.
                var pInt = pLines
                    .Where(l => l.Account != null &&
                                (l.Account.AccountNumber == "6400" || l.Account.AccountName.Contains("Interest Paid") ||
                                 l.Account.AccountName.Contains("Finance Charge") ||
                                 l.Account.AccountName.Contains("Loan Interest")))
                    .Sum(l => l.Debit - l.Credit);

                // Add back non-negative non-cash charges
                var pEbit = pNpb + Math.Max(0m, pDep) + Math.Max(0m, pAmort) + Math.Max(0m, pInt);

                // Compute Debt Service for period p
                decimal pAssetDebtService = activeAssets
                    .Where(a => a.PurchaseDate.Date <= p.EndDate.Date)
                    .SelectMany(a => a.FinancingSchedules)
                    .Where(s => s.DueDate.Date >= p.StartDate.Date && s.DueDate.Date <= p.EndDate.Date && !s.IsSkipPayment)
                    .Sum(s => s.TotalPayment);

                // The schedule payments above and this interest come only from assets loaded as
                // active for the report, not from assets as they stood in period p. Schedule
                // interest is kept apart so it can be taken out of the ledger interest below.
                decimal pInlineDebtInterest = activeAssets
                    .Where(a => a.PurchaseDate.Date <= p.EndDate.Date)
                    .SelectMany(a => a.FinancingSchedules)
                    .Where(s => s.DueDate.Date >= p.StartDate.Date && s.DueDate.Date <= p.EndDate.Date && !s.IsSkipPayment)
                    .Sum(s => s.InterestPortion);

                // Every debit on an unlinked loan account in the period counts as principal
                // repaid.
                decimal pLoanPrincipal = pLines
                    .Where(l => unlinkedLoanAccountIds.Contains(l.AccountId))
                    .Sum(l => l.Debit);

                // Ledger interest not already inside schedule payments is treated as standalone
                // loan interest. Example: ledger interest 3,000 and schedule interest 1,200 give
                // 1,800. If schedule interest exceeds ledger interest, this is 0.
                decimal pStandaloneLoanDebtService = Math.Max(0m, Math.Max(0m, pInt) - pInlineDebtInterest);
                // Service fees are included only through the schedules' total payment figure.
                decimal pTotalDebtService = pAssetDebtService + pLoanPrincipal + pStandaloneLoanDebtService;

                decimal pDscrRatio = pTotalDebtService > 0 ? Math.Round(pEbit / pTotalDebtService, 2) : 0m;
                // The thresholds match the main report, but no descriptive label is stored for
                // trend rows.
                string pStatus = pTotalDebtService > 0 
                    ? (pDscrRatio >= 1.25m ? "Healthy" : pDscrRatio >= 1.00m ? "Caution" : "Deficit")
                    : (pEbit >= 0 ? "Healthy" : "Caution");

                report.PeriodTrends.Add(new DscrPeriodTrendDto
                {
                    PeriodId = p.FinancialPeriodId,
                    PeriodName = p.PeriodName,
                    EndDate = p.EndDate,
                    Revenue = Math.Round(pRev, 2),
                    Ebitda = Math.Round(pEbit, 2),
                    TotalDebtService = Math.Round(pTotalDebtService, 2),
                    DscrRatio = pDscrRatio,
                    DscrStatus = pStatus
                });
            }

            // The trend list holds one entry per loaded period, including the requested period.
            return report;
        }

        /// <summary>
        /// Direct cash flow figures for the period come from `DirectCashFlowService`; no debt
        /// service data is added.
        /// </summary>
        public async Task<OperationalCashFlowReportDto> GetOperationalCashFlowAsync(Guid periodId)
        {
            // A new service is built on the same context for each call, with null passed as its
            // second constructor argument and true as the second argument to GetAsync.
            var service = new DirectCashFlowService(_context, null);
            return await service.GetAsync(periodId, true);
        }
    }
}
