/*
 * Builds a display-ready report for one named report key. It first resolves the current reporting
 * window. A switch on the upper-cased key then calls one ledger, sub-ledger, analytics, tax or
 * inventory service and maps the result into a GeneratedReportPayload. The payload holds a title,
 * subtitle, category, KPI tiles, column headers, a right-alignment flag per column, string rows
 * and usually a totals row. Amounts and percentages go through FmtCurr and FmtPct, so the payload
 * carries only display strings. Analytics results arrive typed as object and are serialized to
 * JSON and read back by property name, while ledger results are read as typed rows.
 */
using System.Data;
using Talnomex.Backend.Services.Accounting;
using System.Text;
using MimeKit;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Reporting;

public partial class ScheduledReportService
{
    /// <summary>
    /// Returns null only for keys the switch does not list. The key is matched regardless of case
    /// but copied into ReportKey as the caller passed it. A null key throws at the switch, after
    /// the reporting window has already been resolved. In every case the Columns list, the
    /// RightAlignColumns list, each built row and the summary row have the same number of cells.
    /// Adding or removing a column therefore needs matching edits in all four places.
    /// </summary>
    public async Task<GeneratedReportPayload?> GenerateReportPayloadAsync(string reportKey)
    {
        // The window is resolved once per call, before the key is examined, so even an unknown key
        // pays for this lookup. Its Period and FinYear may be null. Its third element is a
        // sequence of periods whose ids feed the reports that take a set of periods.
        var ctx = await ResolveDueReportingWindowAsync();
        // Keeps the order of that sequence and is passed whole to the trial balance, balance
        // sheet, VAT201 and project reports. It is empty when the sequence is empty.
        var periodIds = ctx.Item3.Select(p => p.FinancialPeriodId).ToArray();
        // The single period for period-scoped reports falls back in two steps: the window's
        // Period, else the last period in the sequence, else Guid.Empty. For example, with no
        // Period and periods [P1, P2, P3] the id is P3's. With no Period and no periods it is
        // Guid.Empty, and the income statement, cash flow and management cases then skip their
        // service call and report on empty data.
        var periodId = ctx.Period?.FinancialPeriodId ?? ctx.Item3.LastOrDefault()?.FinancialPeriodId ?? Guid.Empty;
        // With a period, the label is its name followed by its number in brackets: a period named
        // March with number 12 gives "March (P12)". Without one it is today's month and year,
        // formatted with the current culture's month names.
        var periodName = ctx.Period != null ? $"{ctx.Period.PeriodName} (P{ctx.Period.PeriodNumber})" : DateTime.Today.ToString("MMMM yyyy");
        // When no financial year was resolved, the year label is "FY" followed by the current
        // calendar year, e.g. "FY 2024" in that calendar year.
        var yearName = ctx.FinYear?.YearName ?? $"FY {DateTime.Today.Year}";

        // Upper-casing with the invariant culture makes the match independent of both the server's
        // culture and the caller's casing.
        switch (reportKey.ToUpperInvariant())
        {
            // Lists every account the trial balance service returns, one display row each, in the
            // service's order, with opening, debit, credit and YTD columns.
            case "TRIAL_BALANCE":
                {
                    // The whole period set is passed with the flag set to true. The returned rows
                    // are used as they are, with no filtering or sorting here.
                    var rows = await _glReporting.GetTrialBalanceAsync(periodIds, true);

                    // Totals are taken over the returned rows. With no rows all three are zero,
                    // the Net Difference tile shows positive and the summary counts 0 accounts.
                    var totalDebit = rows.Sum(r => r.Debit);
                    var totalCredit = rows.Sum(r => r.Credit);
                    // The net difference is the sum of YTD balances, not debits minus credits. An
                    // absolute value under 0.05 makes the tile positive: 0.03 or -0.04 is
                    // positive, while 0.05 or 2.10 is negative.
                    var totalDifference = rows.Sum(r => r.YtdBalance);

                    // The summary row reuses the three totals and adds a separately summed
                    // opening-balance column. Its second cell counts the rows.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "General Ledger Trial Balance",
                        Subtitle = $"{yearName} — Up to {periodName}",
                        Category = "Financial Statements",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Active Accounts", Value = rows.Count.ToString("N0"), Tone = "info" },
                            new ReportKpiItem { Label = "Period Debits", Value = FmtCurr(totalDebit), Tone = "neutral" },
                            new ReportKpiItem { Label = "Period Credits", Value = FmtCurr(totalCredit), Tone = "neutral" },
                            new ReportKpiItem { Label = "Net Difference", Value = FmtCurr(totalDifference), Tone = Math.Abs(totalDifference) < 0.05m ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Acc No", "Account Name", "Category", "Opening", "Debit", "Credit", "YTD Balance" },
                        RightAlignColumns = new List<bool> { false, false, false, true, true, true, true },
                        Rows = rows.Select(r => new[]
                        {
                            r.AccountNumber,
                            r.AccountName,
                            r.CategoryName,
                            FmtCurr(r.OpeningBalance),
                            FmtCurr(r.Debit),
                            FmtCurr(r.Credit),
                            FmtCurr(r.YtdBalance)
                        }).ToList(),
                        SummaryRow = new[] { "TOTAL", $"{rows.Count} Accounts", "", FmtCurr(rows.Sum(r => r.OpeningBalance)), FmtCurr(totalDebit), FmtCurr(totalCredit), FmtCurr(totalDifference) },
                        IsLandscape = true
                    };
                }

            // Works on the single period id only. When that id is Guid.Empty the statement is
            // built from an empty list, every KPI is zero and net profit shows as positive.
            case "INCOME_STATEMENT":
                {
                    var accounts = periodId != Guid.Empty
                        ? await _glReporting.GetProfitLossAsync(periodId)
                        : new List<PnLRow>();

                    // Categories are matched by exact, case-sensitive name. Revenue is taken from
                    // the category totals without a sign change.
                    var revenue = accounts.Where(a => a.CategoryName == "Revenue").Sum(a => a.CategoryTotalCurrent);
                    // The statement rows carry credit minus debit, so costs are negated to count as positive.
                    var costOfSales = -accounts.Where(a => a.CategoryName == "Cost of Sales").Sum(a => a.CategoryTotalCurrent);
                    // Every category other than Revenue and Cost of Sales counts as an operating
                    // expense, so any further category name the service returns lands here.
                    // Example: category totals Revenue 1000, Cost of Sales -400 and Admin -300
                    // give revenue 1000, costOfSales 400 and expenses 300.
                    var expenses = -accounts.Where(a => a.CategoryName != "Revenue" && a.CategoryName != "Cost of Sales").Sum(a => a.CategoryTotalCurrent);
                    // Continuing the example, net profit is 1000 - 400 - 300 = 300, which gives
                    // the tile a positive tone. Exactly zero also counts as positive, and any loss
                    // is negative.
                    var netProfit = revenue - costOfSales - expenses;
                    // This sums CategoryTotalPrevious across every row. It feeds the prior-period column
                    // and the variance in the summary row.
                    var priorNetProfit = accounts.Sum(a => a.CategoryTotalPrevious);

                    // Builds one row per account, under its category name, in the order the
                    // service returns categories and accounts. Category totals get no row of their
                    // own; they appear only in the KPIs and the summary.
                    var rows = new List<string[]>();
                    foreach (var category in accounts)
                    {
                        foreach (var acc in category.Accounts)
                        {
                            // Variance is current minus previous for each account. For example,
                            // 250 now against 200 before gives 50, and a fall gives a negative
                            // figure.
                            var variance = acc.CurrentAmount - acc.PreviousAmount;
                            rows.Add(new[]
                            {
                                category.CategoryName,
                                acc.AccountNumber,
                                acc.AccountName,
                                FmtCurr(acc.CurrentAmount),
                                FmtCurr(acc.PreviousAmount),
                                FmtCurr(variance)
                            });
                        }
                    }

                    // The summary row's last cell is net profit minus the prior figure summed
                    // above. With net profit 300 and a prior figure of 250 it shows 50.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Income Statement (Profit & Loss)",
                        Subtitle = $"Period: {periodName} ({yearName})",
                        Category = "Financial Statements",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Period Revenue", Value = FmtCurr(revenue), Tone = "info" },
                            new ReportKpiItem { Label = "Cost of Sales", Value = FmtCurr(costOfSales), Tone = "neutral" },
                            new ReportKpiItem { Label = "Operating Expenses", Value = FmtCurr(expenses), Tone = "neutral" },
                            new ReportKpiItem { Label = "Net Profit / (Loss)", Value = FmtCurr(netProfit), Tone = netProfit >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Category", "Acc No", "Account Name", "Current Period", "Previous Period", "Variance" },
                        RightAlignColumns = new List<bool> { false, false, false, true, true, true },
                        Rows = rows,
                        SummaryRow = new[] { "NET PROFIT / (LOSS)", "", "", FmtCurr(netProfit), FmtCurr(priorNetProfit), FmtCurr(netProfit - priorNetProfit) }
                    };
                }

            // Uses the whole period set. The KPIs are grouped by category id, while each row shows
            // the category's display name.
            case "BALANCE_SHEET":
                {
                    // Each returned row carries an AccountCategory id for the totals and a
                    // CategoryName for display. Every row is listed, whatever its category.
                    var trial = await _glReporting.GetBalanceSheetAsync(periodIds);
                    // Balances are debit minus credit, so equity and liabilities are negated to show as positive.
                    var assets = trial.Where(t => t.CategoryId is AccountCategory.NonCurrentAsset or AccountCategory.CurrentAsset).Sum(t => t.YtdBalance);
                    // Example: an equity row with YTD balance -5000 gives equity 5000. The equity
                    // tile is positive at zero or above and negative below.
                    var equity = -trial.Where(t => t.CategoryId == AccountCategory.Equity).Sum(t => t.YtdBalance);
                    // Liabilities combine the non-current and current ids. Rows in any other
                    // category count towards no KPI but still appear in the table and in the
                    // summary sums.
                    var liabilities = -trial.Where(t => t.CategoryId is AccountCategory.NonCurrentLiability or AccountCategory.CurrentLiability).Sum(t => t.YtdBalance);

                    // The Equity + Liabilities tile adds the two negated totals. The summary row
                    // sums each signed balance column over every row without negation, so debit
                    // and credit balances offset each other in it.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Balance Sheet (Statement of Financial Position)",
                        Subtitle = $"As at {periodName} ({yearName})",
                        Category = "Financial Statements",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Total Assets", Value = FmtCurr(assets), Tone = "info" },
                            new ReportKpiItem { Label = "Total Equity", Value = FmtCurr(equity), Tone = equity >= 0 ? "positive" : "negative" },
                            new ReportKpiItem { Label = "Total Liabilities", Value = FmtCurr(liabilities), Tone = "neutral" },
                            new ReportKpiItem { Label = "Equity + Liabilities", Value = FmtCurr(equity + liabilities), Tone = "info" }
                        },
                        Columns = new List<string> { "Category", "Acc No", "Account Name", "Opening Balance", "YTD Closing Balance", "Prior Year" },
                        RightAlignColumns = new List<bool> { false, false, false, true, true, true },
                        Rows = trial.Select(t => new[]
                        {
                            t.CategoryName,
                            t.AccountNumber,
                            t.AccountName,
                            FmtCurr(t.OpeningBalance),
                            FmtCurr(t.YtdBalance),
                            FmtCurr(t.PriorYearBalance)
                        }).ToList(),
                        SummaryRow = new[] { "NET BALANCE CHECK", "", "", FmtCurr(trial.Sum(t => t.OpeningBalance)), FmtCurr(trial.Sum(t => t.YtdBalance)), FmtCurr(trial.Sum(t => t.PriorYearBalance)) }
                    };
                }

            // When the period id is Guid.Empty, a newly constructed CashFlowStatement is used
            // instead. Its default sections, amounts and period name then fill the rows, KPIs and
            // subtitle.
            case "CASH_FLOW_STATEMENT":
                {
                    var meta = periodId != Guid.Empty
                        ? await _glReporting.GetCashFlowStatementAsync(periodId)
                        : new CashFlowStatement();

                    // Each section adds its lines followed by one total row, all carrying the
                    // section name in the first cell. A section with two lines therefore yields
                    // three rows.
                    var rows = new List<string[]>();
                    foreach (var section in meta.Sections)
                    {
                        foreach (var line in section.Lines)
                        {
                            rows.Add(new[]
                            {
                                section.SectionName,
                                line.Description,
                                FmtCurr(line.Amount)
                            });
                        }
                        // The total row is added even when a section has no lines, so an empty
                        // section still shows its total.
                        rows.Add(new[]
                        {
                            section.SectionName,
                            $"Total: {section.SectionName}",
                            FmtCurr(section.SectionTotal)
                        });
                    }

                    // Unlike the other period reports, the subtitle uses the statement's own
                    // PeriodName rather than the label worked out at the top. The summary row
                    // repeats closing cash, while opening cash and net movement appear only as
                    // KPIs. Net movement and closing cash are positive at zero or above.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Statement of Cash Flows",
                        Subtitle = $"Period: {meta.PeriodName}",
                        Category = "Financial Statements",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Opening Cash", Value = FmtCurr(meta.CashAtBeginningOfPeriod), Tone = "neutral" },
                            new ReportKpiItem { Label = "Net Cash Movement", Value = FmtCurr(meta.NetIncreaseDecreaseInCash), Tone = meta.NetIncreaseDecreaseInCash >= 0 ? "positive" : "negative" },
                            new ReportKpiItem { Label = "Closing Cash Pool", Value = FmtCurr(meta.CashAtEndOfPeriod), Tone = meta.CashAtEndOfPeriod >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Activity Section", "Line Item Description", "Amount (ZAR)" },
                        RightAlignColumns = new List<bool> { false, false, true },
                        Rows = rows,
                        SummaryRow = new[] { "CLOSING CASH", "Cash & Cash Equivalents at End of Period", FmtCurr(meta.CashAtEndOfPeriod) }
                    };
                }

            // Works on the single period id and uses an empty list when that id is Guid.Empty. The
            // report has no summary row.
            case "MANAGEMENT_REPORT":
                {
                    var rows = periodId != Guid.Empty
                        ? await _glReporting.GetManagementReportAsync(periodId)
                        : new List<ManagementReportRow>();

                    var rowStrs = new List<string[]>();
                    foreach (var cat in rows)
                    {
                        // Accounts whose four amounts (current and YTD, actual and budget) are all
                        // zero are left out of the table. The category totals used for the KPIs
                        // still include whatever the service put in them. Variances are taken from
                        // the service rather than computed here.
                        foreach (var acc in cat.Accounts.Where(a => a.ActualCurrent != 0 || a.BudgetCurrent != 0 || a.ActualYtd != 0 || a.BudgetYtd != 0))
                        {
                            rowStrs.Add(new[]
                            {
                                cat.CategoryName,
                                $"{acc.AccountNumber} - {acc.AccountName}",
                                FmtCurr(acc.ActualCurrent),
                                FmtCurr(acc.BudgetCurrent),
                                FmtCurr(acc.VarianceCurrent),
                                FmtCurr(acc.ActualYtd),
                                FmtCurr(acc.BudgetYtd),
                                FmtCurr(acc.VarianceYtd)
                            });
                        }
                    }

                    // YTD totals are summed over the category totals, and the current-period KPIs
                    // are summed inline the same way. These figures appear only as KPI tiles.
                    var ytdA = rows.Sum(r => r.TotalActualYtd);
                    var ytdB = rows.Sum(r => r.TotalBudgetYtd);

                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Management Report (Actual vs. Budget)",
                        Subtitle = $"Period: {periodName} ({yearName})",
                        Category = "Financial Statements",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Current Period Actual", Value = FmtCurr(rows.Sum(r => r.TotalActualCurrent)), Tone = "info" },
                            new ReportKpiItem { Label = "Current Period Budget", Value = FmtCurr(rows.Sum(r => r.TotalBudgetCurrent)), Tone = "neutral" },
                            new ReportKpiItem { Label = "YTD Actual", Value = FmtCurr(ytdA), Tone = "info" },
                            new ReportKpiItem { Label = "YTD Budget", Value = FmtCurr(ytdB), Tone = "neutral" }
                        },
                        Columns = new List<string> { "Category", "Account", "Actual (Curr)", "Budget (Curr)", "Var (Curr)", "Actual (YTD)", "Budget (YTD)", "Var (YTD)" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, true, true, true },
                        Rows = rowStrs,
                        IsLandscape = true
                    };
                }

            // Called with two nulls and two false flags, so what it covers is decided inside the
            // customer reporting service, not by the resolved window. The subtitle pairs the
            // service's period name with today's date.
            case "CUSTOMER_AGE_ANALYSIS":
                {
                    var ageReport = await _customerReporting.GetAgeAnalysisAsync(null, null, false, false);
                    var current = ageReport.Rows.Sum(r => r.Current);
                    var days30 = ageReport.Rows.Sum(r => r.Days30);
                    var days60 = ageReport.Rows.Sum(r => r.Days60);
                    var days90 = ageReport.Rows.Sum(r => r.Days90);
                    var days120 = ageReport.Rows.Sum(r => r.Days120Plus);
                    // The grand total sums each row's own Total field rather than adding the five
                    // bucket sums.
                    var total = ageReport.Rows.Sum(r => r.Total);

                    // The KPI tiles pair the buckets: current plus 30 days, then 60 plus 90 days.
                    // The 120+ tile turns negative as soon as that bucket is above zero. Rows are
                    // sorted by total due, largest first, and the columns run from the oldest
                    // bucket to current.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Customer Age Analysis",
                        Subtitle = $"{ageReport.PeriodName} — As at {DateTime.Today:dd MMM yyyy}",
                        Category = "Receivables & Payables",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Total Debtors (1230)", Value = FmtCurr(total), Tone = "info" },
                            new ReportKpiItem { Label = "Current + 30 Days", Value = FmtCurr(current + days30), Tone = "positive" },
                            new ReportKpiItem { Label = "60 + 90 Days", Value = FmtCurr(days60 + days90), Tone = "neutral" },
                            new ReportKpiItem { Label = "120+ Days Overdue", Value = FmtCurr(days120), Tone = days120 > 0 ? "negative" : "positive" }
                        },
                        Columns = new List<string> { "Customer Name", "Group", "120+ Days", "90 Days", "60 Days", "30 Days", "Current", "Total Due" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, true, true, true },
                        Rows = ageReport.Rows.OrderByDescending(r => r.Total).Select(r => new[]
                        {
                            r.AccountName,
                            r.GroupName,
                            FmtCurr(r.Days120Plus),
                            FmtCurr(r.Days90),
                            FmtCurr(r.Days60),
                            FmtCurr(r.Days30),
                            FmtCurr(r.Current),
                            FmtCurr(r.Total)
                        }).ToList(),
                        SummaryRow = new[] { "GRAND TOTAL", $"{ageReport.Rows.Count} Customers", FmtCurr(days120), FmtCurr(days90), FmtCurr(days60), FmtCurr(days30), FmtCurr(current), FmtCurr(total) },
                        IsLandscape = true
                    };
                }

            // Follows the customer case against the supplier service. It differs only in its
            // labels and in the Current + 30 Days tile being neutral rather than positive.
            case "SUPPLIER_AGE_ANALYSIS":
                {
                    var ageReport = await _supplierReporting.GetAgeAnalysisAsync(null, null, false, false);
                    var current = ageReport.Rows.Sum(r => r.Current);
                    var days30 = ageReport.Rows.Sum(r => r.Days30);
                    var days60 = ageReport.Rows.Sum(r => r.Days60);
                    var days90 = ageReport.Rows.Sum(r => r.Days90);
                    var days120 = ageReport.Rows.Sum(r => r.Days120Plus);
                    var total = ageReport.Rows.Sum(r => r.Total);

                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Supplier Age Analysis",
                        Subtitle = $"{ageReport.PeriodName} — As at {DateTime.Today:dd MMM yyyy}",
                        Category = "Receivables & Payables",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Total Creditors (2100)", Value = FmtCurr(total), Tone = "info" },
                            new ReportKpiItem { Label = "Current + 30 Days", Value = FmtCurr(current + days30), Tone = "neutral" },
                            new ReportKpiItem { Label = "60 + 90 Days", Value = FmtCurr(days60 + days90), Tone = "neutral" },
                            new ReportKpiItem { Label = "120+ Days Overdue", Value = FmtCurr(days120), Tone = days120 > 0 ? "negative" : "positive" }
                        },
                        Columns = new List<string> { "Supplier Name", "Group", "120+ Days", "90 Days", "60 Days", "30 Days", "Current", "Total Payable" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, true, true, true },
                        Rows = ageReport.Rows.OrderByDescending(r => r.Total).Select(r => new[]
                        {
                            r.AccountName,
                            r.GroupName,
                            FmtCurr(r.Days120Plus),
                            FmtCurr(r.Days90),
                            FmtCurr(r.Days60),
                            FmtCurr(r.Days30),
                            FmtCurr(r.Current),
                            FmtCurr(r.Total)
                        }).ToList(),
                        SummaryRow = new[] { "GRAND TOTAL", $"{ageReport.Rows.Count} Suppliers", FmtCurr(days120), FmtCurr(days90), FmtCurr(days60), FmtCurr(days30), FmtCurr(current), FmtCurr(total) },
                        IsLandscape = true
                    };
                }

            // Both control reconciliations share this block, and the key's prefix picks the
            // ledger.
            case "DEBTORS_CONTROL_RECON":
            case "CREDITORS_CONTROL_RECON":
                {
                    // The prefix check ignores case, like the switch, so "debtors_control_recon"
                    // also counts as the debtor side. Any other key reaching here is treated as
                    // creditors.
                    var isDebtor = reportKey.StartsWith("DEBTORS", StringComparison.OrdinalIgnoreCase);
                    // The service receives the lower-case name "debtors" or "creditors" and null
                    // as its second argument.
                    var recn = await _glReporting.GetControlAccountReconciliationAsync(isDebtor ? "debtors" : "creditors", null);

                    // The variance tile is positive when the absolute difference is under 0.05:
                    // -0.02 is positive and 1.00 is negative. Detail rows are sorted by base
                    // balance, largest first, and the Active Accounts tile counts them. The
                    // summary row repeats the sub-ledger total and leaves the foreign column
                    // blank, since foreign balances in different currencies are not added up.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = isDebtor ? "Debtors Control Reconciliation (1230)" : "Creditors Control Reconciliation (2100)",
                        Subtitle = $"{recn.ControlAccountNumber} - {recn.ControlAccountName} (As at {DateTime.Today:dd MMM yyyy})",
                        Category = "Receivables & Payables",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "GL Control Balance", Value = FmtCurr(recn.GlBalance), Tone = "info" },
                            new ReportKpiItem { Label = "Sub-Ledger Total", Value = FmtCurr(recn.SubLedgerTotal), Tone = "info" },
                            new ReportKpiItem { Label = "Reconciliation Variance", Value = FmtCurr(recn.Difference), Tone = Math.Abs(recn.Difference) < 0.05m ? "positive" : "negative" },
                            new ReportKpiItem { Label = "Active Accounts", Value = recn.Details.Count.ToString("N0"), Tone = "neutral" }
                        },
                        Columns = new List<string> { isDebtor ? "Customer Name" : "Supplier Name", "Currency", "Foreign Balance", "Base Balance (ZAR)" },
                        RightAlignColumns = new List<bool> { false, false, true, true },
                        Rows = recn.Details.OrderByDescending(r => r.Balance).Select(r => new[]
                        {
                            r.Name,
                            r.CurrencyCode,
                            FmtCurr(r.ForeignBalance),
                            FmtCurr(r.Balance)
                        }).ToList(),
                        SummaryRow = new[] { "SUB-LEDGER TOTAL", "ZAR", "", FmtCurr(recn.SubLedgerTotal) }
                    };
                }

            // The result is typed as object, so it is serialized with default options and parsed
            // back to read it by property name. JsonElement lookups are case-sensitive and must
            // match the names the serializer writes.
            case "SUGGESTED_PAYMENTS":
                {
                    object ids = await _analytics.GetSuggestedPaymentsAsync();
                    var json = System.Text.Json.JsonSerializer.Serialize(ids);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);

                    var rows = new List<string[]>();
                    decimal total = 0;
                    // Any root other than a JSON array gives no rows and a zero total. The tiles
                    // then show 0 invoices, and a zero total shows as positive.
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            // Every field is optional. A missing or null SupplierName gives an
                            // empty string, and a missing Amount counts as zero. An Amount that is
                            // present but not a JSON number throws from GetDecimal.
                            var supplier = item.TryGetProperty("SupplierName", out var f1) ? f1.GetString() ?? "" : "";
                            // A missing or unparseable due date becomes today. TryGetDateTime
                            // accepts only string values in ISO 8601 form.
                            var dueDate = item.TryGetProperty("DueDate", out var f2) && f2.TryGetDateTime(out var d) ? d : DateTime.Today;
                            var amount = item.TryGetProperty("Amount", out var f3) ? f3.GetDecimal() : 0;
                            total += amount;

                            // Only dates strictly before today's midnight are OVERDUE. A due date
                            // of yesterday is overdue, while today, including a later time today,
                            // or the fallback date shows "Due Soon".
                            rows.Add(new[]
                            {
                                supplier,
                                dueDate.ToString("yyyy-MM-dd"),
                                dueDate < DateTime.Today ? "OVERDUE" : "Due Soon",
                                FmtCurr(amount)
                            });
                        }
                    }

                    // The total tile is negative whenever anything is to be paid, and positive
                    // only when the total is zero or below. The count tile counts rows, one per
                    // array item.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Suggested Supplier Payments (Next 7 Days)",
                        Subtitle = $"Generated on {DateTime.Today:dd MMM yyyy}",
                        Category = "Receivables & Payables",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Invoices Due / Overdue", Value = rows.Count.ToString("N0"), Tone = "info" },
                            new ReportKpiItem { Label = "Total Suggested Payment", Value = FmtCurr(total), Tone = total > 0 ? "negative" : "positive" }
                        },
                        Columns = new List<string> { "Supplier Name", "Due Date", "Status", "Outstanding Amount" },
                        RightAlignColumns = new List<bool> { false, false, false, true },
                        Rows = rows,
                        SummaryRow = new[] { "TOTAL SUGGESTED PAYMENTS", "", "", FmtCurr(total) }
                    };
                }

            // Makes two analytics calls in sequence and round-trips each result through JSON in
            // the same way as the suggested-payments report.
            case "CREDIT_EXPOSURE_BAD_DEBT":
                {
                    object cre = await _analytics.GetCreditExposureAsync();
                    object bdd = await _analytics.GetBadDebtProvisioningAsync();

                    var creJson = System.Text.Json.JsonSerializer.Serialize(cre);
                    var bddJson = System.Text.Json.JsonSerializer.Serialize(bdd);

                    using var creDoc = System.Text.Json.JsonDocument.Parse(creJson);
                    using var bddDoc = System.Text.Json.JsonDocument.Parse(bddJson);

                    // Each provision figure defaults to zero when its property is absent. The KPI
                    // labels pair SpecificProvision with the 90-day tile and GeneralProvision with
                    // the 120+ day tile. The provisioning root must be a JSON object, because
                    // TryGetProperty throws on any other kind.
                    var prov90 = bddDoc.RootElement.TryGetProperty("SpecificProvision", out var p90) ? p90.GetDecimal() : 0;
                    var prov120 = bddDoc.RootElement.TryGetProperty("GeneralProvision", out var p120) ? p120.GetDecimal() : 0;
                    var totalProv = bddDoc.RootElement.TryGetProperty("TotalRecommended", out var pTotal) ? pTotal.GetDecimal() : 0;

                    var rows = new List<string[]>();
                    // The property pattern checks that the exposure root is an array and binds it
                    // as hec for the loop. Any other kind yields no rows.
                    if (creDoc.RootElement is { ValueKind: System.Text.Json.JsonValueKind.Array } hec)
                    {
                        foreach (var item in hec.EnumerateArray())
                        {
                            var name = item.TryGetProperty("CustomerName", out var f1) ? f1.GetString() ?? "" : "";
                            var balance = item.TryGetProperty("OutstandingBalance", out var f2) ? f2.GetDecimal() : 0;
                            var limit = item.TryGetProperty("CreditLimit", out var f3) ? f3.GetDecimal() : 0;
                            // Utilization is the balance as a percentage of the limit: a balance
                            // of 9000 against a limit of 10000 gives 90, and 12000 gives 120. A
                            // zero or negative limit gives 0 rather than dividing.
                            var utilization = limit > 0 ? (balance / limit) * 100m : 0;

                            rows.Add(new[]
                            {
                                name,
                                FmtCurr(limit),
                                FmtCurr(balance),
                                FmtPct(utilization)
                            });
                        }
                    }

                    // Every returned exposure item becomes a row with no filtering here, and the
                    // count tile is negative whenever there is at least one. With no items, a
                    // single placeholder row keeps the table from being empty. The count tile is
                    // still worked out from the empty list and reads 0 with a positive tone. There
                    // is no summary row.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Credit Exposure & Bad Debt Provisioning",
                        Subtitle = $"As at {DateTime.Today:dd MMM yyyy}",
                        Category = "Receivables & Payables",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "High-Exposure Customers", Value = rows.Count.ToString("N0"), Tone = rows.Count > 0 ? "negative" : "positive" },
                            new ReportKpiItem { Label = "90-Day Provision (20%)", Value = FmtCurr(prov90), Tone = "neutral" },
                            new ReportKpiItem { Label = "120+ Day Provision (50%)", Value = FmtCurr(prov120), Tone = "neutral" },
                            new ReportKpiItem { Label = "Total Suggested Provision", Value = FmtCurr(totalProv), Tone = totalProv > 0 ? "negative" : "positive" }
                        },
                        Columns = new List<string> { "Customer Name", "Credit Limit", "Current Balance", "Limit Utilization %" },
                        RightAlignColumns = new List<bool> { false, true, true, true },
                        Rows = rows.Any() ? rows : new List<string[]> { new[] { "No customers exceeding 80% credit limit", "-", "-", "-" } }
                    };
                }

            // Requests data for the resolved financial year's id, or null when none was resolved.
            // The Cards object and its four totals are read with GetProperty, so a missing name
            // throws and no payload is returned.
            case "FY_CASH_FLOW_FORECAST":
                {
                    object data = await _analytics.GetFinancialYearCashFlowAutofillAsync(ctx.FinYear?.FinancialYearId);
                    var json = System.Text.Json.JsonSerializer.Serialize(data);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    var sum = root.GetProperty("Cards");

                    var inflows = sum.GetProperty("FullYearInflows").GetDecimal();
                    var outflows = sum.GetProperty("FullYearOutflows").GetDecimal();
                    var net = sum.GetProperty("FullYearNetCashFlow").GetDecimal();
                    var closing = sum.GetProperty("ClosingCash").GetDecimal();

                    var rows = new List<string[]>();
                    // The Periods array may be absent, which leaves the table empty. Inside each
                    // period, however, every field read below is required.
                    if (root.TryGetProperty("Periods", out var pArr) && pArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var p in pArr.EnumerateArray())
                        {
                            // The first cell joins the period number and short month: number 3
                            // with "May" gives "P3 - May". Status becomes an empty string when it
                            // is JSON null.
                            rows.Add(new[]
                            {
                                $"P{p.GetProperty("PeriodNumber").GetInt32()} - {p.GetProperty("ShortMonth").GetString()}",
                                p.GetProperty("Status").GetString() ?? "",
                                FmtCurr(p.GetProperty("OpeningCashBalance").GetDecimal()),
                                FmtCurr(p.GetProperty("TotalInflows").GetDecimal()),
                                FmtCurr(p.GetProperty("TotalOutflows").GetDecimal()),
                                FmtCurr(p.GetProperty("NetCashFlow").GetDecimal()),
                                FmtCurr(p.GetProperty("ClosingCashBalance").GetDecimal())
                            });
                        }
                    }

                    // The summary row's opening cell comes from Cards.OpeningCash, which is read
                    // only here; the other cells reuse the totals read above. FyName must exist at
                    // the root for the subtitle.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Financial Year Cash Flow Forecast",
                        Subtitle = $"{root.GetProperty("FyName").GetString()} (12-Period Cash Trajectory)",
                        Category = "Analytics, Cash & Forecasting",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "FY Forecast Inflows", Value = FmtCurr(inflows), Tone = "info" },
                            new ReportKpiItem { Label = "FY Forecast Outflows", Value = FmtCurr(outflows), Tone = "neutral" },
                            new ReportKpiItem { Label = "FY Net Cash Movement", Value = FmtCurr(net), Tone = net >= 0 ? "positive" : "negative" },
                            new ReportKpiItem { Label = "Forecast FY Closing Cash", Value = FmtCurr(closing), Tone = closing >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Period", "Status", "Opening Cash", "Total Inflows", "Total Outflows", "Net Cash Flow", "Closing Cash" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, true, true },
                        Rows = rows,
                        SummaryRow = new[] { "FULL YEAR TOTAL", "", FmtCurr(sum.GetProperty("OpeningCash").GetDecimal()), FmtCurr(inflows), FmtCurr(outflows), FmtCurr(net), FmtCurr(closing) },
                        IsLandscape = true
                    };
                }

            // Processed like the cash-flow forecast, but against the forecast report, whose totals
            // sit under Summary. Every lookup is required except the Periods array.
            case "FY_FINANCIAL_FORECAST":
                {
                    object data = await _analytics.GetFinancialYearForecastReportAsync(ctx.FinYear?.FinancialYearId);
                    var json = System.Text.Json.JsonSerializer.Serialize(data);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    var sum = root.GetProperty("Summary");

                    var rev = sum.GetProperty("FullYearProjectedRevenue").GetDecimal();
                    var cos = sum.GetProperty("CostOfSales").GetDecimal();
                    var exp = sum.GetProperty("OperatingExpenses").GetDecimal();
                    var net = sum.GetProperty("FullYearProjectedNetProfit").GetDecimal();

                    var rows = new List<string[]>();
                    if (root.TryGetProperty("Periods", out var pArr) && pArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var p in pArr.EnumerateArray())
                        {
                            // The margin column is taken per period as the service reports it and
                            // passed to FmtPct. It is not recalculated from the revenue and profit
                            // cells.
                            rows.Add(new[]
                            {
                                $"P{p.GetProperty("PeriodNumber").GetInt32()} - {p.GetProperty("ShortMonth").GetString()}",
                                p.GetProperty("Status").GetString() ?? "",
                                FmtCurr(p.GetProperty("TotalRevenue").GetDecimal()),
                                FmtCurr(p.GetProperty("CostOfSales").GetDecimal()),
                                FmtCurr(p.GetProperty("OperatingExpenses").GetDecimal()),
                                FmtCurr(p.GetProperty("NetProfit").GetDecimal()),
                                FmtPct(p.GetProperty("NetMarginPct").GetDecimal())
                            });
                        }
                    }

                    // The summary row's margin also comes from the service, via
                    // NetProfitMarginPctForecast, rather than from net profit divided by revenue.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Financial Year P&L Forecast",
                        Subtitle = $"{root.GetProperty("FinancialYearName").GetString()} (P1 – P12 Revenue, Expenses & Profit)",
                        Category = "Analytics, Cash & Forecasting",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "FY Forecast Revenue", Value = FmtCurr(rev), Tone = "info" },
                            new ReportKpiItem { Label = "FY Cost of Sales", Value = FmtCurr(cos), Tone = "neutral" },
                            new ReportKpiItem { Label = "FY Operating Expenses", Value = FmtCurr(exp), Tone = "neutral" },
                            new ReportKpiItem { Label = "FY Forecast Net Profit", Value = FmtCurr(net), Tone = net >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Period", "Status", "Revenue", "Cost of Sales", "Operating Expenses", "Net Profit", "Net Margin" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, true, true },
                        Rows = rows,
                        SummaryRow = new[] { "FULL YEAR FORECAST", "", FmtCurr(rev), FmtCurr(cos), FmtCurr(exp), FmtCurr(net), FmtPct(sum.GetProperty("NetProfitMarginPctForecast").GetDecimal()) },
                        IsLandscape = true
                    };
                }

            // Passes the resolved period's id, or null, and null as the second argument. The names
            // read here are camelCase, unlike the other analytics reports. Since lookups are
            // case-sensitive, they must match exactly the names this result serializes to.
            case "MONTHLY_FORECAST":
                {
                    object data = await _analytics.GetPnlAnalyticsAsync(ctx.Period?.FinancialPeriodId, null);
                    var json = System.Text.Json.JsonSerializer.Serialize(data);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    var sum = root.GetProperty("kpi");

                    // revYtd is read from revenueMtd and feeds the Actual MTD Revenue tile. The
                    // other three values are month-end projections.
                    var revYtd = sum.GetProperty("revenueMtd").GetDecimal();
                    var revFcst = sum.GetProperty("revenueMonthEnd").GetDecimal();
                    var expFcst = sum.GetProperty("totalCostsMonthEnd").GetDecimal();
                    var netFcst = sum.GetProperty("netProfitMonthEnd").GetDecimal();

                    var rows = new List<string[]>();
                    // Revenue lines come first, each with Revenue in the group column, and expense
                    // lines follow from a second loop. Either array may be absent, but each item
                    // needs every property read for it. An accountNumber or accountName that is
                    // null concatenates as empty text.
                    if (root.TryGetProperty("revenueItems", out var revArr) && revArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in revArr.EnumerateArray())
                        {
                            rows.Add(new[]
                            {
                                "Revenue",
                                item.GetProperty("accountNumber").GetString() + " - " + item.GetProperty("accountName").GetString(),
                                FmtCurr(item.GetProperty("mtdAmount").GetDecimal()),
                                FmtCurr(item.GetProperty("remainingDaysEstimate").GetDecimal()),
                                FmtCurr(item.GetProperty("projectedMonthEndFinal").GetDecimal()),
                                item.GetProperty("projectionMethodology").GetString() ?? ""
                            });
                        }
                    }
                    // Expense rows use the item's subCategory as their group, or "Expense" when
                    // that value is JSON null.
                    if (root.TryGetProperty("expenseItems", out var expArr) && expArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var item in expArr.EnumerateArray())
                        {
                            rows.Add(new[]
                            {
                                item.GetProperty("subCategory").GetString() ?? "Expense",
                                item.GetProperty("accountNumber").GetString() + " - " + item.GetProperty("accountName").GetString(),
                                FmtCurr(item.GetProperty("mtdAmount").GetDecimal()),
                                FmtCurr(item.GetProperty("remainingDaysEstimate").GetDecimal()),
                                FmtCurr(item.GetProperty("projectedMonthEndFinal").GetDecimal()),
                                item.GetProperty("projectionMethodology").GetString() ?? ""
                            });
                        }
                    }

                    // The subtitle shows how far through the month the figures run: cutoffDay 12
                    // and totalDaysInMonth 30 give "Day 12 of 30". There is no summary row, and
                    // the last column holds text and is left-aligned.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Monthly P&L Forecast (Till Month-End)",
                        Subtitle = $"{root.GetProperty("periodName").GetString()} — Day {root.GetProperty("cutoffDay").GetInt32()} of {root.GetProperty("totalDaysInMonth").GetInt32()}",
                        Category = "Analytics, Cash & Forecasting",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Actual MTD Revenue", Value = FmtCurr(revYtd), Tone = "info" },
                            new ReportKpiItem { Label = "Forecast Month-End Rev", Value = FmtCurr(revFcst), Tone = "info" },
                            new ReportKpiItem { Label = "Forecast Month-End Exp", Value = FmtCurr(expFcst), Tone = "neutral" },
                            new ReportKpiItem { Label = "Forecast Month-End Profit", Value = FmtCurr(netFcst), Tone = netFcst >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Group", "Account", "Actual MTD", "Projected Rem.", "Month-End Forecast", "Forecast Driver" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, false },
                        Rows = rows,
                        IsLandscape = true
                    };
                }

            // Passes the resolved period id, or null, and null as the second argument. The totals
            // come from Summary, and each entry in Months becomes one row.
            case "TWELVE_MONTH_TRENDS":
                {
                    object data = await _analytics.GetTwelveMonthTrendAsync(ctx.Period?.FinancialPeriodId, null);
                    var json = System.Text.Json.JsonSerializer.Serialize(data);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    var sum = root.GetProperty("Summary");

                    var rev = sum.GetProperty("TotalRevenue12M").GetDecimal();
                    var exp = sum.GetProperty("TotalExpenses12M").GetDecimal();
                    var net = sum.GetProperty("NetProfit12M").GetDecimal();
                    // The margin tile and the summary cell use the service's 12-month margin as
                    // given. Its tone is positive at zero or above.
                    var margin = sum.GetProperty("NetMarginPct").GetDecimal();

                    var rows = new List<string[]>();
                    if (root.TryGetProperty("Months", out var mArr) && mArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var m in mArr.EnumerateArray())
                        {
                            rows.Add(new[]
                            {
                                m.GetProperty("ShortMonth").GetString() ?? "",
                                FmtCurr(m.GetProperty("TotalRevenue").GetDecimal()),
                                FmtCurr(m.GetProperty("CostOfSales").GetDecimal()),
                                FmtCurr(m.GetProperty("OperatingExpenses").GetDecimal()),
                                FmtCurr(m.GetProperty("NetProfit").GetDecimal()),
                                FmtPct(m.GetProperty("NetMarginPct").GetDecimal())
                            });
                        }
                    }

                    // If TrendRangeLabel is JSON null, the subtitle becomes "Rolling 12 Months";
                    // if the property is missing, GetProperty throws. The summary row mixes totals
                    // read above with TotalCogs12M and TotalOperatingExpenses12M read inline, so
                    // TotalExpenses12M appears only as a KPI.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "12-Month Revenue, Expenses & Profit Trends",
                        Subtitle = root.GetProperty("TrendRangeLabel").GetString() ?? "Rolling 12 Months",
                        Category = "Analytics, Cash & Forecasting",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "12M Total Revenue", Value = FmtCurr(rev), Tone = "info" },
                            new ReportKpiItem { Label = "12M Total Expenses", Value = FmtCurr(exp), Tone = "neutral" },
                            new ReportKpiItem { Label = "12M Net Profit", Value = FmtCurr(net), Tone = net >= 0 ? "positive" : "negative" },
                            new ReportKpiItem { Label = "12M Net Margin", Value = FmtPct(margin), Tone = margin >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Month", "Revenue", "Cost of Sales", "Operating Expenses", "Net Profit", "Net Margin %" },
                        RightAlignColumns = new List<bool> { false, true, true, true, true, true },
                        Rows = rows,
                        SummaryRow = new[] { "12-MONTH TOTAL", FmtCurr(rev), FmtCurr(sum.GetProperty("TotalCogs12M").GetDecimal()), FmtCurr(sum.GetProperty("TotalOperatingExpenses12M").GetDecimal()), FmtCurr(net), FmtPct(margin) }
                    };
                }

            // Makes the same financial-year cash-flow autofill call as the forecast report, as a
            // separate call, and reads only its BankTrackBreakdown array.
            case "BANK_BALANCES_SUMMARY":
                {
                    object data = await _analytics.GetFinancialYearCashFlowAutofillAsync(ctx.FinYear?.FinancialYearId);
                    var json = System.Text.Json.JsonSerializer.Serialize(data);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    var rows = new List<string[]>();
                    // All five totals start at zero and grow in the loop. With no bank entries,
                    // every KPI and summary cell shows zero and the current-balance tile is
                    // positive.
                    decimal totalOpen = 0, totalIn = 0, totalOut = 0, totalClose = 0, totalProj = 0;

                    if (root.TryGetProperty("BankTrackBreakdown", out var bArr) && bArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var b in bArr.EnumerateArray())
                        {
                            // Each entry must carry all five amounts, or GetProperty throws. The
                            // two name fields are also required, but a JSON null there shows as an
                            // empty string.
                            var open = b.GetProperty("OpeningBalance").GetDecimal();
                            var inf = b.GetProperty("YtdInflows").GetDecimal();
                            var outflow = b.GetProperty("YtdOutflows").GetDecimal();
                            var clos = b.GetProperty("CurrentBalance").GetDecimal();
                            var proj = b.GetProperty("ForecastClosingBalance").GetDecimal();

                            // The totals are summed from the same values that are displayed, so
                            // each summary cell equals the sum of its column. The projected close
                            // is totalled for the summary row but has no KPI tile.
                            totalOpen += open;
                            totalIn += inf;
                            totalOut += outflow;
                            totalClose += clos;
                            totalProj += proj;

                            rows.Add(new[]
                            {
                                b.GetProperty("AccountNumber").GetString() ?? "",
                                b.GetProperty("AccountName").GetString() ?? "",
                                FmtCurr(open),
                                FmtCurr(inf),
                                FmtCurr(outflow),
                                FmtCurr(clos),
                                FmtCurr(proj)
                            });
                        }
                    }

                    // The summary label counts the rows, one per breakdown entry. The
                    // current-balance tile is negative only when the combined book balance is
                    // below zero.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Bank & Cash Account Balances Summary",
                        Subtitle = $"As at {DateTime.Today:dd MMM yyyy} ({yearName})",
                        Category = "Analytics, Cash & Forecasting",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "FY Opening Cash Pool", Value = FmtCurr(totalOpen), Tone = "neutral" },
                            new ReportKpiItem { Label = "YTD Total Inflows (Dr)", Value = FmtCurr(totalIn), Tone = "info" },
                            new ReportKpiItem { Label = "YTD Total Outflows (Cr)", Value = FmtCurr(totalOut), Tone = "neutral" },
                            new ReportKpiItem { Label = "Current Book Cash Balance", Value = FmtCurr(totalClose), Tone = totalClose >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Acc No", "Bank Account Name", "FY Opening", "YTD Inflows", "YTD Outflows", "Current Balance", "Projected FY Close" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, true, true },
                        Rows = rows,
                        SummaryRow = new[] { "TOTAL", $"{rows.Count} Liquid Bank Accounts", FmtCurr(totalOpen), FmtCurr(totalIn), FmtCurr(totalOut), FmtCurr(totalClose), FmtCurr(totalProj) },
                        IsLandscape = true
                    };
                }

            // Uses the whole period set with null as the second argument. The rows are a fixed
            // list of ten SARS field lines, each read from one property of the VAT result, so the
            // table always has the same shape whatever the data holds.
            case "VAT201_SUMMARY":
                {
                    var vatData = await _glReporting.GetVat201Async(periodIds, null);
                    var rows = new List<string[]>
                    {
                        new[] { "Field 1", "Standard Rate Supplies (Excl. VAT)", FmtCurr(vatData.StandardRateSales) },
                        new[] { "Field 1A", "Output Tax on Standard Rate Supplies (15%)", FmtCurr(vatData.StandardRateVat) },
                        new[] { "Field 2", "Zero-Rated Supplies", FmtCurr(vatData.ZeroRatedSales) },
                        new[] { "Field 9", "Total Output Tax (Account 2150)", FmtCurr(vatData.TotalOutputTax) },
                        new[] { "Field 14", "Capital Goods & Services Purchased (Excl.)", FmtCurr(vatData.CapitalGoodsPurchases) },
                        new[] { "Field 14A", "Input Tax on Capital Goods", FmtCurr(vatData.CapitalGoodsVat) },
                        new[] { "Field 15", "Other Goods & Services Purchased (Excl.)", FmtCurr(vatData.OtherGoodsPurchases) },
                        new[] { "Field 15A", "Input Tax on Other Goods & Services", FmtCurr(vatData.OtherGoodsVat) },
                        new[] { "Field 19", "Total Input Tax (Account 2151)", FmtCurr(vatData.TotalInputTax) },
                        new[] { "Field 20", "Net VAT Payable / (Refundable)", FmtCurr(vatData.NetVatPayable) }
                    };

                    // Field 20 appears both as the last row and as the summary row. Its tile is
                    // negative when VAT is payable, and positive at zero or when a refund is due.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "SARS VAT201 Return Summary",
                        Subtitle = $"{yearName} — Up to {periodName}",
                        Category = "Tax & SARS Compliance",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Total Output Tax (2150)", Value = FmtCurr(vatData.TotalOutputTax), Tone = "info" },
                            new ReportKpiItem { Label = "Total Input Tax (2151)", Value = FmtCurr(vatData.TotalInputTax), Tone = "info" },
                            new ReportKpiItem { Label = "Net VAT Payable / (Refund)", Value = FmtCurr(vatData.NetVatPayable), Tone = vatData.NetVatPayable > 0 ? "negative" : "positive" }
                        },
                        Columns = new List<string> { "SARS Field", "Description", "Amount (ZAR)" },
                        RightAlignColumns = new List<bool> { false, false, true },
                        Rows = rows,
                        SummaryRow = new[] { "FIELD 20", "NET VAT PAYABLE / (REFUNDABLE)", FmtCurr(vatData.NetVatPayable) }
                    };
                }

            // The forecast service takes no arguments, so this report does not use the resolved
            // window. The subtitle uses the forecast's own year name and elapsed percentage, shown
            // to one decimal place.
            case "TAX_COMPLIANCE_FORECAST":
                {
                    var forecast = await _taxForecasting.GetTaxForecastAsync();
                    // Thirteen fixed rows come first, grouped by the section name in the first
                    // cell. The tax-depreciation deduction is negated before FmtCurr so it reads
                    // as a subtraction: a deduction of 8000 is formatted as -8000.
                    var rows = new List<string[]>
                    {
                        new[] { "Income Statement", "YTD Revenue", FmtCurr(forecast.YtdRevenue) },
                        new[] { "Income Statement", "YTD Cost of Sales", FmtCurr(forecast.YtdCostOfSales) },
                        new[] { "Income Statement", "YTD Operating Expenses", FmtCurr(forecast.YtdExpenses) },
                        new[] { "Income Statement", "YTD Net Accounting Profit", FmtCurr(forecast.YtdNetAccountingProfit) },
                        new[] { "Tax Adjustments", "Add-Back: Accounting Depreciation", FmtCurr(forecast.YtdDepreciationAddBack) },
                        new[] { "Tax Adjustments", "Less: Wear & Tear / Tax Allowances", FmtCurr(-forecast.YtdTaxDepreciationDeduction) },
                        new[] { "Taxable Income", "YTD Taxable Income", FmtCurr(forecast.YtdTaxableIncome) },
                        new[] { "Taxable Income", "Projected Annualized Taxable Income", FmtCurr(forecast.ProjectedAnnualTaxableIncome) },
                        new[] { "Corporate Tax", "Estimated CIT @ 27% Flat Rate", FmtCurr(forecast.EstimatedCITFlatRate) },
                        new[] { "Corporate Tax", "Estimated SBC Tax (SARS Section 12E)", FmtCurr(forecast.EstimatedCITSbcScale) },
                        new[] { "VAT Liability", "Unsubmitted Output VAT (2150)", FmtCurr(forecast.UnsubmittedOutputVat) },
                        new[] { "VAT Liability", "Unsubmitted Input VAT (2151)", FmtCurr(forecast.UnsubmittedInputVat) },
                        new[] { "VAT Liability", "Current Net VAT Liability", FmtCurr(forecast.CurrentVatLiability) }
                    };

                    // One row is added per compliance event after the fixed rows. Its status goes
                    // in the section cell, the title and due date in the second cell, and the
                    // description in the right-aligned value column. There is no summary row.
                    foreach (var evt in forecast.ComplianceEvents)
                    {
                        rows.Add(new[]
                        {
                            $"SARS Milestone ({evt.Status})",
                            $"{evt.Title} — Due {evt.DueDate:yyyy-MM-dd}",
                            evt.Description
                        });
                    }

                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Corporate Tax & SARS Compliance Forecast",
                        Subtitle = $"{forecast.YearName} ({forecast.YearElapsedPercentage:N1}% of Year Elapsed)",
                        Category = "Tax & SARS Compliance",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "YTD Taxable Income", Value = FmtCurr(forecast.YtdTaxableIncome), Tone = "info" },
                            new ReportKpiItem { Label = "Projected Annual Taxable", Value = FmtCurr(forecast.ProjectedAnnualTaxableIncome), Tone = "info" },
                            new ReportKpiItem { Label = "Est. CIT (27%)", Value = FmtCurr(forecast.EstimatedCITFlatRate), Tone = "neutral" },
                            new ReportKpiItem { Label = "Current Net VAT Liability", Value = FmtCurr(forecast.CurrentVatLiability), Tone = forecast.CurrentVatLiability > 0 ? "negative" : "positive" }
                        },
                        Columns = new List<string> { "Section", "Metric / Milestone", "Value / Details" },
                        RightAlignColumns = new List<bool> { false, false, true },
                        Rows = rows
                    };
                }

            // The date range is the resolved financial year's start and end dates with the time
            // dropped. Without a year, it runs from 1 March of the current calendar year to today.
            case "SALES_ANALYSIS":
                {
                    var first = ctx.FinYear?.StartDate.Date ?? new DateTime(DateTime.Today.Year, 3, 1);
                    var last = ctx.FinYear?.EndDate.Date ?? DateTime.Today;

                    // Each returned line carries revenue, cost and quantity. Gross profit and
                    // margins are derived here from those two amounts.
                    var data = await _glReporting.GetSalesAnalysisAsync(first, last);
                    var revTotal = data.Sum(r => r.TotalRevenue);
                    var costTotal = data.Sum(r => r.TotalCost);
                    var profitTotal = data.Sum(r => r.TotalRevenue - r.TotalCost);
                    // Overall margin is total profit over total revenue: revenue 200 and cost 150
                    // give profit 50 and a margin of 25. Zero revenue gives 0 instead of a
                    // division by zero, and each line's margin below follows the same rule.
                    var avgMargin = revTotal != 0 ? (profitTotal / revTotal) * 100m : 0;

                    // The summary's margin is this revenue-weighted figure, not the average of the
                    // line margins. Quantities, per line and in total, are shown with two
                    // decimals.
                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Sales & Margin Analysis",
                        Subtitle = $"{yearName} ({first:yyyy-MM-dd} to {last:yyyy-MM-dd})",
                        Category = "Inventory, Sales & Projects",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Total Sales Revenue", Value = FmtCurr(revTotal), Tone = "info" },
                            new ReportKpiItem { Label = "Total Cost of Sales", Value = FmtCurr(costTotal), Tone = "neutral" },
                            new ReportKpiItem { Label = "Gross Profit", Value = FmtCurr(profitTotal), Tone = profitTotal >= 0 ? "positive" : "negative" },
                            new ReportKpiItem { Label = "Overall Gross Margin", Value = FmtPct(avgMargin), Tone = "info" }
                        },
                        Columns = new List<string> { "Category", "Code", "Item / Account Description", "Quantity", "Revenue", "Cost", "Gross Profit", "Margin %" },
                        RightAlignColumns = new List<bool> { false, false, false, true, true, true, true, true },
                        Rows = data.Select(r => new[]
                        {
                            r.CategoryName,
                            r.ItemCode,
                            r.ItemName,
                            r.Quantity.ToString("N2"),
                            FmtCurr(r.TotalRevenue),
                            FmtCurr(r.TotalCost),
                            FmtCurr(r.TotalRevenue - r.TotalCost),
                            FmtPct(r.TotalRevenue != 0 ? (r.TotalRevenue - r.TotalCost) / r.TotalRevenue * 100m : 0)
                        }).ToList(),
                        SummaryRow = new[] { "TOTAL", "", $"{data.Count} Lines", data.Sum(r => r.Quantity).ToString("N2"), FmtCurr(revTotal), FmtCurr(costTotal), FmtCurr(profitTotal), FmtPct(avgMargin) },
                        IsLandscape = true
                    };
                }

            // The reconciliation takes no arguments and is not tied to the resolved window. The
            // subtitle carries today's date.
            case "INVENTORY_RECONCILIATION":
                {
                    var recon = await _inventoryRecon.GetReconciliationReportAsync();
                    var glTotal = recon.Sum(r => r.GlBalance);
                    var subTotal = recon.Sum(r => r.StockValue);
                    // The variance total sums each row's own Variance, not glTotal minus subTotal.
                    // The tile is positive only when its absolute value is under 0.05.
                    var varTotal = recon.Sum(r => r.Variance);

                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Inventory GL vs. Stock Valuation Reconciliation",
                        Subtitle = $"As at {DateTime.Today:dd MMM yyyy}",
                        Category = "Inventory, Sales & Projects",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Inventory GL Balance", Value = FmtCurr(glTotal), Tone = "info" },
                            new ReportKpiItem { Label = "Sub-Ledger Stock Valuation", Value = FmtCurr(subTotal), Tone = "info" },
                            new ReportKpiItem { Label = "Total Variance", Value = FmtCurr(varTotal), Tone = Math.Abs(varTotal) < 0.05m ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Account Number", "Account Name", "GL Balance", "Stock Valuation", "Variance" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true },
                        Rows = recon.Select(r => new[]
                        {
                            r.AccountNumber,
                            r.AccountName,
                            FmtCurr(r.GlBalance),
                            FmtCurr(r.StockValue),
                            FmtCurr(r.Variance)
                        }).ToList(),
                        SummaryRow = new[] { "TOTAL", $"{recon.Count} Accounts", FmtCurr(glTotal), FmtCurr(subTotal), FmtCurr(varTotal) }
                    };
                }

            // Uses the whole period set, like the trial balance, and lists projects by revenue,
            // largest first.
            case "PROJECT_PROFITABILITY":
                {
                    var projects = await _glReporting.GetProjectReportAsync(periodIds);
                    var revTotal = projects.Sum(p => p.Revenue);
                    var cosTotal = projects.Sum(p => p.CostOfSales);
                    var expTotal = projects.Sum(p => p.Expenses);
                    // Net profit and each project's gross profit come from the service. Only the
                    // summary's gross profit is derived here, as revenue minus cost of sales:
                    // totals of 500 and 300 give 200.
                    var netTotal = projects.Sum(p => p.NetProfit);

                    return new GeneratedReportPayload
                    {
                        ReportKey = reportKey,
                        Title = "Project Profitability Summary",
                        Subtitle = $"{yearName} — Up to {periodName}",
                        Category = "Inventory, Sales & Projects",
                        Kpis = new List<ReportKpiItem>
                        {
                            new ReportKpiItem { Label = "Total Project Revenue", Value = FmtCurr(revTotal), Tone = "info" },
                            new ReportKpiItem { Label = "Cost of Sales", Value = FmtCurr(cosTotal), Tone = "neutral" },
                            new ReportKpiItem { Label = "Operating Expenses", Value = FmtCurr(expTotal), Tone = "neutral" },
                            new ReportKpiItem { Label = "Total Net Profit", Value = FmtCurr(netTotal), Tone = netTotal >= 0 ? "positive" : "negative" }
                        },
                        Columns = new List<string> { "Project Code", "Project Name", "Revenue", "Cost of Sales", "Gross Profit", "Expenses", "Net Profit" },
                        RightAlignColumns = new List<bool> { false, false, true, true, true, true, true },
                        Rows = projects.OrderByDescending(p => p.Revenue).Select(p => new[]
                        {
                            p.ProjectCode,
                            p.ProjectName,
                            FmtCurr(p.Revenue),
                            FmtCurr(p.CostOfSales),
                            FmtCurr(p.GrossProfit),
                            FmtCurr(p.Expenses),
                            FmtCurr(p.NetProfit)
                        }).ToList(),
                        SummaryRow = new[] { "TOTAL", $"{projects.Count} Projects", FmtCurr(revTotal), FmtCurr(cosTotal), FmtCurr(revTotal - cosTotal), FmtCurr(expTotal), FmtCurr(netTotal) },
                        IsLandscape = true
                    };
                }

            // Any key not listed above, including an empty string, ends here. Null therefore means
            // an unknown key, while a known key with no data still returns a payload.
            default:
                return null;
        }
    }
}
