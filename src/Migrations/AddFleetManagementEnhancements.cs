/*
 * Extends the vehicle and trailer tables of the company database with fleet details, and links
 * them to three new lookup tables and to the existing cost-center, customer-account,
 * supplier-account and fixed-asset tables. Up runs in a fixed order: it drops both AssetId foreign
 * keys, makes AssetId nullable on both tables, adds the new columns, creates the lookup tables,
 * indexes each new reference column and only then adds the foreign keys. The lookup tables exist
 * before any constraint names them, so each AddForeignKey finds its principal table. Every added
 * reference column is nullable, so existing rows stay valid with no backfill.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260713175153_AddFleetManagementEnhancements")]
    public partial class AddFleetManagementEnhancements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The trailer AssetId constraint is removed here and re-created under the same name
            // near the end of Up, once the column has been altered, so the constraint is rebuilt
            // around the nullable column.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsTrailers_FixedAssets_AssetId",
                table: "LogisticsTrailers");

            // Same treatment for vehicles: dropped before the AssetId change and re-added later
            // with the same name and target.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsVehicles_FixedAssets_AssetId",
                table: "LogisticsVehicles");

            // Only the null rule changes and the type stays uuid, so existing AssetId values are
            // kept while new vehicles may now be stored without a fixed-asset row.
            migrationBuilder.AlterColumn<Guid>(
                name: "AssetId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uuid");

            // Each new reference column on vehicles is nullable with no default, so existing rows
            // get null; null never fails a foreign key check, which lets the constraints added at
            // the end succeed on a populated table.
            migrationBuilder.AddColumn<Guid>(
                name: "CategoryId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CostCenterId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DieselCustomerAccountId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: true);

            // PostgreSQL rejects values longer than 50 characters here, and this migration puts no
            // unique index on the column, so two vehicles can carry the same fleet number.
            migrationBuilder.AddColumn<string>(
                name: "FleetNumber",
                table: "LogisticsVehicles",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true);

            // numeric(18,2) holds up to 16 digits before the point and two after; PostgreSQL
            // rounds extra decimals to that scale, so 450.555 is stored as 450.56.
            migrationBuilder.AddColumn<decimal>(
                name: "FuelTankSize",
                table: "LogisticsVehicles",
                type: "numeric(18,2)",
                nullable: true);

            // The column is NOT NULL, so defaultValue false is what fills every existing row;
            // without a default, adding a NOT NULL column to a table that already has rows would
            // fail.
            migrationBuilder.AddColumn<bool>(
                name: "IsOwnFleet",
                table: "LogisticsVehicles",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<Guid>(
                name: "MaintenanceCustomerAccountId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "MakeId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Model",
                table: "LogisticsVehicles",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SiteId",
                table: "LogisticsVehicles",
                type: "uuid",
                nullable: true);

            // Year is a plain nullable integer with no check constraint, so any int value,
            // including zero or negatives, is accepted by the database.
            migrationBuilder.AddColumn<int>(
                name: "Year",
                table: "LogisticsVehicles",
                type: "integer",
                nullable: true);

            // Same change as for vehicles; the trailer AssetId constraint dropped at the start of
            // Up is restored further down.
            migrationBuilder.AlterColumn<Guid>(
                name: "AssetId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uuid");

            migrationBuilder.AddColumn<Guid>(
                name: "CategoryId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CostCenterId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "DieselCustomerAccountId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FleetNumber",
                table: "LogisticsTrailers",
                type: "character varying(50)",
                maxLength: 50,
                nullable: true);

            // As on vehicles, the false default is what lets this NOT NULL column be added to
            // existing trailer rows.
            migrationBuilder.AddColumn<bool>(
                name: "IsOwnFleet",
                table: "LogisticsTrailers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // LinkedVehicleId ties a trailer to a row of LogisticsVehicles; it is nullable so a
            // trailer can stand unlinked, and no unique index is added, so several trailers may
            // name the same vehicle.
            migrationBuilder.AddColumn<Guid>(
                name: "LinkedVehicleId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "MaintenanceCustomerAccountId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "MakeId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Model",
                table: "LogisticsTrailers",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            // Position is free text of at most 100 characters with no lookup table behind it.
            migrationBuilder.AddColumn<string>(
                name: "Position",
                table: "LogisticsTrailers",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SiteId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            // SupplierAccountId is added only to trailers; vehicles get no supplier column in this
            // migration.
            migrationBuilder.AddColumn<Guid>(
                name: "SupplierAccountId",
                table: "LogisticsTrailers",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Year",
                table: "LogisticsTrailers",
                type: "integer",
                nullable: true);

            // Each of the three lookup tables holds just a uuid key and a required name of up to
            // 100 characters. The key column has no database default, so inserts must supply the
            // uuid, and Name has no unique index, so duplicate names are accepted.
            migrationBuilder.CreateTable(
                name: "LogisticsMakes",
                columns: table => new
                {
                    MakeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LogisticsMakes", x => x.MakeId);
                });

            // Sites are referenced by SiteId on both vehicles and trailers.
            migrationBuilder.CreateTable(
                name: "LogisticsSites",
                columns: table => new
                {
                    SiteId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LogisticsSites", x => x.SiteId);
                });

            // Despite the table name, trailers reference these categories through their own
            // CategoryId as well as vehicles.
            migrationBuilder.CreateTable(
                name: "LogisticsVehicleCategories",
                columns: table => new
                {
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LogisticsVehicleCategories", x => x.CategoryId);
                });

            // Each new reference column gets its own index because PostgreSQL does not create one
            // for a foreign key; without them, joins on these columns and the checks run when a
            // principal row is deleted would scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_LogisticsVehicles_CategoryId",
                table: "LogisticsVehicles",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsVehicles_CostCenterId",
                table: "LogisticsVehicles",
                column: "CostCenterId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsVehicles_DieselCustomerAccountId",
                table: "LogisticsVehicles",
                column: "DieselCustomerAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsVehicles_MaintenanceCustomerAccountId",
                table: "LogisticsVehicles",
                column: "MaintenanceCustomerAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsVehicles_MakeId",
                table: "LogisticsVehicles",
                column: "MakeId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsVehicles_SiteId",
                table: "LogisticsVehicles",
                column: "SiteId");

            // Trailer indexes mirror the vehicle ones, plus LinkedVehicleId and SupplierAccountId,
            // which only trailers have.
            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_CategoryId",
                table: "LogisticsTrailers",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_CostCenterId",
                table: "LogisticsTrailers",
                column: "CostCenterId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_DieselCustomerAccountId",
                table: "LogisticsTrailers",
                column: "DieselCustomerAccountId");

            // Besides backing the constraint, this index serves lookups of all trailers linked to
            // one vehicle.
            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_LinkedVehicleId",
                table: "LogisticsTrailers",
                column: "LinkedVehicleId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_MaintenanceCustomerAccountId",
                table: "LogisticsTrailers",
                column: "MaintenanceCustomerAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_MakeId",
                table: "LogisticsTrailers",
                column: "MakeId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_SiteId",
                table: "LogisticsTrailers",
                column: "SiteId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsTrailers_SupplierAccountId",
                table: "LogisticsTrailers",
                column: "SupplierAccountId");

            // No onDelete is passed to any AddForeignKey here, so each uses the EF Core default of
            // NoAction: deleting a cost center, account, make, site, category, asset or vehicle
            // that a row still references raises an error instead of clearing or deleting that
            // row.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_CostCenters_CostCenterId",
                table: "LogisticsTrailers",
                column: "CostCenterId",
                principalTable: "CostCenters",
                principalColumn: "CostCenterId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_CustomerAccounts_DieselCustomerAccountId",
                table: "LogisticsTrailers",
                column: "DieselCustomerAccountId",
                principalTable: "CustomerAccounts",
                principalColumn: "CustomerAccountId");

            // The name ends in a tilde because it was cut to PostgreSQL's 63-character identifier
            // limit: 38 characters up to the last underscore, 24 of the column name and the tilde
            // make 63.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_CustomerAccounts_MaintenanceCustomerAccou~",
                table: "LogisticsTrailers",
                column: "MaintenanceCustomerAccountId",
                principalTable: "CustomerAccounts",
                principalColumn: "CustomerAccountId");

            // Restores the constraint dropped at the start of Up, now on a nullable column; rows
            // with a null AssetId are exempt from the check.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_FixedAssets_AssetId",
                table: "LogisticsTrailers",
                column: "AssetId",
                principalTable: "FixedAssets",
                principalColumn: "AssetId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_LogisticsMakes_MakeId",
                table: "LogisticsTrailers",
                column: "MakeId",
                principalTable: "LogisticsMakes",
                principalColumn: "MakeId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_LogisticsSites_SiteId",
                table: "LogisticsTrailers",
                column: "SiteId",
                principalTable: "LogisticsSites",
                principalColumn: "SiteId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_LogisticsVehicleCategories_CategoryId",
                table: "LogisticsTrailers",
                column: "CategoryId",
                principalTable: "LogisticsVehicleCategories",
                principalColumn: "CategoryId");

            // The principal column is LogisticsVehicleId, the key of the vehicles table; under
            // NoAction a vehicle that still has a linked trailer cannot be deleted until that
            // trailer's LinkedVehicleId is set to null or changed.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_LogisticsVehicles_LinkedVehicleId",
                table: "LogisticsTrailers",
                column: "LinkedVehicleId",
                principalTable: "LogisticsVehicles",
                principalColumn: "LogisticsVehicleId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsTrailers_SupplierAccounts_SupplierAccountId",
                table: "LogisticsTrailers",
                column: "SupplierAccountId",
                principalTable: "SupplierAccounts",
                principalColumn: "SupplierAccountId");

            // The vehicle constraints match the trailer ones except that vehicles have no supplier
            // or linked-vehicle reference.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_CostCenters_CostCenterId",
                table: "LogisticsVehicles",
                column: "CostCenterId",
                principalTable: "CostCenters",
                principalColumn: "CostCenterId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_CustomerAccounts_DieselCustomerAccountId",
                table: "LogisticsVehicles",
                column: "DieselCustomerAccountId",
                principalTable: "CustomerAccounts",
                principalColumn: "CustomerAccountId");

            // Truncated to 63 characters in the same way as the trailer constraint above.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_CustomerAccounts_MaintenanceCustomerAccou~",
                table: "LogisticsVehicles",
                column: "MaintenanceCustomerAccountId",
                principalTable: "CustomerAccounts",
                principalColumn: "CustomerAccountId");

            // Restores the vehicle asset constraint dropped at the start of Up; existing AssetId
            // values already satisfied it, so re-adding it does not fail on them.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_FixedAssets_AssetId",
                table: "LogisticsVehicles",
                column: "AssetId",
                principalTable: "FixedAssets",
                principalColumn: "AssetId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_LogisticsMakes_MakeId",
                table: "LogisticsVehicles",
                column: "MakeId",
                principalTable: "LogisticsMakes",
                principalColumn: "MakeId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_LogisticsSites_SiteId",
                table: "LogisticsVehicles",
                column: "SiteId",
                principalTable: "LogisticsSites",
                principalColumn: "SiteId");

            // The category constraint comes last; all principal tables, columns and indexes it
            // relies on were created earlier in Up.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsVehicles_LogisticsVehicleCategories_CategoryId",
                table: "LogisticsVehicles",
                column: "CategoryId",
                principalTable: "LogisticsVehicleCategories",
                principalColumn: "CategoryId");
        }
    }
}
