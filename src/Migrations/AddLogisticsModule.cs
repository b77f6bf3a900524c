/*
 * Describes, through EF Core's fluent model builder, the whole PostgreSQL schema this migration
 * leaves in place: each entity's table, column types and lengths, nullability, keys, foreign-key
 * indexes, relationships with their delete rules, and seed rows. BuildTargetModel makes three
 * passes over the same entity names. The first gives each entity's scalar properties, key,
 * indexes, table and HasData rows. The second attaches foreign keys and reference navigations, and
 * the third names the collection navigations on the principal side. Entity with an existing name
 * returns the same builder, so the passes add to one another, and EF treats the result as the
 * database's shape once this migration has been applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddLogisticsModule : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The identifier limit of 63 matches PostgreSQL's maximum name length. EF uses it to
            // shorten any table, index or constraint name it builds that would run longer. For
            // example, an index name made from a long table name plus a long column name is cut
            // down by EF to fit, rather than being truncated by the database.
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.2")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes int key columns that are generated on add into PostgreSQL identity columns of
            // the by-default kind rather than the always kind. By-default identity still accepts
            // an explicit value on insert. The int-keyed seed rows below rely on that, since they
            // supply their own key values. Guid keys are not affected.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Account categories use a small int key instead of the uuid keys most tables use.
            // ChartOfAccount.CategoryId is declared as int? so that it can point here.
            modelBuilder.Entity("Talnomex.Backend.Models.AccountCategory", b =>
                {
                    // ValueGeneratedOnAdd combined with the identity setting means a category
                    // added without a key gets the next value from the column's identity. Seeded
                    // rows keep the explicit numbers they are given.
                    b.Property<int>("CategoryId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    // Marks this single property as an identity-by-default column. The model-wide
                    // setting above applies the same rule to every other int key that is generated
                    // on add.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("CategoryId"));

                    // IsRequired makes the column NOT NULL, and HasMaxLength(100) becomes
                    // varchar(100). PostgreSQL raises an error on saving a name longer than 100
                    // characters instead of cutting it short.
                    b.Property<string>("CategoryName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // A non-nullable bool maps to a NOT NULL boolean column. Each seeded category
                    // sets it explicitly, splitting the rows into two groups.
                    b.Property<bool>("IsBalanceSheet")
                        .HasColumnType("boolean");

                    b.HasKey("CategoryId");

                    b.ToTable("AccountCategories");

                    // Eight fixed rows, keyed in hundreds and tens with gaps left between them.
                    // IsBalanceSheet is true for keys 100 to 310 and false for 400 to 600. EF
                    // matches seed rows across models by key. Editing a name here therefore
                    // becomes an update of that row, and changing a key becomes a delete plus an
                    // insert.
                    b.HasData(
                        new { CategoryId = 100, CategoryName = "Non-Current Assets", IsBalanceSheet = true },
                        new { CategoryId = 110, CategoryName = "Current Assets", IsBalanceSheet = true },
                        new { CategoryId = 200, CategoryName = "Equity", IsBalanceSheet = true },
                        new { CategoryId = 300, CategoryName = "Non-Current Liabilities", IsBalanceSheet = true },
                        new { CategoryId = 310, CategoryName = "Current Liabilities", IsBalanceSheet = true },
                        new { CategoryId = 400, CategoryName = "Revenue", IsBalanceSheet = false },
                        new { CategoryId = 500, CategoryName = "Cost of Sales", IsBalanceSheet = false },
                        new { CategoryId = 600, CategoryName = "Operating Expenses", IsBalanceSheet = false }
                    );
                });

            // One row per scheduled repayment of a financed FixedAsset. The asset is required and
            // cascades, so removing an asset removes its whole schedule. The schema stores each
            // amount on its own, and no check constraint ties the balances and portions together.
            modelBuilder.Entity("Talnomex.Backend.Models.AssetFinancingSchedule", b =>
                {
                    // A Guid key generated on add: EF assigns the value on the client when the
                    // entity is added with the key left unset. No database default is declared for
                    // the uuid column.
                    b.Property<System.Guid>("ScheduleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AssetId")
                        .HasColumnType("uuid");

                    // decimal(18,2) keeps two fractional digits and sixteen integer digits.
                    // PostgreSQL rounds extra fractional digits on store, so 1234.565 is saved as
                    // 1234.57. A value of 10^16 or more fails with a numeric overflow error.
                    b.Property<decimal>("ClosingBalance")
                        .HasColumnType("decimal(18,2)");

                    // timestamp without time zone stores the date and time with no offset, so a
                    // value is read back exactly as it was written.
                    b.Property<System.DateTime>("DueDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<decimal>("InterestPortion")
                        .HasColumnType("decimal(18,2)");

                    // IsPaid and IsSkipPayment are two independent NOT NULL flags. Nothing in the
                    // schema stops both being true on the same row.
                    b.Property<bool>("IsPaid")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsSkipPayment")
                        .HasColumnType("boolean");

                    b.Property<decimal>("OpeningBalance")
                        .HasColumnType("decimal(18,2)");

                    // No unique index covers AssetId together with PaymentNumber, so the database
                    // accepts two rows with the same payment number for one asset.
                    b.Property<int>("PaymentNumber")
                        .HasColumnType("integer");

                    b.Property<decimal>("PrincipalPortion")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalPayment")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("ScheduleId");

                    // An index on the foreign key column, which lets the FinancingSchedules
                    // collection of one asset be loaded without a full table scan.
                    b.HasIndex("AssetId");

                    b.ToTable("AssetFinancingSchedules");
                });

            // Audit rows have no relationships in this model. UserId is a nullable uuid with no
            // foreign key, so entries are kept when a user row is removed, and a row may name no
            // user at all.
            modelBuilder.Entity("Talnomex.Backend.Models.AuditLog", b =>
                {
                    b.Property<System.Guid>("LogId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Limited to 50 characters and NOT NULL, so every audit row must carry an
                    // action label that fits that width.
                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // Unbounded text and nullable. A row can store new values with no old ones, or
                    // the reverse, and there is no length limit on either snapshot.
                    b.Property<string>("NewValues")
                        .HasColumnType("text");

                    b.Property<string>("OldValues")
                        .HasColumnType("text");

                    // RecordId is a string rather than a uuid, so one column can hold text forms
                    // of both the int keys and the Guid keys used across these tables, up to 100
                    // characters.
                    b.Property<string>("RecordId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("TableName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // A non-nullable DateTime gives a NOT NULL timestamp, so every audit row must
                    // be written with a time.
                    b.Property<System.DateTime>("Timestamp")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid?>("UserId")
                        .HasColumnType("uuid");

                    b.HasKey("LogId");

                    b.ToTable("AuditLogs");
                });

            // A reconciliation ties one ledger account to one financial period. Both links are
            // required and cascade, so deleting either the account or the period deletes the
            // reconciliation and, through its Lines, every line under it.
            modelBuilder.Entity("Talnomex.Backend.Models.BankReconciliation", b =>
                {
                    b.Property<System.Guid>("ReconciliationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BankAccountId")
                        .HasColumnType("uuid");

                    // ClosedAt and ClosedBy are both nullable and sit beside the separate IsClosed
                    // flag. No constraint keeps the three consistent. ClosedBy is a plain uuid
                    // column with no foreign key in this model.
                    b.Property<System.DateTime?>("ClosedAt")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid?>("ClosedBy")
                        .HasColumnType("uuid");

                    // Nullable here, so a reconciliation row can be saved without a creation time.
                    b.Property<System.DateTime?>("CreatedAt")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid>("FinancialPeriodId")
                        .HasColumnType("uuid");

                    b.Property<bool>("IsClosed")
                        .HasColumnType("boolean");

                    // The bank statement figure, rounded to two decimals on store like the other
                    // money columns.
                    b.Property<decimal>("StatementEndingBalance")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.DateTime>("StatementEndingDate")
                        .HasColumnType("timestamp without time zone");

                    // Stored as a plain integer column. The schema puts no range check on it, so
                    // any int value is accepted.
                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.HasKey("ReconciliationId");

                    // An index on each of the two foreign keys, one for the ledger account and one
                    // for the financial period.
                    b.HasIndex("BankAccountId");

                    b.HasIndex("FinancialPeriodId");

                    b.ToTable("BankReconciliations");
                });

            // Each line links one journal line into one reconciliation and records whether and
            // when it cleared. No unique index covers the pair of keys, so the same journal line
            // can appear twice within one reconciliation.
            modelBuilder.Entity("Talnomex.Backend.Models.BankReconciliationLine", b =>
                {
                    b.Property<System.Guid>("ReconciliationLineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Nullable, so a line that has not cleared can leave it empty. No constraint
                    // ties it to IsCleared.
                    b.Property<System.DateTime?>("ClearedDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<bool>("IsCleared")
                        .HasColumnType("boolean");

                    // Required and cascading. Deleting a journal line deletes every reconciliation
                    // line that points at it.
                    b.Property<System.Guid>("JournalLineId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("ReconciliationId")
                        .HasColumnType("uuid");

                    b.HasKey("ReconciliationLineId");

                    b.HasIndex("JournalLineId");

                    b.HasIndex("ReconciliationId");

                    b.ToTable("BankReconciliationLines");
                });

            // Connection settings for syncing one ledger account with a bank. The account link is
            // required and cascades, so deleting the ledger account removes its sync settings.
            modelBuilder.Entity("Talnomex.Backend.Models.BankSyncAccount", b =>
                {
                    b.Property<System.Guid>("BankSyncAccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Required and limited to 50 characters. There is no unique index, so two sync
                    // rows may carry the same account number.
                    b.Property<string>("AccountNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // Stored as plain text rather than jsonb, so PostgreSQL does not check that
                    // the content is valid JSON.
                    b.Property<string>("AdditionalConfigJson")
                        .HasColumnType("text");

                    // A plain integer column with no check constraint.
                    b.Property<int>("BankType")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("ChartOfAccountId")
                        .HasColumnType("uuid");

                    // Both credential columns are nullable, unbounded text. The schema itself
                    // applies no encryption or format check to what is stored.
                    b.Property<string>("EncryptedClientId")
                        .HasColumnType("text");

                    b.Property<string>("EncryptedClientSecret")
                        .HasColumnType("text");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    // Nullable, so a sync row can exist with no recorded sync time.
                    b.Property<System.DateTime?>("LastSyncDate")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("BankSyncAccountId");

                    b.HasIndex("ChartOfAccountId");

                    b.ToTable("BankSyncAccounts");
                });

            // Header row of a cash or bank capture. The ledger account is required and cascades,
            // and the lines hang off it through the Lines collection.
            modelBuilder.Entity("Talnomex.Backend.Models.CashBankTransaction", b =>
                {
                    b.Property<System.Guid>("TransactionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BankAccountId")
                        .HasColumnType("uuid");

                    // Unbounded, nullable text holding the description as written on the row.
                    b.Property<string>("BankDescription")
                        .HasColumnType("text");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("timestamp without time zone");

                    // Nullable and limited to 100 characters. With no unique index, the database
                    // does not block two rows that carry the same external id.
                    b.Property<string>("ExternalId")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // IsPosted and LinkedJournalId sit side by side. LinkedJournalId is a plain
                    // nullable uuid with no foreign key in this model, so the database does not
                    // check that the journal exists.
                    b.Property<bool>("IsPosted")
                        .HasColumnType("boolean");

                    b.Property<System.Guid?>("LinkedJournalId")
                        .HasColumnType("uuid");

                    // Required and limited to 100 characters. Longer values fail on save.
                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // The header total is stored on its own. No constraint compares it with the
                    // TotalAmount values of the lines.
                    b.Property<decimal>("TotalAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.DateTime>("TransactionDate")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("TransactionId");

                    b.HasIndex("BankAccountId");

                    b.ToTable("CashBankTransactions");
                });

            // Each line belongs to one cash or bank transaction, which is required and cascades.
            // Its VAT rate is optional.
            modelBuilder.Entity("Talnomex.Backend.Models.CashBankTransactionLine", b =>
                {
                    b.Property<System.Guid>("LineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // A plain integer column. It sits beside TargetId, which has no foreign key in
                    // this model, so the database does not check which row TargetId points to.
                    b.Property<int>("MappingType")
                        .HasColumnType("integer");

                    b.Property<string>("Narration")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // NetAmount, VatAmount and TotalAmount are separate decimal(18,2) columns.
                    // Each one is rounded to two places on its own as it is stored.
                    b.Property<decimal>("NetAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("TargetId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("TotalAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("TransactionId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("VatAmount")
                        .HasColumnType("decimal(18,2)");

                    // Optional link to a VAT rate. A line with no rate leaves the column null.
                    b.Property<System.Guid?>("VatRateId")
                        .HasColumnType("uuid");

                    b.HasKey("LineId");

                    b.HasIndex("TransactionId");

                    b.HasIndex("VatRateId");

                    b.ToTable("CashBankTransactionLines");
                });

            // The ledger account table that most other tables point at. Many of those links are
            // required and cascade, so deleting one account can remove rows across several tables.
            modelBuilder.Entity("Talnomex.Backend.Models.ChartOfAccount", b =>
                {
                    b.Property<System.Guid>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Required and limited to 255 characters.
                    b.Property<string>("AccountName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // Required and limited to 20 characters. There is no unique index, so two
                    // accounts may share a number as far as the database is concerned.
                    b.Property<string>("AccountNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    // int? matches the int key of AccountCategory. A null value leaves the account
                    // with no category.
                    b.Property<int?>("CategoryId")
                        .HasColumnType("integer");

                    // Optional currency link. Null leaves the account with no currency set.
                    b.Property<System.Guid?>("CurrencyId")
                        .HasColumnType("uuid");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    // IsGroup and ParentAccountId together allow a tree of accounts. The schema
                    // does not require a parent to be a group, and it does not prevent an account
                    // from pointing at itself.
                    b.Property<bool>("IsGroup")
                        .HasColumnType("boolean");

                    b.Property<System.Guid?>("ParentAccountId")
                        .HasColumnType("uuid");

                    // A NOT NULL boolean, so every account must be saved with an explicit true or
                    // false.
                    b.Property<bool>("RequiresTaxCode")
                        .HasColumnType("boolean");

                    b.HasKey("AccountId");

                    b.HasIndex("CategoryId");

                    b.HasIndex("CurrencyId");

                    b.HasIndex("ParentAccountId");

                    b.ToTable("ChartOfAccounts");
                });

            // Pairs one customer account with one supplier account and keeps two running balances.
            // Both links are required and cascade. No unique index covers the pair, so the same
            // pair may be stored twice.
            modelBuilder.Entity("Talnomex.Backend.Models.ClientSubcontractorAccount", b =>
                {
                    b.Property<System.Guid>("AccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CustomerAccountId")
                        .HasColumnType("uuid");

                    // DieselBalance and MaintenanceBalance are separate decimal(18,2) columns.
                    // They round to two places on store and are not computed by the database.
                    b.Property<decimal>("DieselBalance")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("MaintenanceBalance")
                        .HasColumnType("decimal(18,2)");

                    // Unbounded, nullable free text.
                    b.Property<string>("Notes")
                        .HasColumnType("text");

                    b.Property<System.Guid>("SupplierAccountId")
                        .HasColumnType("uuid");

                    b.HasKey("AccountId");

                    b.HasIndex("CustomerAccountId");

                    b.HasIndex("SupplierAccountId");

                    b.ToTable("ClientSubcontractorAccounts");
                });

            // Company details with a uuid key and no relationships. Nothing in the schema limits
            // how many rows the table holds.
            modelBuilder.Entity("Talnomex.Backend.Models.CompanyInformation", b =>
                {
                    b.Property<System.Guid>("CompanyId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // AddressDetails and BankingDetails are nullable, unbounded text, so their
                    // content has no enforced structure.
                    b.Property<string>("AddressDetails")
                        .HasColumnType("text");

                    b.Property<string>("BankingDetails")
                        .HasColumnType("text");

                    // Required and limited to 255 characters. It is the only field of this entity
                    // that must be filled.
                    b.Property<string>("CompanyName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<string>("EmailAddress")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // A nullable text column. The schema does not check what path it holds.
                    b.Property<string>("LogoPath")
                        .HasColumnType("text");

                    // The registration and reference fields are nullable varchar columns of 20 or
                    // 50 characters. A value over its limit fails on save.
                    b.Property<string>("PayeReference")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("PhoneNumber")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<string>("RegistrationNo")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("SdlReference")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("UifCompanyCode")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<string>("UifReference")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("VatNo")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.HasKey("CompanyId");

                    b.ToTable("CompanyInformation");
                });

            // Currencies keyed by uuid. Exchange rates hang off each currency through Rates.
            modelBuilder.Entity("Talnomex.Backend.Models.Currency", b =>
                {
                    b.Property<System.Guid>("CurrencyId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Required varchar(3), which fits a three-letter code such as the seeded ZAR.
                    // A four-character code fails on save.
                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("character varying(3)");

                    // No constraint limits IsHome to a single row, so the database accepts several
                    // home currencies.
                    b.Property<bool>("IsHome")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // Required and limited to 10 characters.
                    b.Property<string>("Symbol")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)");

                    b.HasKey("CurrencyId");

                    b.ToTable("Currencies");

                    // One fixed seed row marked as the home currency. Its key is fixed so that EF
                    // can track the row across models. The CURRENCY system setting holds the same
                    // code as text, but the two are not linked by any key.
                    b.HasData(
                        new { CurrencyId = new System.Guid("00000000-0000-0000-0000-000000000001"), Code = "ZAR", IsHome = true, Name = "South African Rand", Symbol = "R" }
                    );
                });

            // Customer master rows. The group is required and cascades, and the default currency
            // is optional.
            modelBuilder.Entity("Talnomex.Backend.Models.CustomerAccount", b =>
                {
                    b.Property<System.Guid>("CustomerAccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AddressInformation")
                        .HasColumnType("text");

                    // CreditLimit and CurrentBalance are stored figures of decimal(18,2). The
                    // schema does not recompute CurrentBalance from the customer's transactions.
                    b.Property<decimal>("CreditLimit")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("CurrentBalance")
                        .HasColumnType("decimal(18,2)");

                    // Required foreign key to the customer group. Deleting the group deletes every
                    // customer in it.
                    b.Property<System.Guid>("CustomerGroupId")
                        .HasColumnType("uuid");

                    b.Property<string>("CustomerName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // Optional currency link. Null leaves the customer with no default currency.
                    b.Property<System.Guid?>("DefaultCurrencyId")
                        .HasColumnType("uuid");

                    b.Property<bool>("IsSuspended")
                        .HasColumnType("boolean");

                    b.Property<string>("RegistrationNumber")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // A plain integer column with no range check, so negative values are accepted.
                    b.Property<int>("Terms")
                        .HasColumnType("integer");

                    // VatNumber and RegistrationNumber are optional, each up to 100 characters,
                    // and neither is unique.
                    b.Property<string>("VatNumber")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.HasKey("CustomerAccountId");

                    b.HasIndex("CustomerGroupId");

                    b.HasIndex("DefaultCurrencyId");

                    b.ToTable("CustomerAccounts");
                });

            // Any number of email rows per customer. There is no unique index, so the same address
            // may be stored twice for one customer.
            modelBuilder.Entity("Talnomex.Backend.Models.CustomerEmail", b =>
                {
                    b.Property<System.Guid>("EmailId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CustomerAccountId")
                        .HasColumnType("uuid");

                    // Required and limited to 255 characters. A longer address fails on save.
                    b.Property<string>("EmailAddress")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.HasKey("EmailId");

                    b.HasIndex("CustomerAccountId");

                    b.ToTable("CustomerEmails");
                });

            // Customer groups keyed by uuid. Deleting one cascades to its customers and then
            // onward through their own cascading links.
            modelBuilder.Entity("Talnomex.Backend.Models.CustomerGroup", b =>
                {
                    b.Property<System.Guid>("CustomerGroupId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Required and limited to 20 characters. There is no unique index on it.
                    b.Property<string>("GroupCode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<string>("GroupName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<bool>("IsSuspended")
                        .HasColumnType("boolean");

                    b.HasKey("CustomerGroupId");

                    b.ToTable("CustomerGroups");
                });

            // Header of a customer document. Customer and financial period are required and
            // cascade, and the posted journal is optional.
            modelBuilder.Entity("Talnomex.Backend.Models.CustomerTransaction", b =>
                {
                    b.Property<System.Guid>("DocumentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CustomerAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("DocumentDate")
                        .HasColumnType("timestamp without time zone");

                    // Required and limited to 50 characters. There is no unique index, so two
                    // documents may share a number as far as the database is concerned.
                    b.Property<string>("DocumentNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // DocumentType and Status are plain integer columns with no check constraints.
                    b.Property<int>("DocumentType")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("FinancialPeriodId")
                        .HasColumnType("uuid");

                    // Optional link to the journal entry. Null leaves the document without one.
                    b.Property<System.Guid?>("PostedJournalId")
                        .HasColumnType("uuid");

                    b.Property<string>("Reference")
                        .HasColumnType("text");

                    // A nullable uuid with no foreign key in this model, so the database does not
                    // check that the referenced document exists.
                    b.Property<System.Guid?>("SourceDocumentId")
                        .HasColumnType("uuid");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    // TotalGross, TotalNet and TotalVat are stored separately. Each rounds to two
                    // places on its own, and no constraint relates them to each other or to the
                    // line totals.
                    b.Property<decimal>("TotalGross")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalNet")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalVat")
                        .HasColumnType("decimal(18,2)");

                    // Nullable, unbounded text.
                    b.Property<string>("VoidReason")
                        .HasColumnType("text");

                    b.HasKey("DocumentId");

                    b.HasIndex("CustomerAccountId");

                    b.HasIndex("FinancialPeriodId");

                    b.HasIndex("PostedJournalId");

                    b.ToTable("CustomerTransactions");
                });

            // Customer document lines. The document is required and cascades. The ledger account,
            // inventory item and VAT rate are all optional here.
            modelBuilder.Entity("Talnomex.Backend.Models.CustomerTransactionLine", b =>
                {
                    b.Property<System.Guid>("LineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Required and limited to 500 characters.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<System.Guid>("DocumentId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("GlAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ItemId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("LineTotal")
                        .HasColumnType("decimal(18,2)");

                    // decimal(18,2) keeps two fractional digits, so a quantity of 2.125 is stored
                    // as 2.13. The recurring invoice lines further on allow four.
                    b.Property<decimal>("Quantity")
                        .HasColumnType("decimal(18,2)");

                    // A plain integer column with no check constraint.
                    b.Property<int>("Type")
                        .HasColumnType("integer");

                    // Two fractional digits. A four-place price such as 10.1234, as
                    // InventoryItem.SalesPrice allows, would be stored here as 10.12.
                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("VatAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("VatRateId")
                        .HasColumnType("uuid");

                    b.HasKey("LineId");

                    b.HasIndex("DocumentId");

                    b.HasIndex("GlAccountId");

                    b.HasIndex("ItemId");

                    b.HasIndex("VatRateId");

                    b.ToTable("CustomerTransactionLines");
                });

            // Employee rows keyed by uuid. Drivers must point at an employee, while payroll
            // employees may.
            modelBuilder.Entity("Talnomex.Backend.Models.Employee", b =>
                {
                    b.Property<System.Guid>("EmployeeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AccountNumber")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("BankName")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // The same numeric type as decimal(18,2) elsewhere. The space inside the type
                    // string does not change the column.
                    b.Property<decimal>("BasicSalary")
                        .HasColumnType("decimal(18, 2)");

                    b.Property<string>("BranchCode")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<System.DateTime>("EmploymentDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("FirstName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // Required varchar(13). There is no unique index, so the database accepts two
                    // employees with the same IdNumber.
                    b.Property<string>("IdNumber")
                        .IsRequired()
                        .HasMaxLength(13)
                        .HasColumnType("character varying(13)");

                    b.Property<string>("LastName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("TaxNumber")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.HasKey("EmployeeId");

                    b.ToTable("Employees");
                });

            // Benefits attach to a PayrollEmployee, not to an Employee. The link is required and
            // cascades, so removing the payroll employee removes the benefits.
            modelBuilder.Entity("Talnomex.Backend.Models.EmployeeBenefit", b =>
                {
                    b.Property<System.Guid>("BenefitId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("Amount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("BenefitName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // Nullable decimal(18,2), so a benefit can be saved with no DeterminedValue
                    // while Amount is always present.
                    b.Property<decimal?>("DeterminedValue")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("PayrollEmployeeId")
                        .HasColumnType("uuid");

                    // Up to 10 characters, matching the width of the SarsIpr5CodeMap key. There is
                    // no foreign key to that table, so unmatched codes are accepted.
                    b.Property<string>("SarsCode")
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)");

                    b.Property<int>("Type")
                        .HasColumnType("integer");

                    b.HasKey("BenefitId");

                    b.HasIndex("PayrollEmployeeId");

                    b.ToTable("EmployeeBenefits");
                });

            // Deductions attach to a PayrollEmployee through a required link that cascades.
            modelBuilder.Entity("Talnomex.Backend.Models.EmployeeDeduction", b =>
                {
                    b.Property<System.Guid>("DeductionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Amount keeps two decimals whether or not IsPercentage is set, so 7.555 is
                    // stored as 7.56 in either case.
                    b.Property<decimal>("Amount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("DeductionName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<bool>("IsPercentage")
                        .HasColumnType("boolean");

                    // Nullable int, so a deduction can be saved with no dependant count.
                    b.Property<int?>("MedicalAidDependents")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("PayrollEmployeeId")
                        .HasColumnType("uuid");

                    b.Property<string>("SarsCode")
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)");

                    b.Property<int>("Type")
                        .HasColumnType("integer");

                    b.HasKey("DeductionId");

                    b.HasIndex("PayrollEmployeeId");

                    b.ToTable("EmployeeDeductions");
                });

            // Rates per currency and effective date. There is no unique index on the pair, so two
            // rates for one currency on the same date are both accepted.
            modelBuilder.Entity("Talnomex.Backend.Models.ExchangeRate", b =>
                {
                    b.Property<System.Guid>("RateId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CurrencyId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("EffectiveDate")
                        .HasColumnType("timestamp without time zone");

                    // Six fractional digits with twelve integer digits. 18.1234567 is stored as
                    // 18.123457, and JournalLine.ExchangeRate uses the same scale.
                    b.Property<decimal>("Rate")
                        .HasColumnType("decimal(18,6)");

                    b.HasKey("RateId");

                    b.HasIndex("CurrencyId");

                    b.ToTable("ExchangeRates");
                });

            // Periods belong to a financial year through a required, cascading link. Several
            // required links from transactional tables cascade from here in turn.
            modelBuilder.Entity("Talnomex.Backend.Models.FinancialPeriod", b =>
                {
                    b.Property<System.Guid>("FinancialPeriodId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("EndDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid>("FinancialYearId")
                        .HasColumnType("uuid");

                    // IsClosed and the per-module flags below are all independent NOT NULL
                    // booleans. No constraint makes IsClosed follow from the others, or the
                    // reverse.
                    b.Property<bool>("IsClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsCustomersClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsDieselClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsFixedAssetsClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsGlClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsInventoryClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsLoadingClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsMaintenanceClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsPayrollClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsSuppliersClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsVatClosed")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsWashbayClosed")
                        .HasColumnType("boolean");

                    // Required and limited to 100 characters.
                    b.Property<string>("PeriodName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // No unique index covers FinancialYearId together with PeriodNumber, so a year
                    // may hold two periods with the same number.
                    b.Property<int>("PeriodNumber")
                        .HasColumnType("integer");

                    // StartDate and EndDate are both required. No check ensures that StartDate
                    // comes before EndDate.
                    b.Property<System.DateTime>("StartDate")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("FinancialPeriodId");

                    b.HasIndex("FinancialYearId");

                    b.ToTable("FinancialPeriods");
                });

            // Deleting a year cascades to its periods and from them to reconciliations, customer
            // and supplier documents, depreciation and budget rows, and their lines. Journal
            // entries, whose period link is optional, are not cascaded.
            modelBuilder.Entity("Talnomex.Backend.Models.FinancialYear", b =>
                {
                    b.Property<System.Guid>("FinancialYearId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("EndDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<bool>("IsClosed")
                        .HasColumnType("boolean");

                    b.Property<System.DateTime>("StartDate")
                        .HasColumnType("timestamp without time zone");

                    // Required and limited to 50 characters.
                    b.Property<string>("YearName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.HasKey("FinancialYearId");

                    b.ToTable("FinancialYears");
                });

            // Fixed assets. The category is required and cascades. The bank and liability accounts
            // are optional and nullable, as are several of the financing fields.
            modelBuilder.Entity("Talnomex.Backend.Models.FixedAsset", b =>
                {
                    b.Property<System.Guid>("AssetId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // int matches the identity key of FixedAssetCategory, unlike the uuid foreign
                    // keys used elsewhere.
                    b.Property<int>("AssetCategoryId")
                        .HasColumnType("integer");

                    b.Property<string>("AssetName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // Required and limited to 20 characters. There is no unique index, so the
                    // database does not reject duplicate asset numbers.
                    b.Property<string>("AssetNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<System.Guid?>("BankAccountId")
                        .HasColumnType("uuid");

                    // DepositAmount, FinancePeriodMonths, InterestRate and TaxCostBasis are
                    // nullable. MonthlyRepaymentAmount and TotalInterestAmount are not, so an
                    // asset with no financing still stores a value in them, which is 0 when left
                    // at the C# default.
                    b.Property<decimal?>("DepositAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.DateTime?>("DisposalDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<decimal?>("DisposalProceeds")
                        .HasColumnType("decimal(18,2)");

                    b.Property<int?>("FinancePeriodMonths")
                        .HasColumnType("integer");

                    b.Property<bool>("InitialTaxAllowanceClaimed")
                        .HasColumnType("boolean");

                    // Two fractional digits, so a rate of 11.755 is stored as 11.76.
                    b.Property<decimal?>("InterestRate")
                        .HasColumnType("decimal(18,2)");

                    // Nullable, so an asset can be saved before any depreciation date is set.
                    b.Property<System.DateTime?>("LastDepreciationDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid?>("LiabilityAccountId")
                        .HasColumnType("uuid");

                    b.Property<string>("Location")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<decimal>("MonthlyRepaymentAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.DateTime>("PurchaseDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<decimal>("PurchasePrice")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("ResidualValue")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("SerialNumber")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // A plain integer column with no check constraint.
                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<decimal?>("TaxCostBasis")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalInterestAmount")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("AssetId");

                    b.HasIndex("AssetCategoryId");

                    b.HasIndex("BankAccountId");

                    b.HasIndex("LiabilityAccountId");

                    b.ToTable("FixedAssets");
                });

            // Categories use an int identity key. Each category names three required ledger
            // accounts.
            modelBuilder.Entity("Talnomex.Backend.Models.FixedAssetCategory", b =>
                {
                    b.Property<int>("AssetCategoryId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("AssetCategoryId"));

                    b.Property<System.Guid>("AccumulatedDepreciationAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AssetCostAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("DepreciationExpenseAccountId")
                        .HasColumnType("uuid");

                    // DepreciationMethod/Rate and TaxDepreciationMethod/Rate are separate column
                    // pairs, so book and tax settings are stored side by side.
                    b.Property<int>("DepreciationMethod")
                        .HasColumnType("integer");

                    // Two fractional digits, so 33.333 is stored as 33.33.
                    b.Property<decimal>("DepreciationRate")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<int>("TaxDepreciationMethod")
                        .HasColumnType("integer");

                    b.Property<decimal>("TaxDepreciationRate")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("AssetCategoryId");

                    b.HasIndex("AccumulatedDepreciationAccountId");

                    b.HasIndex("AssetCostAccountId");

                    b.HasIndex("DepreciationExpenseAccountId");

                    b.ToTable("FixedAssetCategories");
                });

            // One depreciation amount per asset and period. No unique index covers AssetId with
            // FinancialPeriodId, so a second row for the same period is accepted.
            modelBuilder.Entity("Talnomex.Backend.Models.FixedAssetDepreciation", b =>
                {
                    b.Property<System.Guid>("DepreciationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("Amount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("AssetId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("DepreciationDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid>("FinancialPeriodId")
                        .HasColumnType("uuid");

                    // Optional link to the journal entry. Null leaves the depreciation row without
                    // one.
                    b.Property<System.Guid?>("PostedJournalId")
                        .HasColumnType("uuid");

                    b.HasKey("DepreciationId");

                    b.HasIndex("AssetId");

                    b.HasIndex("FinancialPeriodId");

                    b.HasIndex("PostedJournalId");

                    b.ToTable("FixedAssetDepreciations");
                });

            // Fuel rows. The vehicle is required and cascades, while the driver is optional.
            // ClientAccountId and SubcontractorId are plain nullable uuids with no foreign key in
            // this model.
            modelBuilder.Entity("Talnomex.Backend.Models.FuelTransaction", b =>
                {
                    b.Property<System.Guid>("FuelTransactionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ClientAccountId")
                        .HasColumnType("uuid");

                    // Required and limited to 100 characters.
                    b.Property<string>("DepotName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<System.Guid?>("DriverId")
                        .HasColumnType("uuid");

                    b.Property<string>("FuelCardNumber")
                        .HasColumnType("text");

                    // Liters, UnitPrice and TotalAmount each keep two decimals and round on their
                    // own, so 23.456 is stored as 23.46.
                    b.Property<decimal>("Liters")
                        .HasColumnType("decimal(18,2)");

                    // A PostgreSQL integer, which holds values up to 2147483647.
                    b.Property<int>("OdometerReading")
                        .HasColumnType("integer");

                    b.Property<string>("Reference")
                        .HasColumnType("text");

                    b.Property<System.Guid?>("SubcontractorId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("TotalAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.DateTime>("TransactionDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("VehicleId")
                        .HasColumnType("uuid");

                    b.HasKey("FuelTransactionId");

                    b.HasIndex("DriverId");

                    b.HasIndex("VehicleId");

                    b.ToTable("FuelTransactions");
                });

            // A budget amount per ledger account and period. Both links are required and cascade,
            // and there is no unique index on the pair.
            modelBuilder.Entity("Talnomex.Backend.Models.GlBudget", b =>
                {
                    b.Property<System.Guid>("BudgetId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AccountId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("BudgetAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("FinancialPeriodId")
                        .HasColumnType("uuid");

                    b.HasKey("BudgetId");

                    b.HasIndex("AccountId");

                    b.HasIndex("FinancialPeriodId");

                    b.ToTable("GlBudgets");
                });

            // Inventory categories use a uuid key, unlike the int-keyed account and fixed-asset
            // categories. All three default accounts are optional.
            modelBuilder.Entity("Talnomex.Backend.Models.InventoryCategory", b =>
                {
                    b.Property<System.Guid>("CategoryId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("DefaultCogsAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("DefaultInventoryAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("DefaultRevenueAccountId")
                        .HasColumnType("uuid");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.HasKey("CategoryId");

                    b.HasIndex("DefaultCogsAccountId");

                    b.HasIndex("DefaultInventoryAccountId");

                    b.HasIndex("DefaultRevenueAccountId");

                    b.ToTable("InventoryCategories");
                });

            // Inventory items. The category is required and cascades. The three account overrides
            // are optional ledger links, and stock rows hang off each item through Stocks.
            modelBuilder.Entity("Talnomex.Backend.Models.InventoryItem", b =>
                {
                    b.Property<System.Guid>("ItemId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // decimal(18,4) keeps four fractional digits and fourteen integer digits, so
                    // 12.34567 is stored as 12.3457.
                    b.Property<decimal>("AverageCostPrice")
                        .HasColumnType("decimal(18,4)");

                    b.Property<System.Guid>("CategoryId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("CogsAccountId")
                        .HasColumnType("uuid");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<System.Guid?>("InventoryAccountId")
                        .HasColumnType("uuid");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsService")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsTaxable")
                        .HasColumnType("boolean");

                    // Required and limited to 50 characters. There is no unique index, so two
                    // items may share a code.
                    b.Property<string>("ItemCode")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<decimal>("LastCostPrice")
                        .HasColumnType("decimal(18,4)");

                    b.Property<System.Guid?>("RevenueAccountId")
                        .HasColumnType("uuid");

                    // Four decimals here, against two on the transaction line UnitPrice columns.
                    b.Property<decimal>("SalesPrice")
                        .HasColumnType("decimal(18,4)");

                    // Required and limited to 20 characters.
                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.HasKey("ItemId");

                    b.HasIndex("CategoryId");

                    b.HasIndex("CogsAccountId");

                    b.HasIndex("InventoryAccountId");

                    b.HasIndex("RevenueAccountId");

                    b.ToTable("InventoryItems");
                });

            // Quantities per item and warehouse. Both links are required and cascade, and there is
            // no unique index on the pair, so one item can have two stock rows in the same
            // warehouse.
            modelBuilder.Entity("Talnomex.Backend.Models.InventoryStock", b =>
                {
                    b.Property<System.Guid>("StockId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("MinimumStock")
                        .HasColumnType("decimal(18,4)");

                    // QuantityOnhand, MinimumStock and ReorderLevel keep four decimals. The schema
                    // sets no lower bound, so negative stock is accepted.
                    b.Property<decimal>("QuantityOnhand")
                        .HasColumnType("decimal(18,4)");

                    b.Property<decimal>("ReorderLevel")
                        .HasColumnType("decimal(18,4)");

                    b.Property<System.Guid>("WarehouseId")
                        .HasColumnType("uuid");

                    b.HasKey("StockId");

                    b.HasIndex("InventoryItemId");

                    b.HasIndex("WarehouseId");

                    b.ToTable("InventoryStocks");
                });

            // Journal headers. Lines hang off them through Lines.
            modelBuilder.Entity("Talnomex.Backend.Models.JournalEntry", b =>
                {
                    b.Property<System.Guid>("JournalId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("timestamp without time zone");

                    // Required and limited to 500 characters.
                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    // Nullable, unlike the required period links of customer and supplier
                    // documents, so a journal can exist without a period.
                    b.Property<System.Guid?>("FinancialPeriodId")
                        .HasColumnType("uuid");

                    b.Property<bool>("IsPosted")
                        .HasColumnType("boolean");

                    b.Property<System.DateTime>("JournalDate")
                        .HasColumnType("timestamp without time zone");

                    // Required and limited to 50 characters, with no unique index.
                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.HasKey("JournalId");

                    b.HasIndex("FinancialPeriodId");

                    b.ToTable("JournalEntries");
                });

            // Journal lines. The ledger account and journal are required and cascade. Currency,
            // customer, supplier, VAT rate and VAT submission are optional.
            modelBuilder.Entity("Talnomex.Backend.Models.JournalLine", b =>
                {
                    b.Property<System.Guid>("JournalLineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AccountId")
                        .HasColumnType("uuid");

                    // A NOT NULL decimal(18,2) with no check against Debit or Credit.
                    b.Property<decimal>("AllocatedAmount")
                        .HasColumnType("decimal(18,2)");

                    // Debit and Credit are separate NOT NULL columns. Nothing stops both being
                    // non-zero on one line, or both being zero.
                    b.Property<decimal>("Credit")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("CurrencyId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("CustomerAccountId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("Debit")
                        .HasColumnType("decimal(18,2)");

                    // Six decimals, matching the scale of ExchangeRate.Rate.
                    b.Property<decimal>("ExchangeRate")
                        .HasColumnType("decimal(18,6)");

                    b.Property<decimal>("ForeignAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("JournalId")
                        .HasColumnType("uuid");

                    // Required and limited to 255 characters.
                    b.Property<string>("Narration")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<System.Guid?>("SupplierAccountId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("VatAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("VatRateId")
                        .HasColumnType("uuid");

                    // Optional. Setting it ties the line to a VAT submission and adds it to that
                    // submission's SubmittedLines.
                    b.Property<System.Guid?>("VatSubmissionId")
                        .HasColumnType("uuid");

                    b.HasKey("JournalLineId");

                    b.HasIndex("AccountId");

                    b.HasIndex("CurrencyId");

                    b.HasIndex("CustomerAccountId");

                    b.HasIndex("JournalId");

                    b.HasIndex("SupplierAccountId");

                    b.HasIndex("VatRateId");

                    b.HasIndex("VatSubmissionId");

                    b.ToTable("JournalLines");
                });

            // Trips. Driver, route and vehicle are required and cascade, and the trailer is
            // optional. CustomerTransactionId and SubcontractorId are plain nullable uuids with no
            // foreign key in this model.
            modelBuilder.Entity("Talnomex.Backend.Models.LoadTrip", b =>
                {
                    b.Property<System.Guid>("TripId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // ActualStartDate, ActualEndDate and PlannedStartDate are nullable. No check
                    // orders them.
                    b.Property<System.DateTime?>("ActualEndDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.DateTime?>("ActualStartDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("CargoType")
                        .HasColumnType("text");

                    b.Property<System.Guid?>("CustomerTransactionId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("DriverId")
                        .HasColumnType("uuid");

                    b.Property<bool>("IsPodUploaded")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsSubcontractedTrip")
                        .HasColumnType("boolean");

                    // OdometerStart and OdometerEnd are NOT NULL integers. No constraint requires
                    // OdometerEnd to be greater than or equal to OdometerStart.
                    b.Property<int>("OdometerEnd")
                        .HasColumnType("integer");

                    b.Property<int>("OdometerStart")
                        .HasColumnType("integer");

                    b.Property<System.DateTime?>("PlannedStartDate")
                        .HasColumnType("timestamp without time zone");

                    // A nullable text column. The separate IsPodUploaded flag is not tied to it by
                    // any constraint.
                    b.Property<string>("PodImageUrl")
                        .HasColumnType("text");

                    b.Property<System.Guid>("RouteId")
                        .HasColumnType("uuid");

                    // A plain integer column with no check constraint.
                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<System.Guid?>("SubcontractorId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("TotalBillingAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("TrailerId")
                        .HasColumnType("uuid");

                    // Required and limited to 20 characters, with no unique index.
                    b.Property<string>("TripNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<System.Guid>("VehicleId")
                        .HasColumnType("uuid");

                    // Two fractional digits, so 12.345 is stored as 12.35.
                    b.Property<decimal>("Weight")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("TripId");

                    b.HasIndex("DriverId");

                    b.HasIndex("RouteId");

                    b.HasIndex("TrailerId");

                    b.HasIndex("VehicleId");

                    b.ToTable("LoadTrips");
                });

            // Drivers. The employee link is required and cascades, and the supplier link is
            // optional.
            modelBuilder.Entity("Talnomex.Backend.Models.LogisticsDriver", b =>
                {
                    b.Property<System.Guid>("LogisticsDriverId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("EmployeeId")
                        .HasColumnType("uuid");

                    b.Property<bool>("IsSubcontracted")
                        .HasColumnType("boolean");

                    // LicenseCode and LicenseNumber are each required and limited to 50
                    // characters.
                    b.Property<string>("LicenseCode")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // LicenseExpiryDate is required, while PdpExpiryDate is nullable.
                    b.Property<System.DateTime>("LicenseExpiryDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("LicenseNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<System.DateTime?>("PdpExpiryDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid?>("SupplierAccountId")
                        .HasColumnType("uuid");

                    b.HasKey("LogisticsDriverId");

                    b.HasIndex("EmployeeId");

                    b.HasIndex("SupplierAccountId");

                    b.ToTable("LogisticsDrivers");
                });

            // Trailers. Each one must point at a FixedAsset, and that link cascades.
            modelBuilder.Entity("Talnomex.Backend.Models.LogisticsTrailer", b =>
                {
                    b.Property<System.Guid>("LogisticsTrailerId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AssetId")
                        .HasColumnType("uuid");

                    // A plain integer column with no check constraint.
                    b.Property<int>("AssetType")
                        .HasColumnType("integer");

                    b.Property<decimal>("Gvm")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.DateTime?>("LicenseExpiryDate")
                        .HasColumnType("timestamp without time zone");

                    // Required and limited to 20 characters, with no unique index.
                    b.Property<string>("RegistrationNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.HasKey("LogisticsTrailerId");

                    b.HasIndex("AssetId");

                    b.ToTable("LogisticsTrailers");
                });

            // Vehicles. Each one must point at a FixedAsset through a cascading link, and the
            // supplier link is optional. Fuel, trip, job card, toll and tyre rows all point here.
            modelBuilder.Entity("Talnomex.Backend.Models.LogisticsVehicle", b =>
                {
                    b.Property<System.Guid>("LogisticsVehicleId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AssetId")
                        .HasColumnType("uuid");

                    b.Property<int>("AssetType")
                        .HasColumnType("integer");

                    // CurrentOdometer, LastServiceKm and both service intervals are NOT NULL
                    // integers. The schema puts no range or ordering check on them.
                    b.Property<int>("CurrentOdometer")
                        .HasColumnType("integer");

                    b.Property<string>("EngineNumber")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // Gcm and Gvm keep two fractional digits each.
                    b.Property<decimal>("Gcm")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("Gvm")
                        .HasColumnType("decimal(18,2)");

                    b.Property<bool>("IsSubcontracted")
                        .HasColumnType("boolean");

                    // LastServiceDate, LicenseExpiryDate and RoadworthyExpiryDate are all
                    // nullable.
                    b.Property<System.DateTime?>("LastServiceDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<int>("LastServiceKm")
                        .HasColumnType("integer");

                    b.Property<System.DateTime?>("LicenseExpiryDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("RegistrationNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<System.DateTime?>("RoadworthyExpiryDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<int>("ServiceIntervalHours")
                        .HasColumnType("integer");

                    b.Property<int>("ServiceIntervalKm")
                        .HasColumnType("integer");

                    b.Property<System.Guid?>("SupplierAccountId")
                        .HasColumnType("uuid");

                    // VinNumber and EngineNumber are optional, each up to 50 characters, and
                    // neither is unique.
                    b.Property<string>("VinNumber")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.HasKey("LogisticsVehicleId");

                    b.HasIndex("AssetId");

                    b.HasIndex("SupplierAccountId");

                    b.ToTable("LogisticsVehicles");
                });

            // Job cards. The vehicle is required and cascades, and the external supplier is
            // optional. ClientAccountId and SubcontractorId are plain nullable uuids with no
            // foreign key in this model.
            modelBuilder.Entity("Talnomex.Backend.Models.MaintenanceJobCard", b =>
                {
                    b.Property<System.Guid>("JobCardId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ClientAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTime?>("DateClosed")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.DateTime>("DateOpened")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    b.Property<System.Guid?>("ExternalSupplierId")
                        .HasColumnType("uuid");

                    // ExternalVendorCost, InternalLaborCost and PartsCost are separate
                    // decimal(18,2) columns. No total column is stored.
                    b.Property<decimal>("ExternalVendorCost")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("InternalLaborCost")
                        .HasColumnType("decimal(18,2)");

                    // Required and limited to 20 characters, with no unique index.
                    b.Property<string>("JobCardNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<int>("OdometerAtJob")
                        .HasColumnType("integer");

                    b.Property<decimal>("PartsCost")
                        .HasColumnType("decimal(18,2)");

                    // Required, unbounded text, whereas the Status columns of the other entities
                    // are integers.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<System.Guid?>("SubcontractorId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("VehicleId")
                        .HasColumnType("uuid");

                    b.HasKey("JobCardId");

                    b.HasIndex("ExternalSupplierId");

                    b.HasIndex("VehicleId");

                    b.ToTable("MaintenanceJobCards");
                });

            // Counters keyed by a text ModuleKey. The key has no length limit because it is
            // declared as text.
            modelBuilder.Entity("Talnomex.Backend.Models.NumberingSequence", b =>
                {
                    b.Property<string>("ModuleKey")
                        .HasColumnType("text");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    // A NOT NULL integer. The schema does not increment it.
                    b.Property<int>("LastNumber")
                        .HasColumnType("integer");

                    b.Property<int>("Padding")
                        .HasColumnType("integer");

                    // varchar(3), so JNL and TRN fill it exactly and FA uses two characters. A
                    // four-character prefix fails on save.
                    b.Property<string>("Prefix")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("character varying(3)");

                    b.HasKey("ModuleKey");

                    b.ToTable("NumberingSequences");

                    // Three seed rows, each starting at LastNumber 0 with Padding 6. EF diffs seed
                    // rows by key. If a later model changes LastNumber in HasData, EF emits an
                    // update that overwrites whatever counter value the row has reached.
                    b.HasData(
                        new { ModuleKey = "GL_JOURNAL", Description = "General Ledger Journal Entries", LastNumber = 0, Padding = 6, Prefix = "JNL" },
                        new { ModuleKey = "GL_TRANS", Description = "General Transactions (Bank/Cash Capture)", LastNumber = 0, Padding = 6, Prefix = "TRN" },
                        new { ModuleKey = "FIXED_ASSET", Description = "Fixed Assets", LastNumber = 0, Padding = 6, Prefix = "FA" }
                    );
                });

            // A text key mapped to one ledger account. The link is required and cascades, so
            // deleting the account deletes the mapping.
            modelBuilder.Entity("Talnomex.Backend.Models.PayrollAccountMapping", b =>
                {
                    b.Property<string>("MappingKey")
                        .HasColumnType("text");

                    b.Property<System.Guid>("AccountId")
                        .HasColumnType("uuid");

                    b.HasKey("MappingKey");

                    b.HasIndex("AccountId");

                    b.ToTable("PayrollAccountMappings");
                });

            // Payroll employees. The link to Employee is optional. Benefits, deductions and loans
            // cascade from here.
            modelBuilder.Entity("Talnomex.Backend.Models.PayrollEmployee", b =>
                {
                    b.Property<System.Guid>("PayrollEmployeeId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AccountNumber")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("AccountType")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("BankName")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // A NOT NULL decimal(18,2).
                    b.Property<decimal>("BasicSalary")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("BranchCode")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<decimal>("CustomLeaveAccrualRate")
                        .HasColumnType("decimal(18,2)");

                    // Nullable, so an employee can be saved with no directive percentage.
                    b.Property<decimal?>("DirectivePercentage")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("EmployeeId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("EmploymentDate")
                        .HasColumnType("timestamp without time zone");

                    // EtiEligible, PaysSDL, PaysUIF and IsActive are independent NOT NULL
                    // booleans.
                    b.Property<bool>("EtiEligible")
                        .HasColumnType("boolean");

                    b.Property<string>("FirstName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // A plain integer column with no check constraint.
                    b.Property<int>("Frequency")
                        .HasColumnType("integer");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("LastName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("PassportNumber")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<bool>("PaysSDL")
                        .HasColumnType("boolean");

                    b.Property<bool>("PaysUIF")
                        .HasColumnType("boolean");

                    // Required varchar(13). Every row needs a value here even when PassportNumber
                    // is filled, and there is no unique index.
                    b.Property<string>("SA_ID")
                        .IsRequired()
                        .HasMaxLength(13)
                        .HasColumnType("character varying(13)");

                    // Plain numeric with no precision or scale. PostgreSQL keeps whatever digits
                    // are written, with no rounding to two places.
                    b.Property<decimal>("StandardMonthlyHours")
                        .HasColumnType("numeric");

                    // Required here, while Employee.TaxNumber is optional.
                    b.Property<string>("TaxNumber")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<string>("TaxStatus")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // Nullable, so an employee with no end date leaves it empty.
                    b.Property<System.DateTime?>("TerminationDate")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("PayrollEmployeeId");

                    b.HasIndex("EmployeeId");

                    b.ToTable("PayrollEmployees");
                });

            // Payroll periods use an int identity key, which Payslip.PeriodId matches.
            modelBuilder.Entity("Talnomex.Backend.Models.PayrollPeriod", b =>
                {
                    b.Property<int>("PeriodId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    // Marks this property as an identity-by-default column, as the model-wide
                    // setting does for the other generated int keys.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("PeriodId"));

                    b.Property<System.DateTime>("EndDate")
                        .HasColumnType("timestamp without time zone");

                    // IsProcessed sits beside the nullable ProcessedDate. No constraint ties them
                    // together.
                    b.Property<bool>("IsProcessed")
                        .HasColumnType("boolean");

                    b.Property<System.DateTime>("PaymentDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("PeriodName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // ProcessedBy is a plain nullable uuid with no relationship.
                    // ProcessedByUserUserId is the column behind the ProcessedByUser navigation,
                    // so a value written only to ProcessedBy leaves that navigation empty.
                    b.Property<System.Guid?>("ProcessedBy")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ProcessedByUserUserId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTime?>("ProcessedDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.DateTime>("StartDate")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("PeriodId");

                    b.HasIndex("ProcessedByUserUserId");

                    b.ToTable("PayrollPeriods");
                });

            // One payslip per employee and period. Both links are required and cascade, and there
            // is no unique index on the pair.
            modelBuilder.Entity("Talnomex.Backend.Models.Payslip", b =>
                {
                    b.Property<System.Guid>("PayslipId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // ETI, PAYE, SDL, UIF and the other money columns use decimal(18, 2), which is
                    // the same type as decimal(18,2).
                    b.Property<decimal>("ETI")
                        .HasColumnType("decimal(18, 2)");

                    b.Property<decimal>("GrossEarnings")
                        .HasColumnType("decimal(18, 2)");

                    b.Property<decimal>("NetPay")
                        .HasColumnType("decimal(18, 2)");

                    // NormalHours, Overtime15 and Overtime20 are unconstrained numeric, so
                    // fractional hours keep every digit written.
                    b.Property<decimal>("NormalHours")
                        .HasColumnType("numeric");

                    b.Property<decimal>("Overtime15")
                        .HasColumnType("numeric");

                    b.Property<decimal>("Overtime20")
                        .HasColumnType("numeric");

                    b.Property<decimal>("PAYE")
                        .HasColumnType("decimal(18, 2)");

                    b.Property<System.Guid>("PayrollEmployeeId")
                        .HasColumnType("uuid");

                    b.Property<int>("PeriodId")
                        .HasColumnType("integer");

                    b.Property<decimal>("SDL")
                        .HasColumnType("decimal(18, 2)");

                    b.Property<decimal>("TotalDeductions")
                        .HasColumnType("decimal(18, 2)");

                    b.Property<decimal>("UIF")
                        .HasColumnType("decimal(18, 2)");

                    b.HasKey("PayslipId");

                    b.HasIndex("PayrollEmployeeId");

                    b.HasIndex("PeriodId");

                    b.ToTable("Payslips");
                });

            // Payslip lines. The payslip is required and cascades, so removing a payslip removes
            // its lines.
            modelBuilder.Entity("Talnomex.Backend.Models.PayslipLine", b =>
                {
                    b.Property<System.Guid>("LineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("Amount")
                        .HasColumnType("decimal(18, 2)");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // Required and limited to 50 characters, so the line type is stored as text
                    // rather than as an integer.
                    b.Property<string>("LineType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<System.Guid>("PayslipId")
                        .HasColumnType("uuid");

                    b.Property<string>("SarsCode")
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)");

                    b.HasKey("LineId");

                    b.HasIndex("PayslipId");

                    b.ToTable("PayslipLines");
                });

            // Permissions use an int identity key. UserPermissions refers to it.
            modelBuilder.Entity("Talnomex.Backend.Models.Permission", b =>
                {
                    b.Property<int>("PermissionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("PermissionId"));

                    b.Property<string>("PermissionName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.HasKey("PermissionId");

                    b.ToTable("Permissions");

                    // Thirteen seed rows with keys 1 to 13. A later model that drops one of these
                    // rows makes EF emit a delete, and that delete cascades to every
                    // UserPermissions row granting it.
                    b.HasData(
                        new { PermissionId = 1, PermissionName = "Company Information" },
                        new { PermissionId = 2, PermissionName = "User Management" },
                        new { PermissionId = 3, PermissionName = "Company Settings" },
                        new { PermissionId = 4, PermissionName = "General Ledger Groups" },
                        new { PermissionId = 5, PermissionName = "General Ledger Accounts" },
                        new { PermissionId = 6, PermissionName = "Customer Groups" },
                        new { PermissionId = 7, PermissionName = "Customer Accounts" },
                        new { PermissionId = 8, PermissionName = "Supplier Groups" },
                        new { PermissionId = 9, PermissionName = "Supplier Accounts" },
                        new { PermissionId = 10, PermissionName = "Inventory Categories" },
                        new { PermissionId = 11, PermissionName = "Warehouses" },
                        new { PermissionId = 12, PermissionName = "Inventory Items" },
                        new { PermissionId = 13, PermissionName = "Fixed Assets" }
                    );
                });

            // Recurring invoice templates. The customer is required and cascades, and the lines
            // hang off the template through Lines.
            modelBuilder.Entity("Talnomex.Backend.Models.RecurringInvoice", b =>
                {
                    b.Property<System.Guid>("RecurringInvoiceId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CustomerAccountId")
                        .HasColumnType("uuid");

                    // A NOT NULL integer with no range check, so 0 or 45 are accepted just like
                    // 31.
                    b.Property<int>("DayOfMonth")
                        .HasColumnType("integer");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    // Nullable, so a template that has never run leaves it empty.
                    b.Property<System.DateTime?>("LastRunDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("TemplateName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // TotalGross, TotalNet and TotalVat are stored separately. No constraint
                    // relates them to the line amounts.
                    b.Property<decimal>("TotalGross")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalNet")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalVat")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("RecurringInvoiceId");

                    b.HasIndex("CustomerAccountId");

                    b.ToTable("RecurringInvoices");
                });

            // Template lines. The ledger account is required and cascades here, unlike on customer
            // document lines. The item and VAT rate are optional.
            modelBuilder.Entity("Talnomex.Backend.Models.RecurringInvoiceLine", b =>
                {
                    b.Property<System.Guid>("LineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<System.Guid>("GlAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ItemId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("LineTotal")
                        .HasColumnType("decimal(18,2)");

                    // Four decimals, whereas customer document lines keep two. A quantity of
                    // 1.2345 survives here but becomes 1.23 on a customer line.
                    b.Property<decimal>("Quantity")
                        .HasColumnType("decimal(18,4)");

                    b.Property<System.Guid>("RecurringInvoiceId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("VatAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("VatRateId")
                        .HasColumnType("uuid");

                    b.HasKey("LineId");

                    b.HasIndex("GlAccountId");

                    b.HasIndex("ItemId");

                    b.HasIndex("RecurringInvoiceId");

                    b.HasIndex("VatRateId");

                    b.ToTable("RecurringInvoiceLines");
                });

            // Routes per customer. The customer is required and cascades, so removing a customer
            // removes its routes and, through them, their trips.
            modelBuilder.Entity("Talnomex.Backend.Models.Route", b =>
                {
                    b.Property<System.Guid>("RouteId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // A NOT NULL decimal(18,2).
                    b.Property<decimal>("BillingRate")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("CustomerAccountId")
                        .HasColumnType("uuid");

                    b.Property<string>("LoadingInstructions")
                        .HasColumnType("text");

                    b.Property<string>("OffloadingInstructions")
                        .HasColumnType("text");

                    // Required but unbounded text.
                    b.Property<string>("RateDescription")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("RouteName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<System.DateTime>("StartDate")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("RouteId");

                    b.HasIndex("CustomerAccountId");

                    b.ToTable("Routes");
                });

            // Income tiers keyed by uuid with no seed rows. TaxYear is a plain string, matched by
            // value rather than by a foreign key.
            modelBuilder.Entity("Talnomex.Backend.Models.SarsEtiTier", b =>
                {
                    b.Property<System.Guid>("EtiId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("BaseIncentive")
                        .HasColumnType("decimal(18,2)");

                    // BaseIncentive, FormulaPercentage, MinEarnings and MaxEarnings each keep two
                    // decimals. No check orders MinEarnings below MaxEarnings.
                    b.Property<decimal>("FormulaPercentage")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("MaxEarnings")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("MinEarnings")
                        .HasColumnType("decimal(18,2)");

                    // A plain integer column with no check constraint.
                    b.Property<int>("MonthCycle")
                        .HasColumnType("integer");

                    b.Property<string>("TaxYear")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.HasKey("EtiId");

                    b.ToTable("SarsEtiTiers");
                });

            // A lookup keyed by a string code of up to 10 characters. Benefit, deduction and
            // payslip line codes share that width but have no foreign key to this key.
            modelBuilder.Entity("Talnomex.Backend.Models.SarsIpr5CodeMap", b =>
                {
                    b.Property<string>("SarsCode")
                        .HasMaxLength(10)
                        .HasColumnType("character varying(10)");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // IsDeduction, IsFringeBenefit and IsIncome are independent booleans. The
                    // schema does not require exactly one of them to be true.
                    b.Property<bool>("IsDeduction")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsFringeBenefit")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsIncome")
                        .HasColumnType("boolean");

                    b.HasKey("SarsCode");

                    b.ToTable("SarsIpr5CodeMaps");

                    // Six seed rows. In each of them exactly one of the three flags is true: three
                    // rows are income, one is a fringe benefit and two are deductions.
                    b.HasData(
                        new { SarsCode = "3601", Description = "Income (Taxable)", IsDeduction = false, IsFringeBenefit = false, IsIncome = true },
                        new { SarsCode = "3605", Description = "Annual Payment / Bonus", IsDeduction = false, IsFringeBenefit = false, IsIncome = true },
                        new { SarsCode = "3701", Description = "Travel Allowance", IsDeduction = false, IsFringeBenefit = false, IsIncome = true },
                        new { SarsCode = "3810", Description = "Company Car Fringe Benefit", IsDeduction = false, IsFringeBenefit = true, IsIncome = false },
                        new { SarsCode = "4001", Description = "Pension Fund Contribution", IsDeduction = true, IsFringeBenefit = false, IsIncome = false },
                        new { SarsCode = "4474", Description = "Medical Scheme Fees Tax Credit", IsDeduction = true, IsFringeBenefit = false, IsIncome = false }
                    );
                });

            // Medical credit amounts keyed by uuid, one row per TaxYear string. There is no unique
            // index on TaxYear, so two rows for the same year are accepted.
            modelBuilder.Entity("Talnomex.Backend.Models.SarsMedicalCredit", b =>
                {
                    b.Property<System.Guid>("CreditId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("AdditionalDependentAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("FirstDependentAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("MainMemberAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("TaxYear")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.HasKey("CreditId");

                    b.ToTable("SarsMedicalCredits");

                    // Two seed rows. In each, FirstDependentAmount equals MainMemberAmount and
                    // AdditionalDependentAmount is lower: 364 against 246 in the first row and 376
                    // against 254 in the second.
                    b.HasData(
                        new { CreditId = new System.Guid("00000000-0000-0000-0000-000000000100"), AdditionalDependentAmount = 246m, FirstDependentAmount = 364m, MainMemberAmount = 364m, TaxYear = "2024/2025" },
                        new { CreditId = new System.Guid("00000000-0000-0000-0000-000000000200"), AdditionalDependentAmount = 254m, FirstDependentAmount = 376m, MainMemberAmount = 376m, TaxYear = "2026/2027" }
                    );
                });

            // Rebate amounts per TaxYear string, keyed by uuid, with no unique index on TaxYear.
            modelBuilder.Entity("Talnomex.Backend.Models.SarsRebate", b =>
                {
                    b.Property<System.Guid>("RebateId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("PrimaryRebate")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("SecondaryRebate")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("TaxYear")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<decimal>("TertiaryRebate")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("RebateId");

                    b.ToTable("SarsRebates");

                    // Three seed rows. The first two carry identical amounts under different
                    // TaxYear strings, and the third has higher values. SarsThresholds matches
                    // these figures, so the two tables should change together.
                    b.HasData(
                        new { RebateId = new System.Guid("00000000-0000-0000-0002-000000000001"), PrimaryRebate = 17235m, SecondaryRebate = 9444m, TaxYear = "2024/2025", TertiaryRebate = 3145m },
                        new { RebateId = new System.Guid("00000000-0000-0000-0002-000000000002"), PrimaryRebate = 17235m, SecondaryRebate = 9444m, TaxYear = "2025/2026", TertiaryRebate = 3145m },
                        new { RebateId = new System.Guid("00000000-0000-0000-0002-000000000003"), PrimaryRebate = 17820m, SecondaryRebate = 9765m, TaxYear = "2026/2027", TertiaryRebate = 3249m }
                    );
                });

            // Bands per TaxYear string. Each band has a lower bound, an optional upper bound, a
            // base amount and a percentage.
            modelBuilder.Entity("Talnomex.Backend.Models.SarsTaxBracket", b =>
                {
                    b.Property<System.Guid>("BracketId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("BaseTax")
                        .HasColumnType("decimal(18,2)");

                    // MaxAmount is nullable, but every seeded band fills it. The top band uses
                    // 99999999.
                    b.Property<decimal?>("MaxAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("MinAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TaxPercentage")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("TaxYear")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    // Bands are told apart only by their own uuid. No unique index covers TaxYear
                    // with MinAmount, so overlapping or duplicate bands are accepted.
                    b.HasKey("BracketId");

                    b.ToTable("SarsTaxBrackets");

                    // Fourteen seed rows, seven per TaxYear. Within a year each MinAmount is the
                    // previous MaxAmount plus one, for example 237100 then 237101. Each BaseTax
                    // carries the bands below it: 237100 × 18% = 42678, then 42678 + (370500 −
                    // 237100) × 26% = 77362. The later year follows the same rule, for example
                    // 245100 × 18% = 44118.
                    b.HasData(
                        new { BracketId = new System.Guid("00000000-0000-0000-0000-000000000001"), BaseTax = 0m, MaxAmount = 237100m, MinAmount = 0m, TaxPercentage = 18m, TaxYear = "2024/2025" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0000-000000000002"), BaseTax = 42678m, MaxAmount = 370500m, MinAmount = 237101m, TaxPercentage = 26m, TaxYear = "2024/2025" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0000-000000000003"), BaseTax = 77362m, MaxAmount = 512800m, MinAmount = 370501m, TaxPercentage = 31m, TaxYear = "2024/2025" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0000-000000000004"), BaseTax = 121475m, MaxAmount = 673000m, MinAmount = 512801m, TaxPercentage = 36m, TaxYear = "2024/2025" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0000-000000000005"), BaseTax = 179147m, MaxAmount = 857900m, MinAmount = 673001m, TaxPercentage = 39m, TaxYear = "2024/2025" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0000-000000000006"), BaseTax = 251258m, MaxAmount = 1817000m, MinAmount = 857901m, TaxPercentage = 41m, TaxYear = "2024/2025" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0000-000000000007"), BaseTax = 644489m, MaxAmount = 99999999m, MinAmount = 1817001m, TaxPercentage = 45m, TaxYear = "2024/2025" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0001-000000000001"), BaseTax = 0m, MaxAmount = 245100m, MinAmount = 0m, TaxPercentage = 18m, TaxYear = "2026/2027" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0001-000000000002"), BaseTax = 44118m, MaxAmount = 383100m, MinAmount = 245101m, TaxPercentage = 26m, TaxYear = "2026/2027" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0001-000000000003"), BaseTax = 79998m, MaxAmount = 530200m, MinAmount = 383101m, TaxPercentage = 31m, TaxYear = "2026/2027" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0001-000000000004"), BaseTax = 125599m, MaxAmount = 695800m, MinAmount = 530201m, TaxPercentage = 36m, TaxYear = "2026/2027" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0001-000000000005"), BaseTax = 185215m, MaxAmount = 887000m, MinAmount = 695801m, TaxPercentage = 39m, TaxYear = "2026/2027" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0001-000000000006"), BaseTax = 259783m, MaxAmount = 1878600m, MinAmount = 887001m, TaxPercentage = 41m, TaxYear = "2026/2027" },
                        new { BracketId = new System.Guid("00000000-0000-0000-0001-000000000007"), BaseTax = 666339m, MaxAmount = 99999999m, MinAmount = 1878601m, TaxPercentage = 45m, TaxYear = "2026/2027" }
                    );
                });

            // Thresholds by age band per TaxYear string, keyed by uuid.
            modelBuilder.Entity("Talnomex.Backend.Models.SarsThreshold", b =>
                {
                    b.Property<System.Guid>("ThresholdId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("TaxYear")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<decimal>("Threshold65To75")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("Threshold75Plus")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("ThresholdUnder65")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("ThresholdId");

                    b.ToTable("SarsThresholds");

                    // Two seed rows that follow from the rebate seeds at the 18% first-band rate.
                    // For the earlier year, 17235 / 0.18 = 95750, (17235 + 9444) / 0.18 ≈ 148217
                    // and (17235 + 9444 + 3145) / 0.18 ≈ 165689. For the later year, 17820 / 0.18
                    // = 99000. Changing one table's seeds alone breaks these matches.
                    b.HasData(
                        new { ThresholdId = new System.Guid("00000000-0000-0000-0003-000000000001"), TaxYear = "2024/2025", Threshold65To75 = 148217m, Threshold75Plus = 165689m, ThresholdUnder65 = 95750m },
                        new { ThresholdId = new System.Guid("00000000-0000-0000-0003-000000000002"), TaxYear = "2026/2027", Threshold65To75 = 153250m, Threshold75Plus = 171300m, ThresholdUnder65 = 99000m }
                    );
                });

            // Staff loans. The payroll employee is required and cascades, so removing the employee
            // removes the loans.
            modelBuilder.Entity("Talnomex.Backend.Models.StaffLoan", b =>
                {
                    b.Property<System.Guid>("LoanId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // PrincipalAmount, CurrentBalance and MonthlyRepayment are separate stored
                    // figures. The schema does not recompute the balance.
                    b.Property<decimal>("CurrentBalance")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.DateTime>("DateGranted")
                        .HasColumnType("timestamp without time zone");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    // Required and limited to 100 characters, with no unique index.
                    b.Property<string>("LoanReference")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<decimal>("MonthlyRepayment")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("PayrollEmployeeId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("PrincipalAmount")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("LoanId");

                    b.HasIndex("PayrollEmployeeId");

                    b.ToTable("StaffLoans");
                });

            // Matches one journal line against another for a given amount. Both line links are
            // required and cascade, so deleting either line removes the allocation. The customer
            // and supplier links are optional.
            modelBuilder.Entity("Talnomex.Backend.Models.SubLedgerAllocation", b =>
                {
                    b.Property<System.Guid>("AllocationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // A NOT NULL decimal(18,2) with no check against the amounts on the two lines.
                    b.Property<decimal>("Amount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("CustomerAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("DateAllocated")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid>("SourceLineId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("SupplierAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("TargetLineId")
                        .HasColumnType("uuid");

                    b.HasKey("AllocationId");

                    b.HasIndex("CustomerAccountId");

                    b.HasIndex("SourceLineId");

                    b.HasIndex("SupplierAccountId");

                    b.HasIndex("TargetLineId");

                    b.ToTable("SubLedgerAllocations");
                });

            // Supplier master rows. The group is required and cascades, and the default currency
            // is optional.
            modelBuilder.Entity("Talnomex.Backend.Models.SupplierAccount", b =>
                {
                    b.Property<System.Guid>("SupplierAccountId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AddressInformation")
                        .HasColumnType("text");

                    // CreditLimit and CurrentBalance are stored figures. The schema does not
                    // recompute them.
                    b.Property<decimal>("CreditLimit")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("CurrentBalance")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("DefaultCurrencyId")
                        .HasColumnType("uuid");

                    b.Property<bool>("IsSuspended")
                        .HasColumnType("boolean");

                    b.Property<string>("RegistrationNumber")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // Required foreign key to the supplier group. Deleting the group removes its
                    // suppliers.
                    b.Property<System.Guid>("SupplierGroupId")
                        .HasColumnType("uuid");

                    b.Property<string>("SupplierName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<int>("Terms")
                        .HasColumnType("integer");

                    b.Property<string>("VatNumber")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.HasKey("SupplierAccountId");

                    b.HasIndex("DefaultCurrencyId");

                    b.HasIndex("SupplierGroupId");

                    b.ToTable("SupplierAccounts");
                });

            // Any number of email rows per supplier. The supplier is required and cascades, and
            // there is no unique index on the address.
            modelBuilder.Entity("Talnomex.Backend.Models.SupplierEmail", b =>
                {
                    b.Property<System.Guid>("EmailId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("EmailAddress")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<System.Guid>("SupplierAccountId")
                        .HasColumnType("uuid");

                    b.HasKey("EmailId");

                    b.HasIndex("SupplierAccountId");

                    b.ToTable("SupplierEmails");
                });

            // Supplier groups keyed by uuid.
            modelBuilder.Entity("Talnomex.Backend.Models.SupplierGroup", b =>
                {
                    b.Property<System.Guid>("SupplierGroupId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Required and limited to 50 characters, with no unique index.
                    b.Property<string>("GroupCode")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<string>("GroupName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<bool>("IsSuspended")
                        .HasColumnType("boolean");

                    b.HasKey("SupplierGroupId");

                    b.ToTable("SupplierGroups");
                });

            // Supplier document headers. Supplier and financial period are required and cascade,
            // and the lines hang off each header through Lines.
            modelBuilder.Entity("Talnomex.Backend.Models.SupplierTransaction", b =>
                {
                    b.Property<System.Guid>("DocumentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("DocumentDate")
                        .HasColumnType("timestamp without time zone");

                    // Required and limited to 50 characters, with no unique index.
                    b.Property<string>("DocumentNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.Property<int>("DocumentType")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("FinancialPeriodId")
                        .HasColumnType("uuid");

                    // Optional and limited to 100 characters. Longer values fail on save.
                    b.Property<string>("Reference")
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // A nullable uuid with no foreign key in this model, so the database does not
                    // check the referenced document.
                    b.Property<System.Guid?>("SourceDocumentId")
                        .HasColumnType("uuid");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("SupplierAccountId")
                        .HasColumnType("uuid");

                    // TotalGross, TotalNet and TotalVat round to two places each and are not
                    // checked against the lines.
                    b.Property<decimal>("TotalGross")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalNet")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalVat")
                        .HasColumnType("decimal(18,2)");

                    b.Property<string>("VoidReason")
                        .HasColumnType("text");

                    b.HasKey("DocumentId");

                    b.HasIndex("FinancialPeriodId");

                    b.HasIndex("SupplierAccountId");

                    b.ToTable("SupplierTransactions");
                });

            // Supplier document lines. The document and the ledger account are both required and
            // cascade. The item and VAT rate are optional.
            modelBuilder.Entity("Talnomex.Backend.Models.SupplierTransactionLine", b =>
                {
                    b.Property<System.Guid>("LineId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<System.Guid>("DocumentId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("GlAccountId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ItemId")
                        .HasColumnType("uuid");

                    b.Property<decimal>("LineTotal")
                        .HasColumnType("decimal(18,2)");

                    // Two fractional digits, so 2.125 is stored as 2.13.
                    b.Property<decimal>("Quantity")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("VatAmount")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid?>("VatRateId")
                        .HasColumnType("uuid");

                    b.HasKey("LineId");

                    b.HasIndex("DocumentId");

                    b.HasIndex("GlAccountId");

                    b.HasIndex("ItemId");

                    b.HasIndex("VatRateId");

                    b.ToTable("SupplierTransactionLines");
                });

            // Key-value settings keyed by text. Both key and value are unbounded.
            modelBuilder.Entity("Talnomex.Backend.Models.SystemSetting", b =>
                {
                    b.Property<string>("SettingKey")
                        .HasColumnType("text");

                    b.Property<string>("Description")
                        .HasColumnType("text");

                    // Required, so a setting row cannot hold a null value.
                    b.Property<string>("SettingValue")
                        .IsRequired()
                        .HasColumnType("text");

                    b.HasKey("SettingKey");

                    b.ToTable("SystemSettings");

                    // Two seed rows. The CURRENCY value is plain text and has no key link to the
                    // Currencies table.
                    b.HasData(
                        new { SettingKey = "CURRENCY", Description = "System currency code", SettingValue = "ZAR" },
                        new { SettingKey = "TIMEZONE", Description = "System timezone", SettingValue = "South Africa Standard Time" }
                    );
                });

            // Terms text per transaction type. There is no unique index on TransactionType, so one
            // type can have several rows.
            modelBuilder.Entity("Talnomex.Backend.Models.TermsAndConditions", b =>
                {
                    b.Property<System.Guid>("TermsId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // Required, unbounded text.
                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<int>("TransactionType")
                        .HasColumnType("integer");

                    b.Property<System.DateTime>("UpdatedAt")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("TermsId");

                    b.ToTable("TermsAndConditions");
                });

            // Toll rows. The vehicle is required and cascades.
            modelBuilder.Entity("Talnomex.Backend.Models.TollTransaction", b =>
                {
                    b.Property<System.Guid>("TollTransactionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<decimal>("Amount")
                        .HasColumnType("decimal(18,2)");

                    // Required and limited to 100 characters.
                    b.Property<string>("GatewayName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("Reference")
                        .HasColumnType("text");

                    b.Property<string>("TagIdentifier")
                        .HasColumnType("text");

                    b.Property<System.DateTime>("TransactionDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<System.Guid>("VehicleId")
                        .HasColumnType("uuid");

                    b.HasKey("TollTransactionId");

                    b.HasIndex("VehicleId");

                    b.ToTable("TollTransactions");
                });

            // File attachments with three optional parents: a customer document, a journal entry
            // and a supplier document. No constraint requires exactly one of the three to be set,
            // so a row may have none or several.
            modelBuilder.Entity("Talnomex.Backend.Models.TransactionAttachment", b =>
                {
                    b.Property<System.Guid>("AttachmentId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("CustomerTransactionId")
                        .HasColumnType("uuid");

                    // FileName, FilePath and FileType are all required, with limits of 255, 512
                    // and 100 characters.
                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<string>("FilePath")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)");

                    b.Property<string>("FileType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<System.Guid?>("JournalEntryId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("SupplierTransactionId")
                        .HasColumnType("uuid");

                    // A NOT NULL timestamp.
                    b.Property<System.DateTime>("UploadedAt")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("AttachmentId");

                    b.HasIndex("CustomerTransactionId");

                    b.HasIndex("JournalEntryId");

                    b.HasIndex("SupplierTransactionId");

                    b.ToTable("TransactionAttachments");
                });

            // Tyre rows per vehicle. The vehicle is required and cascades.
            modelBuilder.Entity("Talnomex.Backend.Models.TyreRecord", b =>
                {
                    b.Property<System.Guid>("TyreRecordId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("LastCheckedDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<bool>("NeedsRotation")
                        .HasColumnType("boolean");

                    // Required and limited to 20 characters.
                    b.Property<string>("Position")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.Property<string>("SerialNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    // Two fractional digits, so 3.456 is stored as 3.46.
                    b.Property<decimal>("TreadDepthMm")
                        .HasColumnType("decimal(18,2)");

                    b.Property<System.Guid>("VehicleId")
                        .HasColumnType("uuid");

                    b.HasKey("TyreRecordId");

                    b.HasIndex("VehicleId");

                    b.ToTable("TyreRecords");
                });

            // User rows keyed by uuid. Their permissions live in UserPermissions.
            modelBuilder.Entity("Talnomex.Backend.Models.User", b =>
                {
                    b.Property<System.Guid>("UserId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("EmailAddress")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<string>("FullName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<bool>("IsSuspended")
                        .HasColumnType("boolean");

                    // Required and limited to 255 characters.
                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    // ResetToken and TokenExpiry are both nullable. No constraint ties one to the
                    // other.
                    b.Property<string>("ResetToken")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<System.DateTime?>("TokenExpiry")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("UserId");

                    // The only unique index in the model apart from primary keys. PostgreSQL
                    // compares varchar values case-sensitively, so two addresses that differ only
                    // in letter case are both accepted.
                    b.HasIndex("EmailAddress")
                        .IsUnique();

                    b.ToTable("Users");
                });

            // A join table between users and permissions.
            modelBuilder.Entity("Talnomex.Backend.Models.UserPermission", b =>
                {
                    b.Property<System.Guid>("UserId")
                        .HasColumnType("uuid");

                    b.Property<int>("PermissionId")
                        .HasColumnType("integer");

                    // The composite key (UserId, PermissionId) stops the same permission from
                    // being granted to a user twice. Because UserId leads the key, lookups by user
                    // use the key's index, and PermissionId gets an index of its own.
                    b.HasKey("UserId", "PermissionId");

                    b.HasIndex("PermissionId");

                    b.ToTable("UserPermissions");
                });

            // VAT rates with a validity window. EndDate is nullable.
            modelBuilder.Entity("Talnomex.Backend.Models.VatRate", b =>
                {
                    b.Property<System.Guid>("VatRateId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTime?>("EndDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // decimal(5,2) has three integer digits, so the largest rate it can hold is
                    // 999.99, and 15.005 is stored as 15.01.
                    b.Property<decimal>("Percentage")
                        .HasColumnType("decimal(5,2)");

                    b.Property<System.DateTime>("StartDate")
                        .HasColumnType("timestamp without time zone");

                    b.HasKey("VatRateId");

                    b.ToTable("VatRates");

                    // Three seed rows. The historical 14% row ends one second before the 15% row
                    // starts, so those two do not overlap. The 15% and zero-rated rows leave
                    // EndDate null. The zero-rated row's window overlaps both of the others.
                    b.HasData(
                        new { VatRateId = new System.Guid("00000000-0000-0000-0000-000000000001"), EndDate = new System.DateTime(2018, 3, 31, 23, 59, 59, 0, System.DateTimeKind.Utc), Name = "Standard Rate (Historical 14%)", Percentage = 14.00m, StartDate = new System.DateTime(1993, 4, 7, 0, 0, 0, 0, System.DateTimeKind.Utc) },
                        new { VatRateId = new System.Guid("00000000-0000-0000-0000-000000000002"), Name = "Standard Rate (15%)", Percentage = 15.00m, StartDate = new System.DateTime(2018, 4, 1, 0, 0, 0, 0, System.DateTimeKind.Utc) },
                        new { VatRateId = new System.Guid("00000000-0000-0000-0000-000000000003"), Name = "Zero-Rated (0%)", Percentage = 0.00m, StartDate = new System.DateTime(1993, 4, 7, 0, 0, 0, 0, System.DateTimeKind.Utc) }
                    );
                });

            // VAT submission headers. Journal lines join a submission through VatSubmissionId.
            modelBuilder.Entity("Talnomex.Backend.Models.VatSubmission", b =>
                {
                    b.Property<System.Guid>("SubmissionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTime>("EndDate")
                        .HasColumnType("timestamp without time zone");

                    // A NOT NULL boolean. The schema does not lock linked lines once it is set.
                    b.Property<bool>("IsFinalized")
                        .HasColumnType("boolean");

                    b.Property<System.DateTime>("StartDate")
                        .HasColumnType("timestamp without time zone");

                    b.Property<string>("SubmissionName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("character varying(200)");

                    b.Property<System.DateTime>("SubmittedAt")
                        .HasColumnType("timestamp without time zone");

                    // TotalInputVat and TotalOutputVat are stored figures. The schema does not
                    // check them against the linked lines.
                    b.Property<decimal>("TotalInputVat")
                        .HasColumnType("decimal(18,2)");

                    b.Property<decimal>("TotalOutputVat")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("SubmissionId");

                    b.ToTable("VatSubmissions");
                });

            // Warehouses keyed by uuid. Stock rows point here through a required link that
            // cascades.
            modelBuilder.Entity("Talnomex.Backend.Models.Warehouse", b =>
                {
                    b.Property<System.Guid>("WarehouseId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("Location")
                        .HasColumnType("text");

                    // Required and limited to 100 characters.
                    b.Property<string>("WarehouseName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.HasKey("WarehouseId");

                    b.ToTable("Warehouses");
                });

            // The relationship pass begins here. Each block reopens an entity configured above and
            // adds its foreign keys and reference navigations. HasForeignKey names the property
            // declared in the first pass.
            modelBuilder.Entity("Talnomex.Backend.Models.AssetFinancingSchedule", b =>
                {
                    // Required and cascading, with FinancingSchedules as the inverse collection on
                    // FixedAsset. Deleting an asset deletes its schedule rows.
                    b.HasOne("Talnomex.Backend.Models.FixedAsset", "Asset")
                        .WithMany("FinancingSchedules")
                        .HasForeignKey("AssetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Asset");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.BankReconciliation", b =>
                {
                    // WithMany() with no name leaves ChartOfAccount without a collection of
                    // reconciliations. The foreign key is still enforced and still cascades.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "BankAccount")
                        .WithMany()
                        .HasForeignKey("BankAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a financial period deletes its reconciliations.
                    b.HasOne("Talnomex.Backend.Models.FinancialPeriod", "FinancialPeriod")
                        .WithMany()
                        .HasForeignKey("FinancialPeriodId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("BankAccount");

                    b.Navigation("FinancialPeriod");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.BankReconciliationLine", b =>
                {
                    // Deleting a journal line deletes the reconciliation lines built on it.
                    b.HasOne("Talnomex.Backend.Models.JournalLine", "JournalLine")
                        .WithMany()
                        .HasForeignKey("JournalLineId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Lines is the inverse collection, and removing a reconciliation removes its
                    // lines.
                    b.HasOne("Talnomex.Backend.Models.BankReconciliation", "Reconciliation")
                        .WithMany("Lines")
                        .HasForeignKey("ReconciliationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("JournalLine");

                    b.Navigation("Reconciliation");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.BankSyncAccount", b =>
                {
                    // Deleting the ledger account deletes its sync settings.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "Account")
                        .WithMany()
                        .HasForeignKey("ChartOfAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CashBankTransaction", b =>
                {
                    // Deleting a ledger account deletes its cash or bank transactions, and through
                    // their Lines, every line under them.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "BankAccount")
                        .WithMany()
                        .HasForeignKey("BankAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("BankAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CashBankTransactionLine", b =>
                {
                    // A required, cascading link to the header, with Lines as the inverse
                    // collection.
                    b.HasOne("Talnomex.Backend.Models.CashBankTransaction", "Transaction")
                        .WithMany("Lines")
                        .HasForeignKey("TransactionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // No delete behavior is given, so EF's default for an optional link applies.
                    // Lines the context has loaded get the key set to null, and the database
                    // neither cascades nor clears it.
                    b.HasOne("Talnomex.Backend.Models.VatRate", "VatRate")
                        .WithMany()
                        .HasForeignKey("VatRateId");

                    b.Navigation("Transaction");

                    b.Navigation("VatRate");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.ChartOfAccount", b =>
                {
                    // Optional. Accounts becomes the inverse collection on AccountCategory, and a
                    // category with accounts is not cascaded away.
                    b.HasOne("Talnomex.Backend.Models.AccountCategory", "Category")
                        .WithMany("Accounts")
                        .HasForeignKey("CategoryId");

                    b.HasOne("Talnomex.Backend.Models.Currency", "Currency")
                        .WithMany()
                        .HasForeignKey("CurrencyId");

                    // A self-reference. ParentAccount and SubAccounts form the account tree. Being
                    // optional and non-cascading, deleting a parent does not delete its children
                    // at database level.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "ParentAccount")
                        .WithMany("SubAccounts")
                        .HasForeignKey("ParentAccountId");

                    b.Navigation("Category");

                    b.Navigation("Currency");

                    b.Navigation("ParentAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.ClientSubcontractorAccount", b =>
                {
                    // Deleting either the customer or the supplier account deletes the pairing
                    // row.
                    b.HasOne("Talnomex.Backend.Models.CustomerAccount", "Client")
                        .WithMany()
                        .HasForeignKey("CustomerAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "Subcontractor")
                        .WithMany()
                        .HasForeignKey("SupplierAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Client");

                    b.Navigation("Subcontractor");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CustomerAccount", b =>
                {
                    // Deleting a customer group deletes its customers. From there the cascade
                    // reaches their emails, documents and lines, recurring invoices and lines,
                    // routes and the trips on them, and pairing rows.
                    b.HasOne("Talnomex.Backend.Models.CustomerGroup", "CustomerGroup")
                        .WithMany()
                        .HasForeignKey("CustomerGroupId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // An optional currency, with no collection on Currency for it.
                    b.HasOne("Talnomex.Backend.Models.Currency", "DefaultCurrency")
                        .WithMany()
                        .HasForeignKey("DefaultCurrencyId");

                    b.Navigation("CustomerGroup");

                    b.Navigation("DefaultCurrency");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CustomerEmail", b =>
                {
                    // Emails is the inverse collection on CustomerAccount, and the link cascades.
                    b.HasOne("Talnomex.Backend.Models.CustomerAccount", "CustomerAccount")
                        .WithMany("Emails")
                        .HasForeignKey("CustomerAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CustomerAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CustomerTransaction", b =>
                {
                    // Deleting a customer deletes its documents.
                    b.HasOne("Talnomex.Backend.Models.CustomerAccount", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a financial period deletes its customer documents and their lines.
                    b.HasOne("Talnomex.Backend.Models.FinancialPeriod", "FinancialPeriod")
                        .WithMany()
                        .HasForeignKey("FinancialPeriodId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional, with no collection on JournalEntry. Deleting a journal does not
                    // remove the document.
                    b.HasOne("Talnomex.Backend.Models.JournalEntry", "PostedJournal")
                        .WithMany()
                        .HasForeignKey("PostedJournalId");

                    b.Navigation("Customer");

                    b.Navigation("FinancialPeriod");

                    b.Navigation("PostedJournal");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CustomerTransactionLine", b =>
                {
                    // Lines is the inverse collection, and deleting a document removes its lines.
                    b.HasOne("Talnomex.Backend.Models.CustomerTransaction", "Document")
                        .WithMany("Lines")
                        .HasForeignKey("DocumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // An optional ledger account on customer lines, with no cascade from the
                    // account.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "GlAccount")
                        .WithMany()
                        .HasForeignKey("GlAccountId");

                    // The navigation is named InventoryItem while the key is ItemId. It is
                    // optional and does not cascade.
                    b.HasOne("Talnomex.Backend.Models.InventoryItem", "InventoryItem")
                        .WithMany()
                        .HasForeignKey("ItemId");

                    b.HasOne("Talnomex.Backend.Models.VatRate", "VatRate")
                        .WithMany()
                        .HasForeignKey("VatRateId");

                    b.Navigation("Document");

                    b.Navigation("GlAccount");

                    b.Navigation("InventoryItem");

                    b.Navigation("VatRate");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.EmployeeBenefit", b =>
                {
                    // Benefits is the inverse collection. Deleting the payroll employee deletes
                    // the benefits.
                    b.HasOne("Talnomex.Backend.Models.PayrollEmployee", "PayrollEmployee")
                        .WithMany("Benefits")
                        .HasForeignKey("PayrollEmployeeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PayrollEmployee");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.EmployeeDeduction", b =>
                {
                    // Deductions is the inverse collection, and the link cascades.
                    b.HasOne("Talnomex.Backend.Models.PayrollEmployee", "PayrollEmployee")
                        .WithMany("Deductions")
                        .HasForeignKey("PayrollEmployeeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PayrollEmployee");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.ExchangeRate", b =>
                {
                    // Rates is the inverse collection. Deleting a currency deletes its exchange
                    // rates.
                    b.HasOne("Talnomex.Backend.Models.Currency", "Currency")
                        .WithMany("Rates")
                        .HasForeignKey("CurrencyId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Currency");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FinancialPeriod", b =>
                {
                    // Periods is the inverse collection. Deleting a year deletes its periods and
                    // everything that cascades from them.
                    b.HasOne("Talnomex.Backend.Models.FinancialYear", "FinancialYear")
                        .WithMany("Periods")
                        .HasForeignKey("FinancialYearId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("FinancialYear");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FixedAsset", b =>
                {
                    // Assets is the inverse collection on FixedAssetCategory. Deleting a category
                    // deletes its assets.
                    b.HasOne("Talnomex.Backend.Models.FixedAssetCategory", "AssetCategory")
                        .WithMany("Assets")
                        .HasForeignKey("AssetCategoryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // BankAccount and LiabilityAccount are optional ledger links that do not
                    // cascade.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "BankAccount")
                        .WithMany()
                        .HasForeignKey("BankAccountId");

                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "LiabilityAccount")
                        .WithMany()
                        .HasForeignKey("LiabilityAccountId");

                    b.Navigation("AssetCategory");

                    b.Navigation("BankAccount");

                    b.Navigation("LiabilityAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FixedAssetCategory", b =>
                {
                    // Three required, cascading links to ledger accounts. Deleting any one of
                    // these accounts deletes the category and its assets. Through them it also
                    // deletes financing schedules, depreciation rows, trailers, vehicles, and each
                    // vehicle's fuel, trip, job card, toll and tyre rows.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "AccumulatedDepreciationAccount")
                        .WithMany()
                        .HasForeignKey("AccumulatedDepreciationAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "AssetCostAccount")
                        .WithMany()
                        .HasForeignKey("AssetCostAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "DepreciationExpenseAccount")
                        .WithMany()
                        .HasForeignKey("DepreciationExpenseAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("AccumulatedDepreciationAccount");

                    b.Navigation("AssetCostAccount");

                    b.Navigation("DepreciationExpenseAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FixedAssetDepreciation", b =>
                {
                    // Depreciations is the inverse collection on FixedAsset, and the link
                    // cascades.
                    b.HasOne("Talnomex.Backend.Models.FixedAsset", "Asset")
                        .WithMany("Depreciations")
                        .HasForeignKey("AssetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a period deletes its depreciation rows.
                    b.HasOne("Talnomex.Backend.Models.FinancialPeriod", "FinancialPeriod")
                        .WithMany()
                        .HasForeignKey("FinancialPeriodId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional journal link, not cascaded.
                    b.HasOne("Talnomex.Backend.Models.JournalEntry", "PostedJournal")
                        .WithMany()
                        .HasForeignKey("PostedJournalId");

                    b.Navigation("Asset");

                    b.Navigation("FinancialPeriod");

                    b.Navigation("PostedJournal");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FuelTransaction", b =>
                {
                    // Optional driver. Removing a driver does not delete fuel rows at database
                    // level.
                    b.HasOne("Talnomex.Backend.Models.LogisticsDriver", "Driver")
                        .WithMany()
                        .HasForeignKey("DriverId");

                    // Deleting a vehicle deletes its fuel rows.
                    b.HasOne("Talnomex.Backend.Models.LogisticsVehicle", "Vehicle")
                        .WithMany()
                        .HasForeignKey("VehicleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Driver");

                    b.Navigation("Vehicle");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.GlBudget", b =>
                {
                    // Deleting the ledger account deletes its budgets.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting the period deletes its budgets.
                    b.HasOne("Talnomex.Backend.Models.FinancialPeriod", "FinancialPeriod")
                        .WithMany()
                        .HasForeignKey("FinancialPeriodId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");

                    b.Navigation("FinancialPeriod");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.InventoryCategory", b =>
                {
                    // The three default accounts are optional ledger links, and none of them
                    // cascades.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "DefaultCogsAccount")
                        .WithMany()
                        .HasForeignKey("DefaultCogsAccountId");

                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "DefaultInventoryAccount")
                        .WithMany()
                        .HasForeignKey("DefaultInventoryAccountId");

                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "DefaultRevenueAccount")
                        .WithMany()
                        .HasForeignKey("DefaultRevenueAccountId");

                    b.Navigation("DefaultCogsAccount");

                    b.Navigation("DefaultInventoryAccount");

                    b.Navigation("DefaultRevenueAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.InventoryItem", b =>
                {
                    // Deleting an inventory category deletes its items and, through Stocks, their
                    // stock rows. Document and template lines reference items only optionally.
                    b.HasOne("Talnomex.Backend.Models.InventoryCategory", "Category")
                        .WithMany()
                        .HasForeignKey("CategoryId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The item-level ledger overrides are optional and do not cascade.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "CogsAccount")
                        .WithMany()
                        .HasForeignKey("CogsAccountId");

                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "InventoryAccount")
                        .WithMany()
                        .HasForeignKey("InventoryAccountId");

                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "RevenueAccount")
                        .WithMany()
                        .HasForeignKey("RevenueAccountId");

                    b.Navigation("Category");

                    b.Navigation("CogsAccount");

                    b.Navigation("InventoryAccount");

                    b.Navigation("RevenueAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.InventoryStock", b =>
                {
                    // Stocks is the inverse collection on InventoryItem, and the link cascades.
                    b.HasOne("Talnomex.Backend.Models.InventoryItem", "InventoryItem")
                        .WithMany("Stocks")
                        .HasForeignKey("InventoryItemId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a warehouse deletes its stock rows.
                    b.HasOne("Talnomex.Backend.Models.Warehouse", "Warehouse")
                        .WithMany()
                        .HasForeignKey("WarehouseId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("InventoryItem");

                    b.Navigation("Warehouse");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.JournalEntry", b =>
                {
                    // Optional, and not cascaded from the period.
                    b.HasOne("Talnomex.Backend.Models.FinancialPeriod", "FinancialPeriod")
                        .WithMany()
                        .HasForeignKey("FinancialPeriodId");

                    b.Navigation("FinancialPeriod");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.JournalLine", b =>
                {
                    // Deleting a ledger account deletes its journal lines. Through those lines it
                    // also deletes reconciliation lines and sub-ledger allocations.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.Currency", "Currency")
                        .WithMany()
                        .HasForeignKey("CurrencyId");

                    // An optional customer link on the line, not cascaded.
                    b.HasOne("Talnomex.Backend.Models.CustomerAccount", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerAccountId");

                    // Lines is the inverse collection. Deleting a journal deletes its lines and
                    // what cascades from them.
                    b.HasOne("Talnomex.Backend.Models.JournalEntry", "Journal")
                        .WithMany("Lines")
                        .HasForeignKey("JournalId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "Supplier")
                        .WithMany()
                        .HasForeignKey("SupplierAccountId");

                    b.HasOne("Talnomex.Backend.Models.VatRate", "VatRate")
                        .WithMany()
                        .HasForeignKey("VatRateId");

                    // SubmittedLines is the inverse collection on VatSubmission. The link is
                    // optional and not cascaded.
                    b.HasOne("Talnomex.Backend.Models.VatSubmission", "VatSubmission")
                        .WithMany("SubmittedLines")
                        .HasForeignKey("VatSubmissionId");

                    b.Navigation("Account");

                    b.Navigation("Currency");

                    b.Navigation("Customer");

                    b.Navigation("Journal");

                    b.Navigation("Supplier");

                    b.Navigation("VatRate");

                    b.Navigation("VatSubmission");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.LoadTrip", b =>
                {
                    // Deleting a driver deletes that driver's trips.
                    b.HasOne("Talnomex.Backend.Models.LogisticsDriver", "Driver")
                        .WithMany()
                        .HasForeignKey("DriverId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a route deletes its trips.
                    b.HasOne("Talnomex.Backend.Models.Route", "Route")
                        .WithMany()
                        .HasForeignKey("RouteId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Optional trailer, not cascaded.
                    b.HasOne("Talnomex.Backend.Models.LogisticsTrailer", "Trailer")
                        .WithMany()
                        .HasForeignKey("TrailerId");

                    // Deleting a vehicle deletes its trips.
                    b.HasOne("Talnomex.Backend.Models.LogisticsVehicle", "Vehicle")
                        .WithMany()
                        .HasForeignKey("VehicleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Driver");

                    b.Navigation("Route");

                    b.Navigation("Trailer");

                    b.Navigation("Vehicle");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.LogisticsDriver", b =>
                {
                    // Deleting an employee deletes the matching driver rows and their trips. The
                    // payroll link to Employee is optional, so payroll rows are not cascaded.
                    b.HasOne("Talnomex.Backend.Models.Employee", "Employee")
                        .WithMany()
                        .HasForeignKey("EmployeeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // An optional supplier link named Subcontractor, not cascaded.
                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "Subcontractor")
                        .WithMany()
                        .HasForeignKey("SupplierAccountId");

                    b.Navigation("Employee");

                    b.Navigation("Subcontractor");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.LogisticsTrailer", b =>
                {
                    // Deleting the fixed asset deletes the trailer row. Trips refer to trailers
                    // only optionally.
                    b.HasOne("Talnomex.Backend.Models.FixedAsset", "Asset")
                        .WithMany()
                        .HasForeignKey("AssetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Asset");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.LogisticsVehicle", b =>
                {
                    // Deleting the fixed asset deletes the vehicle row and, from there, its fuel,
                    // trip, job card, toll and tyre rows.
                    b.HasOne("Talnomex.Backend.Models.FixedAsset", "Asset")
                        .WithMany()
                        .HasForeignKey("AssetId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // An optional supplier link on the vehicle, not cascaded.
                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "Subcontractor")
                        .WithMany()
                        .HasForeignKey("SupplierAccountId");

                    b.Navigation("Asset");

                    b.Navigation("Subcontractor");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.MaintenanceJobCard", b =>
                {
                    // Optional, and not cascaded from the supplier.
                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "ExternalSupplier")
                        .WithMany()
                        .HasForeignKey("ExternalSupplierId");

                    // Deleting a vehicle deletes its job cards.
                    b.HasOne("Talnomex.Backend.Models.LogisticsVehicle", "Vehicle")
                        .WithMany()
                        .HasForeignKey("VehicleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("ExternalSupplier");

                    b.Navigation("Vehicle");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.PayrollAccountMapping", b =>
                {
                    // Deleting the ledger account deletes the payroll mapping.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Account");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.PayrollEmployee", b =>
                {
                    // Optional link from payroll employee to employee. Removing an employee does
                    // not cascade here.
                    b.HasOne("Talnomex.Backend.Models.Employee", "Employee")
                        .WithMany()
                        .HasForeignKey("EmployeeId");

                    b.Navigation("Employee");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.PayrollPeriod", b =>
                {
                    // The foreign key sits on ProcessedByUserUserId rather than on ProcessedBy. It
                    // is optional and not cascaded.
                    b.HasOne("Talnomex.Backend.Models.User", "ProcessedByUser")
                        .WithMany()
                        .HasForeignKey("ProcessedByUserUserId");

                    b.Navigation("ProcessedByUser");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.Payslip", b =>
                {
                    // WithMany() leaves PayrollEmployee without a payslip collection. Deleting the
                    // employee still deletes their payslips.
                    b.HasOne("Talnomex.Backend.Models.PayrollEmployee", "PayrollEmployee")
                        .WithMany()
                        .HasForeignKey("PayrollEmployeeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a payroll period deletes its payslips and their lines.
                    b.HasOne("Talnomex.Backend.Models.PayrollPeriod", "Period")
                        .WithMany()
                        .HasForeignKey("PeriodId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PayrollEmployee");

                    b.Navigation("Period");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.PayslipLine", b =>
                {
                    // Lines is the inverse collection on Payslip, and the link cascades.
                    b.HasOne("Talnomex.Backend.Models.Payslip", "Payslip")
                        .WithMany("Lines")
                        .HasForeignKey("PayslipId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Payslip");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.RecurringInvoice", b =>
                {
                    // Deleting a customer deletes its recurring templates and their lines.
                    b.HasOne("Talnomex.Backend.Models.CustomerAccount", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Customer");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.RecurringInvoiceLine", b =>
                {
                    // The navigation is named Account while the key is GlAccountId. Deleting the
                    // ledger account deletes the template lines that use it.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "Account")
                        .WithMany()
                        .HasForeignKey("GlAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.InventoryItem", "Item")
                        .WithMany()
                        .HasForeignKey("ItemId");

                    // A null navigation name gives the line no reference back to its template. The
                    // relationship is reached only through the template's Lines collection.
                    b.HasOne("Talnomex.Backend.Models.RecurringInvoice", null)
                        .WithMany("Lines")
                        .HasForeignKey("RecurringInvoiceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // An optional VAT rate, not cascaded.
                    b.HasOne("Talnomex.Backend.Models.VatRate", "VatRate")
                        .WithMany()
                        .HasForeignKey("VatRateId");

                    b.Navigation("Account");

                    b.Navigation("Item");

                    b.Navigation("VatRate");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.Route", b =>
                {
                    // The navigation is named Client. Deleting the customer deletes the route and
                    // its trips.
                    b.HasOne("Talnomex.Backend.Models.CustomerAccount", "Client")
                        .WithMany()
                        .HasForeignKey("CustomerAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Client");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.StaffLoan", b =>
                {
                    // Loans is the inverse collection on PayrollEmployee, and the link cascades.
                    b.HasOne("Talnomex.Backend.Models.PayrollEmployee", "PayrollEmployee")
                        .WithMany("Loans")
                        .HasForeignKey("PayrollEmployeeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("PayrollEmployee");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.SubLedgerAllocation", b =>
                {
                    // Optional customer and supplier links, neither of them cascaded.
                    b.HasOne("Talnomex.Backend.Models.CustomerAccount", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerAccountId");

                    // The source and target lines each have their own required, cascading link.
                    // PostgreSQL accepts two cascade paths into the same table.
                    b.HasOne("Talnomex.Backend.Models.JournalLine", "SourceLine")
                        .WithMany()
                        .HasForeignKey("SourceLineId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "Supplier")
                        .WithMany()
                        .HasForeignKey("SupplierAccountId");

                    b.HasOne("Talnomex.Backend.Models.JournalLine", "TargetLine")
                        .WithMany()
                        .HasForeignKey("TargetLineId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Customer");

                    b.Navigation("SourceLine");

                    b.Navigation("Supplier");

                    b.Navigation("TargetLine");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.SupplierAccount", b =>
                {
                    b.HasOne("Talnomex.Backend.Models.Currency", "DefaultCurrency")
                        .WithMany()
                        .HasForeignKey("DefaultCurrencyId");

                    // Deleting a supplier group deletes its suppliers, and through them their
                    // emails, documents and lines, and pairing rows. Driver, vehicle and job card
                    // links to suppliers are optional and are not cascaded.
                    b.HasOne("Talnomex.Backend.Models.SupplierGroup", "SupplierGroup")
                        .WithMany()
                        .HasForeignKey("SupplierGroupId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DefaultCurrency");

                    b.Navigation("SupplierGroup");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.SupplierEmail", b =>
                {
                    // Emails is the inverse collection on SupplierAccount.
                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "SupplierAccount")
                        .WithMany("Emails")
                        .HasForeignKey("SupplierAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("SupplierAccount");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.SupplierTransaction", b =>
                {
                    // Deleting a period deletes its supplier documents and their lines.
                    b.HasOne("Talnomex.Backend.Models.FinancialPeriod", "FinancialPeriod")
                        .WithMany()
                        .HasForeignKey("FinancialPeriodId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a supplier deletes its documents.
                    b.HasOne("Talnomex.Backend.Models.SupplierAccount", "Supplier")
                        .WithMany()
                        .HasForeignKey("SupplierAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("FinancialPeriod");

                    b.Navigation("Supplier");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.SupplierTransactionLine", b =>
                {
                    // Lines is the inverse collection on SupplierTransaction.
                    b.HasOne("Talnomex.Backend.Models.SupplierTransaction", "Document")
                        .WithMany("Lines")
                        .HasForeignKey("DocumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Required and cascading, so deleting the ledger account deletes the supplier
                    // lines posted to it.
                    b.HasOne("Talnomex.Backend.Models.ChartOfAccount", "GlAccount")
                        .WithMany()
                        .HasForeignKey("GlAccountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Talnomex.Backend.Models.InventoryItem", "InventoryItem")
                        .WithMany()
                        .HasForeignKey("ItemId");

                    b.HasOne("Talnomex.Backend.Models.VatRate", "VatRate")
                        .WithMany()
                        .HasForeignKey("VatRateId");

                    b.Navigation("Document");

                    b.Navigation("GlAccount");

                    b.Navigation("InventoryItem");

                    b.Navigation("VatRate");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.TollTransaction", b =>
                {
                    // Deleting a vehicle deletes its toll rows.
                    b.HasOne("Talnomex.Backend.Models.LogisticsVehicle", "Vehicle")
                        .WithMany()
                        .HasForeignKey("VehicleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Vehicle");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.TransactionAttachment", b =>
                {
                    // All three parent links are optional and none of them cascades. Deleting a
                    // parent document or journal leaves attachment rows in place at database
                    // level.
                    b.HasOne("Talnomex.Backend.Models.CustomerTransaction", "CustomerTransaction")
                        .WithMany()
                        .HasForeignKey("CustomerTransactionId");

                    b.HasOne("Talnomex.Backend.Models.JournalEntry", "JournalEntry")
                        .WithMany()
                        .HasForeignKey("JournalEntryId");

                    b.HasOne("Talnomex.Backend.Models.SupplierTransaction", "SupplierTransaction")
                        .WithMany()
                        .HasForeignKey("SupplierTransactionId");

                    b.Navigation("CustomerTransaction");

                    b.Navigation("JournalEntry");

                    b.Navigation("SupplierTransaction");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.TyreRecord", b =>
                {
                    // Deleting a vehicle deletes its tyre rows.
                    b.HasOne("Talnomex.Backend.Models.LogisticsVehicle", "Vehicle")
                        .WithMany()
                        .HasForeignKey("VehicleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Vehicle");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.UserPermission", b =>
                {
                    // Deleting a permission removes every grant of it.
                    b.HasOne("Talnomex.Backend.Models.Permission", "Permission")
                        .WithMany("UserPermissions")
                        .HasForeignKey("PermissionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a user removes all of that user's grants.
                    b.HasOne("Talnomex.Backend.Models.User", "User")
                        .WithMany("UserPermissions")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Permission");

                    b.Navigation("User");
                });

            // The last pass names the collection navigations on principal entities. Each name must
            // match one given to WithMany above; here it is Accounts.
            modelBuilder.Entity("Talnomex.Backend.Models.AccountCategory", b =>
                {
                    b.Navigation("Accounts");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.BankReconciliation", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CashBankTransaction", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.ChartOfAccount", b =>
                {
                    // SubAccounts is the child side of the self-reference on ChartOfAccount.
                    b.Navigation("SubAccounts");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.Currency", b =>
                {
                    b.Navigation("Rates");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CustomerAccount", b =>
                {
                    b.Navigation("Emails");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.CustomerTransaction", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FinancialYear", b =>
                {
                    b.Navigation("Periods");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FixedAsset", b =>
                {
                    // FixedAsset exposes two collections, Depreciations and FinancingSchedules.
                    // Trailers and vehicles have no collection on the asset.
                    b.Navigation("Depreciations");

                    b.Navigation("FinancingSchedules");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.FixedAssetCategory", b =>
                {
                    b.Navigation("Assets");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.InventoryItem", b =>
                {
                    b.Navigation("Stocks");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.JournalEntry", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.PayrollEmployee", b =>
                {
                    // PayrollEmployee exposes Benefits, Deductions and Loans. Payslips have no
                    // collection on it.
                    b.Navigation("Benefits");

                    b.Navigation("Deductions");

                    b.Navigation("Loans");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.Payslip", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.Permission", b =>
                {
                    b.Navigation("UserPermissions");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.RecurringInvoice", b =>
                {
                    // Lines is the only way to reach a template's lines, because the line side has
                    // no reference navigation.
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.SupplierAccount", b =>
                {
                    b.Navigation("Emails");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.SupplierTransaction", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.User", b =>
                {
                    // UserPermissions on User and on Permission are the two sides of the join
                    // table.
                    b.Navigation("UserPermissions");
                });

            modelBuilder.Entity("Talnomex.Backend.Models.VatSubmission", b =>
                {
                    // SubmittedLines lists the journal lines linked to a VAT submission.
                    b.Navigation("SubmittedLines");
                });
#pragma warning restore 612, 618
        }
    }
}
