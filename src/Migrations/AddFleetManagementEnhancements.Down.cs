/*
 * Reverses the fleet management schema changes when the database is rolled back past this
 * migration, returning LogisticsVehicles and LogisticsTrailers to their earlier shape. The steps
 * run in dependency order. First every foreign key on both tables is dropped, then the three
 * lookup tables they point at, then the indexes and columns that held those links. Last, AssetId
 * is made required again and its link to FixedAssets is restored. Data in the dropped tables and
 * columns is discarded, so rolling back and then reapplying the migration does not bring it back.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    public partial class AddFleetManagementEnhancements : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because the tables they reference (LogisticsMakes,
            // LogisticsSites, LogisticsVehicleCategories) are dropped below, and the database
            // refuses to drop a table that constraints still point at.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_CostCenters_CostCenterId",
                table: "LogisticsTrailers");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_CustomerAccounts_DieselCustomerAccountId",
                table: "LogisticsTrailers");

            // This constraint name ends in a tilde because it was shortened to fit the database's
            // identifier length limit. It must match the stored name exactly or the drop fails.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_CustomerAccounts_MaintenanceCustomerAccou~",
                table: "LogisticsTrailers");

            // The AssetId link to FixedAssets is dropped only so the column's nullability can be
            // changed further down. It is recreated at the end of this method.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_FixedAssets_AssetId",
                table: "LogisticsTrailers");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_LogisticsMakes_MakeId",
                table: "LogisticsTrailers");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_LogisticsSites_SiteId",
                table: "LogisticsTrailers");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_LogisticsVehicleCategories_CategoryId",
                table: "LogisticsTrailers");

            // Trailers point to vehicles through LinkedVehicleId, a link that exists only on
            // trailers. The supplier account link below is also trailer-only.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_LogisticsVehicles_LinkedVehicleId",
                table: "LogisticsTrailers");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_SupplierAccounts_SupplierAccountId",
                table: "LogisticsTrailers");

            // Vehicles carry the same set of links as trailers, except for LinkedVehicleId and
            // SupplierAccountId.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_CostCenters_CostCenterId",
                table: "LogisticsVehicles");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_CustomerAccounts_DieselCustomerAccountId",
                table: "LogisticsVehicles");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_CustomerAccounts_MaintenanceCustomerAccou~",
                table: "LogisticsVehicles");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_FixedAssets_AssetId",
                table: "LogisticsVehicles");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_LogisticsMakes_MakeId",
                table: "LogisticsVehicles");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_LogisticsSites_SiteId",
                table: "LogisticsVehicles");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_LogisticsVehicleCategories_CategoryId",
                table: "LogisticsVehicles");

            // With every referencing foreign key removed, the three lookup tables can now be
            // dropped, and all rows stored in them are lost.
            migrationBuilder.DropTable(
                name: "LogisticsMakes");

            migrationBuilder.DropTable(
                name: "LogisticsSites");

            migrationBuilder.DropTable(
                name: "LogisticsVehicleCategories");

            // Each index here covers one of the link columns dropped further down, so it is
            // removed before its column.
            migrationBuilder.DropIndex(
                name: "IX_LogisticsVehicles_CategoryId",
                table: "LogisticsVehicles");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsVehicles_CostCenterId",
                table: "LogisticsVehicles");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsVehicles_DieselCustomerAccountId",
                table: "LogisticsVehicles");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsVehicles_MaintenanceCustomerAccountId",
                table: "LogisticsVehicles");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsVehicles_MakeId",
                table: "LogisticsVehicles");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsVehicles_SiteId",
                table: "LogisticsVehicles");

            // The trailer indexes mirror the vehicle ones, plus two more for LinkedVehicleId and
            // SupplierAccountId.
            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_CategoryId",
                table: "LogisticsTrailers");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_CostCenterId",
                table: "LogisticsTrailers");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_DieselCustomerAccountId",
                table: "LogisticsTrailers");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_LinkedVehicleId",
                table: "LogisticsTrailers");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_MaintenanceCustomerAccountId",
                table: "LogisticsTrailers");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_MakeId",
                table: "LogisticsTrailers");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_SiteId",
                table: "LogisticsTrailers");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsTrailers_SupplierAccountId",
                table: "LogisticsTrailers");

            // Dropping these columns discards their stored values for every vehicle row.
            // CategoryId, CostCenterId, the two customer account ids, MakeId and SiteId held the
            // links removed above.
            migrationBuilder.DropColumn(
                name: "CategoryId",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "CostCenterId",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "DieselCustomerAccountId",
                table: "LogisticsVehicles");

            // FleetNumber, FuelTankSize, IsOwnFleet, Model and Year hold plain data rather than
            // links, so only their values are lost.
            migrationBuilder.DropColumn(
                name: "FleetNumber",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "FuelTankSize",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "IsOwnFleet",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "MaintenanceCustomerAccountId",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "MakeId",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "Model",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "SiteId",
                table: "LogisticsVehicles");

            migrationBuilder.DropColumn(
                name: "Year",
                table: "LogisticsVehicles");

            // Trailers lose the same kinds of columns plus Position, LinkedVehicleId and
            // SupplierAccountId. They have no FuelTankSize column to drop.
            migrationBuilder.DropColumn(
                name: "CategoryId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "CostCenterId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "DieselCustomerAccountId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "FleetNumber",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "IsOwnFleet",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "LinkedVehicleId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "MaintenanceCustomerAccountId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "MakeId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "Model",
                table: "LogisticsTrailers");

            // Position exists only on trailers and has no index or foreign key, so it is dropped
            // without any earlier step.
            migrationBuilder.DropColumn(
                name: "Position",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "SiteId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "SupplierAccountId",
                table: "LogisticsTrailers");

            migrationBuilder.DropColumn(
                name: "Year",
                table: "LogisticsTrailers");

            // AssetId goes back from a nullable to a required uuid column. The change runs while
            // no foreign key covers the column, which is why the AssetId constraints were dropped
            // near the top.
            migrationBuilder.AlterColumn<Guid>(
                name: "AssetId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uuid",
                oldNullable: true);

            // The same change is applied to trailers, so both tables end with a required AssetId.
            migrationBuilder.AlterColumn<Guid>(
                name: "AssetId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uuid",
                oldNullable: true);

            // The link is recreated only after the column has been altered, and it uses cascade
            // delete: removing a FixedAssets row also removes any trailer whose AssetId points to
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_FixedAssets_AssetId",
                table: "LogisticsTrailers",
                column: "AssetId",
                principalTable: "FixedAssets",
                principalColumn: "AssetId",
                onDelete: ReferentialAction.Cascade);

            // The same restored link for vehicles, so deleting a fixed asset also deletes the
            // vehicles tied to it.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_FixedAssets_AssetId",
                table: "LogisticsVehicles",
                column: "AssetId",
                principalTable: "FixedAssets",
                principalColumn: "AssetId",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
