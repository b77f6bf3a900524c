using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// The figures a founder actually runs a business on: DSO, burn and runway.
///
/// Design rules:
///   • DSO is a rolling, trailing figure computed straight from the ledger.
///   • Fx-adjustment lines never count towards the invoiced revenue in the DSO window.
/// </summary>
public class CashKpiService
{
    private readonly CompanyDbContext _context;

    public CashKpiService(CompanyDbContext context)
    {
        _context = context;
    }

    public const string MinimumBufferSettingKey = "CASH_MINIMUM_BUFFER";

    /// <summary>System-wide minimum cash buffer (SystemSettings), falling back to <see cref="DefaultMinimumBuffer"/>.</summary>
    public async Task<decimal> GetMinimumBufferAsync()
    {
        // A missing setting yields null, which ParseAmount turns into the default.
        var setting = await _context.SystemSettings
            .AsNoTracking()
            .Where(s => s.SettingKey == MinimumBufferSettingKey)
            .Select(s => s.SettingValue)
            .FirstOrDefaultAsync();

        return ParseAmount(setting) ?? DefaultMinimumBuffer;
    }

    public const decimal DefaultMinimumBuffer = 50000m;

    /// <summary>Parses "50000", "R50 000" etc. Returns null if not a meaningful number.</summary>
    public static decimal? ParseAmount(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Strips currency prefixes, spaces and thousands separators, so "R50 000" and "50,000"
        // both parse to 50000; any letter R anywhere is removed.
        var cleaned = raw
            .Replace("R", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", "")
            .Replace(",", "");
        // Negative or unparsable values return null so the caller falls back to the default
        // buffer.
        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0
            ? v
            : null;
    }

    /// <summary>
    /// Rolling DSO as at <paramref name="asOf"/>: the debtors control balance against the gross
    /// invoiced on that account over the trailing <paramref name="lookbackDays"/>.
    /// </summary>
    public async Task<decimal> CalculateDsoAsync(DateTime asOf, int lookbackDays = 90)
    {
        var debtors = await _context.ChartOfAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.AccountNumber == "1230");

        // Without the debtors account there is no ledger to measure, so DSO reads as 0.
        if (debtors == null) return 0;

        // The cutoff is the start of the day after asOf, so journals dated any time on asOf count
        // and the window is exclusive at the top. With asOf = 31 Mar and 90 days, the window runs
        // from 2 Jan to 31 Mar inclusive.
        var cutoff = asOf.Date.AddDays(1);
        var windowStart = cutoff.AddDays(-lookbackDays);

        // Debtors balance as at the cutoff.
        var arBalance = await _context.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == debtors.AccountId && l.Journal != null && l.Journal.IsPosted
                && l.Journal.JournalDate < cutoff)
            .SumAsync(l => (decimal?)(l.Debit - l.Credit)) ?? 0;

        // Gross invoiced in the window: debits to the debtors account, fx adjustments excluded.
        var grossInvoiced = await _context.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == debtors.AccountId && l.Journal != null && l.Journal.IsPosted
                && l.Journal.JournalDate >= windowStart && l.Journal.JournalDate < cutoff
                && !l.IsFxAdjustment)
            .SumAsync(l => (decimal?)l.Debit) ?? 0;

        return CalculateDso(arBalance, grossInvoiced, lookbackDays);
    }

    /// <summary>Raw DSO math — no I/O. <c>(debtors / revenue) * days</c>. 0 when there is no revenue to divide by.</summary>
    /// <param name="windowDays">Days in the period the revenue was invoiced over.</param>
    public static decimal CalculateDso(decimal arBalance, decimal grossInvoicedInWindow, int windowDays)
    {
        // A zero or negative debtors balance (customers in credit) yields 0 rather than a negative
        // day count.
        if (grossInvoicedInWindow <= 0 || arBalance <= 0) return 0m;
        // Example: 150 000 owed against 300 000 invoiced over 90 days gives 45.0 days.
        return Math.Round(arBalance / grossInvoicedInWindow * windowDays, 1);
    }

    /// <summary>Runway / burn — pure function so it can be unit tested without a database.</summary>
    public static RunwayResultDto CalculateRunway(decimal cash, decimal averageWeeklyNetMovement, string basis)
    {
        var result = new RunwayResultDto
        {
            Basis = basis,
            WeeklyNetMovement = Math.Round(averageWeeklyNetMovement, 2),
            MonthlyNetMovement = Math.Round(averageWeeklyNetMovement * 52m / 12m, 2),
        };

        if (averageWeeklyNetMovement >= 0)
        {
            // Cash-generative (or flat): there is no runway to deplete — the business funds its own operations right now.
            result.IsCashGenerative = true;
            return result;
        }

        var weeklyBurn = Math.Abs(averageWeeklyNetMovement);
        result.WeeklyNetBurn = Math.Round(weeklyBurn, 2);

        // A non-positive cash balance gives zero runway instead of a negative figure; weeklyBurn
        // is non-zero here, so the division is defined.
        var weeks = cash <= 0 ? 0d : (double)(cash / weeklyBurn);
        // Example: 100 000 cash at 8 000 weekly burn gives 12.5 weeks, about 2.9 months.
        result.RunwayWeeks = Math.Round(weeks, 1);
        result.RunwayMonths = Math.Round(weeks * 12d / 52d, 1);

        return result;
    }
}
