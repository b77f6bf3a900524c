/*
 * Adds a required boolean flag column, IsPreviouslyImported, to the CashBankTransactions table
 * when applied, and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260625111653_AddIsPreviouslyImported")]
    public partial class AddIsPreviouslyImported : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills existing rows, which a non-nullable column added to a
            // populated table needs.
            migrationBuilder.AddColumn<bool>(
                name: "IsPreviouslyImported",
                table: "CashBankTransactions",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the stored flags, so reapplying Up resets every row to
            // false.
            migrationBuilder.DropColumn(
                name: "IsPreviouslyImported",
                table: "CashBankTransactions");
        }
    }
}
