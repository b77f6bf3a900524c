/*
 * Adds a fringe-benefits opening balance column to payroll employees and adjusts the SARS IPR5
 * code map in the company database, with Down undoing each change. Up adds the column, rewrites
 * the description of code 3825 and inserts code 3828; Down deletes 3828, drops the column and
 * restores the 3825 description.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260622130655_AddOpeningBalanceFringeBenefits")]
    public partial class AddOpeningBalanceFringeBenefits : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing employee rows get 0 from the default, so the NOT NULL constraint holds
            // without a separate backfill; numeric(18,2) keeps two decimal places.
            migrationBuilder.AddColumn<decimal>(
                name: "OpeningBalanceFringeBenefits",
                table: "PayrollEmployees",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.UpdateData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3825",
                column: "Description",
                value: "Provident Fund paid by Employer");

            // The new code is flagged only as a fringe benefit, neither income nor deduction.
            migrationBuilder.InsertData(
                table: "SarsIpr5CodeMaps",
                columns: new[] { "SarsCode", "Description", "IsDeduction", "IsFringeBenefit", "IsIncome" },
                values: new object[] { "3828", "Retirement Annuity paid by Employer", false, true, false });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3828");

            migrationBuilder.DropColumn(
                name: "OpeningBalanceFringeBenefits",
                table: "PayrollEmployees");

            // Sets the 3825 description back to the text it had before Up ran.
            migrationBuilder.UpdateData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3825",
                column: "Description",
                value: "Debt Waiver");
        }
    }
}
