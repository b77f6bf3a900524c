/*
 * Schema migration for CompanyDbContext on PostgreSQL. It adds multi-currency fields to the
 * receivable, payable, recurring invoice, cash and bank, journal and allocation tables, then
 * backfills existing rows so they read as home-currency data. Up works in three stages. First it
 * adds or widens columns, using defaults that mark values as unset: zero rates, zero foreign
 * amounts and false flags. Then it builds indexes and SetNull foreign keys. Last, two raw SQL
 * blocks normalise currencies and fill the new columns. The order matters: currency codes are
 * cleaned before the unique Code index is built, and the backfill relies on the zero defaults to
 * find the rows it still has to fill.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20261026202053_MultiCurrencyArApSuite")]
    public partial class MultiCurrencyArApSuite : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The single-column index on CurrencyId is dropped because a composite (CurrencyId,
            // EffectiveDate) index is created further down. That index's leading column still
            // serves lookups by currency alone, and it also orders rates by date within each
            // currency.
            migrationBuilder.DropIndex(
                name: "IX_ExchangeRates_CurrencyId",
                table: "ExchangeRates");

            // Nullable with no default, so existing supplier transactions get no bank charge
            // account. The SetNull foreign key added later clears the value if the referenced
            // ChartOfAccounts row is deleted.
            migrationBuilder.AddColumn<Guid>(
                name: "BankChargeAccountId",
                table: "SupplierTransactions",
                type: "uuid",
                nullable: true);

            // Money amounts here use numeric(18,2), which allows up to 16 integer digits and 2
            // decimals. A non-null column needs a default so that existing rows can receive it,
            // and zero here means no bank charge.
            migrationBuilder.AddColumn<decimal>(
                name: "BankChargeAmount",
                table: "SupplierTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // Left null on add and filled by the closing SQL with the currency whose IsHome is
            // true. If no such currency exists, the subquery yields NULL and COALESCE keeps the
            // column null. If several exist, LIMIT 1 without ORDER BY takes any one of them.
            migrationBuilder.AddColumn<Guid>(
                name: "CurrencyId",
                table: "SupplierTransactions",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Description",
                table: "SupplierTransactions",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "DueDate",
                table: "SupplierTransactions",
                type: "timestamp without time zone",
                nullable: true);

            // Rates use numeric(18,6), for example 1.234567. The default of 0 is not a usable
            // rate. The closing SQL treats any rate at or below zero as unset and replaces it with
            // 1.000000, and the same condition chooses which supplier transactions are backfilled,
            // so every existing row is selected.
            migrationBuilder.AddColumn<decimal>(
                name: "ExchangeRate",
                table: "SupplierTransactions",
                type: "numeric(18,6)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<DateTime>(
                name: "ExpiryDate",
                table: "SupplierTransactions",
                type: "timestamp without time zone",
                nullable: true);

            // Foreign totals start at zero, and the closing SQL copies them from TotalNet,
            // TotalVat and TotalGross only when the foreign value is still zero and the home value
            // is not. For example, TotalNet 100.00 with ForeignTotalNet 0.00 gives ForeignTotalNet
            // 100.00, which matches the rate of 1 set in the same statement.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalGross",
                table: "SupplierTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalNet",
                table: "SupplierTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalVat",
                table: "SupplierTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // Added as false, and the backfill never writes it, so existing transactions stay
            // unlocked.
            migrationBuilder.AddColumn<bool>(
                name: "IsExchangeRateLocked",
                table: "SupplierTransactions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Added as false, but the closing SQL sets it to true on every supplier transaction
            // whose ExchangeRate is still at or below zero. Because ExchangeRate is added with a
            // default of 0, that covers every existing row.
            migrationBuilder.AddColumn<bool>(
                name: "ReturnStock",
                table: "SupplierTransactions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Raising the scale from 2 to 4 decimals at the same precision of 18 shrinks the
            // integer part from 16 to 14 digits. If any stored value needs more, PostgreSQL
            // rejects the conversion and the migration stops. Existing values such as 12.50 become
            // 12.5000.
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitPrice",
                table: "SupplierTransactionLines",
                type: "numeric(18,4)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,2)");

            // Quantity gets the same 18,4 widening as UnitPrice, so fractional quantities such as
            // 0.2500 can be stored, under the same 14-integer-digit limit.
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "SupplierTransactionLines",
                type: "numeric(18,4)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,2)");

            // Raising the limit from 255 to 500 characters only widens the column, so no stored
            // text is cut, and the column stays non-null.
            migrationBuilder.AlterColumn<string>(
                name: "Description",
                table: "SupplierTransactionLines",
                type: "character varying(500)",
                maxLength: 500,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(255)",
                oldMaxLength: 255);

            // numeric(5,2) holds values up to 999.99, so any stored discount percentage must fit
            // that range. Existing lines get 0.00.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountPercent",
                table: "SupplierTransactionLines",
                type: "numeric(5,2)",
                nullable: false,
                defaultValue: 0.00m);

            // The foreign line columns mirror the home-currency line values. The closing SQL
            // copies UnitPrice, VatAmount and LineTotal into the matching foreign columns but
            // never writes ForeignDiscountAmount, which stays 0.00.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignDiscountAmount",
                table: "SupplierTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignLineTotal",
                table: "SupplierTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // ForeignUnitPrice uses the same numeric(18,4) type as the widened UnitPrice, so the
            // backfill copies prices without losing decimals. Lines are copied only when both
            // ForeignUnitPrice and ForeignLineTotal are still zero and either UnitPrice or
            // LineTotal is not.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignUnitPrice",
                table: "SupplierTransactionLines",
                type: "numeric(18,4)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignVatAmount",
                table: "SupplierTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // Nullable warehouse per line. Existing lines get none, and the later foreign key
            // resets it to null if the warehouse is deleted.
            migrationBuilder.AddColumn<Guid>(
                name: "WarehouseId",
                table: "SupplierTransactionLines",
                type: "uuid",
                nullable: true);

            // Allocation currency. It is nullable so the SetNull foreign key can clear it, and the
            // closing SQL fills it with the home currency.
            migrationBuilder.AddColumn<Guid>(
                name: "CurrencyId",
                table: "SubLedgerAllocations",
                type: "uuid",
                nullable: true);

            // The backfill copies Amount into ForeignAmount whenever ForeignAmount is still zero,
            // on every allocation it selects.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignAmount",
                table: "SubLedgerAllocations",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<string>(
                name: "Notes",
                table: "SubLedgerAllocations",
                type: "character varying(250)",
                maxLength: 250,
                nullable: true);

            // Realized FX result per allocation. No statement in the backfill writes it, so
            // existing allocations keep 0.00.
            migrationBuilder.AddColumn<decimal>(
                name: "RealizedFxGainLoss",
                table: "SubLedgerAllocations",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // Points to a journal entry. It is indexed and linked to JournalEntries.JournalId with
            // SetNull below, so deleting that journal clears this link and leaves the allocation
            // row in place.
            migrationBuilder.AddColumn<Guid>(
                name: "RealizedFxJournalId",
                table: "SubLedgerAllocations",
                type: "uuid",
                nullable: true);

            // Source and target rates both default to 0. The closing SQL selects allocations where
            // either rate is at or below zero and sets each unset one to 1.000000, keeping any
            // positive value. With both added as zero, every existing allocation is selected.
            migrationBuilder.AddColumn<decimal>(
                name: "SourceExchangeRate",
                table: "SubLedgerAllocations",
                type: "numeric(18,6)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "TargetExchangeRate",
                table: "SubLedgerAllocations",
                type: "numeric(18,6)",
                nullable: false,
                defaultValue: 0m);

            // Recurring invoices get a currency plus two ways of choosing a rate: a nullable fixed
            // rate and the UseSpotRateOnRun flag.
            migrationBuilder.AddColumn<Guid>(
                name: "CurrencyId",
                table: "RecurringInvoices",
                type: "uuid",
                nullable: true);

            // Unlike the other rate columns, FixedExchangeRate is nullable with no default. The
            // backfill never sets it, so existing templates have no fixed rate.
            migrationBuilder.AddColumn<decimal>(
                name: "FixedExchangeRate",
                table: "RecurringInvoices",
                type: "numeric(18,6)",
                nullable: true);

            // The backfill has no WHERE clause for RecurringInvoices. It copies TotalGross into
            // ForeignTotalGross on every row where the foreign value is zero, without first
            // checking that TotalGross is non-zero.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalGross",
                table: "RecurringInvoices",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // Added as false, then set to true on every recurring invoice by the closing SQL. This
            // gives existing templates a rate source, since FixedExchangeRate stays null.
            migrationBuilder.AddColumn<bool>(
                name: "UseSpotRateOnRun",
                table: "RecurringInvoices",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Template prices widen to four decimals like the transaction lines, with the same
            // 14-integer-digit limit.
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitPrice",
                table: "RecurringInvoiceLines",
                type: "numeric(18,4)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,2)");

            // The backfill copies UnitPrice into ForeignUnitPrice where the foreign price is zero
            // and UnitPrice is not, and both columns share numeric(18,4).
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignUnitPrice",
                table: "RecurringInvoiceLines",
                type: "numeric(18,4)",
                nullable: false,
                defaultValue: 0.00m);

            // The journal line backfill updates every row with no WHERE clause. It also writes
            // CurrencyId, ExchangeRate and ForeignAmount on JournalLines, which this migration
            // does not add, so those columns must already exist. AllocatedAmount is copied into
            // ForeignAllocatedAmount when the foreign value is zero and AllocatedAmount is not.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignAllocatedAmount",
                table: "JournalLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // Defaults to false, so every existing journal line qualifies for the ForeignAmount
            // fill, which uses GREATEST(Debit, Credit) when ForeignAmount is zero. For example,
            // Debit 0.00 and Credit 250.00 give 250.00.
            migrationBuilder.AddColumn<bool>(
                name: "IsFxAdjustment",
                table: "JournalLines",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable link from a journal entry to the entry it reverses. Existing entries get
            // null.
            migrationBuilder.AddColumn<Guid>(
                name: "ReversalOfJournalId",
                table: "JournalEntries",
                type: "uuid",
                nullable: true);

            // CreatedAt is non-null, so existing rates need a default. The minimal DateTime value
            // used here falls before the cutoff in the closing SQL, which then replaces it with
            // NOW() on every pre-existing rate.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedAt",
                table: "ExchangeRates",
                type: "timestamp without time zone",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            // Non-null with an empty-string default. The closing SQL sets every empty or null
            // Source to 'Manual' and keeps any other value.
            migrationBuilder.AddColumn<string>(
                name: "Source",
                table: "ExchangeRates",
                type: "character varying(50)",
                maxLength: 50,
                nullable: false,
                defaultValue: "");

            // CustomerTransactions gets the same bank charge, currency, date, rate, foreign total
            // and flag columns as SupplierTransactions, with the same types and defaults, and the
            // closing SQL backfills both tables with identical rules.
            migrationBuilder.AddColumn<Guid>(
                name: "BankChargeAccountId",
                table: "CustomerTransactions",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "BankChargeAmount",
                table: "CustomerTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<Guid>(
                name: "CurrencyId",
                table: "CustomerTransactions",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "DueDate",
                table: "CustomerTransactions",
                type: "timestamp without time zone",
                nullable: true);

            // As on the supplier side, this zero default is the marker the backfill uses. It
            // selects customer transactions with ExchangeRate at or below zero, sets the rate to
            // 1.000000 and fills the currency and foreign totals.
            migrationBuilder.AddColumn<decimal>(
                name: "ExchangeRate",
                table: "CustomerTransactions",
                type: "numeric(18,6)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<DateTime>(
                name: "ExpiryDate",
                table: "CustomerTransactions",
                type: "timestamp without time zone",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalGross",
                table: "CustomerTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalNet",
                table: "CustomerTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalVat",
                table: "CustomerTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<bool>(
                name: "IsExchangeRateLocked",
                table: "CustomerTransactions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The backfill sets ReturnStock to true on every customer transaction it selects, that
            // is, every row whose ExchangeRate was still unset.
            migrationBuilder.AddColumn<bool>(
                name: "ReturnStock",
                table: "CustomerTransactions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Same four-decimal widening for customer lines, so values that need more than 14
            // integer digits make the ALTER fail.
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitPrice",
                table: "CustomerTransactionLines",
                type: "numeric(18,4)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,2)");

            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "CustomerTransactionLines",
                type: "numeric(18,4)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,2)");

            migrationBuilder.AddColumn<decimal>(
                name: "DiscountPercent",
                table: "CustomerTransactionLines",
                type: "numeric(5,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignDiscountAmount",
                table: "CustomerTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignLineTotal",
                table: "CustomerTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignUnitPrice",
                table: "CustomerTransactionLines",
                type: "numeric(18,4)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignVatAmount",
                table: "CustomerTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<Guid>(
                name: "WarehouseId",
                table: "CustomerTransactionLines",
                type: "uuid",
                nullable: true);

            // DecimalPlaces defaults to 0, which the currency SQL below treats as unset and
            // replaces with 2. A currency that already has, for example, 3 decimal places keeps 3.
            migrationBuilder.AddColumn<int>(
                name: "DecimalPlaces",
                table: "Currencies",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Added as false, but the currency SQL below sets IsActive to true on every currency
            // row.
            migrationBuilder.AddColumn<bool>(
                name: "IsActive",
                table: "Currencies",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<Guid>(
                name: "CurrencyId",
                table: "CashBankTransactions",
                type: "uuid",
                nullable: true);

            // The cash and bank header backfill selects rows by ExchangeRate at or below zero,
            // sets the rate to 1.000000 and the home currency, and copies TotalAmount into
            // ForeignTotalAmount when that is still zero.
            migrationBuilder.AddColumn<decimal>(
                name: "ExchangeRate",
                table: "CashBankTransactions",
                type: "numeric(18,6)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotalAmount",
                table: "CashBankTransactions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            // When SettlementExchangeRate is still unset, the backfill fills ForeignAmount and
            // ForeignSettlementAmount from the line's TotalAmount, the settlement currency from
            // the home currency and the settlement rate with 1.000000. Any non-zero value already
            // present is kept.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignAmount",
                table: "CashBankTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignSettlementAmount",
                table: "CashBankTransactionLines",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0.00m);

            migrationBuilder.AddColumn<Guid>(
                name: "SettlementCurrencyId",
                table: "CashBankTransactionLines",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "SettlementExchangeRate",
                table: "CashBankTransactionLines",
                type: "numeric(18,6)",
                nullable: false,
                defaultValue: 0m);

            // Sets two decimal places and the active flag on the currency row with this fixed key.
            // The broader currency SQL further down also sets IsActive on every row.
            migrationBuilder.UpdateData(
                table: "Currencies",
                keyColumn: "CurrencyId",
                keyValue: new Guid("00000000-0000-0000-0000-000000000001"),
                columns: new[] { "DecimalPlaces", "IsActive" },
                values: new object[] { 2, true });

            // Each new reference column gets its own index before the foreign keys are added.
            // PostgreSQL can then find dependent rows by index when joining or when applying
            // SetNull on delete.
            migrationBuilder.CreateIndex(
                name: "IX_SupplierTransactions_BankChargeAccountId",
                table: "SupplierTransactions",
                column: "BankChargeAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_SupplierTransactions_CurrencyId",
                table: "SupplierTransactions",
                column: "CurrencyId");

            migrationBuilder.CreateIndex(
                name: "IX_SupplierTransactionLines_WarehouseId",
                table: "SupplierTransactionLines",
                column: "WarehouseId");

            migrationBuilder.CreateIndex(
                name: "IX_SubLedgerAllocations_CurrencyId",
                table: "SubLedgerAllocations",
                column: "CurrencyId");

            migrationBuilder.CreateIndex(
                name: "IX_SubLedgerAllocations_RealizedFxJournalId",
                table: "SubLedgerAllocations",
                column: "RealizedFxJournalId");

            migrationBuilder.CreateIndex(
                name: "IX_RecurringInvoices_CurrencyId",
                table: "RecurringInvoices",
                column: "CurrencyId");

            // Composite replacement for the dropped index. It is not unique, so a currency can
            // have several rates on the same EffectiveDate.
            migrationBuilder.CreateIndex(
                name: "IX_ExchangeRates_CurrencyId_EffectiveDate",
                table: "ExchangeRates",
                columns: new[] { "CurrencyId", "EffectiveDate" });

            migrationBuilder.CreateIndex(
                name: "IX_CustomerTransactions_BankChargeAccountId",
                table: "CustomerTransactions",
                column: "BankChargeAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerTransactions_CurrencyId",
                table: "CustomerTransactions",
                column: "CurrencyId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerTransactionLines_WarehouseId",
                table: "CustomerTransactionLines",
                column: "WarehouseId");

            // Normalises every currency before the unique index on Code is built. Codes are
            // trimmed and upper-cased, non-positive DecimalPlaces become 2, and all rows are
            // marked active. For example, ' usd' becomes 'USD'. If two rows normalise to the same
            // code, the next CreateIndex fails and the migration stops.
            migrationBuilder.Sql(@"
                UPDATE ""Currencies"" SET ""Code"" = UPPER(TRIM(""Code"")), ""DecimalPlaces"" = CASE WHEN ""DecimalPlaces"" <= 0 THEN 2 ELSE ""DecimalPlaces"" END, ""IsActive"" = true;
            ");

            // Must follow the normalisation above. Otherwise codes that differ only by case or
            // spaces would pass the index check, and the later UPDATE would then collide with it.
            migrationBuilder.CreateIndex(
                name: "IX_Currencies_Code",
                table: "Currencies",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CashBankTransactions_CurrencyId",
                table: "CashBankTransactions",
                column: "CurrencyId");

            migrationBuilder.CreateIndex(
                name: "IX_CashBankTransactionLines_SettlementCurrencyId",
                table: "CashBankTransactionLines",
                column: "SettlementCurrencyId");

            // Every foreign key in this migration uses SetNull, which is possible only because
            // each referencing column was added as nullable. Deleting a referenced currency,
            // warehouse, account or journal entry clears the reference, and the referencing row
            // stays in place.
            migrationBuilder.AddForeignKey(
                name: "FK_CashBankTransactionLines_Currencies_SettlementCurrencyId",
                table: "CashBankTransactionLines",
                column: "SettlementCurrencyId",
                principalTable: "Currencies",
                principalColumn: "CurrencyId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_CashBankTransactions_Currencies_CurrencyId",
                table: "CashBankTransactions",
                column: "CurrencyId",
                principalTable: "Currencies",
                principalColumn: "CurrencyId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_CustomerTransactionLines_Warehouses_WarehouseId",
                table: "CustomerTransactionLines",
                column: "WarehouseId",
                principalTable: "Warehouses",
                principalColumn: "WarehouseId",
                onDelete: ReferentialAction.SetNull);

            // Bank charge columns on both transaction tables reference ChartOfAccounts through its
            // AccountId column.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomerTransactions_ChartOfAccounts_BankChargeAccountId",
                table: "CustomerTransactions",
                column: "BankChargeAccountId",
                principalTable: "ChartOfAccounts",
                principalColumn: "AccountId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_CustomerTransactions_Currencies_CurrencyId",
                table: "CustomerTransactions",
                column: "CurrencyId",
                principalTable: "Currencies",
                principalColumn: "CurrencyId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_RecurringInvoices_Currencies_CurrencyId",
                table: "RecurringInvoices",
                column: "CurrencyId",
                principalTable: "Currencies",
                principalColumn: "CurrencyId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_SubLedgerAllocations_Currencies_CurrencyId",
                table: "SubLedgerAllocations",
                column: "CurrencyId",
                principalTable: "Currencies",
                principalColumn: "CurrencyId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_SubLedgerAllocations_JournalEntries_RealizedFxJournalId",
                table: "SubLedgerAllocations",
                column: "RealizedFxJournalId",
                principalTable: "JournalEntries",
                principalColumn: "JournalId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_SupplierTransactionLines_Warehouses_WarehouseId",
                table: "SupplierTransactionLines",
                column: "WarehouseId",
                principalTable: "Warehouses",
                principalColumn: "WarehouseId",
                onDelete: ReferentialAction.SetNull);

            migrationBuilder.AddForeignKey(
                name: "FK_SupplierTransactions_ChartOfAccounts_BankChargeAccountId",
                table: "SupplierTransactions",
                column: "BankChargeAccountId",
                principalTable: "ChartOfAccounts",
                principalColumn: "AccountId",
                onDelete: ReferentialAction.SetNull);

            // The foreign keys are all in place before the backfill runs, so the currency ids it
            // writes must exist in Currencies. The subquery meets this by reading them from that
            // table.
            migrationBuilder.AddForeignKey(
                name: "FK_SupplierTransactions_Currencies_CurrencyId",
                table: "SupplierTransactions",
                column: "CurrencyId",
                principalTable: "Currencies",
                principalColumn: "CurrencyId",
                onDelete: ReferentialAction.SetNull);

            // Backfill of existing rows. ExchangeRates gets a Source and CreatedAt, while
            // transactions, lines, journal lines and allocations get the home currency, a rate of
            // 1.000000 and foreign amounts copied from the home amounts. Most statements select
            // rows by a rate still at or below zero and skip rows that already have a positive
            // rate. RecurringInvoices and JournalLines are updated without a filter.
            migrationBuilder.Sql(@"
                UPDATE ""ExchangeRates""
                SET ""Source"" = CASE WHEN ""Source"" = '' OR ""Source"" IS NULL THEN 'Manual' ELSE ""Source"" END,
                    ""CreatedAt"" = CASE WHEN ""CreatedAt"" < '2000-01-01' THEN NOW() ELSE ""CreatedAt"" END;

                UPDATE ""CustomerTransactions""
                SET ""CurrencyId"" = COALESCE(""CurrencyId"", (SELECT ""CurrencyId"" FROM ""Currencies"" WHERE ""IsHome"" = true LIMIT 1)),
                    ""ExchangeRate"" = CASE WHEN ""ExchangeRate"" <= 0 THEN 1.000000 ELSE ""ExchangeRate"" END,
                    ""ForeignTotalNet"" = CASE WHEN ""ForeignTotalNet"" = 0 AND ""TotalNet"" <> 0 THEN ""TotalNet"" ELSE ""ForeignTotalNet"" END,
                    ""ForeignTotalVat"" = CASE WHEN ""ForeignTotalVat"" = 0 AND ""TotalVat"" <> 0 THEN ""TotalVat"" ELSE ""ForeignTotalVat"" END,
                    ""ForeignTotalGross"" = CASE WHEN ""ForeignTotalGross"" = 0 AND ""TotalGross"" <> 0 THEN ""TotalGross"" ELSE ""ForeignTotalGross"" END,
                    ""ReturnStock"" = true
                WHERE ""ExchangeRate"" <= 0;

                UPDATE ""CustomerTransactionLines""
                SET ""ForeignUnitPrice"" = ""UnitPrice"",
                    ""ForeignVatAmount"" = ""VatAmount"",
                    ""ForeignLineTotal"" = ""LineTotal""
                WHERE ""ForeignUnitPrice"" = 0 AND ""ForeignLineTotal"" = 0 AND (""UnitPrice"" <> 0 OR ""LineTotal"" <> 0);

                UPDATE ""SupplierTransactions""
                SET ""CurrencyId"" = COALESCE(""CurrencyId"", (SELECT ""CurrencyId"" FROM ""Currencies"" WHERE ""IsHome"" = true LIMIT 1)),
                    ""ExchangeRate"" = CASE WHEN ""ExchangeRate"" <= 0 THEN 1.000000 ELSE ""ExchangeRate"" END,
                    ""ForeignTotalNet"" = CASE WHEN ""ForeignTotalNet"" = 0 AND ""TotalNet"" <> 0 THEN ""TotalNet"" ELSE ""ForeignTotalNet"" END,
                    ""ForeignTotalVat"" = CASE WHEN ""ForeignTotalVat"" = 0 AND ""TotalVat"" <> 0 THEN ""TotalVat"" ELSE ""ForeignTotalVat"" END,
                    ""ForeignTotalGross"" = CASE WHEN ""ForeignTotalGross"" = 0 AND ""TotalGross"" <> 0 THEN ""TotalGross"" ELSE ""ForeignTotalGross"" END,
                    ""ReturnStock"" = true
                WHERE ""ExchangeRate"" <= 0;

                UPDATE ""SupplierTransactionLines""
                SET ""ForeignUnitPrice"" = ""UnitPrice"",
                    ""ForeignVatAmount"" = ""VatAmount"",
                    ""ForeignLineTotal"" = ""LineTotal""
                WHERE ""ForeignUnitPrice"" = 0 AND ""ForeignLineTotal"" = 0 AND (""UnitPrice"" <> 0 OR ""LineTotal"" <> 0);

                UPDATE ""RecurringInvoices""
                SET ""CurrencyId"" = COALESCE(""CurrencyId"", (SELECT ""CurrencyId"" FROM ""Currencies"" WHERE ""IsHome"" = true LIMIT 1)),
                    ""UseSpotRateOnRun"" = true,
                    ""ForeignTotalGross"" = CASE WHEN ""ForeignTotalGross"" = 0 THEN ""TotalGross"" ELSE ""ForeignTotalGross"" END;

                UPDATE ""RecurringInvoiceLines""
                SET ""ForeignUnitPrice"" = ""UnitPrice""
                WHERE ""ForeignUnitPrice"" = 0 AND ""UnitPrice"" <> 0;

                UPDATE ""CashBankTransactions""
                SET ""CurrencyId"" = COALESCE(""CurrencyId"", (SELECT ""CurrencyId"" FROM ""Currencies"" WHERE ""IsHome"" = true LIMIT 1)),
                    ""ExchangeRate"" = CASE WHEN ""ExchangeRate"" <= 0 THEN 1.000000 ELSE ""ExchangeRate"" END,
                    ""ForeignTotalAmount"" = CASE WHEN ""ForeignTotalAmount"" = 0 THEN ""TotalAmount"" ELSE ""ForeignTotalAmount"" END
                WHERE ""ExchangeRate"" <= 0;

                UPDATE ""CashBankTransactionLines""
                SET ""ForeignAmount"" = CASE WHEN ""ForeignAmount"" = 0 THEN ""TotalAmount"" ELSE ""ForeignAmount"" END,
                    ""SettlementCurrencyId"" = COALESCE(""SettlementCurrencyId"", (SELECT ""CurrencyId"" FROM ""Currencies"" WHERE ""IsHome"" = true LIMIT 1)),
                    ""SettlementExchangeRate"" = CASE WHEN ""SettlementExchangeRate"" <= 0 THEN 1.000000 ELSE ""SettlementExchangeRate"" END,
                    ""ForeignSettlementAmount"" = CASE WHEN ""ForeignSettlementAmount"" = 0 THEN ""TotalAmount"" ELSE ""ForeignSettlementAmount"" END
                WHERE ""SettlementExchangeRate"" <= 0;

                UPDATE ""JournalLines""
                SET ""CurrencyId"" = COALESCE(""CurrencyId"", (SELECT ""CurrencyId"" FROM ""Currencies"" WHERE ""IsHome"" = true LIMIT 1)),
                    ""ExchangeRate"" = CASE WHEN ""ExchangeRate"" <= 0 THEN 1.000000 ELSE ""ExchangeRate"" END,
                    ""ForeignAmount"" = CASE WHEN ""ForeignAmount"" = 0 AND ""IsFxAdjustment"" = false THEN GREATEST(""Debit"", ""Credit"") ELSE ""ForeignAmount"" END,
                    ""ForeignAllocatedAmount"" = CASE WHEN ""ForeignAllocatedAmount"" = 0 AND ""AllocatedAmount"" <> 0 THEN ""AllocatedAmount"" ELSE ""ForeignAllocatedAmount"" END;

                UPDATE ""SubLedgerAllocations""
                SET ""CurrencyId"" = COALESCE(""CurrencyId"", (SELECT ""CurrencyId"" FROM ""Currencies"" WHERE ""IsHome"" = true LIMIT 1)),
                    ""ForeignAmount"" = CASE WHEN ""ForeignAmount"" = 0 THEN ""Amount"" ELSE ""ForeignAmount"" END,
                    ""TargetExchangeRate"" = CASE WHEN ""TargetExchangeRate"" <= 0 THEN 1.000000 ELSE ""TargetExchangeRate"" END,
                    ""SourceExchangeRate"" = CASE WHEN ""SourceExchangeRate"" <= 0 THEN 1.000000 ELSE ""SourceExchangeRate"" END
                WHERE ""TargetExchangeRate"" <= 0 OR ""SourceExchangeRate"" <= 0;
            ");
        }
    }
}
