/*
 * Entity Framework Core migration that drops the AdditionalMedicalTaxCredit column from the
 * Payslips table on upgrade and re-creates it on rollback.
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
    [Migration("20260623174518_RemoveAdditionalMedicalTaxCredit")]
    public partial class RemoveAdditionalMedicalTaxCredit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column deletes its stored values, so Down cannot bring them back.
            migrationBuilder.DropColumn(
                name: "AdditionalMedicalTaxCredit",
                table: "Payslips");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The non-null column needs a default so that existing rows can be filled, and each of
            // them gets 0 rather than its earlier amount.
            migrationBuilder.AddColumn<decimal>(
                name: "AdditionalMedicalTaxCredit",
                table: "Payslips",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);
        }
    }
}
