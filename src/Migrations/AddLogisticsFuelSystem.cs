/*
 * Reverts the logistics fuel schema in Entity Framework Core, removing the foreign keys, three
 * logistics tables, two indexes and three FuelTransactions columns. The steps run in dependency
 * order, so each object is removed before anything it relies on.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddLogisticsFuelSystem : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys go first: while they still link FuelTransactions to the depot and
            // fuel type tables, the database would refuse to drop those tables.
            migrationBuilder.DropForeignKey(
                name: "FK_FuelTransactions_LogisticsDepots_DepotId",
                table: "FuelTransactions");

            migrationBuilder.DropForeignKey(
                name: "FK_FuelTransactions_LogisticsFuelTypes_FuelTypeId",
                table: "FuelTransactions");

            migrationBuilder.DropTable(
                name: "LogisticsDepotFuelPrices");

            migrationBuilder.DropTable(
                name: "LogisticsDepots");

            migrationBuilder.DropTable(
                name: "LogisticsFuelTypes");

            // The indexes on the key columns are removed before the DropColumn calls below, since
            // some providers refuse to drop a column that an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_FuelTransactions_DepotId",
                table: "FuelTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FuelTransactions_FuelTypeId",
                table: "FuelTransactions");

            // Dropping these columns discards their data, and reapplying the migration will not
            // restore it.
            migrationBuilder.DropColumn(
                name: "CostPrice",
                table: "FuelTransactions");

            migrationBuilder.DropColumn(
                name: "DepotId",
                table: "FuelTransactions");

            migrationBuilder.DropColumn(
                name: "FuelTypeId",
                table: "FuelTransactions");
        }
    }
}
