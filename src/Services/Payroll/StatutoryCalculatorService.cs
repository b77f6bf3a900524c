/*
 * Computes South African statutory payroll figures: periodic PAYE, UIF, SDL, medical tax credits,
 * ETI, the company car benefit, travel and COID figures, and an age from an ID number. Only PAYE
 * and medical credits read the database, by tax-year string; PAYE falls back to built-in rebates
 * and thresholds when those rows are missing. The other methods use their arguments and built-in
 * constants, and nothing is written.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Payroll;

public class StatutoryCalculatorService
{
    private readonly CompanyDbContext _context;

    public StatutoryCalculatorService(CompanyDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Annualises the periodic amount, taxes it on its bracket less age-based rebates, returns 0
    /// below the age-based threshold, then divides by projectionFactor. Example, bracket MinAmount
    /// 100001, BaseTax 10000, 26%: 10000 with factor 12 gives 120000, excess 100000, taxable 20000
    /// and raw tax 15200 before rebates.
    /// </summary>
    public async Task<decimal> CalculatePeriodicTaxAsync(decimal periodicRemuneration, int age, string taxYear, int projectionFactor)
    {
        // Step 1: Calculate gross annual.
        decimal annualRemuneration = periodicRemuneration * projectionFactor;

        // 1. Fetch SARS Tax Brackets for the year
        var brackets = (await _context.SarsTaxBrackets
            .Where(b => b.TaxYear == taxYear)
            .ToListAsync())
            .OrderBy(b => b.MinAmount)
            .ToList();

        if (!brackets.Any())
            return 0; // No brackets configured for this year

        // 2. Fetch Rebates for the year
        var rebates = await _context.SarsRebates
            .FirstOrDefaultAsync(r => r.TaxYear == taxYear);

        decimal primaryRebate = 0;
        if (rebates != null)
        {
            // Rebates stack: from 65 the secondary is added, from 75 the tertiary as well.
            primaryRebate = rebates.PrimaryRebate +
                            (age >= 65 ? rebates.SecondaryRebate : 0) +
                            (age >= 75 ? rebates.TertiaryRebate : 0);
        }
        else
        {
            // Fallback hardcoded rebates if not in DB
            primaryRebate = 17235 + (age >= 65 ? 9444 : 0) + (age >= 75 ? 3145 : 0);
        }

        // 3. Find the applicable bracket
        var bracket = brackets.FirstOrDefault(b =>
            annualRemuneration >= b.MinAmount &&
            (b.MaxAmount == null || annualRemuneration <= b.MaxAmount)) ?? brackets.Last();

        // 4. Calculate raw annual tax
        decimal excess = bracket.MinAmount > 0 ? bracket.MinAmount - 1 : 0;
        // When no bracket contains the amount, such as one below the lowest MinAmount or in a gap,
        // the bracket with the highest MinAmount is used.
        decimal taxableAmount = annualRemuneration - excess;
        decimal rawAnnualTax = bracket.BaseTax + (taxableAmount * (bracket.TaxPercentage / 100));

        // 5. Subtract rebates
        decimal netAnnualTax = Math.Max(0, rawAnnualTax - primaryRebate);

        // 6. SARS Minimum Exemptions Check
        // Fetch TaxThreshold for the year
        var threshold = await _context.SarsThresholds
            .FirstOrDefaultAsync(t => t.TaxYear == taxYear);

        decimal minThreshold = 0;
        if (threshold != null)
        {
            minThreshold = age < 65 ? threshold.ThresholdUnder65 :
                           age < 75 ? threshold.Threshold65To75 :
                           threshold.Threshold75Plus;
        }
        else
        {
            minThreshold = age < 65 ? 95750 :
                           age < 75 ? 148217 :
                           165689;
        }

        // The threshold test uses gross annual remuneration, not tax after rebates; otherwise the
        // result is rounded to cents with Math.Round's default half-to-even rule.
        if (annualRemuneration < minThreshold)
        {
            return 0;
        }
        
        // Step 4: Divide by projection factor
        return Math.Round(netAnnualTax / projectionFactor, 2);
    }

    [Obsolete("Use CalculatePeriodicTaxAsync instead")]
    public async Task<decimal> CalculateMonthlyPAYEAsync(decimal annualRemuneration, int age, string taxYear)
    {
        // Converts annual to monthly and back with factor 12, giving the monthly share of annual
        // tax.
        return await CalculatePeriodicTaxAsync(annualRemuneration / 12, age, taxYear, 12);
    }

    public decimal CalculateUIF(decimal monthlyGross)
    {
        // Threshold for 2026/2027
        decimal threshold = 17712;
        // The base is capped at 17712, so 20000 gives 177.12 and 10000 gives 100.00.
        decimal baseAmount = Math.Min(monthlyGross, threshold);
        return Math.Round(baseAmount * 0.01m, 2);
    }

    public decimal CalculateSDL(decimal monthlyGross, bool isExempt)
    {
        if (isExempt)
        {
            return 0;
        }
        // Cap base remuneration at 0.00, do not multiply negative remuneration
        return Math.Round(Math.Max(0, monthlyGross) * 0.01m, 2);
    }

    public decimal CalculateSDL(
        decimal totalRemuneration,
        decimal companyContributions,
        decimal employeeDeductions,
        decimal companyPortion,
        bool isExempt)
    {
        if (isExempt)
        {
            return 0;
        }

        // SDL Base = totalRemuneration + companyContributions – employeeDeductions – companyPortion
        decimal sdlBase = Math.Max(0, totalRemuneration + companyContributions - employeeDeductions - companyPortion);
        // Example: 20000 + 1000 - 500 - 300 gives a base of 20200 and SDL of 202.00; a negative
        // base becomes 0.
        return Math.Round(sdlBase * 0.01m, 2);
    }

    public async Task<decimal> CalculateMonthlyMedicalCreditsAsync(int dependentCount, string taxYear)
    {
        var credit = await _context.SarsMedicalCredits
            .FirstOrDefaultAsync(c => c.TaxYear == taxYear);

        if (credit == null)
        {
            return 0;
        }

        // Three dependents give main + first + 2 × additional; zero or negative counts give the
        // main amount alone, and the sum is not rounded.
        decimal monthlyCredits = credit.MainMemberAmount;
        if (dependentCount >= 1)
        {
            monthlyCredits += credit.FirstDependentAmount;
        }
        if (dependentCount > 1)
        {
            monthlyCredits += (dependentCount - 1) * credit.AdditionalDependentAmount;
        }
        return monthlyCredits;
    }

    public decimal CalculateETI(decimal monthlyRemuneration, int age, int monthsClaimed)
    {
        if (age < 18 || age > 29)
        {
            return 0;
        }

        if (monthlyRemuneration >= 6500)
        {
            return 0;
        }

        decimal monthlyAmount = 0;
        // Up to 12 months claimed keeps the full amount; from 13 it is halved, so 5500 then gives
        // 250.
        bool isNewEmployer = monthsClaimed <= 12;

        // Only ages 18 to 29 and pay under 6500 qualify; below 2000 pay is halved, from 2000 to
        // 4500 the amount is 1000, above that it drops by half the excess, so 5500 gives 500 and
        // 6500 would reach 0.
        if (monthlyRemuneration < 2000)
        {
            monthlyAmount = monthlyRemuneration * 0.5m;
        }
        else if (monthlyRemuneration >= 2000 && monthlyRemuneration <= 4500)
        {
            monthlyAmount = 1000;
        }
        else
        {
            monthlyAmount = 1000 - (0.5m * (monthlyRemuneration - 4500));
        }

        // Halved once more than 12 months have been claimed
        if (!isNewEmployer)
        {
            return monthlyAmount / 2;
        }

        return monthlyAmount;
    }

    public decimal CalculateCompanyCarBenefit(decimal determinedValue, bool hasMaintenancePlan, decimal employeeContribution)
    {
        // 300000 without a maintenance plan and 1000 contributed gives 10500 - 1000 = 9500; the
        // result is floored at 0.
        decimal rate = hasMaintenancePlan ? 0.0325m : 0.035m;
        decimal benefit = determinedValue * rate;
        decimal netBenefit = benefit - employeeContribution;
        return Math.Max(0, netBenefit);
    }

    public decimal GetSarsTravelRate(string taxYear)
    {
        // An unlisted tax year gets the same rate as the first listed year; COID below works the
        // same way.
        return taxYear switch
        {
            "2026/2027" => 4.95m,
            "2025/2026" => 4.84m,
            "2024/2025" => 4.84m,
            _ => 4.95m
        };
    }

    public decimal GetCoidAnnualCeiling(string taxYear)
    {
        return taxYear switch
        {
            "2026/2027" => 633168m,
            "2025/2026" => 633168m,
            "2024/2025" => 597328m,
            _ => 633168m
        };
    }

    /// <summary>
    /// Reads the first six characters as two-digit year, month and day; a year that would land
    /// after the current one moves back a century, and age drops by one if this year's birthday is
    /// still ahead. Short input, non-digits or an impossible date give 0.
    /// </summary>
    public int CalculateAgeFromID(string idNumber)
    {
        if (string.IsNullOrEmpty(idNumber) || idNumber.Length < 6)
        {
            return 0;
        }
        try
        {
            int year = int.Parse(idNumber.Substring(0, 2));
            int month = int.Parse(idNumber.Substring(2, 2));
            int day = int.Parse(idNumber.Substring(4, 2));

            int currentYear = DateTime.Now.Year;
            int prefix = (currentYear / 100) * 100;

            int birthYear = year + prefix;
            if (birthYear > currentYear) birthYear -= 100;

            var birthDate = new DateTime(birthYear, month, day);
            int age = currentYear - birthDate.Year;
            if (birthDate > DateTime.Now.AddYears(-age)) age--;

            return age;
        }
        catch
        {
            return 0;
        }
    }
}
