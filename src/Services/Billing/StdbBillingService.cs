/*
 * Records each AI document scan as a row in a central MySQL documentscanlog table, with a direct
 * token cost and a billable amount in rand. LogScanBillingAsync first resolves the central
 * connection string. It then identifies this deployment's customer account and reads rate settings
 * from the local CompanyDbContext. Finally it prices the call through CalculateGeminiDirectCostZar
 * and inserts the row. Account lookups are kept for ten minutes in a static, case-insensitive
 * cache keyed by the local database name and shared by every instance. Any failure after the AI
 * check is caught and logged, so a billing problem does not propagate to the scan that triggered
 * it.
 */
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Talnomex.Backend.Data;
using System.Data;

namespace Talnomex.Backend.Services.Billing;

public class StdbBillingService : IStdbBillingService
{
    private readonly IConfiguration _config;
    private readonly ILogger<StdbBillingService> _logger;
    /// <summary>
    /// Local application database, used here only to read system settings and company information;
    /// the central log is written through a separate MySQL connection.
    /// </summary>
    private readonly CompanyDbContext _context;

    // Cache lookup results for 10 minutes to avoid querying the MySQL stdbserver on every single AI scan
    private sealed class CachedCompanyAccount
    {
        /// <summary>
        /// Null when neither the central lookup nor the name-based fallback found an account; that
        /// null is cached too, so a failed lookup is not retried until the entry expires.
        /// </summary>
        public int? AccountNo { get; init; }
        public string CompanyName { get; init; }
        public string CompanyDb { get; init; } = "talnomex_db";
        public DateTime ExpiresAtUtc { get; init; }
    }

    /// <summary>
    /// Static, so the cache outlives each service instance; keys compare ignoring case, so database
    /// names that differ only in letter case share one entry.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, CachedCompanyAccount> _accountCache = new(StringComparer.OrdinalIgnoreCase);

    public StdbBillingService(
        IConfiguration config,
        ILogger<StdbBillingService> logger,
        CompanyDbContext context)
    {
        _config = config;
        _logger = logger;
        _context = context;
    }

    public async Task LogScanBillingAsync(
        string docType,
        string fileName,
        int pageCount,
        int tokenCount,
        bool isSuccess,
        string? errorMessage = null,
        int promptTokens = 0,
        int outputAndThinkingTokens = 0,
        string? modelName = null,
        bool usedGeminiAi = true,
        string? sourceOverride = null)
    {
        // Only calls that actually reached the AI model are logged; the check runs before any
        // database work, so a skipped call opens no connection.
        if (!usedGeminiAi)
        {
            _logger.LogInformation(
                "[StdbBillingService] Skipping central stdbserver AI billing log for {FileName} because local non-AI fallback was used (0 Google AI calls).",
                fileName);
            return;
        }

        try
        {
            var connStr = await ResolveStdbConnectionStringAsync();
            if (string.IsNullOrWhiteSpace(connStr))
            {
                _logger.LogWarning("[StdbBillingService] Could not resolve stdbserver connection string. Skipping billing log.");
                return;
            }

            // 1. Resolve current company AccountNo and Name
            var (accountNo, companyName, companyDb) = await ResolveCompanyInfoAsync(connStr);

            // 2. Retrieve billing rate and exchange rate settings from DB
            var dbSettings = await _context.SystemSettings.AsNoTracking()
                .Where(s => s.SettingKey == "AI_SCAN_BILLABLE_RATE_ZAR" || s.SettingKey == "AI_SCAN_USD_ZAR_RATE")
                .ToListAsync();

            // Defaults to R1.50 per scan. A stored rate replaces it only when it parses with
            // invariant culture and is zero or more, so a setting of 0 is honoured and a negative
            // or malformed one is ignored.
            decimal billableRateZar = 1.50m;
            var billableRateSetting = dbSettings.FirstOrDefault(s => s.SettingKey == "AI_SCAN_BILLABLE_RATE_ZAR");
            if (billableRateSetting != null && decimal.TryParse(billableRateSetting.SettingValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var brParsed) && brParsed >= 0m)
            {
                billableRateZar = brParsed;
            }

            decimal usdZarRate = 18.50m;
            // The configuration key is used only when the settings row is missing or its value is
            // null; a present but unparseable row leaves the 18.50 default without trying
            // configuration. The rate must be strictly positive.
            var usdZarSetting = dbSettings.FirstOrDefault(s => s.SettingKey == "AI_SCAN_USD_ZAR_RATE")?.SettingValue ?? _config["Gemini:UsdZarRate"];
            if (!string.IsNullOrWhiteSpace(usdZarSetting) && decimal.TryParse(usdZarSetting, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var usdParsed) && usdParsed > 0m)
            {
                usdZarRate = usdParsed;
            }

            // Zero or negative page counts are charged as one page, and that value also feeds the
            // page-based token estimate.
            var safePages = pageCount > 0 ? pageCount : 1;

            // 3. Calculate precise direct cost (becomes tokencount and directcostzar); billable amount is at least what customer is charged.
            var (safeTokens, directCostZar) = CalculateGeminiDirectCostZar(
                tokenCount, promptTokens, outputAndThinkingTokens, safePages, modelName, usdZarRate);

            // Failed scans are still logged and still carry their direct cost, but they are
            // flagged N with a billable amount of zero. Successful scans bill the larger of the
            // rate and twice the direct cost, e.g. a cost of R0.0640 doubles to R0.1280, so R1.50
            // is charged.
            var billableFlag = isSuccess ? "Y" : "N";

            // Charge customer whichever is higher: their configured rate or double their exact cost.
            var billableZar = isSuccess
                ? Math.Max(billableRateZar, Math.Round(directCostZar * 2.0m, 4))
                : 0.0000m;

            // South Africa Standard Time (UTC+2)
            var sastNow = DateTime.UtcNow.AddHours(2);
            // The billing month follows the shifted UTC+2 clock, so a scan in the first two hours
            // of a month lands in the new month even while UTC is still in the old one.
            var currentMonth = sastNow.ToString("yyyy-MM");
            var safeSource = string.IsNullOrWhiteSpace(sourceOverride)
                ? "FINANCIALS_PURCHASE_ENTRY"
                : sourceOverride.Trim();

            using var conn = new MySqlConnection(connStr);
            await conn.OpenAsync();

            // The insert leaves loadconno NULL; every other value is passed as a parameter rather
            // than built into the SQL text.
            var cmdText = @"
                    INSERT INTO documentscanlog 
                        (accountno, companyname, companydb, scandatetime, documenttype, filename, loadconno, pagecount, tokencount, source, status, billable, billed_month, direct_cost_zar, billable_amount_zar)
                    VALUES 
                        (@AccountNo, @CompanyName, @CompanyDb, @ScanDateTime, @DocType, @FileName, NULL, @PageCount, @TokenCount, @Source, @Status, @Billable, @BilledMonth, @DirectCostZar, @BillableZar);";

            using var cmd = new MySqlCommand(cmdText, conn);
            // AccountNo and CompanyName become SQL NULL when unresolved, while database name,
            // document type and file name fall back to fixed defaults instead.
            cmd.Parameters.AddWithValue("@AccountNo", accountNo.HasValue ? (object)accountNo.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@CompanyName", (object?)companyName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@CompanyDb", (object)(companyDb ?? "talnomex_db"));
            cmd.Parameters.AddWithValue("@ScanDateTime", sastNow);
            cmd.Parameters.AddWithValue("@DocType", (object)(docType ?? "SupplierInvoice"));
            // Only the file name part of the path is stored, so directory segments in fileName do
            // not reach the log.
            cmd.Parameters.AddWithValue("@FileName", (object)Path.GetFileName(fileName ?? "document.pdf"));
            cmd.Parameters.AddWithValue("@PageCount", (object)safePages);
            cmd.Parameters.AddWithValue("@TokenCount", (object)safeTokens);
            cmd.Parameters.AddWithValue("@Source", (object)safeSource);
            cmd.Parameters.AddWithValue("@Status", (object)(isSuccess ? "SUCCESS" : "FAILED"));
            cmd.Parameters.AddWithValue("@Billable", (object)billableFlag);
            cmd.Parameters.AddWithValue("@BilledMonth", (object)currentMonth);
            cmd.Parameters.AddWithValue("@DirectCostZar", (object)directCostZar);
            cmd.Parameters.AddWithValue("@BillableZar", (object)billableZar);

            await cmd.ExecuteNonQueryAsync();

            // The fallback model label affects only this message; pricing treats a null model name
            // as the higher tier.
            _logger.LogInformation(
                "[StdbBillingService] Recorded AI scan to stdbserver.documentscanlog: Account #{AccountNo} ({CompanyDb}), File: {FileName}, Model: {Model}, " +
                "Status: {Status}, Tokens: {Tokens} (In={InTok}, Out+Think={OutTok}), DirectCost: R{DirectCost:F4}, Billable({BillableFlag}): R{Billable:F2}",
                accountNo, companyDb, fileName, modelName ?? "gemini-3.5-flash", 
                isSuccess ? "SUCCESS" : "FAILED", safeTokens, 
                promptTokens, outputAndThinkingTokens, directCostZar,
                billableFlag, billableZar);
        }
        catch (Exception ex)
        {
            // Connection, settings and insert failures all end here as an error log, and the
            // method completes normally.
            _logger.LogError(ex, "[StdbBillingService] Failed to record AI scan billing in stdbserver.documentscanlog");
        }
    }

    /// <summary>
    /// Calculates the true direct cost of the Gemini processing request.
    ///
    /// Pricing varies based on model architecture:
    /// - Flash-Lite Tier ($0.10/$0.40 per 1M input/output tokens).
    /// - Other models ($0.30/$2.50 per 1M input/output tokens).
    /// </summary>
    public static (int TokenCount, decimal DirectCostZar) CalculateGeminiDirectCostZar(
        int totalTokenCount,
        int promptTokens,
        int outputAndThinkingTokens,
        int pageCount,
        string? modelName,
        decimal usdZarRate = 18.50m)
    {
        // Any model name containing "lite", in any letter case, takes the cheaper tier; a null or
        // blank name is priced at the higher rates.
        bool isFlashLite = !string.IsNullOrWhiteSpace(modelName) && 
                           modelName.Contains("lite", StringComparison.OrdinalIgnoreCase);

        decimal inputPricePer1M = isFlashLite ? 0.10m : 0.30m; 
        decimal outputPricePer1M = isFlashLite ? 0.40m : 2.50m;

        int finalPrompt;
        int finalOutput;

        // The token split is chosen in this order: explicit prompt/output counts first, then a
        // 35/65 split of the total, then a page-based estimate. When only prompt tokens are given,
        // output is the remainder of the total, floored at zero.
        if (promptTokens > 0 || outputAndThinkingTokens > 0)
        {
            finalPrompt = Math.Max(0, promptTokens);
            finalOutput = outputAndThinkingTokens > 0 ? outputAndThinkingTokens :
                          Math.Max(0, totalTokenCount - finalPrompt);
        }
        else if (totalTokenCount > 0)
        {
            // Example: a total of 2000 gives a prompt of 700 and an output of 1300. On the higher
            // tier that costs 0.00021 + 0.00325 = 0.00346 USD, and times 18.50 it is 0.06401,
            // rounded to R0.0640.
            finalPrompt = (int)Math.Round(totalTokenCount * 0.35m);
            finalOutput = Math.Max(0, totalTokenCount - finalPrompt);
        }
        else
        {
            // With no token data, three pages give 1500 prompt tokens plus a fixed 512 output,
            // 2012 in total. The 800 floor binds only for page counts of zero or less, since one
            // page already gives 900.
            finalPrompt = Math.Max(800, pageCount * 300 + 600);
            finalOutput = 512;
        }

        // The returned count is rebuilt from the split, so it can differ from totalTokenCount, for
        // example when explicit prompt and output counts are both supplied.
        int totalTokens = finalPrompt + finalOutput;
        
        decimal costUsd = (finalPrompt / 1.0e6m) * inputPricePer1M +
                          (finalOutput / 1.0e6m) * outputPricePer1M;
        
        // Math.Round with no mode uses banker's rounding at the fourth decimal.
        decimal directCostZar = Math.Round(costUsd * usdZarRate, 4);
        
        // Any non-zero usage costs at least R0.0001, so a tiny request does not log a zero direct
        // cost.
        if (totalTokens > 0 && directCostZar < 0.0001m)
        {
            directCostZar = 0.0001m;
        }

        return (totalTokens, directCostZar);
    }

    /// <summary>
    /// Retrieves the configured standalone stdbserver MySQL connection string.
    /// Falls back to the system_settings keys LOGISTICS_MYSQL_* and the StdbServer configuration section.
    /// </summary>
    private async Task<string?> ResolveStdbConnectionStringAsync()
    {
        // 1. Check configured connection strings
        var connStrFromConfig = _config.GetConnectionString("StdbServerConnection") ?? _config.GetConnectionString("StdbConnection");
        // StdbServerConnection is preferred over StdbConnection, and a blank value counts as
        // absent, so resolution falls through to the settings table.
        if (!string.IsNullOrWhiteSpace(connStrFromConfig))
        {
            return connStrFromConfig;
        }

        // 2. Fall back to system settings
        var dbSettings = await _context.SystemSettings.AsNoTracking().ToListAsync();

        // Each part tries the LOGISTICS_MYSQL_* setting, then the StdbServer configuration
        // section, then a built-in default, so this path always yields a non-empty string.
        var server = dbSettings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_SERVER")?.SettingValue 
                  ?? _config["StdbServer:Server"] 
                  ?? "stdb.example";
        var database = "stdbserver";
        var username = dbSettings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_USERNAME")?.SettingValue 
                    ?? _config["StdbServer:Username"] 
                    ?? "root";
        var password = dbSettings.FirstOrDefault(s => s.SettingKey == "LOGISTICS_MYSQL_PASSWORD")?.SettingValue 
                    ?? _config["StdbServer:Password"] 
                    ?? "<mysql-password>";

        // The port comes only from configuration, never from system settings, and replaces 3306
        // only when it parses as a positive integer.
        int port = 3306;
        if (int.TryParse(_config["StdbServer:Port"], out var p) && p > 0)
        {
            port = p;
        }

        // The 10-second connect timeout and 15-second command timeout bound how long a billing
        // write can stall the caller.
        return $"Server={server};Port={port};Database={database};Uid={username};Pwd={password};ConnectionTimeout=10;DefaultCommandTimeout=15;";
    }

    /// <summary>
    /// Asynchronously queries stdbserver customers to resolve the AccountNo and CompanyName matching the active deployment.
    /// Matches the dbserverconfig database names with the local database name (also with the "demo" suffix stripped) or the company name.
    /// </summary>
    private async Task<(int? AccountNo, string CompanyName, string CompanyDb)> ResolveCompanyInfoAsync(string stdbConnStr)
    {
        // Used as both the cache key and the logged company database when the local PostgreSQL
        // connection string is missing, unparseable or has no Database.
        string localDbName = "talnomex_db";

        // Read database name directly from local connection string
        try
        {
            var localDefaultConn = _config.GetConnectionString("DefaultConnection");
            if (!string.IsNullOrWhiteSpace(localDefaultConn))
            {
                // Npgsql's builder throws on a malformed string; the empty catch keeps the default
                // name in that case.
                var builder = new Npgsql.NpgsqlConnectionStringBuilder(localDefaultConn);
                if (!string.IsNullOrWhiteSpace(builder.Database))
                {
                    localDbName = builder.Database.Trim();
                }
            }
        }
        catch
        {
            // Ignore parsing failures
        }

        // Check cache first
        if (_accountCache.TryGetValue(localDbName, out var cached) && cached.ExpiresAtUtc > DateTime.UtcNow)
        {
            // A fresh hit skips both the local company query and the central lookup; an expired
            // entry is simply overwritten further down.
            return (cached.AccountNo, cached.CompanyName, cached.CompanyDb);
        }

        // Default name used for matching when the local company record is missing, blank or
        // unreadable.
        string localCompanyName = "TALNOMEX";
        try
        {
            // Retrieve CompanyInformation from active DB for the company name
            var localCompInfo = await _context.CompanyInformation.AsNoTracking().FirstOrDefaultAsync();
            if (localCompInfo != null && !string.IsNullOrWhiteSpace(localCompInfo.CompanyName))
            {
                localCompanyName = localCompInfo.CompanyName.Trim();
            }
        }
        catch
        {
            // Ignore info failures
        }

        int? resolvedAccountNo = null;

        // Query stdbserver.customers
        string cleanDbName = localDbName.Replace("demo", "", StringComparison.OrdinalIgnoreCase);

        try
        {
            using var conn = new MySqlConnection(stdbConnStr);
            await conn.OpenAsync();

            // Candidates match by exact database name, or by that name with every "demo" removed
            // (shopdemo_db becomes shop_db). They also match when the local name contains the
            // configured name minus "_db", or by company name, either exact or containing an
            // account name of four or more characters. MySQL treats true comparisons as 1, so the
            // DESC order ranks exact database matches first, then cleaned-name matches, then exact
            // company names, then the longest account name; LIMIT 1 keeps the best.
            var query = @"
                    SELECT c.accountno, c.accountname, COALESCE(d.`database`, d.databasename) AS database_name
                    FROM customers c 
                    LEFT JOIN dbserverconfig d ON c.accountno = d.customeraccount 
                    WHERE LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@DbName)
                       OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@DbName)
                       OR LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@CleanDb)
                       OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@CleanDb)
                       OR (TRIM(COALESCE(d.`database`, '')) != '' AND LOWER(@DbName) LIKE CONCAT('%', LOWER(REPLACE(TRIM(d.`database`), '_db', '')), '%'))
                       OR LOWER(TRIM(c.accountname)) = LOWER(@CompName)
                       OR (CHAR_LENGTH(TRIM(c.accountname)) >= 4 AND LOWER(@CompName) LIKE CONCAT('%', LOWER(TRIM(c.accountname)), '%'))
                    ORDER BY (LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@DbName) OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@DbName)) DESC,
                             (LOWER(TRIM(COALESCE(d.`database`, ''))) = LOWER(@CleanDb) OR LOWER(TRIM(COALESCE(d.databasename, ''))) = LOWER(@CleanDb)) DESC,
                             (LOWER(TRIM(c.accountname)) = LOWER(@CompName)) DESC,
                             CHAR_LENGTH(TRIM(c.accountname)) DESC
                    LIMIT 1;";

            // Customers with no dbserverconfig row still join with NULL columns, so they can match
            // only through the company-name conditions.
            using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@DbName", localDbName);
            cmd.Parameters.AddWithValue("@CleanDb", cleanDbName);
            cmd.Parameters.AddWithValue("@CompName", localCompanyName);

            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // A matched row whose accountno is NULL leaves the account unresolved, which sends
                // it to the fallback below.
                if (!reader.IsDBNull(reader.GetOrdinal("accountno")))
                {
                    resolvedAccountNo = reader.GetInt32(reader.GetOrdinal("accountno"));
                }
                
                if (!reader.IsDBNull(reader.GetOrdinal("accountname")))
                {
                    string dbAcctName = reader.GetString(reader.GetOrdinal("accountname"));
                    if (!string.IsNullOrWhiteSpace(dbAcctName) && string.IsNullOrWhiteSpace(localCompanyName))
                    {
                        localCompanyName = dbAcctName.Trim();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Connection and query failures drop to a warning; the method continues with what it
            // has and caches that result.
            _logger.LogWarning(ex, "[StdbBillingService] Could not lookup customer account in stdbserver. Falling back to defaults.");
        }

        // Fallback logic if customers table lookup failed, was missing, or timed out
        if (!resolvedAccountNo.HasValue)
        {
            // Fixed name fragments in the database or company name map to fixed account numbers;
            // names matching neither leave the account null.
            if (localDbName.Contains("talnomex", StringComparison.OrdinalIgnoreCase) || 
                localDbName.Contains("solutions_erp", StringComparison.OrdinalIgnoreCase) ||
                localCompanyName.Contains("talnomex", StringComparison.OrdinalIgnoreCase))
            {
                resolvedAccountNo = 17;
            }
            else if (localDbName.Contains("zalvetra", StringComparison.OrdinalIgnoreCase) || 
                     localCompanyName.Contains("sg carrier", StringComparison.OrdinalIgnoreCase))
            {
                resolvedAccountNo = 15;
            }
        }

        // Save into cache
        _accountCache[localDbName] = new CachedCompanyAccount
        {
            AccountNo = resolvedAccountNo,
            CompanyName = localCompanyName,
            CompanyDb = localDbName,
            ExpiresAtUtc = DateTime.UtcNow.AddMinutes(10)
        };

        // The returned CompanyDb is the local database name, not the name stored centrally, so the
        // logged companydb reflects this deployment.
        return (resolvedAccountNo, localCompanyName, localDbName);
    }
}
