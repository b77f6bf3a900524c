/*
 * Entity Framework Core context for the company database. It exposes one set per table, and
 * OnModelCreating sets keys, unique indexes, delete rules, decimal column types and seed rows. The
 * SaveChangesAsync(CancellationToken) override adds steps around the save. Before writing, it
 * builds one AuditLog per added, modified or deleted entity, tagged with the user from the current
 * request's claims, and it refuses new journal lines on suspended ledger accounts. It then saves
 * the business changes, rewrites the audit record keys the store generated, and saves the audit
 * rows in a second round trip.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Talnomex.Backend.Models;
using System.Text.Json;

namespace Talnomex.Backend.Data
{
    public class CompanyDbContext : DbContext
    {
        /// <summary>
        /// Null when no accessor is supplied, which the constructor's default allows.
        /// SaveChangesAsync reads it only through null-conditional access, so a missing accessor or
        /// request gives an audit UserId of null rather than an exception.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CompanyDbContext(DbContextOptions<CompanyDbContext> options, IHttpContextAccessor httpContextAccessor = null) 
            : base(options)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // PendingModelChangesWarning is raised when the model differs from the latest
            // migration snapshot, and EF Core can treat it as an error when migrating. Ignoring it
            // lets migrations run despite that drift. This is applied on top of whatever options
            // the constructor received.
            optionsBuilder.ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
        }

        /// <summary>
        /// Each set maps one entity type to its table. The relations, indexes and seed rows that
        /// conventions do not supply are added in OnModelCreating.
        /// </summary>
        public DbSet<CompanyInformation> CompanyInformation { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<UserPermission> UserPermissions { get; set; }
        public DbSet<AccountCategory> AccountCategories { get; set; }
        public DbSet<ChartOfAccount> ChartOfAccounts { get; set; }
        public DbSet<Employee> Employees { get; set; }
        public DbSet<PayrollPeriod> PayrollPeriods { get; set; }
        public DbSet<PayrollTimesheetEntry> PayrollTimesheetEntries { get; set; }
        public DbSet<Payslip> Payslips { get; set; }
        public DbSet<PayslipLine> PayslipLines { get; set; }
        public DbSet<SystemSetting> SystemSettings { get; set; }
        public DbSet<CustomerGroup> CustomerGroups { get; set; }
        public DbSet<CustomerAccount> CustomerAccounts { get; set; }
        public DbSet<CustomerEmail> CustomerEmails { get; set; }
        public DbSet<CustomerContact> CustomerContacts { get; set; }
        public DbSet<CustomerTransaction> CustomerTransactions { get; set; }
        public DbSet<CustomerTransactionLine> CustomerTransactionLines { get; set; }
        public DbSet<EmailTemplate> EmailTemplates { get; set; }
        public DbSet<StatementLog> StatementLogs { get; set; }
        public DbSet<SupplierGroup> SupplierGroups { get; set; }
        public DbSet<SupplierAccount> SupplierAccounts { get; set; }
        public DbSet<SupplierEmail> SupplierEmails { get; set; }
        public DbSet<SupplierContact> SupplierContacts { get; set; }
        public DbSet<SupplierTransaction> SupplierTransactions { get; set; }
        public DbSet<SupplierTransactionLine> SupplierTransactionLines { get; set; }
        public DbSet<SubLedgerAllocation> SubLedgerAllocations { get; set; }
        public DbSet<RecurringInvoice> RecurringInvoices { get; set; }
        public DbSet<RecurringInvoiceLine> RecurringInvoiceLines { get; set; }
        public DbSet<VatRate> VatRates { get; set; }
        public DbSet<FinancialYear> FinancialYears { get; set; }
        public DbSet<FinancialPeriod> FinancialPeriods { get; set; }
        public DbSet<InventoryCategory> InventoryCategories { get; set; }
        public DbSet<Warehouse> Warehouses { get; set; }
        public DbSet<InventoryItem> InventoryItems { get; set; }
        public DbSet<InventoryStock> InventoryStocks { get; set; }
        public DbSet<NumberingSequence> NumberingSequences { get; set; }
        public DbSet<JournalEntry> JournalEntries { get; set; }
        public DbSet<JournalLine> JournalLines { get; set; }
        public DbSet<AuditLog> AuditLogs { get; set; }
        public DbSet<BankSyncAccount> BankSyncAccounts { get; set; }
        public DbSet<CashBankTransaction> CashBankTransactions { get; set; }
        public DbSet<CashBankTransactionLine> CashBankTransactionLines { get; set; }
        public DbSet<BankReconciliation> BankReconciliations { get; set; }
        public DbSet<BankReconciliationLine> BankReconciliationLines { get; set; }
        public DbSet<FixedAssetCategory> FixedAssetCategories { get; set; }
        public DbSet<FixedAsset> FixedAssets { get; set; }
        public DbSet<FixedAssetDepreciation> FixedAssetDepreciations { get; set; }
        public DbSet<TransactionAttachment> TransactionAttachments { get; set; }
        public DbSet<VatSubmission> VatSubmissions { get; set; }
        public DbSet<GlBudget> GlBudgets { get; set; }
        public DbSet<Currency> Currencies { get; set; }
        public DbSet<ExchangeRate> ExchangeRates { get; set; }
        public DbSet<TermsAndConditions> TermsAndConditions { get; set; }
        public DbSet<AssetFinancingSchedule> AssetFinancingSchedules { get; set; }
        
        // Payroll & Branch Enhancements
        public DbSet<PayrollEmployee> PayrollEmployees { get; set; }
        public DbSet<EmployeeBenefit> EmployeeBenefits { get; set; }
        public DbSet<EmployeeDeduction> EmployeeDeductions { get; set; }
        public DbSet<StaffLoan> StaffLoans { get; set; }
        public DbSet<SarsTaxBracket> SarsTaxBrackets { get; set; }
        public DbSet<SarsMedicalCredit> SarsMedicalCredits { get; set; }
        public DbSet<SarsIpr5CodeMap> SarsIpr5CodeMaps { get; set; }
        public DbSet<SarsEtiTier> SarsEtiTiers { get; set; }
        public DbSet<SarsRebate> SarsRebates { get; set; }
        public DbSet<SarsThreshold> SarsThresholds { get; set; }
        public DbSet<SarsSicCode> SarsSicCodes { get; set; }
        public DbSet<CustomerPortalUser> CustomerPortalUsers { get; set; }
        public DbSet<EmployeePortalUser> EmployeePortalUsers { get; set; }
        public DbSet<CsvImportTemplate> CsvImportTemplates { get; set; }
        public DbSet<Project> Projects { get; set; }
        public DbSet<CostCenter> CostCenters { get; set; }
        public DbSet<LogisticsVehicle> LogisticsVehicles { get; set; }
        public DbSet<LogisticsTrailer> LogisticsTrailers { get; set; }
        public DbSet<LogisticsDriver> LogisticsDrivers { get; set; }
        /// <summary>
        /// Qualified so that Route resolves to the entity type in Talnomex.Backend.Models.
        /// </summary>
        public DbSet<Models.Route> Routes { get; set; }
        public DbSet<LoadTrip> LoadTrips { get; set; }
        public DbSet<FuelTransaction> FuelTransactions { get; set; }
        public DbSet<TollTransaction> TollTransactions { get; set; }
        public DbSet<MaintenanceJobCard> MaintenanceJobCards { get; set; }
        public DbSet<TyreRecord> TyreRecords { get; set; }
        public DbSet<ClientSubcontractorAccount> ClientSubcontractorAccounts { get; set; }

        // ── Logistics Module Expansion ──────────────────────────────
        public DbSet<LogisticsMake> LogisticsMakes { get; set; }
        public DbSet<LogisticsVehicleCategory> LogisticsVehicleCategories { get; set; }
        public DbSet<LogisticsSite> LogisticsSites { get; set; }
        public DbSet<LogisticsFuelType> LogisticsFuelTypes { get; set; }
        public DbSet<LogisticsDepot> LogisticsDepots { get; set; }
        public DbSet<LogisticsDepotFuelPrice> LogisticsDepotFuelPrices { get; set; }
        public DbSet<LogisticsIntegration> LogisticsIntegrations { get; set; }
        public DbSet<LogisticsEmployee> LogisticsEmployees { get; set; }
        public DbSet<LogisticsMaintenanceType> LogisticsMaintenanceTypes { get; set; }
        public DbSet<LogisticsMaintenanceDepot> LogisticsMaintenanceDepots { get; set; }
        public DbSet<LogisticsMaintenancePrice> LogisticsMaintenancePrices { get; set; }
        public DbSet<LogisticsMaintenanceOrder> LogisticsMaintenanceOrders { get; set; }

        public DbSet<PayrollAccountMapping> PayrollAccountMappings { get; set; }
        public DbSet<EmployeeLeaveRecord> EmployeeLeaveRecords { get; set; }
        public DbSet<PublicHoliday> PublicHolidays { get; set; }
        public DbSet<ScheduledReportSubscription> ScheduledReportSubscriptions { get; set; }
        public DbSet<ScheduledReportLog> ScheduledReportLogs { get; set; }
        public DbSet<SupplierPaymentRemittance> SupplierPaymentRemittances { get; set; }
        public DbSet<SupplierPaymentRemittanceLine> SupplierPaymentRemittanceLines { get; set; }

        /// <summary>
        /// The order matters. Audit rows are built from the tracker before anything is written,
        /// because after the save Added and Modified entries become Unchanged and lose their change
        /// details. The suspended-account check then runs, and it throws before any write. The
        /// business save follows, then the key refresh, then the audit save.
        /// </summary>
        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            // Resolve current user ID from JWT claims
            string userIdClaim = _httpContextAccessor?.HttpContext?.User?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
            // The claim URI is the standard name-identifier claim type. A missing request, a
            // missing claim, or a value that is not a GUID all make TryParse fail, which leaves
            // currentUserId null. The audit rows are still written, just without a user.
            Guid? currentUserId = null;
            if (Guid.TryParse(userIdClaim, out Guid parsedUserId))
            {
                currentUserId = parsedUserId;
            }

            // Ensure any manually assigned navigation properties are also picked up by ChangeTracker
            ChangeTracker.DetectChanges();

            // Track all property changes to capture granular Audit Logs
            var entries = ChangeTracker.Entries()
                .Where(e => e.Entity is not AuditLog && 
                            (e.State == EntityState.Added || e.State == EntityState.Modified || e.State == EntityState.Deleted));

            // auditLogs holds every row to be written. addedAuditEntries pairs the rows for
            // inserts with their tracker entries, so their RecordId can be rebuilt once the store
            // has assigned keys.
            var auditLogs = new List<AuditLog>();
            var addedAuditEntries = new List<(AuditLog Log, Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry Entry)>();

            // The entries query is deferred and runs once here. AuditLog entities are filtered
            // out, so audit rows are never themselves audited.
            foreach (var entry in entries)
            {
                // Only these three states pass the filter, so the UNKNOWN arm is not reached. An
                // UPDATE can still become SUSPEND or UNSUSPEND below.
                var actionType = entry.State switch
                {
                    EntityState.Added => "CREATE",
                    EntityState.Modified => "UPDATE",
                    EntityState.Deleted => "DELETE",
                    _ => "UNKNOWN"
                };

                // Extract primary keys
                var pks = new Dictionary<string, object>();
                // RecordId is the primary key serialised as JSON, which also handles composite
                // keys. UserPermission, for example, gives {"UserId":...,"PermissionId":...}. For
                // keys the store generates on insert, RecordId is set again from the saved key
                // after the first save.
                var keyMetadata = entry.Metadata.FindPrimaryKey();
                // An entity type with no primary key skips this loop, and its RecordId becomes an
                // empty JSON object.
                if (keyMetadata != null)
                {
                    foreach (var property in keyMetadata.Properties)
                    {
                        // The key is read through the entry by name, so the current value is used
                        // even if it is still temporary. The loop after the save repeats this read
                        // once the final value is known.
                        pks[property.Name] = entry.Property(property.Name).CurrentValue;
                    }
                }
                var recordId = JsonSerializer.Serialize(pks);

                // Both dictionaries are keyed by property name and hold the boxed CLR values. They
                // are serialised with System.Text.Json defaults.
                var oldValues = new Dictionary<string, object>();
                var newValues = new Dictionary<string, object>();

                foreach (var property in entry.Properties)
                {
                    // Temporary values, such as keys the store will generate, are skipped. An
                    // inserted entity's NewValues therefore lacks those keys, and they appear only
                    // in the RecordId rebuilt after the save.
                    if (property.IsTemporary) continue;

                    // A Modified entry logs only the properties the tracker flags as modified,
                    // with old and new values side by side. A property flagged modified with an
                    // unchanged value is still logged. An Added entry logs all current values, and
                    // a Deleted entry logs all original values. For example, renaming a customer
                    // gives one key in OldValues and the same key in NewValues.
                    if (entry.State == EntityState.Modified)
                    {
                        if (property.IsModified)
                        {
                            oldValues[property.Metadata.Name] = property.OriginalValue;
                            newValues[property.Metadata.Name] = property.CurrentValue;
                        }
                    }
                    else if (entry.State == EntityState.Added)
                    {
                        newValues[property.Metadata.Name] = property.CurrentValue;
                    }
                    else if (entry.State == EntityState.Deleted)
                    {
                        oldValues[property.Metadata.Name] = property.OriginalValue;
                    }
                }

                // Refine actionType for suspension toggling
                if (actionType == "UPDATE" && newValues.ContainsKey("IsSuspended"))
                {
                    // This applies to any entity type with an IsSuspended property. A missing or
                    // null old value counts as false. For example, false to true gives SUSPEND and
                    // true to false gives UNSUSPEND, while a flag marked modified with the same
                    // value on both sides stays UPDATE. Other properties changed in the same entry
                    // are still logged under this single action.
                    bool oldSuspended = oldValues.ContainsKey("IsSuspended") ? (oldValues["IsSuspended"] as bool?) ?? false : false;
                    bool newSuspended = (newValues["IsSuspended"] as bool?) ?? false;

                    if (!oldSuspended && newSuspended)
                    {
                        actionType = "SUSPEND";
                    }
                    else if (oldSuspended && !newSuspended)
                    {
                        actionType = "UNSUSPEND";
                    }
                }

                // TableName falls back to the CLR type name when no table name is mapped.
                // Timestamp is UTC and taken separately for each entry. OldValues or NewValues
                // stay null when there is nothing to log, for example NewValues on a delete.
                var audit = new AuditLog
                {
                    TableName = entry.Metadata.GetTableName() ?? entry.Entity.GetType().Name,
                    Action = actionType,
                    UserId = currentUserId,
                    Timestamp = DateTime.UtcNow,
                    RecordId = recordId,
                    OldValues = oldValues.Count > 0 ? JsonSerializer.Serialize(oldValues) : null,
                    NewValues = newValues.Count > 0 ? JsonSerializer.Serialize(newValues) : null
                };

                auditLogs.Add(audit);
                // Only inserts can carry temporary keys that change during the save. Modified and
                // deleted rows already hold their final keys.
                if (entry.State == EntityState.Added)
                {
                    addedAuditEntries.Add((audit, entry));
                }
            }

            // The check covers only journal lines in the Added state. Lines that are modified or
            // deleted do not enter it.
            var changedAccountEntries = ChangeTracker.Entries<JournalLine>()
                .Where(e => e.State == EntityState.Added)
                .Select(e => e.Entity)
                .ToList();

            // With no new journal lines, the database query below is skipped entirely.
            if (changedAccountEntries.Any())
            {
                // Distinct keeps the IN list to one entry per account, however many lines post to
                // it.
                var accountIds = changedAccountEntries.Select(l => l.AccountId).Distinct().ToList();
                // IsSuspended is read from the database, not from the tracker. A suspension that
                // is itself pending in this same save does not count yet, and an account id that
                // matches no row is treated as not suspended.
                var suspendedAccountIds = await this.ChartOfAccounts
                    .Where(a => accountIds.Contains(a.AccountId) && a.IsSuspended)
                    .Select(a => a.AccountId)
                    .ToListAsync(cancellationToken);

                if (suspendedAccountIds.Any())
                {
                    var filteredLines = new List<JournalLine>();
                    // A line on a suspended account is let through when its journal's Reference
                    // starts with YEC-, equals OPENING, or its Description starts with Opening
                    // Balance. Every other line on a suspended account is collected as blocked.
                    foreach (var l in changedAccountEntries)
                    {
                        if (suspendedAccountIds.Contains(l.AccountId))
                        {
                            // The loaded navigation is used when present. Otherwise FindAsync
                            // looks in the tracked entities first and then queries. A journal that
                            // cannot be found gives no exemption, so the line is blocked. For
                            // example, two lines on one suspended account, one in a journal with
                            // Reference OPENING and one with any other reference, block only the
                            // second.
                            var journal = l.Journal ?? await this.JournalEntries.FindAsync(new object[] { l.JournalId }, cancellationToken);
                            if (journal != null)
                            {
                                // A null reference or description becomes empty, so the prefix
                                // tests return false instead of throwing.
                                var reference = journal.Reference ?? "";
                                var description = journal.Description ?? "";
                                if (reference.StartsWith("YEC-") || reference == "OPENING" || description.StartsWith("Opening Balance"))
                                {
                                    continue;
                                }
                            }
                            // Reached only for lines on suspended accounts whose journal was not
                            // found or matched none of the exemptions.
                            filteredLines.Add(l);
                        }
                    }
                    
                    if (filteredLines.Any())
                    {
                        var blockedAccountIds = filteredLines.Select(l => l.AccountId).Distinct().ToList();
                        var blockedNames = await this.ChartOfAccounts
                            .Where(a => blockedAccountIds.Contains(a.AccountId))
                            .Select(a => $"{a.AccountNumber} - {a.AccountName}")
                            .ToListAsync(cancellationToken);
                            
                        // Throwing before base.SaveChangesAsync means nothing is written, neither
                        // business rows nor audit rows, and the tracker keeps the pending changes.
                        // The message lists each blocked account once, as its number and name
                        // joined by a dash.
                        throw new InvalidOperationException("Cannot save transaction. The following General Ledger accounts are suspended: " + string.Join(", ", blockedNames));
                    }
                }
            }

            // The business save. If it throws, control never reaches the audit rows and they are
            // discarded.
            var result = await base.SaveChangesAsync(cancellationToken);

            foreach (var (addedLog, addedEntry) in addedAuditEntries)
            {
                var savedKeys = new Dictionary<string, object>();
                var savedKeyMetadata = addedEntry.Metadata.FindPrimaryKey();
                if (savedKeyMetadata != null)
                {
                    foreach (var property in savedKeyMetadata.Properties)
                    {
                        savedKeys[property.Name] = addedEntry.Property(property.Name).CurrentValue;
                    }
                }
                // These AuditLog objects are not tracked yet, so this assignment only edits them
                // in memory before they are added below.
                addedLog.RecordId = JsonSerializer.Serialize(savedKeys);
            }

            // Write the actual audit log entries to DB AFTER successful save
            if (auditLogs.Any())
            {
                foreach (var log in auditLogs)
                {
                    AuditLogs.Add(log);
                }
                // This calls base.SaveChangesAsync directly, so it does not run the audit loop or
                // the suspended-account check again. It is a separate round trip, and if it fails,
                // the business changes are already stored.
                await base.SaveChangesAsync(cancellationToken);
            }

            // This is the count from the business save only. The audit rows written afterwards are
            // not included.
            return result;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Configure composite primary key for UserPermission
            modelBuilder.Entity<UserPermission>()
                .HasKey(up => new { up.UserId, up.PermissionId });

            // Deleting a User or a Permission cascades to its UserPermission rows, so a join row
            // cannot outlive either side.
            modelBuilder.Entity<UserPermission>()
                .HasOne(up => up.User)
                .WithMany(u => u.UserPermissions)
                .HasForeignKey(up => up.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<UserPermission>()
                .HasOne(up => up.Permission)
                .WithMany(p => p.UserPermissions)
                .HasForeignKey(up => up.PermissionId)
                .OnDelete(DeleteBehavior.Cascade);

            // Configure unique email for User
            modelBuilder.Entity<User>()
                .HasIndex(u => u.EmailAddress)
                .IsUnique();

            // Configure unique email for Portal Users
            modelBuilder.Entity<CustomerPortalUser>()
                .HasIndex(u => u.EmailAddress)
                .IsUnique();

            // Each unique email index applies to its own table only. One address can appear once
            // among users, once among customer portal users and once among employee portal users.
            modelBuilder.Entity<EmployeePortalUser>()
                .HasIndex(u => u.EmailAddress)
                .IsUnique();

            // Seed initial Permissions
            modelBuilder.Entity<Permission>().HasData(
                new Permission { PermissionId = 1, PermissionName = "Company Information" },
                new Permission { PermissionId = 2, PermissionName = "User Management" },
                new Permission { PermissionId = 3, PermissionName = "Company Settings" },
                new Permission { PermissionId = 4, PermissionName = "General Ledger Groups" },
                new Permission { PermissionId = 5, PermissionName = "General Ledger Accounts" },
                new Permission { PermissionId = 6, PermissionName = "Customer Groups" },
                new Permission { PermissionId = 7, PermissionName = "Customer Accounts" },
                new Permission { PermissionId = 8, PermissionName = "Supplier Groups" },
                new Permission { PermissionId = 9, PermissionName = "Supplier Accounts" },
                new Permission { PermissionId = 10, PermissionName = "Inventory Categories" },
                new Permission { PermissionId = 11, PermissionName = "Warehouses" },
                new Permission { PermissionId = 12, PermissionName = "Inventory Items" },
                new Permission { PermissionId = 13, PermissionName = "Fixed Assets" }
            );

            // Seed default South African IFRS Account Categories
            modelBuilder.Entity<AccountCategory>().HasData(
                new AccountCategory { CategoryId = 100, CategoryName = "Non-Current Assets", IsBalanceSheet = true },
                new AccountCategory { CategoryId = 110, CategoryName = "Current Assets", IsBalanceSheet = true },
                new AccountCategory { CategoryId = 200, CategoryName = "Equity", IsBalanceSheet = true },
                new AccountCategory { CategoryId = 300, CategoryName = "Non-Current Liabilities", IsBalanceSheet = true },
                new AccountCategory { CategoryId = 310, CategoryName = "Current Liabilities", IsBalanceSheet = true },
                new AccountCategory { CategoryId = 400, CategoryName = "Revenue", IsBalanceSheet = false },
                new AccountCategory { CategoryId = 500, CategoryName = "Cost of Sales", IsBalanceSheet = false },
                new AccountCategory { CategoryId = 600, CategoryName = "Operating Expenses", IsBalanceSheet = false }
            );

            // Seed default System Settings
            modelBuilder.Entity<SystemSetting>().HasData(
                new SystemSetting { SettingKey = "CURRENCY", SettingValue = "ZAR", Description = "System currency code" },
                new SystemSetting { SettingKey = "TIMEZONE", SettingValue = "South Africa Standard Time", Description = "System timezone" }
            );

            // Seed default Currency (ZAR Base Currency)
            modelBuilder.Entity<Currency>().HasData(
                new Currency { CurrencyId = Guid.Parse("00000000-0000-0000-0000-000000000001"), Code = "ZAR", Name = "South African Rand", Symbol = "R", IsHome = true, DecimalPlaces = 2, IsActive = true }
            );

            // Configure unique Code on Currency
            modelBuilder.Entity<Currency>()
                .HasIndex(c => c.Code)
                .IsUnique();

            // Configure ExchangeRate joint date index
            modelBuilder.Entity<ExchangeRate>()
                .HasIndex(r => new { r.CurrencyId, r.EffectiveDate });

            // Configure Custom Decimal Precision (18,4) for Monetary Columns across the entire codebase
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // This covers every entity type in the model, but only decimal and nullable
                // decimal properties. Decimals whose names contain none of the keywords keep
                // whatever column type they would otherwise get.
                var properties = entityType.GetProperties()
                    .Where(p => p.ClrType == typeof(decimal) || p.ClrType == typeof(decimal?));
                
                foreach (var property in properties)
                {
                    // Lowercasing makes the keyword test case-insensitive, and it matches
                    // substrings. For example, UnitPrice, TotalAmount, OpeningBalance and
                    // CostCenterBudget all match, while Percentage, Quantity and BaseTax do not.
                    var name = property.Name.ToLower();
                    if (name.Contains("amount") || name.Contains("total") || name.Contains("balance") || 
                        name.Contains("price") || name.Contains("cost") || name.Contains("budget"))
                    {
                        // This test is reached only for names that already matched a keyword. A
                        // property named ExchangeRate alone gets nothing from this loop, while
                        // ExchangeRateAmount would get decimal(18,8).
                        if (name.Contains("exchangerate"))
                        {
                            property.SetColumnType("decimal(18,8)");
                        }
                        else
                        {
                            property.SetColumnType("decimal(18,4)");
                        }
                    }
                }
            }

            // Seed default VAT Rates
            modelBuilder.Entity<VatRate>().HasData(
                new VatRate
                {
                    VatRateId = Guid.Parse("00000000-0000-0000-0000-000000000001"),
                    Name = "Standard Rate (Historical 14%)",
                    Percentage = 14.00m,
                    StartDate = new DateTime(1993, 4, 7, 0, 0, 0, DateTimeKind.Utc),
                    EndDate = new DateTime(2018, 3, 31, 23, 59, 59, DateTimeKind.Utc)
                },
                new VatRate
                {
                    VatRateId = Guid.Parse("00000000-0000-0000-0000-000000000002"),
                    Name = "Standard Rate (15%)",
                    Percentage = 15.00m,
                    StartDate = new DateTime(2018, 4, 1, 0, 0, 0, DateTimeKind.Utc),
                    EndDate = null
                },
                new VatRate
                {
                    VatRateId = Guid.Parse("00000000-0000-0000-0000-000000000003"),
                    Name = "Zero-Rated (0%)",
                    Percentage = 0.00m,
                    StartDate = new DateTime(1993, 4, 7, 0, 0, 0, DateTimeKind.Utc),
                    EndDate = null
                }
            );

            // Seed default Numbering Sequences
            modelBuilder.Entity<NumberingSequence>().HasData(
                new NumberingSequence { ModuleKey = "GL_JOURNAL", Prefix = "JNL", LastNumber = 0, Padding = 6, Description = "General Ledger Journal Entries" },
                new NumberingSequence { ModuleKey = "GL_TRANS", Prefix = "TRN", LastNumber = 0, Padding = 6, Description = "General Transactions (Bank/Cash Capture)" },
                new NumberingSequence { ModuleKey = "FIXED_ASSET", Prefix = "FA", LastNumber = 0, Padding = 6, Description = "Fixed Assets" }
            );

            // Configure delete behaviors for Fixed Assets
            modelBuilder.Entity<FixedAsset>()
                .HasOne(a => a.AssetCategory)
                .WithMany(c => c.Assets)
                .HasForeignKey(a => a.AssetCategoryId)
                .OnDelete(DeleteBehavior.Restrict);

            // With Restrict, an asset category or VAT rate that any asset still references cannot
            // be deleted. WithMany() without an argument gives VatRate no collection of assets.
            modelBuilder.Entity<FixedAsset>()
                .HasOne(a => a.VatRate)
                .WithMany()
                .HasForeignKey(a => a.VatRateId)
                .OnDelete(DeleteBehavior.Restrict);

            // Deleting an asset cascades to its depreciation rows.
            modelBuilder.Entity<FixedAssetDepreciation>()
                .HasOne(d => d.Asset)
                .WithMany(a => a.Depreciations)
                .HasForeignKey(d => d.AssetId)
                .OnDelete(DeleteBehavior.Cascade);

            // Seed SARS income tax brackets
            var idOy = Guid.Parse("00000000-0000-0000-0000-000000000001");
            // Seed keys must be fixed literals so that each migration sees the same rows. Several
            // of these values are also keys in other seeded tables, such as Currency and VatRate.
            // That is allowed because a key only has to be unique within its own table.
            var idOw = Guid.Parse("00000000-0000-0000-0000-000000000002");
            var idLz = Guid.Parse("00000000-0000-0000-0000-000000000003");
            var idNc = Guid.Parse("00000000-0000-0000-0000-000000000004");
            var idIb = Guid.Parse("00000000-0000-0000-0000-000000000005");
            var idMe = Guid.Parse("00000000-0000-0000-0000-000000000006");
            var idMu = Guid.Parse("00000000-0000-0000-0000-000000000007");


            // Within each TaxYear the brackets are contiguous: each MinAmount is the previous
            // MaxAmount plus one. BaseTax builds up from the row before. For example, 237100 × 18%
            // = 42678, and 42678 + (370500 − 237100) × 26% = 77362. TaxPercentage is a whole
            // percentage, 18 rather than 0.18. Changing one bracket's bounds or rate means
            // recomputing every later BaseTax in that year. Rebates are seeded for one more
            // TaxYear than brackets, thresholds and medical credits.
            modelBuilder.Entity<SarsTaxBracket>().HasData(
                // 2024/2025 Fiscal Year
                new SarsTaxBracket { BracketId = idOy, TaxYear = "2024/2025", MinAmount = 0, MaxAmount = 237100, BaseTax = 0, TaxPercentage = 18 },
                new SarsTaxBracket { BracketId = idOw, TaxYear = "2024/2025", MinAmount = 237101, MaxAmount = 370500, BaseTax = 42678, TaxPercentage = 26 },
                new SarsTaxBracket { BracketId = idLz, TaxYear = "2024/2025", MinAmount = 370501, MaxAmount = 512800, BaseTax = 77362, TaxPercentage = 31 },
                new SarsTaxBracket { BracketId = idNc, TaxYear = "2024/2025", MinAmount = 512801, MaxAmount = 673000, BaseTax = 121475, TaxPercentage = 36 },
                new SarsTaxBracket { BracketId = idIb, TaxYear = "2024/2025", MinAmount = 673001, MaxAmount = 857900, BaseTax = 179147, TaxPercentage = 39 },
                new SarsTaxBracket { BracketId = idMe, TaxYear = "2024/2025", MinAmount = 857901, MaxAmount = 1817000, BaseTax = 251258, TaxPercentage = 41 },
                new SarsTaxBracket { BracketId = idMu, TaxYear = "2024/2025", MinAmount = 1817001, MaxAmount = 99999999, BaseTax = 644489, TaxPercentage = 45 },

                // 2026/2027 Fiscal Year
                new SarsTaxBracket { BracketId = Guid.Parse("00000000-0000-0000-0001-000000000001"), TaxYear = "2026/2027", MinAmount = 0, MaxAmount = 245100, BaseTax = 0, TaxPercentage = 18 },
                new SarsTaxBracket { BracketId = Guid.Parse("00000000-0000-0000-0001-000000000002"), TaxYear = "2026/2027", MinAmount = 245101, MaxAmount = 383100, BaseTax = 44118, TaxPercentage = 26 },
                new SarsTaxBracket { BracketId = Guid.Parse("00000000-0000-0000-0001-000000000003"), TaxYear = "2026/2027", MinAmount = 383101, MaxAmount = 530200, BaseTax = 79998, TaxPercentage = 31 },
                new SarsTaxBracket { BracketId = Guid.Parse("00000000-0000-0000-0001-000000000004"), TaxYear = "2026/2027", MinAmount = 530201, MaxAmount = 695800, BaseTax = 125599, TaxPercentage = 36 },
                new SarsTaxBracket { BracketId = Guid.Parse("00000000-0000-0000-0001-000000000005"), TaxYear = "2026/2027", MinAmount = 695801, MaxAmount = 887000, BaseTax = 185215, TaxPercentage = 39 },
                new SarsTaxBracket { BracketId = Guid.Parse("00000000-0000-0000-0001-000000000006"), TaxYear = "2026/2027", MinAmount = 887001, MaxAmount = 1878600, BaseTax = 259783, TaxPercentage = 41 },
                new SarsTaxBracket { BracketId = Guid.Parse("00000000-0000-0000-0001-000000000007"), TaxYear = "2026/2027", MinAmount = 1878601, MaxAmount = 99999999, BaseTax = 666339, TaxPercentage = 45 }
            );

            // Seed SarsRebates
            modelBuilder.Entity<SarsRebate>().HasData(
                new SarsRebate { RebateId = Guid.Parse("00000000-0000-0000-0002-000000000001"), TaxYear = "2024/2025", PrimaryRebate = 17235, SecondaryRebate = 9444, TertiaryRebate = 3145 },
                new SarsRebate { RebateId = Guid.Parse("00000000-0000-0000-0002-000000000002"), TaxYear = "2025/2026", PrimaryRebate = 17235, SecondaryRebate = 9444, TertiaryRebate = 3145 },
                new SarsRebate { RebateId = Guid.Parse("00000000-0000-0000-0002-000000000003"), TaxYear = "2026/2027", PrimaryRebate = 17820, SecondaryRebate = 9765, TertiaryRebate = 3249 }
            );

            // Seed SarsThresholds
            modelBuilder.Entity<SarsThreshold>().HasData(
                new SarsThreshold { ThresholdId = Guid.Parse("00000000-0000-0000-0003-000000000001"), TaxYear = "2024/2025", ThresholdUnder65 = 95750, Threshold65To75 = 148217, Threshold75Plus = 165689 },
                new SarsThreshold { ThresholdId = Guid.Parse("00000000-0000-0000-0003-000000000002"), TaxYear = "2026/2027", ThresholdUnder65 = 99000, Threshold65To75 = 153250, Threshold75Plus = 171300 }
            );

            // Seed SarsMedicalCredits
            modelBuilder.Entity<SarsMedicalCredit>().HasData(
                new SarsMedicalCredit { CreditId = Guid.Parse("00000000-0000-0000-0000-000000000100"), TaxYear = "2024/2025", MainMemberAmount = 364, FirstDependentAmount = 364, AdditionalDependentAmount = 246 },
                new SarsMedicalCredit { CreditId = Guid.Parse("00000000-0000-0000-0000-000000000200"), TaxYear = "2026/2027", MainMemberAmount = 376, FirstDependentAmount = 376, AdditionalDependentAmount = 254 }
            );

            // Seed SarsIpr5CodeMaps (IRP5/IT3(a) Directory)
            modelBuilder.Entity<SarsIpr5CodeMap>().HasData(
                // Standard Earnings / Income Codes (3601-3616)
                new SarsIpr5CodeMap { SarsCode = "3601", Description = "Income (Taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3605", Description = "Annual Payment / Bonus", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3606", Description = "Commission", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3616", Description = "Independent Contractors", IsIncome = true },
                
                // Allowances & Remunerations (3701-3721)
                new SarsIpr5CodeMap { SarsCode = "3701", Description = "Travel Allowance", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3702", Description = "Reimbursive Travel (Taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3703", Description = "Reimbursive Travel (Non-taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3704", Description = "Subsistence Allowance (Local - Taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3705", Description = "Subsistence Allowance (Local - Non-taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3713", Description = "Other Allowances (Taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3714", Description = "Other Allowances (Non-taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3715", Description = "Subsistence Allowance (Foreign - Taxable)", IsIncome = true },
                new SarsIpr5CodeMap { SarsCode = "3716", Description = "Subsistence Allowance (Foreign - Non-taxable)", IsIncome = true },
                
                // Fringe Benefits (3801-3828)
                new SarsIpr5CodeMap { SarsCode = "3801", Description = "General Fringe Benefit", IsFringeBenefit = true },
                new SarsIpr5CodeMap { SarsCode = "3802", Description = "Right of Use of Asset", IsFringeBenefit = true },
                new SarsIpr5CodeMap { SarsCode = "3810", Description = "Company Car Fringe Benefit", IsFringeBenefit = true },
                new SarsIpr5CodeMap { SarsCode = "3813", Description = "Medical Aid paid by Employer", IsFringeBenefit = true },
                new SarsIpr5CodeMap { SarsCode = "3817", Description = "Pension Fund paid by Employer", IsFringeBenefit = true },
                new SarsIpr5CodeMap { SarsCode = "3825", Description = "Provident Fund paid by Employer", IsFringeBenefit = true },
                new SarsIpr5CodeMap { SarsCode = "3828", Description = "Retirement Annuity paid by Employer", IsFringeBenefit = true },

                // Total Deductions & Tax Credits (4001-4497)
                new SarsIpr5CodeMap { SarsCode = "4001", Description = "Pension Fund Contribution", IsDeduction = true },
                new SarsIpr5CodeMap { SarsCode = "4003", Description = "Provident Fund Contribution", IsDeduction = true },
                new SarsIpr5CodeMap { SarsCode = "4005", Description = "Medical Aid Contribution", IsDeduction = true },
                new SarsIpr5CodeMap { SarsCode = "4006", Description = "Retirement Annuity", IsDeduction = true },
                new SarsIpr5CodeMap { SarsCode = "4030", Description = "Donations", IsDeduction = true },
                new SarsIpr5CodeMap { SarsCode = "4474", Description = "Medical Scheme Fees Tax Credit", IsDeduction = true },
                new SarsIpr5CodeMap { SarsCode = "4497", Description = "Total Deductions", IsDeduction = true }
            );

            // Seed SarsSicCodes (SIC Codes directory)
            modelBuilder.Entity<SarsSicCode>().HasData(
                new SarsSicCode { Code = "01110", Description = "Growing of cereals (except rice), leguminous crops and oil seeds" },
                new SarsSicCode { Code = "41001", Description = "General construction of residential buildings" },
                new SarsSicCode { Code = "47110", Description = "Retail sale in non-specialized stores with food, beverages or tobacco predominating" },
                new SarsSicCode { Code = "49210", Description = "Urban, suburban or metropolitan-area passenger land transport" },
                new SarsSicCode { Code = "49230", Description = "Freight transport by road" },
                new SarsSicCode { Code = "56101", Description = "Restaurants and mobile food service activities" },
                new SarsSicCode { Code = "62010", Description = "Computer programming activities" },
                new SarsSicCode { Code = "62020", Description = "Computer consultancy and computer facilities management activities" },
                new SarsSicCode { Code = "69100", Description = "Legal activities" },
                new SarsSicCode { Code = "69200", Description = "Accounting, bookkeeping and auditing activities; tax consultancy" },
                new SarsSicCode { Code = "70220", Description = "Business and other management consultancy activities" },
                new SarsSicCode { Code = "86100", Description = "Hospital activities" }
            );


            // Setup Foreign Key Projects onto JournalLines
            modelBuilder.Entity<JournalLine>()
                .HasOne(l => l.Project)
                .WithMany()
                .HasForeignKey(l => l.ProjectId)
                .OnDelete(DeleteBehavior.Restrict);

            // With Restrict, a Project or CostCenter that any journal, customer, supplier or
            // cash-bank line references cannot be deleted. WithMany() without a navigation gives
            // Project and CostCenter no collection of lines.
            modelBuilder.Entity<JournalLine>()
                .HasOne(l => l.CostCenter)
                .WithMany()
                .HasForeignKey(l => l.CostCenterId)
                .OnDelete(DeleteBehavior.Restrict);

            // Project & CostCenter FK for sub-ledger line tables
            modelBuilder.Entity<CustomerTransactionLine>()
                .HasOne(l => l.Project).WithMany()
                .HasForeignKey(l => l.ProjectId).OnDelete(DeleteBehavior.Restrict);
            // The same Restrict, no-collection pattern repeats with one relation per statement.
            // Adding a new line table with these links needs its own pair of statements.
            modelBuilder.Entity<CustomerTransactionLine>()
                .HasOne(l => l.CostCenter).WithMany()
                .HasForeignKey(l => l.CostCenterId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<SupplierTransactionLine>()
                .HasOne(l => l.Project).WithMany()
                .HasForeignKey(l => l.ProjectId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<SupplierTransactionLine>()
                .HasOne(l => l.CostCenter).WithMany()
                .HasForeignKey(l => l.CostCenterId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<CashBankTransactionLine>()
                .HasOne(l => l.Project).WithMany()
                .HasForeignKey(l => l.ProjectId).OnDelete(DeleteBehavior.Restrict);
            modelBuilder.Entity<CashBankTransactionLine>()
                .HasOne(l => l.CostCenter).WithMany()
                .HasForeignKey(l => l.CostCenterId).OnDelete(DeleteBehavior.Restrict);

            // Configure Multi-Currency Foreign Key Constraints
            modelBuilder.Entity<CustomerTransaction>()
                .HasOne(t => t.Currency)
                .WithMany()
                .HasForeignKey(t => t.CurrencyId)
                .OnDelete(DeleteBehavior.Restrict);

            // BankChargeAccount is a relation separate from the currency link. With Restrict, the
            // referenced account cannot be deleted while any transaction points at it.
            modelBuilder.Entity<CustomerTransaction>()
                .HasOne(t => t.BankChargeAccount)
                .WithMany()
                .HasForeignKey(t => t.BankChargeAccountId)
                .OnDelete(DeleteBehavior.Restrict);

            // With Restrict, a warehouse named on any customer or supplier line cannot be deleted.
            modelBuilder.Entity<CustomerTransactionLine>()
                .HasOne(l => l.Warehouse)
                .WithMany()
                .HasForeignKey(l => l.WarehouseId)
                .OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<SupplierTransaction>()
                .HasOne(t => t.Currency)
                .WithMany()
                .HasForeignKey(t => t.CurrencyId)
                .OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<SupplierTransaction>()
                .HasOne(t => t.BankChargeAccount)
                .WithMany()
                .HasForeignKey(t => t.BankChargeAccountId)
                .OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<SupplierTransactionLine>()
                .HasOne(l => l.Warehouse)
                .WithMany()
                .HasForeignKey(l => l.WarehouseId)
                .OnDelete(DeleteBehavior.Restrict);

            // With Restrict on each CurrencyId, a currency in use by recurring invoices,
            // transactions, cash-bank lines or allocations cannot be deleted.
            modelBuilder.Entity<RecurringInvoice>()
                .HasOne(r => r.Currency)
                .WithMany()
                .HasForeignKey(r => r.CurrencyId)
                .OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<CashBankTransaction>()
                .HasOne(t => t.Currency)
                .WithMany()
                .HasForeignKey(t => t.CurrencyId)
                .OnDelete(DeleteBehavior.Restrict);

            // SettlementCurrencyId is a second currency link on each cash-bank line, separate from
            // the header's CurrencyId.
            modelBuilder.Entity<CashBankTransactionLine>()
                .HasOne(l => l.SettlementCurrency)
                .WithMany()
                .HasForeignKey(l => l.SettlementCurrencyId)
                .OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<SubLedgerAllocation>()
                .HasOne(a => a.Currency)
                .WithMany()
                .HasForeignKey(a => a.CurrencyId)
                .OnDelete(DeleteBehavior.Restrict);

            // With Restrict, a journal referenced as an allocation's RealizedFxJournal cannot be
            // deleted while that allocation exists.
            modelBuilder.Entity<SubLedgerAllocation>()
                .HasOne(a => a.RealizedFxJournal)
                .WithMany()
                .HasForeignKey(a => a.RealizedFxJournalId)
                .OnDelete(DeleteBehavior.Restrict);
        }
    }
}
