/*
 * Rebuilds two indexes on the WashbayParkingSlots table by dropping each one by name and creating
 * it again under the same name. Down runs the same four steps with identical definitions, so
 * applying or reverting the migration leaves the same indexes in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260713233809_AddWashbayParkingSystem")]
    public partial class AddWashbayParkingSystem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping comes first because the new indexes reuse these names, and creating one
            // while the old one still exists would fail.
            migrationBuilder.DropIndex(
                name: "IX_WashbayParkingSlots_CompanyId_ReservationExpiresAt",
                table: "WashbayParkingSlots");

            migrationBuilder.DropIndex(
                name: "IX_WashbayParkingSlots_OrderId",
                table: "WashbayParkingSlots");

            // The filter keeps rows without a reservation expiry out of the index, so it covers
            // only slots that have one set.
            migrationBuilder.CreateIndex(
                name: "IX_WashbayParkingSlots_CompanyId_ReservationExpiresAt",
                table: "WashbayParkingSlots",
                columns: new[] { "CompanyId", "ReservationExpiresAt" },
                filter: "\"ReservationExpiresAt\" IS NOT NULL");

            // Uniqueness applies only to non-null OrderId values: two slots cannot share an order,
            // while any number of slots may have no order.
            migrationBuilder.CreateIndex(
                name: "IX_WashbayParkingSlots_OrderId",
                table: "WashbayParkingSlots",
                column: "OrderId",
                unique: true,
                filter: "\"OrderId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_WashbayParkingSlots_CompanyId_ReservationExpiresAt",
                table: "WashbayParkingSlots");

            migrationBuilder.DropIndex(
                name: "IX_WashbayParkingSlots_OrderId",
                table: "WashbayParkingSlots");

            // The filter text goes to the database as raw SQL, so the column name is quoted as a
            // database identifier.
            migrationBuilder.CreateIndex(
                name: "IX_WashbayParkingSlots_CompanyId_ReservationExpiresAt",
                table: "WashbayParkingSlots",
                columns: new[] { "CompanyId", "ReservationExpiresAt" },
                filter: "\"ReservationExpiresAt\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_WashbayParkingSlots_OrderId",
                table: "WashbayParkingSlots",
                column: "OrderId",
                unique: true,
                filter: "\"OrderId\" IS NOT NULL");
        }
    }
}
