/*
 * Builds South African public holidays for a year, stores them through the company database
 * context and counts working days against them. GenerateSouthAfricanPublicHolidays is static and
 * needs no database: it lists fixed-date holidays plus two Easter-based ones, adds an observed
 * weekday for Sunday holidays and merges entries that share a date. SeedPublicHolidaysAsync stores
 * those lists, and CalculateLeaveDaysAsync reads the stored rows back, so leave counts skip only
 * holidays that have been seeded.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Payroll;

public class PublicHolidayService
{
    private readonly CompanyDbContext _context;

    public PublicHolidayService(CompanyDbContext context)
    {
        _context = context;
    }

    public static List<PublicHoliday> GenerateSouthAfricanPublicHolidays(int year)
    {
        // Fixed dates
        var list = new List<PublicHoliday>();

        void AddHoliday(DateTime date, string name)
        {
            list.Add(new PublicHoliday { Date = date.Date, Name = name });
        }

        AddHoliday(new DateTime(year, 1, 1), "New Year's Day");
        AddHoliday(new DateTime(year, 3, 21), "Human Rights Day");

        var (goodFriday, easterMonday) = GetEasterHolidays(year);
        AddHoliday(goodFriday, "Good Friday");
        AddHoliday(easterMonday, "Family Day");

        AddHoliday(new DateTime(year, 4, 27), "Freedom Day");
        AddHoliday(new DateTime(year, 5, 1), "Workers' Day");
        AddHoliday(new DateTime(year, 6, 16), "Youth Day");
        AddHoliday(new DateTime(year, 8, 9), "National Women's Day");
        AddHoliday(new DateTime(year, 9, 24), "Heritage Day");
        AddHoliday(new DateTime(year, 12, 16), "Day of Reconciliation");
        AddHoliday(new DateTime(year, 12, 25), "Christmas Day");
        AddHoliday(new DateTime(year, 12, 26), "Day of Goodwill");

        // Process Observations / Merging in ONE consolidated pass.
        var mergedDict = new List<PublicHoliday>();
        // The same-date check keeps the first-listed holiday on a date and drops a later fixed one
        // on that date; observed entries skip the check and are merged by the grouping below.
        foreach (var holiday in list)
        {
            // Check if a holiday on this date already exists in our merged list
            if (!mergedDict.Any(x => x.Date.Date == holiday.Date.Date))
            {
                mergedDict.Add(holiday);
            }

            // ObservedHoliday for Sunday
            if (holiday.Date.DayOfWeek == DayOfWeek.Sunday)
            {
                var observed = holiday.Date.AddDays(1);
                // Christmas Day on a Sunday is observed on the Tuesday because the Monday is
                // already the Day of Goodwill; every other Sunday holiday, a Sunday Day of
                // Goodwill included, moves to the next day.
                if (holiday.Date.Month == 12 && holiday.Date.Day == 25)
                {
                    observed = holiday.Date.AddDays(2);
                    mergedDict.Add(new PublicHoliday
                    {
                        Date = observed,
                        Name = holiday.Name + " (Observed)"
                    });
                }
                else
                {
                    mergedDict.Add(new PublicHoliday
                    {
                        Date = observed,
                        Name = holiday.Name + " (Observed)"
                    });
                }
            }
        }

        // Entries on one date become one row whose distinct names are joined with " / ", such as
        // "A / B (Observed)", and rows come out sorted by date.
        var finalList = mergedDict
            .GroupBy(h => h.Date.Date)
            .Select(g => new PublicHoliday
            {
                Date = g.Key,
                Name = string.Join(" / ", g.Select(x => x.Name).Distinct())
            })
            .OrderBy(h => h.Date)
            .ToList();

        return finalList;
    }

    /// <summary>
    /// Gregorian Easter computus in integer arithmetic: m is the month (3 or 4) and n the day of
    /// Easter Sunday.
    /// </summary>
    private static (DateTime, DateTime) GetEasterHolidays(int year)
    {
        int a = year % 19;
        int b = year / 100;
        int c = year % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = ((19 * a) + b - d - g + 15) % 30;
        int i = c / 4;
        int j = c % 4;
        int k = (32 + (2 * e) + (2 * i) - h - j) % 7;
        int l = (a + (11 * h) + (22 * k)) / 451;
        int m = (h + k - (7 * l) + 114) / 31;
        int n = ((h + k - (7 * l) + 114) % 31) + 1;

        var easterSunday = new DateTime(year, m, n);
        return (easterSunday.AddDays(-2), easterSunday.AddDays(1)); // Good Friday, Family Day (Easter Monday)
    }

    public async Task SeedPublicHolidaysAsync()
    {
        var currentYear = DateTime.Now.Year;
        var anySeeded = false;

        // Covers the previous, current and next two years by the local clock; a year with any
        // stored holiday is skipped whole, so a partly seeded year is not topped up.
        for (var y = currentYear - 1; y <= currentYear + 2; y++)
        {
            var exists = await _context.PublicHolidays.AnyAsync(ph => ph.Date.Year == y);
            if (!exists)
            {
                var holidays = GenerateSouthAfricanPublicHolidays(y);
                _context.PublicHolidays.AddRange(holidays);
                anySeeded = true;
            }
        }

        if (anySeeded)
        {
            // Called once after all missing years are added, and only when one was.
            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Counts weekdays in the inclusive range that are not stored holidays, ignoring times of day;
    /// end before start gives 0, and a Friday to a holiday Monday gives 1.
    /// </summary>
    public async Task<decimal> CalculateLeaveDaysAsync(DateTime start, DateTime end)
    {
        var holidays = await _context.PublicHolidays
            .Where(h => h.Date >= start.Date && h.Date <= end.Date)
            .Select(h => h.Date.Date)
            .ToListAsync();

        decimal workingDays = 0;
        for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
        {
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
            {
                if (!holidays.Contains(d.Date))
                {
                    workingDays++;
                }
            }
        }
        return workingDays;
    }
}
