/*
 * Builds a direct-method cash flow report for one date range from posted journal lines on the
 * accounts the classifier marks as liquid. The flows are grouped into inflow, operating-outflow,
 * debt and non-operating sections, then checked against per-account opening and closing balances.
 * Optional cash KPIs are added at the end. The classifier's bucket totals drive the sections, and
 * the classifier's liquid account ids drive the balance summary. Both use the same classifier
 * instance for one report.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// Direct-method, bank-reconciled cash flow statement built from journals that actually
/// touched a cash / bank account.
/// </summary>
public class DirectCashFlowService
{
    private readonly CompanyDbContext _context;
    /// <summary>
    /// Used only when KPIs are requested.
    /// </summary>
    private readonly CashKpiService _kpis;

    public DirectCashFlowService(CompanyDbContext context, CashKpiService? kpis = null)
    {
        _context = context;
        // When no KPI service is supplied, one is built over the same context, so both query the
        // same company database.
        _kpis = kpis ?? new CashKpiService(context);
    }

    /// <summary>
    /// Throws a plain Exception when the period id does not exist. The period's start and end are
    /// cut to midnight before building.
    /// </summary>
    public async Task<OperationalCashFlowReportDto> GetAsync(Guid periodId, bool includeKpis = true)
    {
        var period = await _context.FinancialPeriods.AsNoTracking()
            .FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId)
            ?? throw new Exception("Financial period not found.");

        // A fresh classifier is built for each call. BuildAsync then reuses it for both the bucket
        // totals and the liquid-account list.
        var classifier = await CashMovementClassifier.CreateAsync(_context);
        return await BuildAsync(classifier, period.FinancialPeriodId, period.PeriodName,
            period.StartDate.Date, period.EndDate.Date, includeKpis);
    }

    /// <summary>Core builder.</summary>
    public async Task<OperationalCashFlowReportDto> BuildAsync(CashMovementClassifier classifier,
        Guid periodId, string periodName, DateTime start, DateTime end, bool includeKpis = true)
    {
        var report = new OperationalCashFlowReportDto
        {
            PeriodId = periodId,
            PeriodName = periodName,
            StartDate = start,
            EndDate = end
        };

        // 1. Classify every posted movement that touched a liquid account.
        var result = await CashActuals.LoadAsync(_context, classifier, start, end);
        // Bucket totals are signed: receipts are positive and payments negative. GetValueOrDefault
        // gives 0 for a bucket with no movement.
        var b = result.Buckets;

        var inflowSection = new OperationalCashFlowSectionDto
        {
            SectionKey = "INFLOWS",
            SectionTitle = "1. Cash Inflows (Receipts)",
            IsPositiveFlow = true
        };
        // Inflow lines are listed in CashBuckets order, and each signed total is used as it
        // stands.
        foreach (var bucket in CashBuckets.InflowBuckets)
            AddLine(inflowSection, bucket, b.GetValueOrDefault(bucket), isInflow: true, result);
        inflowSection.SectionTotal = inflowSection.Lines.Sum(l => l.ActualAmount);
        report.Sections.Add(inflowSection);
        report.TotalInflows = inflowSection.SectionTotal;

        var outflowSection = new OperationalCashFlowSectionDto
        {
            SectionKey = "OPERATING_OUTFLOWS",
            SectionTitle = "2. Operational Cash Outflows",
            IsPositiveFlow = false
        };
        // Outflow totals are negated so payments show as positive amounts. For example, a bucket
        // total of -12,000 becomes a line of 12,000.
        foreach (var bucket in CashBuckets.OperatingOutflowBuckets)
            AddLine(outflowSection, bucket, -b.GetValueOrDefault(bucket), isInflow: false, result);
        outflowSection.SectionTotal = outflowSection.Lines.Sum(l => l.ActualAmount);
        report.Sections.Add(outflowSection);
        report.TotalDirectOperatingOutflows = outflowSection.SectionTotal;

        // For example, inflows of 100,000 less operating outflows of 70,000 give 30,000.
        report.NetOperatingCashFlow = Math.Round(report.TotalInflows - report.TotalDirectOperatingOutflows, 2);
        // The margin is the same currency amount as the net flow, not a ratio.
        report.OperatingCashMargin = report.NetOperatingCashFlow;

        // 3. Debt service
        report.FinanceCostOutflows = -b.GetValueOrDefault("Finance Costs (Interest & Fees)");
        // Finance costs feed only TotalDebtServiceOutflows here. The debt section line shows
        // principal alone.
        report.DebtPrincipalOutflows = -b.GetValueOrDefault("Debt Principal Repayments");

        var debtSection = new OperationalCashFlowSectionDto
        {
            SectionKey = "DEBT_SERVICE",
            SectionTitle = "3. Debt Principal Repayments",
            IsPositiveFlow = false
        };
        AddLine(debtSection, "Debt Principal Repayments", report.DebtPrincipalOutflows, false, result);
        debtSection.SectionTotal = debtSection.Lines.Sum(l => l.ActualAmount);
        report.Sections.Add(debtSection);
        report.TotalDebtServiceOutflows = Math.Round(report.DebtPrincipalOutflows + report.FinanceCostOutflows, 2);
        // Only principal is deducted here. For example, a net operating flow of 30,000 less
        // principal of 5,000 gives 25,000.
        report.NetCashSurplusDeficit = Math.Round(
            report.NetOperatingCashFlow - report.DebtPrincipalOutflows, 2);

        // 4. Investment / financing / equity / clearing
        report.CapexOutflows = -b.GetValueOrDefault("CAPEX (Asset Purchases)");
        report.DividendsDrawingsOutflows = -b.GetValueOrDefault("Dividends & Drawings");
        report.FinancingInflows = b.GetValueOrDefault("Financing & Capital Inflows");
        report.UnclassifiedNetFlows = b.GetValueOrDefault("Clearing & Suspense (Unclassified)");

        var nonOperating = new OperationalCashFlowSectionDto
        {
            SectionKey = "NON_OPERATING",
            SectionTitle = "4. Investment, Financing & Distributions",
            IsPositiveFlow = false
        };
        AddLine(nonOperating, "CAPEX (Asset Purchases)", report.CapexOutflows, false, result);
        AddLine(nonOperating, "Dividends & Drawings", report.DividendsDrawingsOutflows, false, result);
        AddLine(nonOperating, "Financing & Capital Inflows", report.FinancingInflows, true, result);
        // Clearing / suspense nets to zero across a well-controlled ledger; when it does
        // carry value it is an item management must reclassify, shown as absolute cash.
        if (report.UnclassifiedNetFlows != 0m)
        {
            // A positive clearing balance is shown as an inflow and a negative one as an outflow.
            // For example, -800 becomes an outflow line of 800.
            AddLine(nonOperating, "Clearing & Suspense (Unclassified)",
                Math.Abs(report.UnclassifiedNetFlows), report.UnclassifiedNetFlows > 0m, result);
        }
        // Non-operating lines all hold positive amounts, so the direction comes from IsInflow. For
        // example, financing 15,000, CAPEX 10,000, dividends 2,000 and clearing outflow 800 total
        // 2,200.
        nonOperating.SectionTotal = Math.Round(nonOperating.Lines.Sum(l => l.IsInflow ? l.ActualAmount : -l.ActualAmount), 2);
        report.Sections.Add(nonOperating);

        // The same sign split as the clearing line: a positive clearing balance counts toward
        // inflows and a negative one toward outflows.
        report.NonOperatingInflows = Math.Round(report.FinancingInflows + Math.Max(0m, report.UnclassifiedNetFlows), 2);
        report.NonOperatingOutflows = Math.Round(report.CapexOutflows + report.DividendsDrawingsOutflows
            + Math.Max(0m, -report.UnclassifiedNetFlows), 2);
        report.NetCashMovement = Math.Round(result.NetMovement, 2);

        // 5. Per-bank reconciliation summary (bank-verification ready)
        var liquidIds = classifier.LiquidAccountIds.ToList();
        var liquidAccounts = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => liquidIds.Contains(a.AccountId))
            .ToListAsync();

        // Opening balances are taken at the day before the period starts, so journals on the first
        // day count as movement and not as opening cash.
        var opening = await CashActuals.BalancesAsync(_context, classifier, start.AddDays(-1));
        var closing = await CashActuals.BalancesAsync(_context, classifier, end);

        var startD = start.Date;
        // The half-open range [start, end + 1 day) includes journals posted at any time on the
        // last day.
        var endCut = end.Date.AddDays(1);
        // Per-account debit and credit totals for posted journals in the period. Debits to a cash
        // account are reported as inflows and credits as outflows.
        var perAccount = await _context.JournalLines.AsNoTracking()
            .Where(l => liquidIds.Contains(l.AccountId) && l.Journal != null && l.Journal.IsPosted
                && l.Journal.JournalDate >= startD && l.Journal.JournalDate < endCut)
            .GroupBy(l => l.AccountId)
            .Select(g => new { g.Key, Dr = g.Sum(x => x.Debit), Cr = g.Sum(x => x.Credit) })
            .ToListAsync();

        foreach (var acc in liquidAccounts.OrderBy(a => a.AccountNumber))
        {
            // A linear search per account over the grouped results, with one entry per account
            // that had lines.
            var due = perAccount.FirstOrDefault(m => m.Key == acc.AccountId);
            var op = opening.GetValueOrDefault(acc.AccountId);
            var cl = closing.GetValueOrDefault(acc.AccountId);
            // Accounts with no opening balance, no closing balance and no journal lines in the
            // period are left out of the summary.
            if (op == 0m && cl == 0m && due == null) continue;

            report.BankAccounts.Add(new OperationalCashFlowBankSummaryDto
            {
                AccountId = acc.AccountId,
                AccountNumber = acc.AccountNumber,
                AccountName = acc.AccountName,
                OpeningBalance = op,
                Inflows = Math.Round(due?.Dr ?? 0m, 2),
                Outflows = Math.Round(due?.Cr ?? 0m, 2),
                ClosingBalance = cl
            });
        }

        report.OpeningCashBalance = Math.Round(opening.Values.Sum(), 2);
        report.ClosingCashBalance = Math.Round(closing.Values.Sum(), 2);
        // Rebuilds the closing figure from opening cash and the classified flows rather than from
        // ledger balances.
        report.ReconciledEndingCashBalance = Math.Round(
            report.OpeningCashBalance + report.NetCashSurplusDeficit + report.NetNonOperatingCashFlow, 2);

        // 6. Data-quality warnings
        if (classifier.LiquidAccountIds.Count == 0)
            report.DataWarnings.Add("No bank / cash accounts were found. Flag your bank accounts as 'Bank Account' in the Chart of Accounts.");
        if (result.JournalCount == 0)
            report.DataWarnings.Add($"No posted bank or cash transactions were found between {start:dd MMM yyyy} and {end:dd MMM yyyy}.");
        if (report.UnclassifiedNetFlows != 0m)
            report.DataWarnings.Add($"R {Math.Abs(report.UnclassifiedNetFlows):N2} moved through clearing / suspense accounts and could not be classified.");
        // A difference of one cent or more triggers the warning.
        if (Math.Abs(report.ReconciliationDiscrepancy) >= 0.01m)
            report.DataWarnings.Add($"Classified movements differ from the bank balance change by R {report.ReconciliationDiscrepancy:N2} (check unbalanced or multi-currency journals).");

        if (includeKpis)
        {
            report.DsoDays = await _kpis.CalculateDsoAsync(end);
            // The window starts two months before the period start. For a one-month period it
            // therefore covers about three months.
            var trailingStart = start.AddMonths(-2);
            var trailingOpening = await CashActuals.BalancesAsync(_context, classifier, trailingStart.AddDays(-1));
            // Counts both ends of the window. Max keeps the divisor at least 1 when end falls
            // before the window start.
            var trailingDays = Math.Max(1, (end.Date - trailingStart.Date).Days + 1);
            // For example, a closing balance 90,000 below the trailing opening over 90 days gives
            // -90,000 / 90 × 7 = -7,000 per week.
            var weeklyMovement = (report.ClosingCashBalance - trailingOpening.Values.Sum()) / trailingDays * 7m;
            report.Runway = CashKpiService.CalculateRunway(
                report.ClosingCashBalance, weeklyMovement,
                "Trailing 3-month average net cash movement");
        }

        return report;
    }

    /// <summary>
    /// Lines are keyed by bucket and not by account, so AccountNumber stays empty. A bucket with no
    /// entry in BucketText uses its own name as the description and empty notes.
    /// </summary>
    private static void AddLine(OperationalCashFlowSectionDto section, string bucket,
        decimal amount, bool isInflow, CashActuals.Result actuals)
    {
        var (description, notes) = BucketText.TryGetValue(bucket, out var t)
            ? t
            : (bucket, string.Empty);

        // The transaction count comes from the loaded actuals and is 0 for a bucket with none.
        section.Lines.Add(new OperationalCashFlowLineDto
        {
            Category = bucket,
            Description = description,
            AccountNumber = string.Empty,
            ActualAmount = Math.Round(amount, 2),
            Notes = notes,
            IsInflow = isInflow,
            TransactionCount = actuals.TransactionCounts.GetValueOrDefault(bucket)
        });
    }

    /// <summary>
    /// Keys must match the bucket names used in BuildAsync and CashBuckets exactly. A key that does
    /// not match falls back to the raw bucket name with no notes.
    /// </summary>
    private static readonly Dictionary<string, (string Description, string Notes)> BucketText = new()
    {
        ["Customer Collections"] = ("Customer receipts & cash sales", "Cash actually received from customers (net of refunds)"),
        ["Interest & Other Income"] = ("Interest received & other income", "Bank interest, sundry receipts and other operating income"),
        ["Payroll & Benefits"] = ("Payroll & staff benefits", "Net salaries, wages, pension / medical contributions"),
        ["Suppliers & Direct Costs"] = ("Suppliers & direct cost of sales", "Payments to creditors, inventory, fuel and direct costs"),
        ["Overheads & Facilities"] = ("Overheads & facilities", "Rent, utilities, telecoms, insurance, marketing & admin"),
        ["Taxes & Compliance (SARS)"] = ("SARS taxes & compliance", "VAT201, EMP201 (PAYE/UIF/SDL), income & provisional tax"),
        ["Finance Costs (Interest & Fees)"] = ("Finance costs (interest & bank fees)", "Interest on loans / HP, bank charges and service fees"),
        ["Debt Principal Repayments"] = ("Debt principal repayments", "Capital portion of loans, HP and asset-finance instalments"),
        ["CAPEX (Asset Purchases)"] = ("CAPEX — equipment & asset purchases", "Cash spent on property, plant, vehicles and equipment"),
        ["Dividends & Drawings"] = ("Dividends & owner drawings", "Distributions to shareholders / owners"),
        ["Financing & Capital Inflows"] = ("Loan drawdowns, capital & asset disposals", "New borrowings, capital introduced and asset sale proceeds"),
        ["Clearing & Suspense (Unclassified)"] = ("Clearing & suspense accounts (net)", "Movements through clearing / suspense — review & reclassify")
    };
}
