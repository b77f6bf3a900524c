/*
 * Turns the legacy Firebird GL table's opening balances into posted journal entries against the
 * company's existing chart of accounts. ImportCoAAsync reads every GL row into memory. It keeps
 * rows with a code and a nonzero balance, groups them by code without regard to case, and matches
 * each group to an account by normalized number. It then totals the group and saves one
 * single-line journal per group, each in its own save. Warnings, RowsRead and RowsImported are
 * instance state that each ImportCoAAsync call resets and then accumulates, so calls on one
 * instance must not overlap. TestConnectionAsync only opens the same kind of connection and counts
 * GL rows.
 */
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.DTOs;
using Talnomex.Backend.Models;
using Talnomex.Backend.Security;

namespace Talnomex.Backend.Services;

/// <summary>
/// Reads legacy Firebird GL data and imports selected tables into LedgerPlus.
/// </summary>
public partial class LegacyFirebirdImportService
{
    /// <summary>
    /// Context that the opening-balance import reads accounts and periods from and saves each
    /// group's journal through.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly string _assetsRoot;
    private readonly PasswordPolicyService? _passwordPolicy;
    /// <summary>
    /// Filled during ImportCoAAsync and cleared at its start, so it only holds the warnings of the
    /// latest run.
    /// </summary>
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Counts every GL row returned by the reader, including rows that are later dropped for a
    /// blank code or zero balance.
    /// </summary>
    public int RowsRead { get; private set; }
    /// <summary>
    /// Counts source rows per group, not journals; a group adds its row count even when it has no
    /// matching account, nets to zero or already has a journal.
    /// </summary>
    public int RowsImported { get; private set; }

    public LegacyFirebirdImportService(AppDbContext db, string assetsRoot = "imported-assets")
    {
        _db = db;
        // A null, empty or whitespace value falls back to the default folder name.
        _assetsRoot = string.IsNullOrWhiteSpace(assetsRoot) ? "imported-assets" : assetsRoot;

        _passwordPolicy = new PasswordPolicyService(db);
    }

    /// <summary>
    /// Build an ASP.NET-compatible Identity V3 password hash for imported users.
    /// This matches Microsoft.AspNetCore.Identity.PasswordHasher.
    /// </summary>
    public static string BuildAspNetCoreIdentityPasswordHash(string password)
    {
        // An empty or whitespace password is replaced by a random value before hashing.
        if (string.IsNullOrWhiteSpace(password)) password = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        return PasswordHashing.HashPassword(password);
    }
    /// <summary>
    /// Test connection to legacy Firebird database and return GL row count.
    /// </summary>
    public async Task<(bool Success, string Message, int GlRowCount)> TestConnectionAsync(
        string host, int port, string database, string user, string password)
    {
        try
        {
            // Pooling is off, so every call opens and closes its own physical connection instead
            // of reusing one.
            string connStr = new FbConnectionStringBuilder
            {
                DataSource = host,
                Port = port,
                UserID = user,
                Password = password,
                Database = database,
                Pooling = false,
                FetchSize = 200,
                Charset = "UTF8",
            }.ToString();
            using var conn = new FbConnection(connStr);
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM GL";
            // COUNT(*) must come back as a boxed long; any other type makes the unboxing throw,
            // which the catch below reports as a failed connection.
            var count = (int)(long)(await cmd.ExecuteScalarAsync())!;

            return (true, $"Connected. GL has {count} rows.", count);
        }
        catch (Exception ex)
        {
            // Every exception, from opening, querying or casting, becomes a false result carrying
            // its message; nothing is rethrown.
            return (false, $"Connection failed: {ex.Message}", 0);
        }
    }

    // ------------------------------------------------------------------
    // COA (Dummy / empty COA mapping)
    // ------------------------------------------------------------------
    public async Task<int> ImportCoAAsync(string host, int port, string database, string user, string password, int companyId, Guid systemUserId)
    {
        // Resetting here means counters and warnings describe only this run.
        RowsRead = 0;
        RowsImported = 0;
        Warnings.Clear();

        string connStr = new FbConnectionStringBuilder
        {
            DataSource = host,
            Port = port,
            UserID = user,
            Password = password,
            Database = database,
            Pooling = false,
            FetchSize = 200,
            Charset = "UTF8",
        }.ToString();
        using var conn = new FbConnection(connStr);
        await conn.OpenAsync();

        // All kept rows are buffered first, so the Firebird reader is finished before any EF
        // queries run.
        var glRows = new List<FbGlRow>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT * FROM GL";
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                RowsRead++;
                string glCode = ReadStr(reader, "GLCODE");
                decimal openBal = ReadDecimal(reader, "OPENBAL");
                // Example: a row with code "ab1" and balance 0 is skipped, while "ab1" with
                // balance 12.50 is kept.
                if (string.IsNullOrWhiteSpace(glCode) || openBal == 0m) continue;
                glRows.Add(new FbGlRow { GlCode = glCode, OpenBal = openBal });
            }
        }

        // Accounts and periods are loaded once for the company and searched in memory for every
        // group.
        var existingAccounts = await _db.ChartOfAccounts.Where(a => a.CompanyId == companyId).ToListAsync();
        var existingFinancialPeriods = await _db.FinancialPeriods.Where(p => p.CompanyId == companyId).ToListAsync();

        // Uppercasing the key merges "ab1" and "AB1" into one group before the code is normalized
        // for the account lookup.
        foreach (var group in glRows.GroupBy(r => r.GlCode.ToUpperInvariant()))
        {
            string normalized = LegacyCoaSeed.NormalizeGlCode(group.Key);
            

            // The lookup ignores case, and the first account whose number matches is used.
            ChartOfAccount? target = existingAccounts.FirstOrDefault(a => string.Equals(a.AccountNumber, normalized, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                Warnings.Add($"No posting account found for legacy GL code {normalized}.");
                RowsImported += group.Count();
                continue;
            }

            // OrderNumber is never set when rows are read, so this order is the read order, and
            // the closing value is the total of the rows' balances.
            var sorted = group.OrderBy(r => r.OrderNumber).ToList();
            decimal closing = 0m;
            for (int i = 0; i < sorted.Count; i++)
            {
                closing += sorted[i].OpenBal;
            }

            // Balances that net to within 0.001 create no journal; for example, rows of +500 and
            // -500 give 0 and are only counted.
            if (Math.Abs(closing) <= 0.001m)
            {
                RowsImported += sorted.Count;
                continue;
            }

            var fy2025 = existingFinancialPeriods.FirstOrDefault(f => f.Name == "FY2025");
            // The journal is dated the day before the start of the named period when that period
            // exists, otherwise a fixed fallback date.
            DateTime jDate = fy2025?.StartDate.AddDays(-1) ?? new DateTime(2024, 12, 31);
            // The reference uses the first row's code as read, not the normalized one; it is the
            // key the next check uses to skip groups already imported.
            var legacyRef = $"OBALGL-{sorted[0].GlCode}";

            // One database query per group; a match means an earlier run already saved this
            // balance, so the rows are counted and nothing new is added.
            var existing = await _db.JournalEntries.FirstOrDefaultAsync(j => j.CompanyId == companyId && j.CompanyReference == legacyRef);
            if (existing != null)
            {
                RowsImported += sorted.Count;
                continue;
            }

            var entry = new JournalEntry
            {
                JournalId = Guid.NewGuid(),
                CompanyId = companyId,
                CreatedBy = systemUserId,
                JournalNo = $"OBGL-{sorted[0].GlCode}",
                JournalDate = jDate,
                PostingDate = jDate,
                Narration = $"Legacy COA Opening Balance: {target.Description}",
                SourceModule = "GL",
                CompanyReference = legacyRef,
                Status = JournalStatus.Posted,
                PostedAt = DateTime.UtcNow,
            };

            // A single line carries the whole balance: a positive total is a debit, and a negative
            // one becomes a credit of its absolute value, so -250 gives credit 250.
            entry.Lines.Add(new JournalLine
            {
                JournalLineId = Guid.NewGuid(),
                CompanyId = companyId,
                ChartOfAccountId = target.AccountId,
                Debit = closing > 0m ? closing : 0m,
                Credit = closing < 0m ? -closing : 0m,
                Narration = $"Legacy GL OpenBal: {target.Description}",
            });

            _db.JournalEntries.Add(entry);
            // Assumes success; the catch sets it back to zero so failed groups do not count as
            // imported.
            int batchImported = sorted.Count;
            try
            {
                // A save failure becomes a warning, and the entry is detached from the context so
                // later saves are unaffected.
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                Warnings.Add($"Failed to save dummy YE journal for {normalized}: {ex.Message}");
                foreach (var line in entry.Lines) _db.Entry(line).State = EntityState.Detached;
                _db.Entry(entry).State = EntityState.Detached;
                batchImported = 0;
            }
            RowsImported += batchImported;
        }

        return RowsImported;
    }

    public partial class FbSubledgerTran
    {
        /// <summary>
        /// NotMapped keeps Detail out of the EF model, so the detail list is only carried in memory
        /// with the transaction.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<FbSubledgerDetail>? Detail { get; set; }
    }
}
