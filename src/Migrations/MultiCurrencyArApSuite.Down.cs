/*
 * Rolls the schema back from the multi-currency receivables and payables changes in a fixed order:
 * foreign keys are removed first, then indexes, then the columns themselves, then the widened
 * numeric and text columns are narrowed, and last a single-column exchange-rate index is
 * recreated. The steps touch cash and bank, customer and supplier transactions and their lines,
 * sub-ledger allocations, recurring invoices, journals, exchange rates and currencies. Each
 * dropped column takes its stored values with it, and nothing in this method keeps a copy. The
 * column types are PostgreSQL types.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class MultiCurrencyArApSuite : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Constraints go first because PostgreSQL removes a constraint by itself when its
            // column is dropped. If the column drops below ran earlier, these drops by name would
            // find nothing and the migration would stop with an error.
            migrationBuilder.DropForeignKey(
                name: "FK_CashBankTransactionLines_Currencies_SettlementCurrencyId",
                table: "CashBankTransactionLines");

            migrationBuilder.DropForeignKey(
                name: "FK_CashBankTransactions_Currencies_CurrencyId",
                table: "CashBankTransactions");

            migrationBuilder.DropForeignKey(
                name: "FK_CustomerTransactionLines_Warehouses_WarehouseId",
                table: "CustomerTransactionLines");

            // BankChargeAccountId links to ChartOfAccounts. The same link and amount pair is
            // removed from SupplierTransactions further down, so the customer and supplier sides
            // roll back alike.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomerTransactions_ChartOfAccounts_BankChargeAccountId",
                table: "CustomerTransactions");

            migrationBuilder.DropForeignKey(
                name: "FK_CustomerTransactions_Currencies_CurrencyId",
                table: "CustomerTransactions");

            migrationBuilder.DropForeignKey(
                name: "FK_RecurringInvoices_Currencies_CurrencyId",
                table: "RecurringInvoices");

            migrationBuilder.DropForeignKey(
                name: "FK_SubLedgerAllocations_Currencies_CurrencyId",
                table: "SubLedgerAllocations");

            // RealizedFxJournalId points an allocation at a JournalEntries row. Its constraint
            // goes here, and the column itself is dropped later with the other allocation columns.
            migrationBuilder.DropForeignKey(
                name: "FK_SubLedgerAllocations_JournalEntries_RealizedFxJournalId",
                table: "SubLedgerAllocations");

            migrationBuilder.DropForeignKey(
                name: "FK_SupplierTransactionLines_Warehouses_WarehouseId",
                table: "SupplierTransactionLines");

            migrationBuilder.DropForeignKey(
                name: "FK_SupplierTransactions_ChartOfAccounts_BankChargeAccountId",
                table: "SupplierTransactions");

            migrationBuilder.DropForeignKey(
                name: "FK_SupplierTransactions_Currencies_CurrencyId",
                table: "SupplierTransactions");

            // Indexes on columns that are about to be dropped are removed explicitly for the same
            // reason as the constraints. Once a column is gone, PostgreSQL has already dropped its
            // indexes, and a later drop by name would fail.
            migrationBuilder.DropIndex(
                name: "IX_SupplierTransactions_BankChargeAccountId",
                table: "SupplierTransactions");

            migrationBuilder.DropIndex(
                name: "IX_SupplierTransactions_CurrencyId",
                table: "SupplierTransactions");

            migrationBuilder.DropIndex(
                name: "IX_SupplierTransactionLines_WarehouseId",
                table: "SupplierTransactionLines");

            migrationBuilder.DropIndex(
                name: "IX_SubLedgerAllocations_CurrencyId",
                table: "SubLedgerAllocations");

            migrationBuilder.DropIndex(
                name: "IX_SubLedgerAllocations_RealizedFxJournalId",
                table: "SubLedgerAllocations");

            migrationBuilder.DropIndex(
                name: "IX_RecurringInvoices_CurrencyId",
                table: "RecurringInvoices");

            // The composite index on CurrencyId and EffectiveDate is dropped here and replaced at
            // the very end by an index on CurrencyId alone, so that column is not left unindexed.
            migrationBuilder.DropIndex(
                name: "IX_ExchangeRates_CurrencyId_EffectiveDate",
                table: "ExchangeRates");

            migrationBuilder.DropIndex(
                name: "IX_CustomerTransactions_BankChargeAccountId",
                table: "CustomerTransactions");

            migrationBuilder.DropIndex(
                name: "IX_CustomerTransactions_CurrencyId",
                table: "CustomerTransactions");

            migrationBuilder.DropIndex(
                name: "IX_CustomerTransactionLines_WarehouseId",
                table: "CustomerTransactionLines");

            // IX_Currencies_Code is dropped even though the Code column stays; only DecimalPlaces
            // and IsActive are removed from Currencies below.
            migrationBuilder.DropIndex(
                name: "IX_Currencies_Code",
                table: "Currencies");

            migrationBuilder.DropIndex(
                name: "IX_CashBankTransactions_CurrencyId",
                table: "CashBankTransactions");

            migrationBuilder.DropIndex(
                name: "IX_CashBankTransactionLines_SettlementCurrencyId",
                table: "CashBankTransactionLines");

            // From here on, columns are dropped, which deletes their data outright. Every
            // constraint and index on them has already been removed above.
            migrationBuilder.DropColumn(
                name: "BankChargeAccountId",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "BankChargeAmount",
                table: "SupplierTransactions");

            // Supplier transactions lose their currency link, rate, rate lock and the net, VAT and
            // gross foreign totals together, leaving the rows with no record of which currency or
            // rate they used.
            migrationBuilder.DropColumn(
                name: "CurrencyId",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "Description",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "DueDate",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "ExpiryDate",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignTotalGross",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignTotalNet",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignTotalVat",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "IsExchangeRateLocked",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "ReturnStock",
                table: "SupplierTransactions");

            migrationBuilder.DropColumn(
                name: "DiscountPercent",
                table: "SupplierTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignDiscountAmount",
                table: "SupplierTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignLineTotal",
                table: "SupplierTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignUnitPrice",
                table: "SupplierTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignVatAmount",
                table: "SupplierTransactionLines");

            migrationBuilder.DropColumn(
                name: "WarehouseId",
                table: "SupplierTransactionLines");

            // Sub-ledger allocations lose both source and target exchange rates and the realized
            // gain or loss. RealizedFxJournalId can be dropped now because its constraint and
            // index were removed first.
            migrationBuilder.DropColumn(
                name: "CurrencyId",
                table: "SubLedgerAllocations");

            migrationBuilder.DropColumn(
                name: "ForeignAmount",
                table: "SubLedgerAllocations");

            migrationBuilder.DropColumn(
                name: "Notes",
                table: "SubLedgerAllocations");

            migrationBuilder.DropColumn(
                name: "RealizedFxGainLoss",
                table: "SubLedgerAllocations");

            migrationBuilder.DropColumn(
                name: "RealizedFxJournalId",
                table: "SubLedgerAllocations");

            migrationBuilder.DropColumn(
                name: "SourceExchangeRate",
                table: "SubLedgerAllocations");

            migrationBuilder.DropColumn(
                name: "TargetExchangeRate",
                table: "SubLedgerAllocations");

            migrationBuilder.DropColumn(
                name: "CurrencyId",
                table: "RecurringInvoices");

            migrationBuilder.DropColumn(
                name: "FixedExchangeRate",
                table: "RecurringInvoices");

            migrationBuilder.DropColumn(
                name: "ForeignTotalGross",
                table: "RecurringInvoices");

            migrationBuilder.DropColumn(
                name: "UseSpotRateOnRun",
                table: "RecurringInvoices");

            migrationBuilder.DropColumn(
                name: "ForeignUnitPrice",
                table: "RecurringInvoiceLines");

            migrationBuilder.DropColumn(
                name: "ForeignAllocatedAmount",
                table: "JournalLines");

            // Once IsFxAdjustment is gone, journal lines carry no flag that sets FX adjustment
            // lines apart from the others.
            migrationBuilder.DropColumn(
                name: "IsFxAdjustment",
                table: "JournalLines");

            // No foreign key or index for ReversalOfJournalId is removed above, so it is dropped
            // directly.
            migrationBuilder.DropColumn(
                name: "ReversalOfJournalId",
                table: "JournalEntries");

            // ExchangeRates keeps its rate rows but loses CreatedAt and Source.
            migrationBuilder.DropColumn(
                name: "CreatedAt",
                table: "ExchangeRates");

            migrationBuilder.DropColumn(
                name: "Source",
                table: "ExchangeRates");

            migrationBuilder.DropColumn(
                name: "BankChargeAccountId",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "BankChargeAmount",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "CurrencyId",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "DueDate",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "ExpiryDate",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignTotalGross",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignTotalNet",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignTotalVat",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "IsExchangeRateLocked",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "ReturnStock",
                table: "CustomerTransactions");

            migrationBuilder.DropColumn(
                name: "DiscountPercent",
                table: "CustomerTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignDiscountAmount",
                table: "CustomerTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignLineTotal",
                table: "CustomerTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignUnitPrice",
                table: "CustomerTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignVatAmount",
                table: "CustomerTransactionLines");

            migrationBuilder.DropColumn(
                name: "WarehouseId",
                table: "CustomerTransactionLines");

            // After IsActive is dropped, inactive currency rows can no longer be told apart from
            // active ones.
            migrationBuilder.DropColumn(
                name: "DecimalPlaces",
                table: "Currencies");

            migrationBuilder.DropColumn(
                name: "IsActive",
                table: "Currencies");

            migrationBuilder.DropColumn(
                name: "CurrencyId",
                table: "CashBankTransactions");

            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "CashBankTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignTotalAmount",
                table: "CashBankTransactions");

            migrationBuilder.DropColumn(
                name: "ForeignAmount",
                table: "CashBankTransactionLines");

            migrationBuilder.DropColumn(
                name: "ForeignSettlementAmount",
                table: "CashBankTransactionLines");

            // SettlementCurrencyId is dropped only after its constraint and index were removed at
            // the top of the method.
            migrationBuilder.DropColumn(
                name: "SettlementCurrencyId",
                table: "CashBankTransactionLines");

            migrationBuilder.DropColumn(
                name: "SettlementExchangeRate",
                table: "CashBankTransactionLines");

            // Narrowing numeric(18,4) to numeric(18,2) makes PostgreSQL round each stored value to
            // two decimals, so a unit price of 12.3456 becomes 12.35 and 0.0049 becomes 0.00.
            // Precision stays at 18, so the integer part grows from 14 to 16 digits and no value
            // can overflow.
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitPrice",
                table: "SupplierTransactionLines",
                type: "numeric(18,2)",
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)");

            // Quantity is rounded the same way, with halves rounded away from zero, so a stored
            // 2.125 becomes 2.13.
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "SupplierTransactionLines",
                type: "numeric(18,2)",
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)");

            // Shrinking Description from 500 to 255 characters does not cut text. PostgreSQL
            // rejects the change if any stored description is longer than 255, so such rows must
            // be shortened before this step can run.
            migrationBuilder.AlterColumn<string>(
                name: "Description",
                table: "SupplierTransactionLines",
                type: "character varying(255)",
                maxLength: 255,
                oldClrType: typeof(string),
                oldType: "character varying(500)",
                oldMaxLength: 500);

            // Recurring invoice line prices are rounded to two decimals as well; their
            // ForeignUnitPrice column was already dropped above.
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitPrice",
                table: "RecurringInvoiceLines",
                type: "numeric(18,2)",
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)");

            // Customer line price and quantity follow the same two-decimal rounding as the
            // supplier lines, but the customer Description column is not changed.
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitPrice",
                table: "CustomerTransactionLines",
                type: "numeric(18,2)",
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)");

            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "CustomerTransactionLines",
                type: "numeric(18,2)",
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)");

            // This index is created last, after every drop, and restores lookups on ExchangeRates
            // by CurrencyId alone in place of the composite index removed earlier. It is not
            // marked unique.
            migrationBuilder.CreateIndex(
                name: "IX_ExchangeRates_CurrencyId",
                table: "ExchangeRates",
                column: "CurrencyId");
        }
    }
}
