/*
 * Undoes a database schema change through Entity Framework Core: Down drops four maintenance
 * tables, then removes two columns from CustomerAccounts.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddWashbayParkingSystem : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The orders table is dropped first, ahead of the prices, depots and types tables.
            migrationBuilder.DropTable(
                name: "LogisticsMaintenanceOrders");

            migrationBuilder.DropTable(
                name: "LogisticsMaintenancePrices");

            migrationBuilder.DropTable(
                name: "LogisticsMaintenanceDepots");

            migrationBuilder.DropTable(
                name: "LogisticsMaintenanceTypes");

            // Column removal runs after the tables are gone, returning CustomerAccounts to its
            // schema without the maintenance settings.
            migrationBuilder.DropColumn(
                name: "AllowMaintenance",
                table: "CustomerAccounts");

            migrationBuilder.DropColumn(
                name: "MaintenancePriceTier",
                table: "CustomerAccounts");
        }
    }
}
