/*
 * Adds four columns to the PayrollPeriods table: two required boolean flags and two optional uuid
 * columns, all independent of each other. Up creates them and Down drops the same four, so rolling
 * back returns the table to its earlier shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260702050052_AddSplitPayrollPostingFields")]
    public partial class AddSplitPayrollPostingFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing row when the column is added, which lets a
            // non-nullable column be added to a table that already holds rows.
            migrationBuilder.AddColumn<bool>(
                name: "IsNetJournalPosted",
                table: "PayrollPeriods",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsTaxJournalPosted",
                table: "PayrollPeriods",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // These id columns are nullable, so existing rows start with null, and no foreign key
            // or index is declared for them here.
            migrationBuilder.AddColumn<Guid>(
                name: "NetJournalId",
                table: "PayrollPeriods",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "TaxJournalId",
                table: "PayrollPeriods",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any flags and ids stored since Up ran; because the four columns
            // are independent, the drop order does not matter.
            migrationBuilder.DropColumn(
                name: "IsNetJournalPosted",
                table: "PayrollPeriods");

            migrationBuilder.DropColumn(
                name: "IsTaxJournalPosted",
                table: "PayrollPeriods");

            migrationBuilder.DropColumn(
                name: "NetJournalId",
                table: "PayrollPeriods");

            migrationBuilder.DropColumn(
                name: "TaxJournalId",
                table: "PayrollPeriods");
        }
    }
}
