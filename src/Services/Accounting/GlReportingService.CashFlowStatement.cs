/*
 * Builds an indirect-method cash flow statement for one financial period from posted ledger data.
 * It starts from the profit and loss total, adds back depreciation and adjusts for movements in
 * receivables, inventory, accrual and VAT accounts. Investing and financing figures come from
 * whole-category movements, with signs flipped so that cash inflows are positive. Opening and
 * closing cash are read from separate balance lookups, and the code does not check them against
 * the net movement.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        public async Task<CashFlowStatement> GetCashFlowStatementAsync(Guid periodId)
        {
            var period = await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId);

            // An unknown period id gives an empty statement rather than an error.
            if (period == null) return new CashFlowStatement();

            var pnlRows = await GetProfitLossAsync(periodId);
            // Profit before tax is the sum of every profit and loss row's current category total,
            // so it takes the sign convention of those rows.
            decimal profitBeforeTax = pnlRows.Sum(r => r.CategoryTotalCurrent);

            var cashFlow = new CashFlowStatement { PeriodName = period.PeriodName };

            // 1 — OPERATING ACTIVITIES
            var operating = new CashFlowSection { SectionName = "Cash flows from operating activities" };
            operating.Lines.Add(new CashFlowLine { Description = "Net profit before taxation", Amount = profitBeforeTax, IsBold = true });

            // Non-cash: depreciation (always add back), read on the expense side only, since the
            // accumulated depreciation credit of the same journal would cancel it
            decimal depreciation = await _context.JournalLines
                .Include(l => l.Journal)
                .Where(l => l.Journal.IsPosted &&
                            l.Journal.FinancialPeriodId == periodId &&
                            !l.Account.Category.IsBalanceSheet &&
                            (l.Narration.Contains("Depreciation") ||
                             (l.Account != null && l.Account.AccountName.Contains("Depreciation"))))
                .SumAsync(l => l.Debit - l.Credit);
            operating.Lines.Add(new CashFlowLine { Description = "Adjustments for: Depreciation", Amount = depreciation });

            // Working capital changes via account
            decimal debtorsMove = await GetAccountMovementAsync("1230", periodId);
            // A rise in an asset account ties up cash, so the movement is negated: a receivables
            // movement of 500 is shown as -500.
            operating.Lines.Add(new CashFlowLine { Description = "(Increase)/Decrease in Trade Receivables", Amount = -debtorsMove });
            decimal inventoryMove = await GetAccountMovementAsync("1250", periodId);
            operating.Lines.Add(new CashFlowLine { Description = "(Increase)/Decrease in Inventory", Amount = -inventoryMove });
            decimal accrued = await GetAccountMovementAsync("2100", periodId);
            decimal vat = await GetAccountMovementAsync("2500", periodId);
            // The accrual and VAT movements are summed and negated, so movements of -300 and -200
            // show as an increase of 500.
            decimal creditorsIncrease = -(accrued + vat);
            operating.Lines.Add(new CashFlowLine { Description = "Increase/(Decrease) in Trade Payables", Amount = creditorsIncrease });

            // The total is built from the same variables as the lines above, so it equals the sum
            // of their amounts.
            operating.SectionTotal = profitBeforeTax + depreciation - debtorsMove - inventoryMove + creditorsIncrease;
            cashFlow.Sections.Add(operating);

            // 2 — INVESTING ACTIVITIES
            var investing = new CashFlowSection { SectionName = "Cash flows from investing activities" };
            // The depreciation credited to accumulated depreciation, a non-current asset, moves no
            // cash and is added back above, so it is taken out of the fixed-asset movement.
            decimal fixedAssetPurchase = await GetCategoryMovementAsync(100, periodId) + depreciation;
            // Example: a category 100 movement of -200 with depreciation of 300 gives a purchase
            // of 100, shown as -100.
            investing.Lines.Add(new CashFlowLine { Description = "(Purchase)/Sale of Fixed Assets", Amount = -fixedAssetPurchase });
            investing.SectionTotal = -fixedAssetPurchase;
            cashFlow.Sections.Add(investing);

            // 3 — FINANCING ACTIVITIES
            var financing = new CashFlowSection { SectionName = "Cash flows from financing activities" };
            // The loan movement is negated, so a negative movement shows as a cash inflow.
            decimal loanMove = await GetCategoryMovementAsync(300, periodId);
            decimal loanParticipation = -loanMove;
            financing.Lines.Add(new CashFlowLine { Description = "Increase/(Decrease) in Loans", Amount = loanParticipation });

            // Category 200 movement is negated in the same way and reported in full as share
            // proceeds.
            decimal equityMove = await GetCategoryMovementAsync(200, periodId);
            decimal shareCapital = -equityMove;
            financing.Lines.Add(new CashFlowLine { Description = "Proceeds from issue of shares", Amount = shareCapital });

            financing.SectionTotal = loanParticipation + shareCapital;
            cashFlow.Sections.Add(financing);

            // Net Movement
            cashFlow.NetIncreaseDecreaseInCash = operating.SectionTotal + investing.SectionTotal + financing.SectionTotal;

            // Cash at beginning and end
            var classifier = await CashMovementClassifier.CreateAsync(_context);
            // Opening cash is taken at the day before the period starts, so the period's own
            // transactions are left out. Closing cash is taken at the end date, and each figure
            // sums all the returned balances.
            var cashPrior = await CashActuals.BalancesAsync(_context, classifier, period.StartDate.Date.AddDays(-1));
            var cashCurrent = await CashActuals.BalancesAsync(_context, classifier, period.EndDate.Date);
            cashFlow.CashAtBeginningOfPeriod = cashPrior.Values.Sum();
            cashFlow.CashAtEndOfPeriod = cashCurrent.Values.Sum();

            return cashFlow;
        }
    }
}
