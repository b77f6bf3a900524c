/*
 * Produces a 13-week cash forecast on a Monday-to-Sunday week grid. GetRolling13WeekForecastAsync
 * fills in scenario defaults and sets the window and opening cash. It then fills the shared
 * ForecastWeekDto list in a fixed order: open receivables and payables, run-rate top-ups, payroll,
 * SARS, scheduled debt, trailing overheads and finance costs, then ad-hoc items. The order matters
 * because the top-ups subtract amounts already placed in a week, and the debt run-rates subtract
 * the scheduled debt totals. A final pass rolls balances forward week by week and derives period
 * totals, the low point, breach, runway and DSO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Builds a 13-week rolling cash flow forecast:
    ///
    ///  • Operating run-rates (sales, supplier/direct, payroll, SARS, overheads, finance costs)
    ///    are trailing 13-week averages of classified cash movements.
    ///  • Open (unpaid) AR invoices and AP bills are scheduled on their credit terms, net of
    ///    sub-ledger allocations and unallocated credits.
    ///  • Debt service is taken from each financed asset's financing schedule, instalment by
    ///    instalment, on its due date.
    ///  • Ad-hoc scenario items are added to the operating, capex, dividend or financing lines.
    /// </summary>
    public class CashFlowForecastingService
    {
        /// <summary>
        /// Database context behind every query here, including the open-item, allocation, asset,
        /// payroll and VAT lookups.
        /// </summary>
        private readonly CompanyDbContext _context;
        /// <summary>
        /// Supplies the company minimum buffer and DSO, and is the source of the static runway
        /// calculation used at the end.
        /// </summary>
        private readonly CashKpiService _kpis;

        public CashFlowForecastingService(CompanyDbContext context, CashKpiService? kpis = null)
        {
            _context = context;
            // When no KPI service is passed in, one is built on the same context, so both read the
            // same data.
            _kpis = kpis ?? new CashKpiService(context);
        }

        /// <summary>
        /// Takes an optional scenario and an optional "today" for repeatable runs. It returns the
        /// forecast with each week's lines, itemised detail, data warnings and summary KPIs.
        /// </summary>
        public async Task<Rolling13WeekCashFlowForecastDto> GetRolling13WeekForecastAsync(
            CashFlowScenarioParametersDto? scenario = null,
            DateTime? today = null)
        {
            // The scenario object is normalised in place and returned as AppliedScenario, so the
            // caller sees the defaults that were actually used.
            scenario ??= new CashFlowScenarioParametersDto();
            // A zero or negative collection rate is read as "not set" and becomes 100%, so open
            // receivables are not wiped out by a default of zero.
            if (scenario.CollectionRatePercentage <= 0) scenario.CollectionRatePercentage = 100;
            scenario.CustomInflows ??= new();
            scenario.CustomOutflows ??= new();

            // Only the date part is kept, so every comparison with journal and due dates is
            // day-based.
            var asOf = (today ?? DateTime.Today).Date;
            // The scenario's own buffer target, when given, overrides this company figure for the
            // below-buffer tests. The company figure is still reported alongside it.
            var minBuffer = await _kpis.GetMinimumBufferAsync();

            var result = new Rolling13WeekCashFlowForecastDto
            {
                MinimumBufferTarget = scenario.MinimumBufferTarget ?? minBuffer,
                CompanyMinimumBuffer = minBuffer,
                AppliedScenario = scenario
            };

            // Week grid: Monday..Sunday. asOf may fall mid-week.
            var start = (scenario.StartDate?.Date ?? asOf);
            // Days back to Monday, using .NET's Sunday=0 numbering. A Wednesday (3) gives
            // (3-1+7)%7 = 2, and a Sunday (0) gives 6, which reaches the preceding Monday.
            var mondayOffset = ((int)start.DayOfWeek - 1 + 7) % 7;
            var forecastStart = start.AddDays(-mondayOffset).Date;
            // 13*7-1 = 90 days after the start, so the window ends on the Sunday of week 13 and
            // covers exactly 91 days.
            var forecastEnd = forecastStart.AddDays(13 * 7 - 1);

            result.StartDate = forecastStart;
            result.EndDate = forecastEnd;

            // Opening cash is taken at asOf when it falls before or within the first week,
            // otherwise on the day before the window starts.
            var openingDate = forecastStart > asOf || asOf <= forecastStart.AddDays(6)
                ? asOf
                : forecastStart.AddDays(-1);
            // Example: with no StartDate and asOf on a Thursday, the window starts three days
            // earlier and opening cash is taken on asOf. If StartDate is two weeks back, asOf is
            // past the first week and the opening is the Sunday before the window.
            result.OpeningCashAsOf = openingDate;

            // Balances and trailing actuals share one CashMovementClassifier, so both agree on
            // which accounts are cash.
            var classifier = await CashMovementClassifier.CreateAsync(_context);
            // Holds the balance of each account the classifier counts as cash, as at the opening
            // date. The pool total below is the sum of these values.
            var balances = await CashActuals.BalancesAsync(_context, classifier, openingDate);

            // Materialised to a list so EF Core can translate the Contains call in the next query
            // into an IN filter.
            var liquidIds = classifier.LiquidAccountIds.ToList();
            var banks = await _context.ChartOfAccounts.AsNoTracking()
                .Where(a => liquidIds.Contains(a.AccountId))
                .OrderBy(a => a.AccountNumber)
                .ToListAsync();
            // One row per liquid account, in account-number order. An account with no balance
            // entry shows zero through GetValueOrDefault.
            foreach (var b in banks)
                result.BankAccounts.Add(new BankCashPositionDto
                {
                    AccountId = b.AccountId,
                    AccountNumber = b.AccountNumber,
                    AccountName = b.AccountName,
                    CurrentBalance = balances.GetValueOrDefault(b.AccountId)
                });

            // The opening pool includes every balance returned, including any negative (overdrawn)
            // balances.
            var openingCash = Math.Round(balances.Values.Sum(), 2);
            result.OpeningCashPool = openingCash;
            // The forecast still runs without cash accounts, starting from zero. Only a warning
            // flags the gap.
            if (banks.Count == 0)
                result.DataWarnings.Add("No bank / cash accounts were found. Flag your bank accounts as 'Bank Account' in the Chart of Accounts.");

            // ---------- Week spine (13 weeks) ----------
            var weeks = Enumerable.Range(0, 13).Select(i =>
            {
                // Week i starts i*7 days after the grid Monday and ends six days later. For
                // example, week 3 runs from day 14 to day 20 of the window.
                var ws = forecastStart.AddDays(i * 7);
                var we = ws.AddDays(6);
                // All cash lines start at zero and are accumulated by the steps below, which
                // mutate these objects in place.
                return new ForecastWeekDto
                {
                    WeekNumber = i + 1,
                    StartDate = ws,
                    EndDate = we,
                    Label = $"W{i + 1} ({ws:dd MMM} - {we:dd MMM})"
                };
            }).ToList();

            // Maps a date to its week, or returns null when the date falls outside the window.
            // Every scheduling step drops items whose week is null, so anything dated outside the
            // 91 days is left out.
            ForecastWeekDto? WeekFor(DateTime d) => weeks.FirstOrDefault(w => d.Date >= w.StartDate && d.Date <= w.EndDate);

            // ---------- Trailing 13-week basis ----------
            var collectionHaircut = scenario.CollectionRatePercentage / 100m;

            // Trailing actuals use the same cash-movement classification as the balances above.
            var trailing = await CashActuals.LoadAsync(_context, classifier, openingDate.AddDays(-90), openingDate);
            // The trailing load covers the days up to the opening date. When no journals are
            // found, each run-rate below comes out as zero.
            var hasTrailing = trailing.JournalCount > 0;
            // Buckets hold signed net movements, outflows negative. AvgQuarterly flips the sign
            // and floors at zero, so a bucket with net -13,000 gives 1,000 a week. AvgMonthly
            // scales this by 52/12, so 1,000 a week becomes 4,333.33 a month before rounding.
            if (!hasTrailing)
                result.DataWarnings.Add("No bank transactions in the last 13 weeks — recurring payroll, SARS and overhead run-rates could not be derived.");

            // Weekly average outflow of a classified bucket over the trailing 13 weeks.
            decimal AvgQuarterly(string bucket)
                => Math.Max(0, -trailing.Buckets.GetValueOrDefault(bucket)) / 13;

            // Weekly average inflow of a classified bucket over the trailing 13 weeks.
            decimal AvgQuarterlyInflow(string bucket)
                => Math.Max(0, trailing.Buckets.GetValueOrDefault(bucket)) / 13;

            // Monthly equivalent of the weekly average outflow.
            decimal AvgMonthly(string bucket)
                => AvgQuarterly(bucket) * 52 / 12;

            // ---------- Open AR / AP aged allocation ----------
            await AddOpenReceivablesAsync(result, weeks, WeekFor, openingDate, collectionHaircut);
            // Run-rate collections after the collection rate. This figure is the weekly floor for
            // customer collections in the later weeks.
            var projectedCollections = Math.Round(AvgQuarterlyInflow("Customer Collections") * collectionHaircut, 2);
            if (projectedCollections > 0)
            {
                // The floor applies only to weeks starting at least 30 days after the opening
                // date. Earlier weeks rely on open invoices alone, since new sales would not yet
                // have been collected.
                foreach (var w in weeks.Where(w => w.StartDate >= openingDate.AddDays(30)))
                {
                    // The top-up is the gap between the run-rate and what open invoices already
                    // placed in the week. With a run-rate of 10,000 and 4,000 scheduled, 6,000 is
                    // added. With 12,000 scheduled, nothing is added.
                    var top = Math.Round(projectedCollections - w.CustomerCollections, 2);
                    if (top <= 0) continue;
                    w.CustomerCollections += top;
                    w.ItemizedInflows.Add(Item("Projected Sales", "Run-rate collections (not yet invoiced)",
                        $"PROJ-SALES-W{w.WeekNumber}", w.StartDate.AddDays(3), top,
                        $"Trailing 13-week average collections x {scenario.CollectionRatePercentage}%"));
                }
            }

            // Open bills must be placed before the supplier top-up below, because that top-up
            // measures what each week already holds.
            await AddOpenPayablesAsync(result, weeks, WeekFor, openingDate, scenario.SupplierDelayWeeks);
            // Weekly supplier run-rate, with no haircut. It is used as a floor in the same way as
            // collections.
            var projectedSuppliers = Math.Round(AvgQuarterly("Suppliers & Direct Costs"), 2);
            if (projectedSuppliers > 0)
            {
                // The run-rate floor starts 30 days plus the supplier delay after the opening
                // date. For example, a 2-week delay moves it to weeks starting 44 days out.
                foreach (var w in weeks.Where(w => w.StartDate >= openingDate.AddDays(30 + scenario.SupplierDelayWeeks * 7)))
                {
                    // Only the shortfall against bills already scheduled in that week is added, so
                    // payables are not counted twice.
                    var top = Math.Round(projectedSuppliers - w.SupplierPayments, 2);
                    if (top <= 0) continue;
                    w.SupplierPayments += top;
                    w.ItemizedOutflows.Add(Item("Supplier Payment", "Run-rate supplier & direct costs (not yet invoiced)",
                        $"PROJ-SUPP-W{w.WeekNumber}", w.StartDate.AddDays(3), top,
                        "Trailing 13-week average supplier payments"));
                }
            }

            // The first of every calendar month touching the window, used as the anchor for
            // payroll, SARS and debt dates. Dates built from a month can still land outside the
            // window, and the WeekFor or opening-date checks drop them.
            var months = MonthsInWindow(forecastStart, forecastEnd);

            // ---------- Payroll: trailing monthly payroll cash ----------
            var projectedPayroll = Math.Round(AvgMonthly("Payroll & Benefits"), 2);
            // This text is shown on each payroll item so users can see whether the amount came
            // from history or from salaries.
            var payrollMethod = "Trailing 13-week actual payroll cash";
            // A fallback is needed when trailing payroll cash is zero or negative. The amount
            // found here also drives the EMP201 estimate further down.
            if (projectedPayroll <= 0)
            {
                // No payroll cash in the trailing window — estimate from active employees' basic salaries.
                var employees = await _context.PayrollEmployees.AsNoTracking()
                    .Where(e => e.IsActive && (e.TerminationDate == null || e.TerminationDate > forecastStart))
                    .ToListAsync();
                // Sums the basic salaries of active employees not terminated before the window
                // starts. This is treated as one month's payroll.
                projectedPayroll = Math.Round(employees.Sum(e => e.BasicSalary), 2);
                payrollMethod = $"Estimated from basic salaries of {employees.Count} active employees";
                result.DataWarnings.Add(projectedPayroll > 0
                    ? "Payroll is estimated from employee basic salaries (no payroll payments found in the last 13 weeks)."
                    : "No payroll data found — payroll outflows are not included in the forecast.");
            }
            // Adds one payroll outflow per month, on the 25th, moved back to Friday when that
            // falls on a weekend. Months whose pay date is before the opening date or outside the
            // window are skipped.
            foreach (var month in months)
            {
                // Math.Min guards against months shorter than 25 days. Since no month is that
                // short, the pay date is the 25th before the weekend shift.
                var payDate = WeekdayOnOrBefore(new DateTime(month.Year, month.Month, Math.Min(25, DateTime.DaysInMonth(month.Year, month.Month))));
                var w = WeekFor(payDate);
                // Pay dates before the opening date are skipped because that cash has already left
                // and is in the opening balance.
                if (w == null || projectedPayroll <= 0 || payDate < openingDate) continue;
                w.PayrollOutflows += projectedPayroll;
                w.ItemizedOutflows.Add(Item("Payroll", "Monthly staff payroll", $"PAYROLL-{month:yyyy-MM}", payDate,
                    projectedPayroll, payrollMethod));
            }

            // ---------- SARS EMP201 + VAT201: actual history first ----------
            var projectedEmp = Math.Round(AvgMonthly("Taxes & Compliance (SARS)"), 2);
            // Payroll-based EMP201 estimate. For example, 100,000 of payroll gives 28,000.
            var estEmp = Math.Round(projectedPayroll * Emp201ShareOfPayroll, 2);
            // EMP201 is capped at the payroll-based estimate; the rest of the trailing SARS payments is treated as VAT.
            decimal empMonthly = projectedEmp > 0 ? Math.Min(projectedEmp, estEmp) : estEmp;
            // Trailing SARS cash is split between EMP201 and VAT. With trailing SARS of 50,000 a
            // month and an estimate of 28,000, EMP201 is 28,000 and VAT is 22,000. With trailing
            // SARS of 20,000, EMP201 takes all of it and VAT is 0.
            decimal vatMonthly = projectedEmp > 0 ? Math.Round(projectedEmp - empMonthly, 2) : 0m;
            // Current VAT payable from the output and input VAT control accounts.
            var recentVat = await CurrentVatLiabilityAsync();
            // The warning fires only when there is neither SARS history nor a positive VAT
            // balance. The payroll-based EMP201 estimate may still be forecast.
            if (projectedEmp <= 0 && recentVat <= 0)
                result.DataWarnings.Add("No SARS payment history or VAT liability found — VAT outflows may be understated.");

            // True until the first usable VAT slot has been handled. It lets the live VAT balance
            // be used exactly once.
            var vatComponentIncluded = true;
            // Each month gets an EMP201 payment on the 7th and a VAT payment on the 25th, each
            // moved back to Friday when it falls on a weekend.
            foreach (var month in months)
            {
                // EMP201 is placed independently of VAT. Skipping it here does not stop the VAT
                // step for the same month.
                var myDate = WeekdayOnOrBefore(new DateTime(month.Year, month.Month, 7));
                var w = WeekFor(myDate);
                // EMP201 dates before the opening date are skipped, since that payment is already
                // reflected in opening cash.
                if (w != null && empMonthly > 0 && myDate >= openingDate)
                {
                    w.TaxOutflows += empMonthly;
                    w.ItemizedOutflows.Add(Item("SARS EMP201", "SARS PAYE, UIF & SDL", $"EMP201-{month:yyyy-MM}", myDate, empMonthly,
                        projectedEmp > 0 ? "Based on trailing SARS payments" : $"Estimated at {Emp201ShareOfPayroll:P0} of payroll"));
                }

                // The VAT date is built the same way as the payroll date, so both outflows fall on
                // the same day each month.
                var vatDate = WeekdayOnOrBefore(new DateTime(month.Year, month.Month, Math.Min(25, DateTime.DaysInMonth(month.Year, month.Month))));
                var vatWeek = WeekFor(vatDate);
                // A slot outside the window or before the opening date neither uses up the live
                // balance nor adds an outflow.
                if (vatWeek == null || vatDate < openingDate) continue;
                // The current VAT control balance is settled once, in the first VAT slot; later
                // months fall back to the trailing average.
                var vatThis = vatComponentIncluded && recentVat > 0 ? recentVat : vatMonthly;
                // The label follows the same choice as the amount, so the itemised note states
                // where the figure came from.
                var vatLabel = vatComponentIncluded && recentVat > 0 ? "Current VAT control balance owing" : "Trailing average VAT payments";
                // The flag is cleared even when the amount is zero. After the first usable slot,
                // every later month uses the trailing VAT average.
                vatComponentIncluded = false;
                // Zero or negative amounts add no line. Item detail therefore never shows a zero
                // VAT payment.
                if (vatThis <= 0) continue;
                vatWeek.TaxOutflows += vatThis;
                vatWeek.ItemizedOutflows.Add(Item("SARS VAT201", "SARS VAT settlement", $"VAT201-{month:yyyy-MM}", vatDate, vatThis, vatLabel));
            }

            // ---------- Debt service from the Asset Financing Schedule ----------
            var (debtTotal, financeTotal) = await AddDebtScheduleAsync(result, weeks, WeekFor, months, forecastStart, forecastEnd, openingDate);

            // ---------- Finance costs splitting: schedule wins, watch for overlap ----------
            // Trailing finance costs and debt repayments are reduced by the scheduled asset finance
            // amounts so instalments are not counted twice.
            var projectedDebtPrincipal = Math.Round(Math.Max(0, AvgQuarterly("Debt Principal Repayments") - debtTotal / 13), 2);
            // Scheduled asset finance is spread evenly over 13 weeks and subtracted from the
            // trailing averages, floored at zero. For example, a trailing 5,000 a week of debt
            // principal with 39,000 scheduled in the window leaves 5,000 - 3,000 = 2,000 a week.
            var projectedFinanceRun = Math.Round(Math.Max(0, AvgQuarterly("Finance Costs (Interest & Fees)") - financeTotal / 13), 2);

            // Overheads use the trailing average only. No open documents or schedules feed this
            // line.
            var projectedOpex = Math.Round(AvgQuarterly("Overheads & Facilities"), 2);
            // The warning fires only when there is trailing data. An empty history already has its
            // own warning.
            if (hasTrailing && projectedOpex <= 0)
                result.DataWarnings.Add("No overhead payments found in the last 13 weeks.");
            // Each positive run-rate is added to every week, dated on the week's Monday. Weeks
            // that already hold scheduled debt therefore carry both.
            foreach (var w in weeks)
            {
                if (projectedOpex > 0)
                {
                    w.OperatingExpenses += projectedOpex;
                    w.ItemizedOutflows.Add(Item("Overheads", "Rent, utilities, admin & facilities", $"OPEX-W{w.WeekNumber}", w.StartDate,
                        projectedOpex, "Trailing 13-week average overhead payments"));
                }
                if (projectedFinanceRun > 0)
                {
                    w.FinanceCostOutflows += projectedFinanceRun;
                    w.ItemizedOutflows.Add(Item("Finance Costs", "Bank charges & other interest", $"FIN-W{w.WeekNumber}", w.StartDate,
                        projectedFinanceRun, "Trailing 13-week average (excl. scheduled asset finance)"));
                }
                if (projectedDebtPrincipal > 0)
                {
                    w.DebtPrincipalOutflows += projectedDebtPrincipal;
                    w.ItemizedOutflows.Add(Item("Debt Principal", "Other loan repayments", $"LOAN-W{w.WeekNumber}", w.StartDate,
                        projectedDebtPrincipal, "Trailing 13-week average (excl. scheduled asset finance)"));
                }
            }

            // ---------- Ad-hoc / what-if items ----------
            foreach (var c in scenario.CustomInflows)
            {
                // Custom items are placed by their own date. Items outside the window or with a
                // zero or negative amount are dropped silently.
                var w = WeekFor(c.Date);
                // Only positive amounts count. Removing cash has to be entered as an outflow, not
                // as a negative inflow.
                if (w == null || c.Amount <= 0) continue;
                // Only the section "FinancingIn" (any casing) goes to financing. Every other
                // section, or none, counts as an operating other inflow. Financing stays out of
                // TotalInflows but raises the non-operating net.
                var financing = string.Equals(c.Section, "FinancingIn", StringComparison.OrdinalIgnoreCase);
                if (financing) w.FinancingInflows += c.Amount; else w.OtherInflows += c.Amount;
                w.ItemizedInflows.Add(Item(financing ? "Financing Inflow" : "Ad-Hoc Inflow", c.Description, "CUSTOM-IN", c.Date, c.Amount, c.Category));
            }
            foreach (var c in scenario.CustomOutflows)
            {
                var w = WeekFor(c.Date);
                if (w == null || c.Amount <= 0) continue;
                // The section string picks the week line and the item category. A missing section
                // is treated as "Operating".
                string category;
                switch ((c.Section ?? "Operating").ToLowerInvariant())
                {
                    // Capex, dividends and debt principal go to the non-operating lines. Anything
                    // else, including a misspelt section, falls to the default case and becomes an
                    // operating other outflow.
                    case "capex": w.CapexOutflows += c.Amount; category = "CAPEX"; break;
                    case "dividends": w.DividendsDrawingsOutflows += c.Amount; category = "Dividends & Drawings"; break;
                    case "debtprincipal": w.DebtPrincipalOutflows += c.Amount; category = "Debt Principal"; break;
                    default: w.OtherOutflows += c.Amount; category = "Ad-Hoc Outflow"; break;
                }
                w.ItemizedOutflows.Add(Item(category, c.Description, "CUSTOM-OUT", c.Date, c.Amount, c.Category));
            }

            // ---------- Roll-forward ----------
            //
            //   1. total outflows = operating outflows + debt principal + capex + dividends.
            //   2. financing activities (loan drawdowns) are positive ADD-BACKS — they lift net cash.
            //   3. the lowest point is the lowest weekly CLOSING balance.
            var opening = openingCash;
            // Starts at MaxValue so the first week's closing balance always becomes the low point.
            decimal lowestCash = decimal.MaxValue;
            // The weeks are processed in order, because each week's opening balance is the
            // previous week's closing balance.
            foreach (var w in weeks)
            {
                // Week 1 opens on the pooled cash from the opening date, and later weeks open on
                // the prior week's closing balance.
                w.OpeningBalance = opening;
                // Operating inflows are collections plus ad-hoc inflows. Financing inflows are
                // kept out and counted only in the non-operating net.
                w.TotalInflows = R(w.CustomerCollections + w.OtherInflows);
                // Scheduled debt interest and fees, and the finance run-rate, sit here as
                // operating outflows. Scheduled principal is non-operating.
                w.TotalOperatingOutflows = R(w.SupplierPayments + w.PayrollOutflows + w.TaxOutflows
                    + w.OperatingExpenses + w.FinanceCostOutflows + w.OtherOutflows);
                // Every subtotal is rounded to cents, so weekly figures add up on screen.
                w.NetOperatingCashFlow = R(w.TotalInflows - w.TotalOperatingOutflows);

                // Non-operating: financing inflows less debt principal, capex and dividends.
                w.NetNonOperatingCashFlow = R(w.FinancingInflows - w.DebtPrincipalOutflows
                    - w.CapexOutflows - w.DividendsDrawingsOutflows);
                // Total outflows are gross and exclude financing inflows. This is the figure
                // summed into TotalProjectedOutflows.
                w.TotalOutflows = R(w.TotalOperatingOutflows + w.DebtPrincipalOutflows + w.CapexOutflows
                    + w.DividendsDrawingsOutflows);
                w.NetCashFlow = R(w.NetOperatingCashFlow + w.NetNonOperatingCashFlow);
                // Example: an opening balance of 50,000 and a net flow of -65,000 give a closing
                // balance of -15,000, which marks the week as a deficit.
                w.ClosingBalance = R(w.OpeningBalance + w.NetCashFlow);
                w.IsDeficit = w.ClosingBalance < 0;
                // Compared against the scenario buffer when one is set, otherwise against the
                // company buffer. VarianceFromBuffer is negative when the closing balance is below
                // it.
                w.IsBelowBuffer = w.ClosingBalance < result.MinimumBufferTarget;
                w.VarianceFromBuffer = R(w.ClosingBalance - result.MinimumBufferTarget);

                // The strict less-than keeps the earliest week when two weeks share the same
                // lowest closing balance.
                if (w.ClosingBalance < lowestCash)
                {
                    lowestCash = w.ClosingBalance;
                    result.LowestCashWeekNumber = w.WeekNumber;
                    result.LowestCashDate = w.EndDate;
                }
                // Only the first week that goes negative is recorded as the breach. Later deficit
                // weeks do not overwrite it.
                if (!result.BreachOccurred && w.ClosingBalance < 0)
                {
                    result.BreachOccurred = true;
                    result.BreachWeekNumber = w.WeekNumber;
                    result.BreachAmount = Math.Abs(w.ClosingBalance);
                }
                // Carries the closing balance forward. After the loop this holds week 13's closing
                // balance.
                opening = w.ClosingBalance;
            }

            // Period totals below use the finished weeks; TotalProjectedInflows also includes
            // financing inflows.
            result.Weeks = weeks;
            // Period totals are sums over the 13 weeks.
            result.TotalProjectedInflows = R(weeks.Sum(w => w.TotalInflows + w.FinancingInflows));
            // Gross outflows across the 13 weeks, including debt principal, capex and dividends.
            result.TotalProjectedOutflows = R(weeks.Sum(w => w.TotalOutflows));
            result.TotalOperatingOutflows = R(weeks.Sum(w => w.TotalOperatingOutflows));
            result.Net13WeekOperatingCashFlow = R(weeks.Sum(w => w.NetOperatingCashFlow));
            result.Net13WeekNonOperatingCashFlow = R(weeks.Sum(w => w.NetNonOperatingCashFlow));
            // Since inflows include financing and outflows are gross, this equals the sum of the
            // weekly NetCashFlow values, give or take rounding.
            result.Net13WeekCashChange = R(result.TotalProjectedInflows - result.TotalProjectedOutflows);
            // The ending balance equals the opening pool plus the 13-week net change.
            result.EndingCashBalance = opening;
            // The fallback to the closing balance only matters if the week list were empty. With
            // 13 weeks, lowestCash is always set.
            result.LowestCashPoint = lowestCash == decimal.MaxValue ? opening : lowestCash;

            // Runway is based on the opening pool and the average weekly net change. For example,
            // -130,000 over 13 weeks gives -10,000 a week.
            var runway = CashKpiService.CalculateRunway(openingCash, result.Net13WeekCashChange / 13,
                "13-week projected average net cash movement");
            result.Runway = runway;
            result.IsCashGenerative = runway.IsCashGenerative;
            result.RunwayWeeks = runway.RunwayWeeks;
            result.RunwayMonths = runway.RunwayMonths;
            result.AverageWeeklyBurnRate = (double)runway.WeeklyNetBurn;
            result.MonthlyNetCashMovement = runway.MonthlyNetMovement;
            // DSO is measured over the 90 days ending on the opening date.
            result.DsoDays = await _kpis.CalculateDsoAsync(openingDate, 90);

            return result;
        }

        #region Helpers

        /// <summary>
        /// Open documents on the given control accounts, net of sub-ledger allocations and of each
        /// party's unallocated credits: what each customer or supplier still owes or is owed.
        /// </summary>
        private async Task<List<OpenItem>> OpenItemsAsync(IEnumerable<string> controlAccountNumbers, bool debitIsDocument, DateTime asOf)
        {
            // The control account numbers are materialised so they can be used in a translated
            // Contains filter.
            var numbers = controlAccountNumbers.ToList();
            // Unknown control account numbers are ignored. When none resolve to an account, there
            // are no open items.
            var controlIds = await _context.ChartOfAccounts.AsNoTracking()
                .Where(a => numbers.Contains(a.AccountNumber)).Select(a => a.AccountId).ToListAsync();
            if (controlIds.Count == 0) return new List<OpenItem>();

            // The cutoff is the day after asOf, and the query uses a strict less-than, so journals
            // dated on asOf at any time of day are included.
            var cutoff = asOf.Date.AddDays(1);
            // Only posted journals count. Customer and Supplier are included for names and terms,
            // and Journal for dates and references.
            var lines = await _context.JournalLines.AsNoTracking()
                .Include(l => l.Journal)
                .Include(l => l.Customer)
                .Include(l => l.Supplier)
                .Where(l => controlIds.Contains(l.AccountId) && l.Journal != null &&
                            l.Journal.IsPosted && l.Journal.JournalDate < cutoff)
                .ToListAsync();

            // Allocations are looked up once for all lines, rather than per line.
            var allocatedByLine = await AllocatedByLineAsync(lines.Select(l => l.JournalLineId).ToList());

            // Each open item is one document with the amount still owed after allocations and
            // party credits, rounded to cents.
            var openItems = new List<OpenItem>();
            // Lines are grouped by sub-ledger party; a party's credits clear its own documents.
            foreach (var g in lines.GroupBy(l => debitIsDocument ? l.CustomerAccountId : l.SupplierAccountId))
            {
                // Within one party, documents are listed with their unallocated amounts, while
                // credits are pooled into a single sum.
                var docs = new List<(JournalLine line, decimal gross)>();
                decimal credits = 0m;
                foreach (var l in g)
                {
                    // rawNet is positive for a document on the ledger's normal side, debit for
                    // receivables and credit for payables, and negative for receipts or credit
                    // notes.
                    var rawNet = debitIsDocument ? l.Debit - l.Credit : l.Credit - l.Debit;
                    // The allocated amount is taken off the absolute value. For example, a 1,000
                    // invoice with 600 allocated leaves 400 open.
                    var remaining = Math.Abs(rawNet) - allocatedByLine.GetValueOrDefault(l.JournalLineId);
                    // The half-cent tolerance treats rounding residue as settled.
                    if (remaining <= 0.005m) continue;      // fully allocated — nothing outstanding
                    if (rawNet > 0)                        // genuine document (invoice / bill)
                        docs.Add((l, remaining));
                    else                                   // credit — receipt or credit note
                        credits += remaining;
                }
                // Unallocated credits clear documents, oldest first.
                foreach (var (l, gross) in docs.OrderBy(d => d.line.Journal!.JournalDate))
                {
                    // Credits are applied oldest first. For example, documents of 1,000 and then
                    // 500 with 1,200 of credits leave the first cleared and 300 of the second
                    // open.
                    var remaining = gross;
                    // Once credits run out, the rest of the documents keep their full unallocated
                    // amounts.
                    if (credits > 0)
                    {
                        var clear = Math.Min(remaining, credits);
                        remaining -= clear;
                        credits -= clear;
                    }
                    // Remainders of half a cent or less are dropped, so no zero item reaches the
                    // schedule.
                    if (remaining <= 0.005m) continue;       // fully settled — never feed a zero into the schedule

                    // Lines with no linked party group together under a null key. They are shown
                    // as unassigned, and their credits offset each other's documents.
                    var name = debitIsDocument
                        ? (l.Customer?.CustomerName ?? "Unassigned customer")
                        : (l.Supplier?.SupplierName ?? "Unassigned supplier");
                    // Terms fall back to 30 days when the party is missing or has no terms.
                    var terms = debitIsDocument ? (l.Customer?.Terms ?? 30) : (l.Supplier?.Terms ?? 30);
                    // The reference falls back to the line narration when the journal has a blank
                    // reference.
                    openItems.Add(new OpenItem(g.Key, name, terms, l.Journal!.JournalDate.Date,
                        string.IsNullOrWhiteSpace(l.Journal.Reference) ? l.Narration : l.Journal.Reference,
                        Math.Round(remaining, 2)));
                }
            }
            // Items come out grouped by party, oldest document first within each party.
            return openItems;
        }

        /// <summary>
        /// Terms are in days from the document date. Remaining is the rounded amount still
        /// outstanding.
        /// </summary>
        private sealed record OpenItem(Guid? PartyId, string PartyName, int Terms, DateTime Date, string Reference, decimal Remaining);

        /// <summary>
        /// Total already allocated against each journal line, as allocation source or target.
        /// </summary>
        private async Task<Dictionary<Guid, decimal>> AllocatedByLineAsync(List<Guid> lineIds)
        {
            // Line IDs with no allocation are absent from the map, and callers read them as zero.
            var allocated = new Dictionary<Guid, decimal>();
            // An empty input returns at once, with no database queries.
            if (lineIds.Count == 0) return allocated;
            var idSet = lineIds.ToHashSet();
            // Lines are queried in batches of 1000 IDs, so each Contains list in the SQL filter
            // stays at that size or less.
            foreach (var ids in lineIds.Chunk(1000))
            {
                var batch = ids.ToList();
                // An allocation whose source line is in one batch and target line in another is
                // returned by both queries.
                var rows = await _context.SubLedgerAllocations.AsNoTracking()
                    .Where(a => batch.Contains(a.SourceLineId) || batch.Contains(a.TargetLineId))
                    .Select(a => new { a.AllocationId, a.SourceLineId, a.TargetLineId, a.Amount, a.RealizedFxGainLoss })
                    .ToListAsync();
                // The batch check ensures each side is added only in the batch holding that ID, so
                // an allocation returned twice is not counted twice. When both sides are among the
                // lines, each side gets its own total.
                foreach (var a in rows)
                {
                    // The source side also counts the realised FX gain/loss of the allocation.
                    if (idSet.Contains(a.SourceLineId) && batch.Contains(a.SourceLineId))
                        allocated[a.SourceLineId] = allocated.GetValueOrDefault(a.SourceLineId) + a.Amount + a.RealizedFxGainLoss;
                    // The target side counts the plain allocated amount, without the FX
                    // adjustment.
                    if (idSet.Contains(a.TargetLineId) && batch.Contains(a.TargetLineId))
                        allocated[a.TargetLineId] = allocated.GetValueOrDefault(a.TargetLineId) + a.Amount;
                }
            }
            return allocated;
        }

        /// <summary>
        /// Receivables use the rate from the collection-rate scenario setting, for example 0.9 for
        /// 90%.
        /// </summary>
        private async Task AddOpenReceivablesAsync(Rolling13WeekCashFlowForecastDto result, List<ForecastWeekDto> weeks,
            Func<DateTime, ForecastWeekDto?> weekFor, DateTime asOf, decimal rate)
        {
            // Receivables come from control account 1230, with debits as documents.
            var open = await OpenItemsAsync(new[] { "1230" }, debitIsDocument: true, asOf: asOf);
            // Running total of receivables left out as doubtful, reported in a warning and on the
            // result.
            decimal doubtful = 0;
            foreach (var it in open)
            {
                // The due date is the document date plus the party's terms. A 30-day invoice dated
                // on the 1st is due on the 31st.
                var due = it.Date.AddDays(it.Terms);
                var daysOverdue = (asOf - due).Days;
                // The collection rate applies to every scheduled receipt. Doubtful items are
                // excluded at their full amount before this value is used.
                var erode = Math.Round(it.Remaining * rate, 2);
                // Items more than 60 days past due are counted as doubtful and never forecast.
                if (daysOverdue > OverdueDoubtfulDays)
                {
                    doubtful += it.Remaining;   // too far overdue -> doubtful, not forecast
                    continue;
                }
                if (due <= asOf)
                {
                    // Due already — expected to come in over the first two weeks.
                    var w1Amt = Math.Round(erode / 2, 2);
                    // The overdue amount is split: half is dated the day after asOf in week 1 and
                    // the rest on the Wednesday of week 2. Subtracting the rounded half keeps the
                    // total intact: 1,000.01 becomes 500.00 and 500.01.
                    AddCollection(weeks[0], it, asOf.AddDays(1), w1Amt, $"Overdue {Math.Max(0, daysOverdue)} days — expected via collections follow-up");
                    AddCollection(weeks[1], it, weeks[1].StartDate.AddDays(2), erode - w1Amt,
                        $"Overdue {Math.Max(0, daysOverdue)} days — expected via collections follow-up");
                    continue;
                }
                // Items not yet due go in the week holding their due date. Those due after week 13
                // are dropped.
                var w = weekFor(due);
                // The note shows the open amount and the rate, so the scheduled figure can be
                // traced.
                if (w != null) AddCollection(w, it, due, erode, $"Terms {it.Terms} days | Open R {it.Remaining:N2} x {rate:P0}");
            }
            // Stored even when zero, so the result always carries the excluded total.
            result.DoubtfulReceivablesExcluded = Math.Round(doubtful, 2);
            if (doubtful > 0)
                result.DataWarnings.Add($"R {doubtful:N2} of receivables more than {OverdueDoubtfulDays} days overdue is excluded from projected collections (treated as doubtful).");
        }

        private static void AddCollection(ForecastWeekDto w, OpenItem it, DateTime date, decimal amount, string note)
        {
            // Zero or negative amounts are ignored. For example, a 0.01 item split in two adds
            // only the non-zero half.
            if (amount <= 0) return;
            w.CustomerCollections += amount;
            w.ItemizedInflows.Add(Item("Customer Collection", it.PartyName, it.Reference, date, amount, note));
        }

        /// <summary>
        /// Bills are scheduled at their full remaining amount with no haircut, shifted later by the
        /// scenario supplier delay.
        /// </summary>
        private async Task AddOpenPayablesAsync(Rolling13WeekCashFlowForecastDto result, List<ForecastWeekDto> weeks,
            Func<DateTime, ForecastWeekDto?> weekFor, DateTime asOf, int delayWeeks)
        {
            // Payables come from control accounts 2100 and 2500, with credits as documents.
            var open = await OpenItemsAsync(new[] { "2100", "2500" }, debitIsDocument: false, asOf: asOf);
            // Total of bills more than 60 days past due. It only drives a warning, and these bills
            // are still scheduled.
            decimal overdue = 0;
            foreach (var it in open)
            {
                // The payment date is the terms plus the delay. A 30-day bill with a 2-week delay
                // is paid 44 days after its date.
                var due = it.Date.AddDays(it.Terms + delayWeeks * 7);
                // Overdue age is measured from the terms date without the delay, so the delay
                // setting does not change which bills are flagged.
                if ((asOf - it.Date.AddDays(it.Terms)).Days > OverdueDoubtfulDays) overdue += it.Remaining;
                ForecastWeekDto? w;
                string note;
                if (due <= asOf)
                {
                    // Bills already due go to week index delayWeeks, clamped to 0..12. A delay of
                    // 0 uses week 1, a delay of 20 uses week 13, and a negative delay uses week 1.
                    w = weeks[Math.Min(12, Math.Max(0, delayWeeks))];   // overdue -> first usable week
                    note = $"Overdue — scheduled for week {w.WeekNumber}";
                    // Overdue bills are dated on the Thursday of the chosen week, replacing their
                    // past due date.
                    due = w.StartDate.AddDays(3);
                }
                else
                {
                    // Future bills go in the week holding their delayed due date. Dates after week
                    // 13 drop the bill.
                    w = weekFor(due);
                    note = $"Terms {it.Terms} days + {delayWeeks} wk delay";
                }
                if (w == null) continue;
                // Amounts add to the same week line that the run-rate top-up later compares
                // against.
                w.SupplierPayments += it.Remaining;
                w.ItemizedOutflows.Add(Item("Supplier Payment", it.PartyName, it.Reference, due, it.Remaining, note));
            }
            if (overdue > 0)
                result.DataWarnings.Add($"R {overdue:N2} of supplier invoices are more than {OverdueDoubtfulDays} days overdue and are scheduled for payment in the first weeks — check for supplier payments not allocated in the creditors ledger.");
        }

        /// <summary>
        /// Debt service of active financed assets. Assets with a financing schedule contribute each
        /// unpaid, non-skipped instalment due in the window on its due date, split into a capital
        /// portion and a finance cost (interest plus service fee). Assets without a schedule have
        /// their full monthly instalment shown as principal on their payment day.
        /// Returns the scheduled principal and finance totals.
        /// </summary>
        private async Task<(decimal principal, decimal finance)> AddDebtScheduleAsync(
            Rolling13WeekCashFlowForecastDto result, List<ForecastWeekDto> weeks,
            Func<DateTime, ForecastWeekDto?> weekFor, List<DateTime> months,
            DateTime start, DateTime end, DateTime asOf)
        {
            // Only active assets with a finance period or a monthly repayment are loaded, together
            // with their stored schedules.
            var assets = await _context.FixedAssets.AsNoTracking()
                .Include(a => a.FinancingSchedules)
                .Where(a => a.Status == AssetStatus.Active && (a.FinancePeriodMonths > 0 || a.MonthlyRepaymentAmount > 0))
                .ToListAsync();

            // Running totals of scheduled capital and finance cost. They are returned so the
            // caller can take them off the trailing debt and finance run-rates.
            decimal scheduledPrincipal = 0, scheduledFinance = 0;
            // Set when any asset falls back to the full-instalment path, which adds one warning.
            bool anyUnscheduled = false;
            foreach (var a in assets)
            {
                var label = $"{a.AssetName} ({a.AssetNumber})";

                // An asset with any stored schedule uses only that schedule, even when no row
                // falls in the window. Its MonthlyRepaymentAmount is then ignored.
                if (a.FinancingSchedules.Any())
                {
                    // Instalments count only if unpaid, not skipped, inside the window, and due on
                    // or after the opening date.
                    foreach (var sched in a.FinancingSchedules.Where(s => !s.IsSkipPayment && !s.IsPaid
                        && s.DueDate.Date >= start && s.DueDate.Date <= end && s.DueDate.Date >= asOf))
                    {
                        var w = weekFor(sched.DueDate);
                        if (w == null) continue;
                        // Finance cost is interest plus the service fee.
                        var finance = R(sched.InterestPortion + sched.ServiceFee);
                        // Principal is the instalment less finance cost. When TotalPayment is
                        // zero, the stored principal portion is used instead.
                        var principal = R(sched.TotalPayment > 0 ? sched.TotalPayment - finance : sched.PrincipalPortion);
                        // If interest and fees exceed the instalment, the excess is taken off the
                        // finance cost so the instalment still ties out.
                        if (principal < 0) { finance += principal; principal = 0; }
                        // Principal and finance are added to separate week lines, and their sum to
                        // DebtServiceOutflows.
                        w.DebtPrincipalOutflows += principal;
                        w.FinanceCostOutflows += finance;
                        // Example: an instalment of 1,000 with 900 interest and 200 fee gives
                        // finance 1,100 and principal -100. This becomes finance 1,000 and
                        // principal 0, so 1,000 in total.
                        w.DebtServiceOutflows += principal + finance;
                        scheduledPrincipal += principal;
                        scheduledFinance += finance;
                        if (principal > 0)
                            w.ItemizedOutflows.Add(Item("Debt Principal", label, $"LOAN-PMT-{sched.DueDate:yyyyMMdd}", sched.DueDate, principal,
                                $"Instalment #{sched.PaymentNumber} capital portion"));
                        if (finance > 0)
                            w.ItemizedOutflows.Add(Item("Finance Costs", label, $"LOAN-INT-{sched.DueDate:yyyyMMdd}", sched.DueDate, finance,
                                $"Instalment #{sched.PaymentNumber} interest R {sched.InterestPortion:N2} + fee R {sched.ServiceFee:N2}"));
                    }
                    continue;
                }

                // An asset without a schedule and without a positive repayment adds nothing.
                if (a.MonthlyRepaymentAmount <= 0) continue;

                // No stored schedule: the full instalment is taken as principal on the asset's payment day.
                var payDay = a.DefaultPaymentDay ?? 1;
                // One full instalment per month, taken as principal only. This amount also counts
                // toward the principal total that is subtracted from the trailing average.
                foreach (var month in months)
                {
                    // The payment day is clamped to the month's length, so day 31 falls on the
                    // 28th or 29th in February. Unlike payroll, it is not moved off weekends.
                    var payDate = new DateTime(month.Year, month.Month, Math.Min(payDay, DateTime.DaysInMonth(month.Year, month.Month)));
                    var w = weekFor(payDate);
                    // Dates before the opening date or outside the window are skipped.
                    if (w == null || payDate < asOf) continue;
                    w.DebtPrincipalOutflows += a.MonthlyRepaymentAmount;
                    w.DebtServiceOutflows += a.MonthlyRepaymentAmount;
                    scheduledPrincipal += a.MonthlyRepaymentAmount;
                    anyUnscheduled = true;
                    w.ItemizedOutflows.Add(Item("Debt Principal", label, $"LOAN-PMT-{payDate:yyyyMMdd}", payDate,
                        a.MonthlyRepaymentAmount, "Full instalment — no amortisation schedule to split interest"));
                }
            }
            // One warning covers all unscheduled assets.
            if (anyUnscheduled)
                result.DataWarnings.Add("Some financed assets have no amortisation schedule; their full instalment is shown as principal.");
            // The totals cover only what landed in the window on or after the opening date.
            return (scheduledPrincipal, scheduledFinance);
        }

        /// <summary>
        /// Live VAT payable: output VAT (2150) less input VAT (2151) on posted journals, never below zero.
        /// </summary>
        private async Task<decimal> CurrentVatLiabilityAsync()
        {
            // StartsWith includes sub-accounts under 2150. All posted journals are summed, with no
            // date limit.
            var sold = await _context.JournalLines.AsNoTracking()
                .Where(l => l.Account != null && l.Account.AccountNumber.StartsWith("2150") && l.Journal != null && l.Journal.IsPosted)
                .SumAsync(l => (decimal?)(l.Credit - l.Debit));
            // Input VAT is summed as debit less credit, so a recoverable balance is positive.
            var bought = await _context.JournalLines.AsNoTracking()
                .Where(l => l.Account != null && l.Account.AccountNumber.StartsWith("2151") && l.Journal != null && l.Journal.IsPosted)
                .SumAsync(l => (decimal?)(l.Debit - l.Credit));
            // A null sum (no rows) counts as zero. A net refund position is floored at zero, so no
            // VAT inflow is forecast.
            return Math.Round(Math.Max(0, (sold ?? 0) - (bought ?? 0)), 2);
        }

        /// <summary>
        /// Returns the first day of each calendar month from the start month up to the month
        /// holding the end date.
        /// </summary>
        private static List<DateTime> MonthsInWindow(DateTime start, DateTime end)
        {
            var months = new List<DateTime>();
            // The loop stops after the month containing the end date. A window touching four
            // calendar months yields four entries.
            for (var d = new DateTime(start.Year, start.Month, 1); d <= end; d = d.AddMonths(1)) months.Add(d);
            return months;
        }

        /// <summary>Moves a weekend date back to the preceding Friday.</summary>
        private static DateTime WeekdayOnOrBefore(DateTime d) => d.DayOfWeek switch
        {
            DayOfWeek.Sunday => d.AddDays(-2),
            DayOfWeek.Saturday => d.AddDays(-1),
            _ => d
        };

        /// <summary>
        /// Rounds to cents using Math.Round's default midpoint-to-even rule, so 0.125 becomes 0.12.
        /// </summary>
        private static decimal R(decimal v) => Math.Round(v, 2);

        /// <summary>
        /// Builds an itemised line with the amount rounded to cents. The weekly totals add
        /// unrounded amounts until R is applied in the roll-forward.
        /// </summary>
        private static ForecastItemDetailDto Item(string category, string entity, string reference, DateTime due, decimal amount, string notes) =>
            new() { Category = category, EntityName = entity, Reference = reference, DueDate = due, Amount = Math.Round(amount, 2), Notes = notes };

        /// <summary>
        /// Past-due age in days beyond which receivables are excluded as doubtful and payables
        /// trigger a warning.
        /// </summary>
        private const int OverdueDoubtfulDays = 60;

        private const int TrailingDays = 91;

        /// <summary>
        /// EMP201 (PAYE + UIF + SDL combined) as a share of payroll: the estimate when there is no
        /// SARS payment history, and the cap on EMP201 when there is.
        /// </summary>
        private const decimal Emp201ShareOfPayroll = 0.28m;

        #endregion
    }
}
