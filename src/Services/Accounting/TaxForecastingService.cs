/*
 * Builds one tax forecast for the financial year that contains today's UTC date, or else for the
 * year with the latest end date. GetTaxForecastAsync loads that year with its periods and sums the
 * year's posted journal lines into revenue, cost of sales and expenses. It adds back the
 * depreciation booked in the year and subtracts a tax allowance computed for each fixed asset. It
 * then scales taxable income to a full year by the fraction of the year that has passed, and
 * prices it with a 27% flat rate and with CalculateSbcTax's bands. The estimates feed the
 * provisional milestones, which join VAT and PAYE dates in a calendar sorted by due date.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public class TaxForecastingService
{
    private readonly CompanyDbContext _context;

    public TaxForecastingService(CompanyDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The sections fill the dto in order, and later ones read earlier results, such as elapsedPct,
    /// totalDays, the CIT estimates and ProvisionalMilestones. Keep that order when moving code.
    /// </summary>
    public async Task<TaxForecastDto> GetTaxForecastAsync()
    {
        var dto = new TaxForecastDto();
        // The time is cut to midnight UTC. Every day count and date comparison below uses this
        // value, so the result is the same all through one UTC day.
        var today = DateTime.UtcNow.Date;

        // 1. Get current financial year (or fallback)
        var currentYear = await _context.FinancialYears
            .Include(y => y.Periods)
            .Where(y => !y.IsClosed && today >= y.StartDate && today <= y.EndDate)
            .FirstOrDefaultAsync();

        // The fallback ignores IsClosed and takes the latest-ending year, which may be past or
        // future. The elapsed percentage then clamps to 100 or 0.
        if (currentYear == null)
        {
            // Try to find the most recent year
            currentYear = await _context.FinancialYears
                .Include(y => y.Periods)
                .OrderByDescending(y => y.EndDate)
                .FirstOrDefaultAsync();

            if (currentYear == null)
            {
                // With no financial years at all, a placeholder range from 1 March to 28 February
                // is returned with every other figure at its default. No journal, asset or VAT
                // query runs.
                dto.YearName = "No Active Financial Year";
                dto.StartDate = new DateTime(today.Year, 3, 1);
                dto.EndDate = new DateTime(today.Year + 1, 2, 28);
                dto.YearElapsedPercentage = 0;
                return dto;
            }
        }

        dto.YearName = currentYear.YearName;
        dto.StartDate = currentYear.StartDate;
        dto.EndDate = currentYear.EndDate;

        // Elapsed percentage (completion of year by time)
        var totalDays = (currentYear.EndDate - currentYear.StartDate).TotalDays;
        var daysPassed = (today - currentYear.StartDate).TotalDays;
        // Without this guard, a year whose EndDate equals its StartDate would divide 0 by 0 when
        // today is that day and give NaN.
        if (totalDays <= 0) totalDays = 365;
        // Days are EndDate minus StartDate, so the last day is not counted. A 364-day span with
        // 182 days passed gives 0.5, stored below as 50.
        var elapsedPct = daysPassed / totalDays;
        if (elapsedPct < 0) elapsedPct = 0;
        if (elapsedPct > 1.0) elapsedPct = 1.0;
        dto.YearElapsedPercentage = Math.Round(elapsedPct * 100, 2);

        // 2. Query all journal lines within the current financial year
        var journalLines = await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Account)
                .ThenInclude(a => a != null ? a.Category : null)
            .Where(l => l.Journal.IsPosted 
                     && l.Journal.JournalDate >= currentYear.StartDate
                     && l.Journal.JournalDate <= currentYear.EndDate)
            .ToListAsync();

        // Calculate YTD Revenue (Credit - Debit in Revenue accounts)
        dto.YtdRevenue = journalLines
            .Where(l => l.Account != null 
                     && (l.Account.CategoryId == AccountCategory.Revenue
                         || l.Account.CategoryId == 603 // Other Income
                         || l.Account.Category?.CategoryName == "Revenue"
                         || l.Account.Category?.CategoryName == "Income"
                         || l.Account.AccountNumber.StartsWith("4")))
            .Sum(l => l.Credit - l.Debit);

        // Calculate YTD Cost of Sales (Debit - Credit in Cost of Sales accounts)
        dto.YtdCostOfSales = journalLines
            .Where(l => l.Account != null 
                     && (l.Account.CategoryId == AccountCategory.CostOfSales
                         || l.Account.Category?.CategoryName == "Cost of Sales"
                         || l.Account.AccountNumber.StartsWith("5")))
            .Sum(l => l.Debit - l.Credit);

        // Calculate YTD Expenses (Debit - Credit in Operating Expenses)
        dto.YtdExpenses = journalLines
            .Where(l => l.Account != null 
                     && l.Account.Category != null
                     && !l.Account.Category.IsBalanceSheet // Income Statement
                     && l.Account.CategoryId != AccountCategory.Revenue 
                     && l.Account.CategoryId != AccountCategory.CostOfSales 
                     && l.Account.CategoryId != 603 
                     && !l.Account.Category.CategoryName.Contains("Revenue")
                     && !l.Account.Category.CategoryName.Contains("Income")
                     && !l.Account.Category.CategoryName.Contains("Cost of Sales")
                     && !l.Account.AccountNumber.StartsWith("4")
                     && !l.Account.AccountNumber.StartsWith("5"))
            .Sum(l => l.Debit - l.Credit);

        // Accounting Net Profit (before adding depreciation back for tax purposes)
        dto.YtdNetAccountingProfit = dto.YtdRevenue - dto.YtdCostOfSales - dto.YtdExpenses;

        // 3. Calculate Depreciation Add Back
        var periodIds = currentYear.Periods.Select(p => p.FinancialPeriodId).ToList();
        // Sums booked depreciation for every period of the chosen year; a year with no periods
        // sums nothing and gives 0. It is added back because the tax allowance computed below
        // takes its place.
        var depreciationEntries = await _context.FixedAssetDepreciations
            .Where(d => periodIds.Contains(d.FinancialPeriodId))
            .SumAsync(d => d.Amount);
        dto.YtdDepreciationAddBack = depreciationEntries;

        // 4. Tax Complementary Depreciation (Tax Wear and Tear Allowance)
        var fixedAssets = await _context.FixedAssets
            .Include(a => a.AssetCategory)
            .Where(a => a.PurchaseDate <= today)
            .ToListAsync();

        decimal ytdTaxDepreciation = 0;
        // Only assets bought on or before today with a positive tax rate count. Each allowance is
        // prorated by the days in use this year over totalDays, which is 365 when the year span
        // was not positive.
        foreach (var asset in fixedAssets)
        {
            var category = asset.AssetCategory;
            if (category == null || category.TaxDepreciationRate <= 0)
                continue;

            // Assets active during current tax year
            var activeFrom = asset.PurchaseDate > currentYear.StartDate ? asset.PurchaseDate : currentYear.StartDate;
            var activeTo = today < currentYear.EndDate ? today : currentYear.EndDate;

            // This skips an asset bought after the chosen year ended, which happens when the
            // fallback year is a past one.
            if (activeFrom > activeTo) continue;

            var daysInUse = (activeTo - activeFrom).TotalDays;
            // An asset in use for 91 of 364 days gives 0.25.
            var proportion = daysInUse / totalDays;
            if (proportion > 1.0) proportion = 1.0;
            // An asset bought today, or any asset when today is the year's start, has zero days in
            // use and adds nothing.
            if (proportion <= 0) continue;

            // TaxCostBasis wins when set; otherwise, for example, a price of 11500 with VAT of
            // 1500 gives 10000.
            var costBasis = asset.TaxCostBasis ?? (asset.PurchasePrice - asset.VatAmount);
            // Categories whose method is neither branch below leave this at 0 and add nothing.
            decimal taxYearDeduction = 0;

            // For example, a cost of 10000 at 20% with proportion 0.25 gives 500.
            if (category.TaxDepreciationMethod == DepreciationMethod.StraightLine)
            {
                // Straight line tax deduction = cost * rate%
                taxYearDeduction = costBasis * (category.TaxDepreciationRate / 100m) * (decimal)proportion;
            }
            else if (category.TaxDepreciationMethod == DepreciationMethod.ReducingBalance)
            {
                // Calculate cumulative tax depreciation on cost basis from purchase up to start of the tax year
                var daysPriorToYear = (currentYear.StartDate - asset.PurchaseDate).TotalDays;
                decimal priorTaxDepreciation = 0;
                if (daysPriorToYear > 0)
                {
                    // Earlier years are counted as 365-day years and charged on cost. An asset
                    // bought 730 days before the year start at 20% on 10000 has 4000 prior, a wdv
                    // of 6000, and a full-year deduction of 1200.
                    var yearsPrior = daysPriorToYear / 365.0;
                    priorTaxDepreciation = costBasis * (category.TaxDepreciationRate / 100m) * (decimal)yearsPrior;
                    // After enough years, for example five at 20%, the wdv is zero and the asset
                    // gives no further allowance.
                    if (priorTaxDepreciation > costBasis)
                        priorTaxDepreciation = costBasis;
                }

                var wdv = costBasis - priorTaxDepreciation;
                if (wdv < 0) wdv = 0;

                taxYearDeduction = wdv * (category.TaxDepreciationRate / 100m) * (decimal)proportion;
            }

            ytdTaxDepreciation += taxYearDeduction;
        }

        // Rounding happens once after summing, so fractions from each asset are not rounded one by
        // one.
        dto.YtdTaxDepreciationDeduction = Math.Round(ytdTaxDepreciation, 2);

        // 5. Tax Computations
        dto.YtdTaxableIncome = dto.YtdNetAccountingProfit + dto.YtdDepreciationAddBack - dto.YtdTaxDepreciationDeduction;

        // 6. Annualize / Forecast Taxable Income
        double multiplier = elapsedPct > 0.05 ? elapsedPct : 1.0; // Safeguard: does not annualize if just begun
        // Dividing by the elapsed fraction scales the YTD figure up. 200000 at 0.5 becomes 400000.
        // Using 1.0 at or below 5% also avoids dividing by zero on the first day.
        dto.ProjectedAnnualTaxableIncome = Math.Round(dto.YtdTaxableIncome / (decimal)multiplier, 2);

        // South Africa CIT = 27% flat rate / Small Business Corporation progressive
        dto.EstimatedCITFlatRate = Math.Round(dto.ProjectedAnnualTaxableIncome * 0.27m, 2);
        // A loss gives a negative projection, so the flat estimate is floored at zero.
        // CalculateSbcTax does the same for its own result.
        if (dto.EstimatedCITFlatRate < 0)
            dto.EstimatedCITFlatRate = 0;

        dto.EstimatedCITSbcScale = CalculateSbcTax(dto.ProjectedAnnualTaxableIncome);

        // 7. Provisional Tax Milestones
        var provisionalStart = currentYear.StartDate;

        // First Period End: 6 months from year start
        var periodOneEnd = provisionalStart.AddMonths(6).AddDays(-1);
        // The first two milestones each take half of both annual estimates, rounded on their own.
        // For example, 108000 gives 54000 each. Milestones already past stay in the list with
        // IsUpcoming false.
        dto.ProvisionalMilestones.Add(new ProvisionalTaxMilestone
        {
            PeriodName = "First Provisional Payment (1st Period)",
            DueDate = periodOneEnd,
            EstimatedTaxFlatRate = Math.Round(dto.EstimatedCITFlatRate * 0.50m, 2),
            EstimatedTaxSbcScale = Math.Round(dto.EstimatedCITSbcScale * 0.50m, 2),
            Description = "First payment due 6 months into the financial year. Requires paying 50% of estimated annual corporate tax.",
            IsUpcoming = periodOneEnd >= today
        });

        // Second Period End: Year End
        var yearEnd = currentYear.EndDate;
        dto.ProvisionalMilestones.Add(new ProvisionalTaxMilestone
        {
            PeriodName = "Second Provisional Payment (2nd Period)",
            DueDate = yearEnd,
            EstimatedTaxFlatRate = Math.Round(dto.EstimatedCITFlatRate * 0.50m, 2),
            EstimatedTaxSbcScale = Math.Round(dto.EstimatedCITSbcScale * 0.50m, 2),
            Description = "Second payment due at the end of the financial year. Settles the remainder of estimated annual corporate tax.",
            IsUpcoming = yearEnd >= today
        });

        // Top-Up Payment: 6 months after year end
        var topUpDate = currentYear.EndDate.AddMonths(6).AddDays(-1);
        // The top-up carries no amounts; only its date is worked out, six months after year end
        // less one day.
        dto.ProvisionalMilestones.Add(new ProvisionalTaxMilestone
        {
            PeriodName = "Third Provisional Payment (Top-Up)",
            DueDate = topUpDate,
            EstimatedTaxFlatRate = 0,
            EstimatedTaxSbcScale = 0,
            Description = "Optional third top-up payment due 6 months after year-end to cover any remaining tax shortfalls and avoid interest.",
            IsUpcoming = topUpDate >= today
        });

        // 8. VAT201 Bi-Monthly audit
        var unsubmittedJournalLines = await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Account)
                .ThenInclude(a => a != null ? a.Category : null)
            .Where(l => l.Journal.IsPosted
                     && l.VatSubmissionId == null
                     && (l.VatAmount != 0
                         || (l.Account != null
                             && (l.Account.AccountNumber == "2150" || l.Account.AccountNumber == "2151" ||
                                 l.Account.AccountName.Contains("VAT Output") || l.Account.AccountName.Contains("VAT Input") ||
                                 l.Account.AccountName.Contains("Output Tax") || l.Account.AccountName.Contains("Input Tax")))))
            .ToListAsync();

        // Lines are sorted into output or input VAT by fixed account numbers or account-name
        // fragments. Lines matching neither still drive the fallbacks below.
        var outputVatLines = unsubmittedJournalLines.Where(l => l.Account != null && (l.Account.AccountNumber == "2150" || l.Account.AccountName.Contains("VAT Output") || l.Account.AccountName.Contains("Output Tax"))).ToList();
        var inputVatLines = unsubmittedJournalLines.Where(l => l.Account != null && (l.Account.AccountNumber == "2151" || l.Account.AccountName.Contains("VAT Input") || l.Account.AccountName.Contains("Input Tax"))).ToList();

        // If even one output control line exists, output VAT is the net credit of those lines
        // only. Otherwise it falls back to the VatAmount on revenue-type lines.
        dto.UnsubmittedOutputVat = outputVatLines.Any() 
            ? outputVatLines.Sum(l => l.Credit - l.Debit) 
            : unsubmittedJournalLines.Where(l => l.Account != null
                && (l.Account.CategoryId == AccountCategory.Revenue
                    || l.Account.CategoryId == 603 // Other Income
                    || l.Account.Category?.CategoryName == "Revenue"
                    || l.Account.Category?.CategoryName == "Income"
                    || l.Account.AccountNumber.StartsWith("4")))
                .Sum(l => l.VatAmount);

        // Input VAT mirrors this with net debit. Its fallback covers expense, cost-of-sales and
        // asset-type lines, and leaves out accounts starting with 1 that are 1230 or are named for
        // bank or cash.
        dto.UnsubmittedInputVat = inputVatLines.Any()
            ? inputVatLines.Sum(l => l.Debit - l.Credit)
            : unsubmittedJournalLines.Where(l => l.Account != null
                && (l.Account.CategoryId == AccountCategory.Expense
                    || l.Account.CategoryId == AccountCategory.CurrentAsset
                    || l.Account.CategoryId == 604 // Other Expenses
                    || l.Account.CategoryId == 601 // Finance Charges
                    || l.Account.CategoryId == AccountCategory.CostOfSales
                    || l.Account.CategoryId == AccountCategory.NonCurrentAsset
                    || l.Account.Category?.CategoryName == "Operating Expenses"
                    || l.Account.Category?.CategoryName == "Cost of Sales"
                    || l.Account.Category?.CategoryName == "Expenses"
                    || l.Account.Category?.CategoryName == "Assets"
                    || l.Account.Category?.CategoryName == "Non-Current Assets"
                    || l.Account.Category?.CategoryName == "Current Assets"
                    || l.Account.AccountNumber.StartsWith("5")
                    || l.Account.AccountNumber.StartsWith("6")
                    || (l.Account.AccountNumber.StartsWith("1") && 
                        l.Account.AccountNumber != "1230" 
                        && !l.Account.AccountName.Contains("Bank")
                        && !l.Account.AccountName.Contains("Cash"))))
                .Sum(l => l.VatAmount);

        // This is positive when unsubmitted output VAT exceeds input VAT.
        dto.CurrentVatLiability = dto.UnsubmittedOutputVat - dto.UnsubmittedInputVat;

        // Determine next bi-monthly deadline
        var activePeriod = currentYear.Periods.FirstOrDefault(p => today >= p.StartDate && today <= p.EndDate);
        if (activePeriod == null)
        {
            // When no period of the year contains today, as in a fallback year, the latest-ending
            // period is used instead.
            activePeriod = currentYear.Periods.OrderByDescending(p => p.EndDate).FirstOrDefault();
        }

        // The deadline is the last day of the month after the month the period ends. A period
        // ending in March gives the last day of April. With no periods, today's month is used the
        // same way.
        dto.NextVatDeadline = activePeriod != null 
            ? new DateTime(activePeriod.EndDate.Year, activePeriod.EndDate.Month, 1).AddMonths(2).AddDays(-1)
            : new DateTime(today.Year, today.Month, 1).AddMonths(2).AddDays(-1);

        // 9. Compliance Calendar Events
        var nextMonth = today.AddMonths(1);
        var payeDate = new DateTime(today.Year, today.Month, 7);
        // On the 7th itself this month's date is kept; after it, the date moves to the 7th of next
        // month.
        if (payeDate < today)
        {
            payeDate = new DateTime(nextMonth.Year, nextMonth.Month, 7);
        }

        dto.ComplianceEvents.Add(new TaxComplianceEvent
        {
            Title = "PAYE / EMP201 Submission",
            DueDate = payeDate,
            Status = payeDate >= today ? "Pending" : "Overdue",
            Description = "Monthly payroll tax (PAYE, UIF, SDL) submission and payment to SARS."
        });

        dto.ComplianceEvents.Add(new TaxComplianceEvent
        {
            Title = "VAT201 Bi-Monthly Return",
            DueDate = dto.NextVatDeadline,
            Status = "Pending",
            Description = "Bi-monthly value-added tax return filing and clearing payment."
        });

        // Only milestones still due on or after today go into the calendar.
        foreach (var milestone in dto.ProvisionalMilestones)
        {
            if (milestone.IsUpcoming)
            {
                dto.ComplianceEvents.Add(new TaxComplianceEvent
                {
                    Title = milestone.PeriodName,
                    DueDate = milestone.DueDate,
                    Status = "Pending",
                    Description = milestone.Description
                });
            }
        }

        // OrderBy is stable, so events due on the same date keep the order they were added in.
        dto.ComplianceEvents = dto.ComplianceEvents.OrderBy(e => e.DueDate).ToList();

        return dto;
    }

    /// <summary>
    /// Applies banded rates to the projected income. Each band adds its rate on the part above its
    /// floor to the total tax of the bands below.
    /// </summary>
    private decimal CalculateSbcTax(decimal taxableIncome)
    {
        if (taxableIncome <= 0) return 0;

        decimal tax = 0;
        if (taxableIncome <= 95_000)
        {
            tax = 0;
        }
        else if (taxableIncome <= 365_000)
        {
            // For example, 200000 gives 105000 × 0.07 = 7350.
            tax = (taxableIncome - 95_000) * 0.07m;
        }
        else if (taxableIncome <= 550_000)
        {
            // 18900 is the full 7% band, 270000 × 0.07. For example, 400000 gives 18900 + 35000 ×
            // 0.21 = 26250.
            tax = 18_900 + ((taxableIncome - 365_000) * 0.21m);
        }
        else
        {
            // 57750 is 18900 plus the full 21% band of 185000 × 0.21 = 38850. For example, 600000
            // gives 57750 + 13500 = 71250.
            tax = 57_750 + ((taxableIncome - 550_000) * 0.27m);
        }

        return Math.Round(tax, 2);
    }
}
