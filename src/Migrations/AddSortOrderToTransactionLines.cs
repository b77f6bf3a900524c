/*
 * Registers an Entity Framework Core migration for CompanyDbContext whose upgrade and rollback
 * steps both leave the database schema unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable
namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260619123502_AddSortOrderToTransactionLines")]
    public partial class AddSortOrderToTransactionLines : Migration
    {
        /// <summary>
        /// Applying it alters no table, yet Entity Framework still records the migration as applied
        /// in its history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
        /// <summary>
        /// Reverting it likewise touches no table and only removes that history entry.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
