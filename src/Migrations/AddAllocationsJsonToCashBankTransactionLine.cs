/*
 * An Entity Framework Core migration that adds a nullable text column, AllocationsJson, to the
 * CashBankTransactionLines table, and removes it again when rolled back.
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
    [Migration("20260629213829_AddAllocationsJsonToCashBankTransactionLine")]
    public partial class AddAllocationsJsonToCashBankTransactionLine : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get NULL and no default value is needed.
            // PostgreSQL text has no length limit.
            migrationBuilder.AddColumn<string>(
                name: "AllocationsJson",
                table: "CashBankTransactionLines",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column together with any values stored in it.
            migrationBuilder.DropColumn(
                name: "AllocationsJson",
                table: "CashBankTransactionLines");
        }
    }
}
