/*
 * Resolves where the legacy Firebird transaction and masters database files live, opens
 * connections to them, and decides which ledger rows fall inside an import window. It also maps
 * legacy debtor, creditor and G/L master records onto existing ERP accounts. The date helpers work
 * together: ClampDateToPeriod pulls a raw row date into its posting period, and both range checks
 * compare dates only after that clamp. Each matcher tries its strategies in a fixed order and
 * returns the first hit, and all name and number comparisons go through NormalizeAlphanumeric.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services;

/// <summary>
/// Import engine that pulls the legacy Firebird <c>data/sts/TRANSACTIONS.HD</c> and <c>data/sts/masters.hd</c>
/// transaction ledgers and Debtor/Creditor/G/L master indices into the ERP.
/// </summary>
public partial class LegacyFirebirdImportService
{
    private readonly CompanyDbContext _db;

    public LegacyFirebirdImportService(CompanyDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Upper-cases with the invariant culture and keeps only letters and digits, so "Ab-12 c"
    /// becomes "AB12C". Null or whitespace input gives an empty string, which callers treat as "no
    /// value".
    /// </summary>
    private static string NormalizeAlphanumeric(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        return new string(s.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Quotes and surrounding spaces are stripped first, and blank input falls back to a built-in
    /// default path. A directory input uses TRANSACTIONS.HD inside it, and the masters file is
    /// always looked for in that same directory. A missing file is reported here as
    /// FileNotFoundException, before any connection is attempted.
    /// </summary>
    private static (string transPath, string mastersPath) ResolveDatabasePaths(string? inputPath)
    {
        string path = (inputPath ?? string.Empty).Trim();
        path = path.Trim('"');
        if (string.IsNullOrWhiteSpace(path))
        {
            path = @"C:\Users\operator\Nextcloud\Documents\Sylabex Data\data\sts\TRANSACTIONS.HD";
        }

        string dir;
        string transPath;
        if (Directory.Exists(path))
        {
            dir = path;
            transPath = Path.Combine(dir, "TRANSACTIONS.HD");
        }
        else
        {
            dir = Path.GetDirectoryName(path) ?? @"C:\Users\operator\Nextcloud\Documents\Sylabex Data\data\sts";
            if (File.Exists(path))
            {
                transPath = path;
            }
            else
            {
                // The path is neither a directory nor an existing file, so TRANSACTIONS.HD beside
                // it is tried. If that is also absent, the original path is kept so the exception
                // below names what the caller gave.
                string fallback = Path.Combine(dir, "TRANSACTIONS.HD");
                transPath = File.Exists(fallback) ? fallback : path;
            }
        }

        // The lower-case name is tried first and then the upper-case one. Both are needed on
        // case-sensitive file systems.
        string mastersPath = Path.Combine(dir, "masters.hd");
        if (!File.Exists(mastersPath))
        {
            string upper = Path.Combine(dir, "MASTERS.HD");
            if (File.Exists(upper))
            {
                mastersPath = upper;
            }
        }

        if (!File.Exists(transPath))
        {
            throw new FileNotFoundException($"Legacy Firebird transactions database not found at '{transPath}'.");
        }
        if (!File.Exists(mastersPath))
        {
            throw new FileNotFoundException($"Legacy Firebird masters database not found at '{mastersPath}'.");
        }

        return (Path.GetFullPath(transPath), Path.GetFullPath(mastersPath));
    }

    /// <summary>
    /// Connects through a Firebird server on the local machine at port 3050. Charset NONE passes
    /// stored bytes through without transcoding. With pooling off, disposing the connection closes
    /// it fully.
    /// </summary>
    private static FbConnection CreateFirebirdConnection(string dbFilePath)
    {
        var builder = new FbConnectionStringBuilder
        {
            DataSource = "127.0.0.1",
            Port = 3050,
            Database = dbFilePath,
            UserID = "SYSDBA",
            Password = "masterkey",
            Charset = "NONE",
            Pooling = false
        };
        return new FbConnection(builder.ToString());
    }

    /// <summary>
    /// Period is yyyymm. A raw date in the same month is kept; otherwise its day is clamped into
    /// that month. For period 202402 and raw date 2024-03-31, the result is 2024-02-29. Periods
    /// outside 199001..210012 ignore the period: the raw date is used if its year is plausible,
    /// else a fixed fallback date.
    /// </summary>
    private static DateTime ClampDateToPeriod(DateTime rawDate, int period)
    {
        if (period < 199001 || period > 210012)
        {
            if (rawDate.Year < 1990 || rawDate.Year > 2100) return new DateTime(2026, 3, 1);
            return rawDate.Date;
        }

        int year = period / 100;
        int month = period % 100;
        // A period such as 202413 has an invalid month and is treated as January of that year.
        if (month < 1 || month > 12) month = 1;
        int daysInMonth = DateTime.DaysInMonth(year, month);

        if (rawDate.Year == year && rawDate.Month == month) return rawDate.Date;
        int clampedDay = Math.Clamp(rawDate.Day, 1, daysInMonth);
        return new DateTime(year, month, clampedDay);
    }

    /// <summary>
    /// True when a row falls before the opening date. Earlier periods are always before it. Within
    /// the start period, a from-date on day 1 means nothing is before it. Example: start 202403,
    /// from 2024-03-15, row period 202403 dated 2024-03-10, result true.
    /// </summary>
    private static bool IsRowBeforeCutoff(int period, DateTime rawDate, int startPeriod, DateTime fromDate)
    {
        if (period < startPeriod) return true;
        if (period > startPeriod) return false;
        if (fromDate.Day <= 1) return false;
        var cleanDate = ClampDateToPeriod(rawDate, period);
        return cleanDate < fromDate.Date;
    }

    /// <summary>
    /// Period bounds decide first. Dates are only checked in a partial first or last month. If
    /// toDate is the last day of its month, every row in the end period passes whatever its raw
    /// date.
    /// </summary>
    private static bool IsRowInRange(int period, DateTime rawDate, int startPeriod, int endPeriod, DateTime fromDate, DateTime toDate)
    {
        if (period < startPeriod || period > endPeriod) return false;
        var cleanDate = ClampDateToPeriod(rawDate, period);

        if (period == startPeriod && fromDate.Day > 1)
        {
            if (cleanDate < fromDate.Date) return false;
        }

        int lastDayOfToPeriod = DateTime.DaysInMonth(toDate.Year, toDate.Month);
        if (period == endPeriod && toDate.Day < lastDayOfToPeriod)
        {
            if (cleanDate > toDate.Date) return false;
        }

        return true;
    }

    // =========================================================================
    // SMART MATCHERS
    // =========================================================================

    private static CustomerAccount? FindMatchingCustomer(FbDebtorMaster fb, List<CustomerAccount> erpCustomers)
    {
        // A hard-coded alias for the legacy code wins over every heuristic, but only if an ERP
        // customer with that normalized name exists.
        if (KnownCustomerAliases.TryGetValue(fb.Code, out var aliasName))
        {
            var match = erpCustomers.FirstOrDefault(c => NormalizeAlphanumeric(c.CustomerName) == NormalizeAlphanumeric(aliasName));
            if (match != null) return match;
        }

        string normReg = NormalizeAlphanumeric(fb.RegNo);
        string normVat = NormalizeAlphanumeric(fb.VatNo);
        string normName = NormalizeAlphanumeric(fb.Name);

        // Registration and VAT numbers are compared crosswise, because either field may have been
        // filled in with the other. Values shorter than six characters are ignored so that short
        // codes do not collide.
        if (normReg.Length >= 6 || normVat.Length >= 6)
        {
            var match = erpCustomers.FirstOrDefault(c =>
                (normReg.Length >= 6 && (NormalizeAlphanumeric(c.RegistrationNumber) == normReg || NormalizeAlphanumeric(c.VatNumber) == normReg)) ||
                (normVat.Length >= 6 && (NormalizeAlphanumeric(c.VatNumber) == normVat || NormalizeAlphanumeric(c.RegistrationNumber) == normVat))
            );
            if (match != null) return match;
        }

        if (!string.IsNullOrEmpty(normName))
        {
            var exactMatch = erpCustomers.FirstOrDefault(c => NormalizeAlphanumeric(c.CustomerName) == normName);
            if (exactMatch != null) return exactMatch;

            // Containment is checked both ways, and both names need at least five characters. The
            // first such customer in list order wins, so list order matters.
            var partialMatch = erpCustomers.FirstOrDefault(c => 
            {
                string n = NormalizeAlphanumeric(c.CustomerName);
                return n.Length >= 5 && normName.Length >= 5 && (n.Contains(normName) || normName.Contains(n));
            });
            if (partialMatch != null) return partialMatch;
        }

        var parts = fb.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two-word names are tried as surname plus first initial, e.g. "ALPHA BETA" becomes
        // "BETAA".
        if (parts.Length == 2)
        {
            string swapped = $"{parts[1].ToUpperInvariant()}{parts[0].Substring(0, 1).ToUpperInvariant()}";
            string reversed = NormalizeAlphanumeric(swapped);
            var flipMatch = erpCustomers.FirstOrDefault(c => NormalizeAlphanumeric(c.CustomerName) == reversed);
            if (flipMatch != null) return flipMatch;
        }

        return null;
    }

    private static SupplierAccount? FindMatchingSupplier(FbCreditorMaster fb, List<SupplierAccount> erpSuppliers)
    {
        // Follows the same order as the customer matcher (alias, registration/VAT, exact name,
        // containment) but has no name-swap step.
        if (KnownSupplierAliases.TryGetValue(fb.Code, out var aliasName))
        {
            var match = erpSuppliers.FirstOrDefault(s => NormalizeAlphanumeric(s.SupplierName) == NormalizeAlphanumeric(aliasName));
            if (match != null) return match;
        }

        string normReg = NormalizeAlphanumeric(fb.RegNo);
        string normVat = NormalizeAlphanumeric(fb.VatNo);
        string normName = NormalizeAlphanumeric(fb.Name);

        if (normReg.Length >= 6 || normVat.Length >= 6)
        {
            var match = erpSuppliers.FirstOrDefault(s =>
                (normReg.Length >= 6 && (NormalizeAlphanumeric(s.RegistrationNumber) == normReg || NormalizeAlphanumeric(s.VatNumber) == normReg)) ||
                (normVat.Length >= 6 && (NormalizeAlphanumeric(s.VatNumber) == normVat || NormalizeAlphanumeric(s.RegistrationNumber) == normVat))
            );
            if (match != null) return match;
        }

        if (!string.IsNullOrEmpty(normName))
        {
            var exactMatch = erpSuppliers.FirstOrDefault(s => NormalizeAlphanumeric(s.SupplierName) == normName);
            if (exactMatch != null) return exactMatch;

            var partialMatch = erpSuppliers.FirstOrDefault(s =>
            {
                string n = NormalizeAlphanumeric(s.SupplierName);
                return n.Length >= 5 && normName.Length >= 5 && (n.Contains(normName) || normName.Contains(n));
            });
            if (partialMatch != null) return partialMatch;
        }

        return null;
    }

    private static ChartOfAccount? FindMatchingGlAccount(string legacyGlCode, FbGlMaster? fbGl, List<ChartOfAccount> erpCoa)
    {
        string code = (legacyGlCode ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(code))
        {
            // A blank legacy code falls back to account 5100, or null if the chart lacks it.
            return erpCoa.FirstOrDefault(a => a.AccountNumber == "5100");
        }

        // Account numbers are trimmed and compared case-insensitively, both for the mapping target
        // and for a direct match on the legacy code.
        if (KnownGlAccountMappings.TryGetValue(code, out var targetAccNo))
        {
            var match = erpCoa.FirstOrDefault(a => string.Equals(a.AccountNumber.Trim(), targetAccNo, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }

        var directMatch = erpCoa.FirstOrDefault(a => string.Equals(a.AccountNumber.Trim(), code, StringComparison.OrdinalIgnoreCase));
        if (directMatch != null) return directMatch;

        if (fbGl != null && !string.IsNullOrWhiteSpace(fbGl.Description))
        {
            string normDesc = NormalizeAlphanumeric(fbGl.Description);
            // Group accounts are skipped, so only accounts that can be posted to are matched by
            // description.
            var descMatch = erpCoa.FirstOrDefault(a => !a.IsGroup && NormalizeAlphanumeric(a.AccountName) == normDesc);
            if (descMatch != null) return descMatch;
        }

        return null;
    }
}
