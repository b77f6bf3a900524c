/*
 * Adds three nullable columns to LogisticsDepots, creates a LogisticsIntegrations table, and links
 * depots to that table and to SupplierAccounts through indexed foreign keys. Down undoes this in
 * reverse. Up builds columns and the table before the foreign keys, because a constraint needs
 * both its column and its principal table to exist. Down drops the constraints first so the
 * referenced table can go.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260713223218_AddThirdPartyIntegrations")]
    public partial class AddThirdPartyIntegrations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable text with no length cap, so existing depot rows simply get null and need no
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "CustomCriteriaJson",
                table: "LogisticsDepots",
                type: "text",
                nullable: true);

            // Nullable, so a depot can exist without an integration. The foreign key added below
            // accepts null.
            migrationBuilder.AddColumn<Guid>(
                name: "IntegrationId",
                table: "LogisticsDepots",
                type: "uuid",
                nullable: true);

            // Same nullable pattern for the supplier link. The SupplierAccounts table must already
            // exist for the foreign key below to apply.
            migrationBuilder.AddColumn<Guid>(
                name: "SupplierAccountId",
                table: "LogisticsDepots",
                type: "uuid",
                nullable: true);

            // CountryCode (max 100) and AdapterName (max 50) are required. The JSON, status and
            // audit columns are optional, unbounded text.
            migrationBuilder.CreateTable(
                name: "LogisticsIntegrations",
                columns: table => new
                {
                    IntegrationId = table.Column<Guid>(type: "uuid", nullable: false),
                    CountryCode = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    AdapterName = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    CredentialsJson = table.Column<string>(type: "text", nullable: true),
                    ConfigJson = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: true),
                    CreatedBy = table.Column<string>(type: "text", nullable: true),
                    UpdatedBy = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // IntegrationId is the column the depot foreign key points at, so this table
                    // must exist before that key is added.
                    table.PrimaryKey("PK_LogisticsIntegrations", x => x.IntegrationId);
                });

            // Indexes the new foreign key columns so that finding depots by integration or
            // supplier account avoids a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_LogisticsDepots_IntegrationId",
                table: "LogisticsDepots",
                column: "IntegrationId");

            migrationBuilder.CreateIndex(
                name: "IX_LogisticsDepots_SupplierAccountId",
                table: "LogisticsDepots",
                column: "SupplierAccountId");

            // No onDelete argument is passed, so the default no-action rule applies: deleting an
            // integration still referenced by a depot fails.
            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsDepots_LogisticsIntegrations_IntegrationId",
                table: "LogisticsDepots",
                column: "IntegrationId",
                principalTable: "LogisticsIntegrations",
                principalColumn: "IntegrationId");

            migrationBuilder.AddForeignKey(
                name: "FK_LogisticsDepots_SupplierAccounts_SupplierAccountId",
                table: "LogisticsDepots",
                column: "SupplierAccountId",
                principalTable: "SupplierAccounts",
                principalColumn: "SupplierAccountId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Constraints go first, because LogisticsIntegrations cannot be dropped while a
            // foreign key still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsDepots_LogisticsIntegrations_IntegrationId",
                table: "LogisticsDepots");

            migrationBuilder.DropForeignKey(
                name: "FK_LogisticsDepots_SupplierAccounts_SupplierAccountId",
                table: "LogisticsDepots");

            migrationBuilder.DropTable(
                name: "LogisticsIntegrations");

            // Each index is removed before the column it covers is dropped.
            migrationBuilder.DropIndex(
                name: "IX_LogisticsDepots_IntegrationId",
                table: "LogisticsDepots");

            migrationBuilder.DropIndex(
                name: "IX_LogisticsDepots_SupplierAccountId",
                table: "LogisticsDepots");

            // Dropping these columns discards any stored criteria and links, so rolling back loses
            // that data.
            migrationBuilder.DropColumn(
                name: "CustomCriteriaJson",
                table: "LogisticsDepots");

            migrationBuilder.DropColumn(
                name: "IntegrationId",
                table: "LogisticsDepots");

            migrationBuilder.DropColumn(
                name: "SupplierAccountId",
                table: "LogisticsDepots");
        }
    }
}
