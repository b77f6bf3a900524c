/*
 * Rolls back a schema change in Down by removing foreign keys, then whole tables, then indexes,
 * seeded rows and finally columns on tables that stay. The order follows dependencies: constraints
 * go before the tables and columns they point at, child tables go before their parents, and
 * indexes go before the columns they cover. Each call only queues an operation on the
 * MigrationBuilder, and EF Core runs the queued operations in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddTransactionTimestamp : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These foreign keys go first because later steps drop the Currencies and
            // VatSubmissions tables they reference and the JournalLines, CustomerAccounts,
            // SupplierAccounts and ChartOfAccounts columns they sit on. Most databases refuse to
            // drop a referenced table or a constrained column.
            migrationBuilder.DropForeignKey(
                name: "FK_ChartOfAccounts_Currencies_CurrencyId",
                table: "ChartOfAccounts");

            migrationBuilder.DropForeignKey(
                name: "FK_CustomerAccounts_Currencies_DefaultCurrencyId",
                table: "CustomerAccounts");

            migrationBuilder.DropForeignKey(
                name: "FK_JournalLines_Currencies_CurrencyId",
                table: "JournalLines");

            // CustomerAccounts and SupplierAccounts themselves are kept, so this constraint is
            // dropped only to free the JournalLines columns removed further down.
            migrationBuilder.DropForeignKey(
                name: "FK_JournalLines_CustomerAccounts_CustomerAccountId",
                table: "JournalLines");

            migrationBuilder.DropForeignKey(
                name: "FK_JournalLines_SupplierAccounts_SupplierAccountId",
                table: "JournalLines");

            migrationBuilder.DropForeignKey(
                name: "FK_JournalLines_VatSubmissions_VatSubmissionId",
                table: "JournalLines");

            migrationBuilder.DropForeignKey(
                name: "FK_SupplierAccounts_Currencies_DefaultCurrencyId",
                table: "SupplierAccounts");

            // Child tables come before the tables they depend on. For example,
            // CustomerTransactionLines goes before CustomerTransactions, and
            // FixedAssetDepreciations goes before FixedAssets.
            migrationBuilder.DropTable(
                name: "CustomerTransactionLines");

            migrationBuilder.DropTable(
                name: "ExchangeRates");

            migrationBuilder.DropTable(
                name: "FixedAssetDepreciations");

            migrationBuilder.DropTable(
                name: "GlBudgets");

            migrationBuilder.DropTable(
                name: "RecurringInvoiceLines");

            migrationBuilder.DropTable(
                name: "SubLedgerAllocations");

            migrationBuilder.DropTable(
                name: "SupplierTransactionLines");

            migrationBuilder.DropTable(
                name: "TransactionAttachments");

            migrationBuilder.DropTable(
                name: "VatSubmissions");

            // Currencies can only be dropped here, after all five foreign keys that point at it
            // were removed above.
            migrationBuilder.DropTable(
                name: "Currencies");

            // FixedAssets is dropped before FixedAssetCategories, which is the last table to go.
            migrationBuilder.DropTable(
                name: "FixedAssets");

            migrationBuilder.DropTable(
                name: "RecurringInvoices");

            migrationBuilder.DropTable(
                name: "CustomerTransactions");

            migrationBuilder.DropTable(
                name: "SupplierTransactions");

            migrationBuilder.DropTable(
                name: "FixedAssetCategories");

            // Each index covers one of the columns dropped below, so the indexes must be removed
            // before those columns are dropped.
            migrationBuilder.DropIndex(
                name: "IX_SupplierAccounts_DefaultCurrencyId",
                table: "SupplierAccounts");

            migrationBuilder.DropIndex(
                name: "IX_JournalLines_CurrencyId",
                table: "JournalLines");

            migrationBuilder.DropIndex(
                name: "IX_JournalLines_CustomerAccountId",
                table: "JournalLines");

            migrationBuilder.DropIndex(
                name: "IX_JournalLines_SupplierAccountId",
                table: "JournalLines");

            migrationBuilder.DropIndex(
                name: "IX_JournalLines_VatSubmissionId",
                table: "JournalLines");

            migrationBuilder.DropIndex(
                name: "IX_CustomerAccounts_DefaultCurrencyId",
                table: "CustomerAccounts");

            migrationBuilder.DropIndex(
                name: "IX_ChartOfAccounts_CurrencyId",
                table: "ChartOfAccounts");

            // Removes rows that the forward step seeded, matched by key, so the remaining tables
            // hold no leftover data for the removed features.
            migrationBuilder.DeleteData(
                table: "NumberingSequences",
                keyColumn: "ModuleKey",
                keyValue: "FIXED_ASSET");

            migrationBuilder.DeleteData(
                table: "Permissions",
                keyColumn: "PermissionId",
                keyValue: 13);

            // Columns are removed last, once no index or foreign key still refers to them.
            migrationBuilder.DropColumn(
                name: "DefaultCurrencyId",
                table: "SupplierAccounts");

            // JournalLines loses all seven columns that were added to it here, including
            // AllocatedAmount, ExchangeRate and ForeignAmount, which no constraint covered.
            migrationBuilder.DropColumn(
                name: "AllocatedAmount",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "CurrencyId",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "CustomerAccountId",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "ForeignAmount",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "SupplierAccountId",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "VatSubmissionId",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "DefaultCurrencyId",
                table: "CustomerAccounts");

            migrationBuilder.DropColumn(
                name: "CurrencyId",
                table: "ChartOfAccounts");

            // CashBankTransactions appears only here. No constraint or index was tied to
            // CreatedAt, so it can be dropped directly.
            migrationBuilder.DropColumn(
                name: "CreatedAt",
                table: "CashBankTransactions");
        }
    }
}
