/*
 * Turns a report key into one finished report in up to four forms, PDF bytes, a Word summary,
 * Excel bytes and CSV, all wrapped in a GeneratedReportPayload. Fifteen keys are recognised. Each
 * one except the tax forecast first asks ResolveDueReportingWindowAsync for the financial year and
 * period, then loads its figures from one reporting or forecasting service and renders them. Each
 * case formats its amounts into string rows once and passes that same list to both the Excel
 * builder and BuildCsv. The Word output carries only a title, captions and a few labelled totals,
 * and an unrecognised key returns null.
 */
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Services.Reporting
{
    public partial class ScheduledReportService
    {
        // ── Main dispatch switch ─────────────────────────────────────────────────

        public async Task<GeneratedReportPayload?> GenerateReportAsync(string reportKey)
        {
            // The clock is read once, in local time, so every renderer below that receives now is
            // stamped with the same moment.
            var now = DateTime.Now;

            // Keys are matched exactly and case-sensitively, and a null or unknown key falls
            // through to default. Each case awaits its own window lookup, so a key that matches no
            // case loads no data at all.
            switch (reportKey)
            {
                // ── Financial Statements ─────────────────────────────────────────

                case "trial-balance":
                    {
                        // ResolveDueReportingWindowAsync provides the financial year f and the
                        // period p. Its third element is not used here.
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The trial balance service takes an array of period ids, and only the
                        // resolved period's id is passed.
                        var rows = await _glReporting.GetTrialBalanceAsync(new[] { p.FinancialPeriodId });
                        // The PDF builder receives the unformatted rows together with the period,
                        // the year and the timestamp, not the string cells built below.
                        var pdfBytes = BuildTrialBalancePdfBytes(rows, p, f, now);
                        // Each trial-balance row becomes seven text cells in the same order as the
                        // seven headers passed to BuildExcelBytes. The amounts go through FmtCurr
                        // here, so the sheet and the CSV carry identical text.
                        var excelRows = rows.Select(r => new[] {
                        r.AccountNumber, r.AccountName, r.CategoryName,
                        FmtCurr(r.OpeningBalance), FmtCurr(r.Debit), FmtCurr(r.Credit), FmtCurr(r.YtdBalance)
                    }).ToList();
                        // "TB" is the short code given to the Excel builder together with the year
                        // and period names. The header array must stay aligned cell for cell with
                        // the rows built above.
                        var excelBytes = BuildExcelBytes("TB", f.YearName, p.PeriodName,
                            new[] { "Code", "Account Name", "Category", "Opening Balance", "Debits", "Credits", "Closing Balance" }, excelRows);
                        // The Word totals are recomputed from the unformatted rows. The net figure
                        // sums every closing balance with its sign, so positive and negative
                        // balances offset each other.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Trial Balance", p.PeriodName, f.YearName, now, ("Total Debits", FmtCurr(rows.Sum(x => x.Debit))), ("Total Credits", FmtCurr(rows.Sum(x => x.Credit))), ("Final Net Delta", FmtCurr(rows.Sum(x => x.YtdBalance)))), excelBytes, BuildCsv(excelRows));
                    }

                case "income-statement":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The category rows are materialised once because the filters below scan
                        // them several times, and the sheet then walks each row's Accounts.
                        var rows = (await _glReporting.GetProfitLossAsync(p.FinancialPeriodId)).ToList();
                        // Accounts are sorted into income-statement groups by category name alone.
                        // A name containing "Revenue" or "Income" anywhere, but not "Expense",
                        // counts as revenue and is summed with its sign.
                        var revenue = rows.Where(r => (r.CategoryName.Contains("Revenue", StringComparison.OrdinalIgnoreCase) || r.CategoryName.Contains("Income", StringComparison.OrdinalIgnoreCase)) && !r.CategoryName.Contains("Expense", StringComparison.OrdinalIgnoreCase)).Sum(r => r.CategoryTotalCurrent);
                        // All name tests here ignore case. Any category whose name contains "Cost
                        // of Sale", and so also "Cost of Sales", counts as cost of sales, and its
                        // total is taken as an absolute value whatever its sign.
                        var cos = rows.Where(r => r.CategoryName.Contains("Cost of Sale", StringComparison.OrdinalIgnoreCase)).Sum(r => Math.Abs(r.CategoryTotalCurrent));
                        // Expenses take every category that names "Expense" or names neither
                        // "Revenue" nor "Income", minus the cost-of-sale ones, as absolute values.
                        // For example, "Income Tax Expense" lands here and not in revenue, while
                        // "Other Income" is revenue only.
                        var expenses = rows.Where(r => (r.CategoryName.Contains("Expense", StringComparison.OrdinalIgnoreCase) || (!r.CategoryName.Contains("Revenue", StringComparison.OrdinalIgnoreCase) && !r.CategoryName.Contains("Income", StringComparison.OrdinalIgnoreCase))) && !r.CategoryName.Contains("Cost of Sale", StringComparison.OrdinalIgnoreCase)).Sum(r => Math.Abs(r.CategoryTotalCurrent));
                        // Example: revenue of 1,000, a cost-of-sale total of -400 and an expense
                        // total of -250 give 1,000 - 400 - 250 = 350.
                        var netProfit = revenue - cos - expenses;
                        // The prior-period figures repeat the three filters above on
                        // CategoryTotalPrevious. A change to any current-period filter must be
                        // copied here, or the two columns will group categories differently.
                        var prevRevenue = rows.Where(r => (r.CategoryName.Contains("Revenue", StringComparison.OrdinalIgnoreCase) || r.CategoryName.Contains("Income", StringComparison.OrdinalIgnoreCase)) && !r.CategoryName.Contains("Expense", StringComparison.OrdinalIgnoreCase)).Sum(r => r.CategoryTotalPrevious);
                        var prevCos = rows.Where(r => r.CategoryName.Contains("Cost of Sale", StringComparison.OrdinalIgnoreCase)).Sum(r => Math.Abs(r.CategoryTotalPrevious));
                        var prevExpenses = rows.Where(r => (r.CategoryName.Contains("Expense", StringComparison.OrdinalIgnoreCase) || (!r.CategoryName.Contains("Revenue", StringComparison.OrdinalIgnoreCase) && !r.CategoryName.Contains("Income", StringComparison.OrdinalIgnoreCase))) && !r.CategoryName.Contains("Cost of Sale", StringComparison.OrdinalIgnoreCase)).Sum(r => Math.Abs(r.CategoryTotalPrevious));
                        // The prior net profit uses the same revenue minus cost of sales minus
                        // expenses formula as the current one.
                        var prevNetProfit = prevRevenue - prevCos - prevExpenses;
                        // The eight totals computed above are passed to the PDF builder alongside
                        // the category rows.
                        var pdfBytes = GenerateIncomeStatementPdf(rows, p, f, now, revenue, cos, expenses, netProfit, prevRevenue, prevCos, prevExpenses, prevNetProfit);
                        // The sheet flattens the categories into one row per account and repeats
                        // the category name in the first cell. Variance is current minus previous:
                        // for example, 1,200 against 1,000 gives 200.
                        var excelRows = rows.SelectMany(r => r.Accounts.Select(a => new[] {
                        r.CategoryName, a.AccountNumber, a.AccountName,
                        FmtCurr(a.CurrentAmount), FmtCurr(a.PreviousAmount), FmtCurr(a.CurrentAmount - a.PreviousAmount)
                    })).ToList();
                        var excelBytes = BuildExcelBytes("IS", f.YearName, p.PeriodName,
                            new[] { "Category", "Account No.", "Account Name", "Current Period", "Prior Period", "Variance" }, excelRows);
                        // Only the current-period revenue and net profit reach the Word summary.
                        // The prior-period totals go only to the PDF builder.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Income Statement", p.PeriodName, f.YearName, now, ("Total Revenue", FmtCurr(revenue)), ("Net Profit", FmtCurr(netProfit))), excelBytes, BuildCsv(excelRows));
                    }

                case "balance-sheet":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // Balance-sheet rows come one per account for the resolved period, each
                        // with opening, year-to-date and prior-year balances.
                        var rows = await _glReporting.GetBalanceSheetAsync(new[] { p.FinancialPeriodId });
                        // A row counts as an asset when its category id is one of the two asset
                        // categories or its name contains "Asset". Either test is enough, so a row
                        // can be picked up by its name alone.
                        var assets = rows.Where(r => r.CategoryId == AccountCategory.NonCurrentAsset || r.CategoryId == AccountCategory.CurrentAsset || r.CategoryName.Contains("Asset", StringComparison.OrdinalIgnoreCase)).Sum(r => r.YtdBalance);
                        // Equity balances are negated before they are summed, so a year-to-date
                        // balance of -500 adds 500 to the equity total.
                        var equity = rows.Where(r => r.CategoryId == AccountCategory.Equity || r.CategoryName.Contains("Equity", StringComparison.OrdinalIgnoreCase)).Sum(r => (-r.YtdBalance));
                        // Liabilities use the same id-or-name test, with the stem "Liabilit"
                        // matching both "Liability" and "Liabilities", and they are negated like
                        // equity.
                        var liabs = rows.Where(r => r.CategoryId == AccountCategory.NonCurrentLiability || r.CategoryId == AccountCategory.CurrentLiability || r.CategoryName.Contains("Liabilit", StringComparison.OrdinalIgnoreCase)).Sum(r => (-r.YtdBalance));
                        // Equity is passed to the PDF builder only. The Word summary below shows
                        // assets and liabilities.
                        var pdfBytes = GenerateBalanceSheetPdf(rows, p, f, now, assets, equity, liabs);
                        // One sheet row per account: category, account number and name, then the
                        // opening, current closing and prior-year closing balances as formatted
                        // text.
                        var excelRows = rows.Select(r => new[] {
                        r.CategoryName, r.AccountNumber, r.AccountName,
                        FmtCurr(r.OpeningBalance), FmtCurr(r.YtdBalance), FmtCurr(r.PriorYearBalance)
                    }).ToList();
                        var excelBytes = BuildExcelBytes("BS", f.YearName, p.PeriodName,
                            new[] { "Section", "Account No.", "Account Name", "Opening Balance", "Current Closing", "Prior Closing" }, excelRows);
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Balance Sheet", p.PeriodName, f.YearName, now, ("Total Assets", FmtCurr(assets)), ("Total Liabilities", FmtCurr(liabs))), excelBytes, BuildCsv(excelRows));
                    }

                // ── Analysis ─────────────────────────────────────────────────────

                case "management-report":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // Accounts with zero actual and zero budget in both the current period and
                        // the year to date are left out of the sheets. The Word totals come from
                        // the category rows, so the hidden accounts do not change them.
                        var rows = await _glReporting.GetManagementReportAsync(p.FinancialPeriodId);
                        // Accounts are flattened from all categories before the filter. An account
                        // is kept if any one of its four actual or budget figures is non-zero.
                        var accounts = rows.SelectMany(c => c.Accounts)
                            .Where(a => a.ActualCurrent != 0 || a.BudgetCurrent != 0 || a.ActualYtd != 0 || a.BudgetYtd != 0).ToList();
                        // The PDF builder receives the unfiltered category rows. The zero-activity
                        // filter applies only to the rows built from accounts.
                        var pdfBytes = GenerateManagementPdf(rows, p, f, now);
                        // Only current-period figures go into the sheet. The year-to-date values
                        // are used only for the Word totals.
                        var excelRows = accounts.Select(m => new[] {
                        m.AccountNumber, m.AccountName,
                        FmtCurr(m.ActualCurrent), FmtCurr(m.BudgetCurrent), FmtCurr(m.VarianceCurrent)
                    }).ToList();
                        // The actual-column header carries the resolved period's name, so it
                        // changes from one period to the next.
                        var excelBytes = BuildExcelBytes("MR", f.YearName, p.PeriodName,
                            new[] { "Account No.", "Account Name", $"Actual ({p.PeriodName})", "Budget", "Variance" }, excelRows);
                        // The four Word totals add up the category-level totals, current and year
                        // to date, across every category row.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Management & Budget Report", p.PeriodName, f.YearName, now,
                        ("Total Actual YTD", FmtCurr(rows.Sum(m => m.TotalActualYtd))), ("Total Budget YTD", FmtCurr(rows.Sum(m => m.TotalBudgetYtd))),
                        ("Current Month Actual", FmtCurr(rows.Sum(m => m.TotalActualCurrent))), ("Current Month Budget", FmtCurr(rows.Sum(m => m.TotalBudgetCurrent)))),
                            excelBytes, BuildCsv(excelRows));
                    }

                case "ageing":
                    {
                        // The window is still resolved here, but only its year and period names
                        // are used: as Excel captions and as the Word year caption.
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The supplier age analysis is requested with the same fixed arguments on
                        // every run. A null result is replaced by a freshly constructed
                        // AgeAnalysisReport before Rows is read.
                        var report = (await _supplierReporting.GetAgeAnalysisAsync(null, null, false, false)) ?? new AgeAnalysisReport();
                        // The ageing PDF is built from the rows, a title and the timestamp only,
                        // and it gets neither the year nor the period.
                        var pdfBytes = GeneratePdf(BuildAgeAnalysisPdfModel(report.Rows, "Vendor Payables Ageing Analysis", now));
                        // Each vendor row lists its amount buckets from the oldest to the newest,
                        // then the total, giving eight cells for the eight headers below.
                        var excelRows = report.Rows.Select(r => new[] {
                        r.AccountName, r.GroupName,
                        FmtCurr(r.Days120Plus), FmtCurr(r.Days90), FmtCurr(r.Days60), FmtCurr(r.Days30), FmtCurr(r.Current), FmtCurr(r.Total)
                    }).ToList();
                        // "PA" is the payables workbook code. The year and period names label the
                        // workbook even though the ageing figures are not filtered by them.
                        var excelBytes = BuildExcelBytes("PA", f.YearName, p.PeriodName,
                            new[] { "Vendor Account", "Payment Term Group", "Over 90 Days", "61-90 Days", "31-60 Days", "1-30 Days", "Current", "Total" }, excelRows);
                        // The Word period caption is a fixed text rather than p.PeriodName, because
                        // the ageing data is not tied to the resolved period.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Vendor Payables Ageing Analysis", "Current Period End", f.YearName, now, ("Total Payable Outstanding", FmtCurr(report.Rows.Sum(x => x.Total)))), excelBytes, BuildCsv(excelRows));
                    }

                case "receivables-ageing":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The receivables case repeats the payables logic line for line, using the
                        // customer reporting service, the "RA" code and client labels.
                        var report = (await _customerReporting.GetAgeAnalysisAsync(null, null, false, false)) ?? new AgeAnalysisReport();
                        var pdfBytes = GeneratePdf(BuildAgeAnalysisPdfModel(report.Rows, "Client Receivables Ageing Analysis", now));
                        var excelRows = report.Rows.Select(r => new[] {
                        r.AccountName, r.GroupName,
                        FmtCurr(r.Days120Plus), FmtCurr(r.Days90), FmtCurr(r.Days60), FmtCurr(r.Days30), FmtCurr(r.Current), FmtCurr(r.Total)
                    }).ToList();
                        var excelBytes = BuildExcelBytes("RA", f.YearName, p.PeriodName,
                            new[] { "Client Account", "Payment Term Group", "Over 90 Days", "61-90 Days", "31-60 Days", "1-30 Days", "Current", "Total" }, excelRows);
                        // The Word summary has one total: the sum of every row's Total.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Client Receivables Ageing Analysis", "Current Period End", f.YearName, now, ("Total Receivable Outstanding", FmtCurr(report.Rows.Sum(x => x.Total)))), excelBytes, BuildCsv(excelRows));
                    }

                case "sub-ledger-analysis":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The debtors and the creditors control reconciliations are run as at the
                        // end of the resolved period, and their sub-ledger lines are listed together.
                        var data = new[] { await _glReporting.GetControlAccountReconciliationAsync("debtors", p.FinancialPeriodId), await _glReporting.GetControlAccountReconciliationAsync("creditors", p.FinancialPeriodId) };
                        // Both reconciliations' detail lines are joined, debtors first. The array
                        // initializer awaits the debtors call to completion before it starts the
                        // creditors call.
                        var lines = data.SelectMany(d => d.Details).ToList();
                        // The PDF builder receives both reconciliation objects whole rather than
                        // the flattened lines.
                        var pdfBytes = GenerateSubLedgerPdf(data, p, f, now);
                        // The aggregated total adds debtor and creditor balances together, each
                        // with its own sign.
                        var totalBalance = lines.Sum(d => d.Balance);
                        // The original balance joins the currency symbol and the foreign amount.
                        // For example, "$" and 1250 become "$ 1,250.00" under a culture that uses
                        // comma grouping. The local balance goes through FmtCurr.
                        var excelData = lines.Select(d => new[] { d.Name, d.CurrencyCode, $"{d.CurrencySymbol} {d.ForeignBalance:N2}", FmtCurr(d.Balance) }).ToList();
                        var excelBytes = BuildExcelBytes("SL", f.YearName, p.PeriodName,
                            new[] { "Vendor / Client / Account Profile", "Currency", "Original Balance", "Local Equivalent (Base)" }, excelData);
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Detailed Sub-Ledger Schedules", p.PeriodName, f.YearName, now, ("Total Aggregated Outstanding", FmtCurr(totalBalance))), excelBytes, BuildCsv(excelData));
                    }

                case "sales-analysis":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // Sales are fetched by the period's start and end dates rather than by its
                        // id. A null result becomes an empty list, which gives an empty sheet and
                        // zero Word totals.
                        var data = await _glReporting.GetSalesAnalysisAsync(p.StartDate, p.EndDate) ?? new List<SalesAnalysisRow>();
                        var pdfBytes = GenerateSalesAnalysisPdf(data, p, f, now);
                        // Margin percent is gross profit over revenue times 100: for example,
                        // revenue 200 and cost 150 give 50 / 200 * 100 = 25. Zero revenue gives 0,
                        // which avoids a decimal DivideByZeroException. Quantity is shown with two
                        // decimals, not as currency.
                        var excelData = data.Select(s => new[] { s.CategoryName, s.ItemCode, s.ItemName, s.Quantity.ToString("N2"), FmtCurr(s.TotalRevenue), FmtCurr(s.TotalCost), FmtCurr(s.TotalRevenue - s.TotalCost), FmtPct(s.TotalRevenue != 0 ? (s.TotalRevenue - s.TotalCost) / s.TotalRevenue * 100m : 0) }).ToList();
                        var excelBytes = BuildExcelBytes("SA", f.YearName, p.PeriodName,
                            new[] { "Stock Group", "Stock Code", "Product / Service Description", "Quantity Sold", "Total Revenue", "Total COGS / Cost", "Gross Profit", "Margin %" }, excelData);
                        // The Word totals are summed from the unformatted rows, not from the
                        // formatted cells.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Sales Analysis Report (Gross Margin)", p.PeriodName, f.YearName, now, ("Total Revenue", FmtCurr(data.Sum(x => x.TotalRevenue))), ("Total Gross Profit", FmtCurr(data.Sum(x => x.TotalRevenue - x.TotalCost)))), excelBytes, BuildCsv(excelData));
                    }

                case "inventory-reconciliation":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The reconciliation call takes no period, so the resolved window only
                        // labels the outputs. A null result becomes an empty list.
                        var data = await _inventoryRecon.GetReconciliationReportAsync() ?? new List<InventoryReconciliationRow>();
                        var excelData = data.Select(r => new[] { r.AccountNumber, r.AccountName, FmtCurr(r.GlBalance), FmtCurr(r.StockValue), FmtCurr(r.Variance) }).ToList();
                        var excelBytes = BuildExcelBytes("IR", f.YearName, p.PeriodName,
                            new[] { "Account No.", "Account Name", "GL Balance", "Stock Value", "Variance" }, excelData);
                        // No PDF is produced for this report. The payload's first argument is
                        // null, so its consumers must allow a missing PDF.
                        return new GeneratedReportPayload(null, BuildWord("Inventory vs GL Reconciliation", p.PeriodName, f.YearName, now, ("Roll-up GL Balance", FmtCurr(data.Sum(x => x.GlBalance))), ("Roll-up Stock Value", FmtCurr(data.Sum(x => x.StockValue)))), excelBytes, BuildCsv(excelData));
                    }

                case "project-profitability":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // Project figures are requested for the resolved period's id, and a null
                        // result becomes an empty list.
                        var data = await _glReporting.GetProjectReportAsync(new[] { p.FinancialPeriodId }) ?? new List<ProjectProfitabilitySummary>();
                        var excelData = data.Select(s => new[] { s.ProjectCode, s.ProjectName, FmtCurr(s.Revenue), FmtCurr(s.CostOfSales), FmtCurr(s.GrossProfit), FmtCurr(s.Expenses), FmtCurr(s.NetProfit) }).ToList();
                        var excelBytes = BuildExcelBytes("PP", f.YearName, p.PeriodName,
                            new[] { "Project Code", "Project Name", "Contract Value Billed", "Direct Cost of Sales", "Gross Profit", "Operating Expenses", "Net Profit" }, excelData);
                        // Like the inventory reconciliation, this payload carries no PDF.
                        return new GeneratedReportPayload(null, BuildWord("P&L By Project Report", p.PeriodName, f.YearName, now, ("Total Revenue Base", FmtCurr(data.Sum(x => x.Revenue))), ("Total Net Profit", FmtCurr(data.Sum(x => x.NetProfit)))), excelBytes, BuildCsv(excelData));
                    }

                // ── Cash Flow analysis ───────────────────────────────────────────

                case "weekly-cashflow":
                    {
                        // The window supplies only captions here, because the forecast call takes
                        // no period.
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The weeks come from the rolling 13-week cash flow forecast from today.
                        var data = await _cashFlowForecasting.GetRolling13WeekForecastAsync();
                        // This one list feeds the PDF, the sheet and the CSV, so all three show
                        // the same week lines.
                        var rows = new List<string[]>();
                        // Rows are added only when the forecast returned weeks. Otherwise the
                        // PDF, Excel and CSV carry headers only.
                        if (data.Weeks.Count > 0)
                        {
                            foreach (var line in data.Weeks)
                            {
                                // The second cell packs the week's net flow with its opening,
                                // inflows, operating outflows, non-operating flow and closing in
                                // one string. For example, "1,234.50 (10/20/30/40/50)": the amount
                                // has two decimals and the splits have none.
                                rows.Add(new[] { line.Label, $"{line.NetCashFlow:N2} ({line.OpeningBalance:N0}/{line.TotalInflows:N0}/{line.TotalOperatingOutflows:N0}/{line.NetNonOperatingCashFlow:N0}/{line.ClosingBalance:N0})" });
                            }
                            // The totals row is appended after the weeks and shows the forecast's
                            // own Net13WeekCashChange rather than a sum of the weekly figures
                            // above.
                            rows.Add(new[] { "NET MOVEMENT (TOTALS)", FmtCurr(data.Net13WeekCashChange) });
                        }

                        // The generic PDF builder takes a named tuple of titles, captions, filter
                        // texts, headers and rows, plus separate report-level title, captions,
                        // filter and export time. Both GeneratedAt and repExportedAt use the same
                        // now.
                        var pdfBytes = GeneratePdf((ReportTitle: "Weekly Cash Flow Analysis", ReportSubtitle: "Operational Cash Management Suite", Caption1: f.YearName, Caption2: "Talnomex Weekly Digital Breaks", Caption3: string.Empty, FilterLabel: "Contract or Categorical Filter Boundary", FilterValue: "Unrestricted Comprehensive Scopes", EntityLabel: "Global Account Cluster", StatusLabel: "Consolidated", GeneratedAt: now, ExportedBy: "System", Headers: new[] { "Financial Chronometric Trail Nodes", "Net Movement Multi-Block Summation Breakdown" }, Rows: rows),
                            repTitle: "Weekly Cash Flow Analysis Report", repCaptions: new[] { f.YearName, p.PeriodName, "1-Week, 2-Week, 3-Week, 4-Week, To-Date Compilation" },
                            repFilter: "Global Daily Tracking Segments", repExportedAt: now);

                        var excelBytes = BuildExcelBytes("WCF", f.YearName, p.PeriodName, new[] { "Chronometric Node Description", "Net Value Calculation Combined / Split Node Breakdown" }, rows);
                        // The Word total is read straight from the forecast, so it is filled in
                        // even when no weeks came back and the sheet is empty.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Weekly Cash Flow Analysis", p.PeriodName, f.YearName, now, ("Weekly Client Net Balances", FmtCurr(data.Net13WeekCashChange))), excelBytes, BuildCsv(rows));
                    }

                case "cash-flow":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // One indirect-method statement for the resolved period is loaded by its
                        // id, and the rows below are built from its sections.
                        var stmt = await _glReporting.GetCashFlowStatementAsync(p.FinancialPeriodId);
                        // The operating section lists net profit first, then depreciation, then
                        // the working-capital lines; investing and financing follow it.
                        var (op, inv, fin) = (stmt.Sections[0], stmt.Sections[1], stmt.Sections[2]);
                        var rows = new List<string[]>
                    {
                        new[] { "I. CASH FROM OPERATING ACTIVITIES", "" },
                        new[] { "   Net Profit / (Loss)", FmtCurr(op.Lines[0].Amount) },
                        new[] { "   Adjustments for Non-Cash Movements", FmtCurr(op.Lines[1].Amount) },
                        new[] { "   Working Capital Movements", FmtCurr(op.Lines.Skip(2).Sum(x => x.Amount)) },
                        new[] { "Net Cash Flow from Operating Activities", FmtCurr(op.SectionTotal) },
                        new[] { "", "" },
                        new[] { "II. CASH FROM INVESTING ACTIVITIES", "" },
                        new[] { "   Capital Expenditure & Investments", FmtCurr(inv.Lines.Sum(x => x.Amount)) },
                        new[] { "Net Cash Flow from Investing Activities", FmtCurr(inv.SectionTotal) },
                        new[] { "", "" },
                        new[] { "III. CASH FROM FINANCING ACTIVITIES", "" },
                        new[] { "   Loans, Equity & Share Capital Movements", FmtCurr(fin.Lines.Sum(x => x.Amount)) },
                        new[] { "Net Cash Flow from Financing Activities", FmtCurr(fin.SectionTotal) },
                        new[] { "=== NET INCREASE / (DECREASE) IN CASH ===", FmtCurr(stmt.NetIncreaseDecreaseInCash) }
                    };

                        // Only the year and period captions and the rows depend on data. The
                        // filter, status and framework texts are fixed labels.
                        var pdfBytes = GeneratePdf((ReportTitle: "Cash Flow Statement (Indirect Method)", ReportSubtitle: "Reporting Period Liquidity Movement Audit Summary", Caption1: f.YearName, Caption2: p.PeriodName, Caption3: string.Empty, FilterLabel: "Framework Mode", FilterValue: "IFRS / Gaap Compliant Alignment", EntityLabel: "Group Structure", StatusLabel: "Compliant", GeneratedAt: now, ExportedBy: "System", Headers: new[] { "Liquidity Activity Structure Component", "Mathematical Liquidity Cluster" }, Rows: rows),
                            repTitle: "Cash Flow Statement (Indirect Method) Report", repCaptions: new[] { f.YearName, p.PeriodName, "IFRS / Gaap Compliant Alignment" },
                            repFilter: "Net Profit Nodes: Cash Movement", repExportedAt: now);

                        // The sheet and the CSV receive the same rows as the PDF, including the
                        // spacer rows and the section headings with empty amounts.
                        var excelBytes = BuildExcelBytes("CF", f.YearName, p.PeriodName, new[] { "Activity Structure Node", "Calculated Liquidity Value Output" }, rows);
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Cash Flow Statement (Indirect Method)", p.PeriodName, f.YearName, now, ("Net Operating Cash Flow", FmtCurr(op.SectionTotal)), ("Net Increase In Cash", FmtCurr(stmt.NetIncreaseDecreaseInCash))), excelBytes, BuildCsv(rows));
                    }

                case "cash-position-dashboard":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The dashboard figures come from one cash-flow object for the resolved
                        // period, fetched by id.
                        var dto = await _cashflow.GetAsync(p.FinancialPeriodId);
                        // The figures come from the direct cash flow of the resolved period, and
                        // its date range is printed in the caption.
                        var pdfBytes = GeneratePdf((ReportTitle: "Cash Position Dashboard", ReportSubtitle: "Enterprise Liquidity Indicators Map Tracking", Caption1: f.YearName, Caption2: $"Analytics Scope: {p.StartDate:dd MMM yyyy} - {p.EndDate:dd MMM yyyy}", Caption3: string.Empty, FilterLabel: "Liquidity Mode", FilterValue: "Active Real-time Banking Summaries", EntityLabel: "Global summary Cluster", StatusLabel: "Optimized", GeneratedAt: now, ExportedBy: "System", Headers: new[] { "System Diagnostics metric Node", "Tracking Value node Computation" }, Rows: new() { new[] { "Current Bank Trust Liquidity Balance", FmtCurr(dto.ClosingCashBalance) }, new[] { "Working Cumulative Collections metric Cycle", FmtCurr(dto.TotalInflows) }, new[] { "Operational Distributions Outflows metric Gauge", FmtCurr(dto.TotalDirectOperatingOutflows) }, new[] { "Net Terminating Stream Condition", FmtCurr(dto.NetCashMovement) } }),
                            repTitle: "Cash Position Executive Dashboard Overlay", repCaptions: new[] { f.YearName, $"{p.StartDate:dd MMM yyyy} - {p.EndDate:dd MMM yyyy}" },
                            repFilter: "Global Tracking Nodes Dashboard Aggregation Metrics", repExportedAt: now);
                        // The Excel rows are built apart from the PDF rows. They use the same four
                        // dto fields in the same order, but only the first label matches the
                        // PDF's.
                        var excelBytes = BuildExcelBytes("CD", f.YearName, p.PeriodName, new[] { "Dashboard KPI Structural Metrics", "Consolidated Liquidity metric Output" }, new[] { new[] { "Current Bank Trust Liquidity Balance", FmtCurr(dto.ClosingCashBalance) }, new[] { "Summed Collections metric Hub", FmtCurr(dto.TotalInflows) }, new[] { "Summed Distributions metric Hub", FmtCurr(dto.TotalDirectOperatingOutflows) }, new[] { "Calculated Bottom Sub-Node Cash Tracking Performance", FmtCurr(dto.NetCashMovement) } });
                        // The CSV rows are a third copy of the Excel rows, with the same labels
                        // and values. Any change to one list must be repeated in the others to
                        // keep the files aligned.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Cash Position Executive Dashboard Overlay", p.PeriodName, f.YearName, now, ("Aggregated Position Metric Hub", FmtCurr(dto.ClosingCashBalance))), excelBytes, BuildCsv(new[] { new[] { "Current Bank Trust Liquidity Balance", FmtCurr(dto.ClosingCashBalance) }, new[] { "Summed Collections metric Hub", FmtCurr(dto.TotalInflows) }, new[] { "Summed Distributions metric Hub", FmtCurr(dto.TotalDirectOperatingOutflows) }, new[] { "Calculated Bottom Sub-Node Cash Tracking Performance", FmtCurr(dto.NetCashMovement) } }));
                    }

                // ── Reconciliations ──────────────────────────────────────────────

                case "vat-summary":
                    {
                        var (f, p, _) = await ResolveDueReportingWindowAsync();
                        // The VAT 201 figures are requested for the resolved period's id only.
                        var data = await _glReporting.GetVat201Async(new[] { p.FinancialPeriodId });
                        // Output tax comes first with its two breakdown lines, then input tax with
                        // its two, then the net position. Its label depends on the sign: zero
                        // counts as payable, and -1,200 selects the refund label while the amount
                        // keeps its minus sign.
                        var rows = new List<string[]>
                    {
                        new[] { "Output Tax Categories", FmtCurr(data.TotalOutputTax) },
                        new[] { "Standard Rate (15%)", FmtCurr(data.StandardRateVat) },
                        new[] { "Zero Rated / Exports (0%)", FmtCurr(data.ZeroRatedSales) },
                        new[] { "Input Tax Categories", FmtCurr(data.TotalInputTax) },
                        new[] { "Standard Eligible Rate", FmtCurr(data.OtherGoodsVat) },
                        new[] { "Capital Goods Input Tax", FmtCurr(data.CapitalGoodsVat) },
                        new[] { data.NetVatPayable >= 0 ? "Net VAT Payable to SARS" : "Net VAT Refund from SARS", FmtCurr(data.NetVatPayable) }
                    };
                        // StatusLabel uses the same sign test as the last row, so a net of exactly
                        // zero reads "Liability Posted".
                        var pdfBytes = GeneratePdf((ReportTitle: "VAT Summary (Weekly/Monthly)", ReportSubtitle: "SARS Value Added Tax Trailing Compilation Audit Summary", Caption1: f.YearName, Caption2: p.PeriodName, Caption3: string.Empty, FilterLabel: "SARS Form Type", FilterValue: "VAT 201 Declaration Summary Summary", EntityLabel: "Tax Submission Filing", StatusLabel: data.NetVatPayable >= 0 ? "Liability Posted" : "Credit Refund", GeneratedAt: now, ExportedBy: "System", Headers: new[] { "Tax Reporting Ledger Node", "Computed Value Network Matrix" }, Rows: rows),
                            repTitle: "VAT Summary (Weekly & Monthly)", repCaptions: new[] { f.YearName, p.PeriodName, "SARS Form VAT 201" },
                            repFilter: "Inclusive Liability Terminating node cycle", repExportedAt: now);
                        var excelBytes = BuildExcelBytes("VAT", f.YearName, p.PeriodName, new[] { "Tax Reporting ledger Node", "Computed Value Matrix Output" }, rows);
                        // The Word summary shows the net, output and input totals, in that order.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("VAT Summary (Weekly & Monthly)", p.PeriodName, f.YearName, now, ("Terminating Liability Condition", FmtCurr(data.NetVatPayable)), ("Total Aggregated Output", FmtCurr(data.TotalOutputTax)), ("Total Claimed Input", FmtCurr(data.TotalInputTax))), excelBytes, BuildCsv(rows));
                    }

                case "tax-forecast":
                    {
                        // This is the only report here that does not resolve a financial period.
                        // The captions and the Excel period below come from the start of the
                        // forecast's financial year, taxForecast.StartDate.
                        var taxForecast = await _taxForecasting.GetTaxForecastAsync();
                        // The rows mix VAT figures (unsubmitted output and input, current
                        // liability) with year-to-date figures and a projected annual taxable
                        // income, all as computed by the forecast service.
                        var rows = new List<string[]>
                    {
                        new[] { "VAT Output Condition Node", FmtCurr(taxForecast.UnsubmittedOutputVat) },
                        new[] { "VAT Claimed Input Condition Node", FmtCurr(taxForecast.UnsubmittedInputVat) },
                        new[] { "Net Forecast Tax Position String", FmtCurr(taxForecast.CurrentVatLiability) },
                        new[] { "Total Trailing Gross Sales Scope Base", FmtCurr(taxForecast.YtdRevenue) },
                        new[] { "Projected Run-Rate Taxable Income Base", FmtCurr(taxForecast.ProjectedAnnualTaxableIncome) },
                        new[] { "Total Trailing Gross Purchases Base", FmtCurr(taxForecast.YtdCostOfSales) },
                        new[] { "Total Trailing Operating Expenses Base", FmtCurr(taxForecast.YtdExpenses) }
                    };
                        // The captions combine fixed labels with the forecast's start date in day,
                        // short month and year form.
                        var pdfBytes = GeneratePdf((ReportTitle: "Tax Forecast Report Compilation", ReportSubtitle: "Forward Liability Availability Matrix Summation Suite", Caption1: "SARS Projected Statement", Caption2: $"Period Run To-Date Baseline: {taxForecast.StartDate:dd MMM yyyy}", Caption3: string.Empty, FilterLabel: "Calculation Model", FilterValue: "Day-of-Month Day-Rate Proration Normalized", EntityLabel: "Consolidation Global", StatusLabel: "Analytics Projection", GeneratedAt: now, ExportedBy: "System", Headers: new[] { "Financial Metric Nodes", "VAT Compilation Output Condition" }, Rows: rows),
                            repTitle: "Tax Forecast Report", repCaptions: new[] { "South African SARS Taxation System SAST", "Prospective Filing Tracking Baseline" },
                            repFilter: "Operational Balances Runrate snapshot scope", repExportedAt: now);
                        // The Excel year caption is fixed text rather than a financial year name.
                        // The period caption is the start date as a short month name and a
                        // four-digit year.
                        var excelBytes = BuildExcelBytes("TF", "SARS Projected Statement", taxForecast.StartDate.ToString("MMM yyyy"), new[] { "Financial Analysis Node Component", "Calculated Tax Value Output" }, rows);
                        // The Word summary takes the same month-and-year caption as its period and
                        // a fixed country label as its year.
                        return new GeneratedReportPayload(pdfBytes, BuildWord("Tax Forecast Report", taxForecast.StartDate.ToString("MMM yyyy"), "South African Tax", now, ("Projected Tax Net Payable", FmtCurr(taxForecast.CurrentVatLiability)), ("Projected Taxable Income Base", FmtCurr(taxForecast.ProjectedAnnualTaxableIncome))), excelBytes, BuildCsv(rows));
                    }

                default:
                    // An unrecognised key returns null, and callers must treat null as "no such
                    // report" rather than as an empty report.
                    return null;
            }
        }
    }
}
