/*
 * Repoints the DriverId foreign key on FuelTransactions from LogisticsDrivers to
 * LogisticsEmployees and adds a required FillType column of up to 20 characters. Down drops the
 * new key and the column, then restores the old key.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260713231721_UpdateFuelTransactionDriverAndFillType")]
    public partial class UpdateFuelTransactionDriverAndFillType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old constraint is removed first so that DriverId is tied to only one principal
            // table at a time.
            migrationBuilder.DropForeignKey(
                name: "FK_FuelTransactions_LogisticsDrivers_DriverId",
                table: "FuelTransactions");

            // Existing rows receive the default value, so the NOT NULL rule holds without a
            // separate backfill.
            migrationBuilder.AddColumn<string>(
                name: "FillType",
                table: "FuelTransactions",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "");

            // Creating this constraint requires every non-null DriverId already stored to match a
            // LogisticsEmployeeId.
            migrationBuilder.AddForeignKey(
                name: "FK_FuelTransactions_LogisticsEmployees_DriverId",
                table: "FuelTransactions",
                column: "DriverId",
                principalTable: "LogisticsEmployees",
                principalColumn: "LogisticsEmployeeId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Steps run in the reverse order of Up.
            migrationBuilder.DropForeignKey(
                name: "FK_FuelTransactions_LogisticsEmployees_DriverId",
                table: "FuelTransactions");

            // Any FillType values stored since Up are lost.
            migrationBuilder.DropColumn(
                name: "FillType",
                table: "FuelTransactions");

            // Restoring this key requires each non-null DriverId to exist in LogisticsDrivers
            // again.
            migrationBuilder.AddForeignKey(
                name: "FK_FuelTransactions_LogisticsDrivers_DriverId",
                table: "FuelTransactions",
                column: "DriverId",
                principalTable: "LogisticsDrivers",
                principalColumn: "LogisticsDriverId");
        }
    }
}
