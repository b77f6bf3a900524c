/*
 * Reverts the projects and cost centers schema. It first removes the links from the cash/bank,
 * customer, journal and supplier transaction line tables to the CostCenters and Projects tables.
 * It then drops those two tables, and finally removes the indexes and the CostCenterId and
 * ProjectId columns on the four line tables. The steps run in the order listed, and each object is
 * removed only after nothing still depends on it. Running it discards every project and cost
 * center row and every assignment recorded on the lines.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddProjectsAndCostCenters : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The eight foreign keys, one per reference column, go first. While any of them
            // remains, the database refuses to drop CostCenters or Projects, because rows in the
            // line tables could still point at them.
            migrationBuilder.DropForeignKey(
                name: "FK_CashBankTransactionLines_CostCenters_CostCenterId",
                table: "CashBankTransactionLines");

            migrationBuilder.DropForeignKey(
                name: "FK_CashBankTransactionLines_Projects_ProjectId",
                table: "CashBankTransactionLines");

            migrationBuilder.DropForeignKey(
                name: "FK_CustomerTransactionLines_CostCenters_CostCenterId",
                table: "CustomerTransactionLines");

            migrationBuilder.DropForeignKey(
                name: "FK_CustomerTransactionLines_Projects_ProjectId",
                table: "CustomerTransactionLines");

            migrationBuilder.DropForeignKey(
                name: "FK_JournalLines_CostCenters_CostCenterId",
                table: "JournalLines");

            migrationBuilder.DropForeignKey(
                name: "FK_JournalLines_Projects_ProjectId",
                table: "JournalLines");

            migrationBuilder.DropForeignKey(
                name: "FK_SupplierTransactionLines_CostCenters_CostCenterId",
                table: "SupplierTransactionLines");

            migrationBuilder.DropForeignKey(
                name: "FK_SupplierTransactionLines_Projects_ProjectId",
                table: "SupplierTransactionLines");

            // Dropping the table deletes all its rows, and nothing here copies them elsewhere, so
            // that data cannot be recovered from the database afterwards.
            migrationBuilder.DropTable(
                name: "CostCenters");

            migrationBuilder.DropTable(
                name: "Projects");

            // Each index covers one of the reference columns dropped below. Removing the indexes
            // first keeps the column drops from failing on providers, such as SQL Server, that
            // refuse to drop an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_SupplierTransactionLines_CostCenterId",
                table: "SupplierTransactionLines");

            migrationBuilder.DropIndex(
                name: "IX_SupplierTransactionLines_ProjectId",
                table: "SupplierTransactionLines");

            migrationBuilder.DropIndex(
                name: "IX_JournalLines_CostCenterId",
                table: "JournalLines");

            migrationBuilder.DropIndex(
                name: "IX_JournalLines_ProjectId",
                table: "JournalLines");

            migrationBuilder.DropIndex(
                name: "IX_CustomerTransactionLines_CostCenterId",
                table: "CustomerTransactionLines");

            migrationBuilder.DropIndex(
                name: "IX_CustomerTransactionLines_ProjectId",
                table: "CustomerTransactionLines");

            migrationBuilder.DropIndex(
                name: "IX_CashBankTransactionLines_CostCenterId",
                table: "CashBankTransactionLines");

            migrationBuilder.DropIndex(
                name: "IX_CashBankTransactionLines_ProjectId",
                table: "CashBankTransactionLines");

            // With the constraints and indexes gone, the two reference columns can be removed from
            // each of the four tables, leaving those lines with no project or cost center value.
            migrationBuilder.DropColumn(
                name: "CostCenterId",
                table: "SupplierTransactionLines");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "SupplierTransactionLines");

            migrationBuilder.DropColumn(
                name: "CostCenterId",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "JournalLines");

            migrationBuilder.DropColumn(
                name: "CostCenterId",
                table: "CustomerTransactionLines");

            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "CustomerTransactionLines");

            migrationBuilder.DropColumn(
                name: "CostCenterId",
                table: "CashBankTransactionLines");

            // This is the last step; after it, none of the four line tables refers to projects or
            // cost centers.
            migrationBuilder.DropColumn(
                name: "ProjectId",
                table: "CashBankTransactionLines");
        }
    }
}
