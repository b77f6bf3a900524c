/*
 * Schema migration for CompanyDbContext that extends supplier and customer accounts on a
 * PostgreSQL-typed schema. Up adds two required withholding-tax columns to SupplierAccounts, then
 * a territory column and an optional salesperson link to CustomerAccounts, indexed and constrained
 * to Employees. Down removes everything Up added, dropping the foreign key before the index and
 * columns it depends on.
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
    [Migration("20260518054925_AnalyticsEnhancements")]
    public partial class AnalyticsEnhancements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable on a table that may already hold rows, so defaultValue
            // false fills those rows.
            migrationBuilder.AddColumn<bool>(
                name: "SubjectToWithholdingTax",
                table: "SupplierAccounts",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // numeric(5,2) keeps two decimal places and three integer digits, so stored rates run
            // up to 999.99; existing rows receive 0.
            migrationBuilder.AddColumn<decimal>(
                name: "WithholdingTaxRate",
                table: "SupplierAccounts",
                type: "numeric(5,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "SalesTerritory",
                table: "CustomerAccounts",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            // Nullable, so existing customer accounts need no salesperson, and a null value is not
            // checked by the foreign key below.
            migrationBuilder.AddColumn<Guid>(
                name: "SalespersonId",
                table: "CustomerAccounts",
                type: "uuid",
                nullable: true);

            // Index on the referencing column, created before the foreign key to
            // Employees.EmployeeId that uses it.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerAccounts_SalespersonId",
                table: "CustomerAccounts",
                column: "SalespersonId");

            migrationBuilder.AddForeignKey(
                name: "FK_CustomerAccounts_Employees_SalespersonId",
                table: "CustomerAccounts",
                column: "SalespersonId",
                principalTable: "Employees",
                principalColumn: "EmployeeId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped first because it depends on the SalespersonId column
            // removed at the end.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomerAccounts_Employees_SalespersonId",
                table: "CustomerAccounts");

            migrationBuilder.DropIndex(
                name: "IX_CustomerAccounts_SalespersonId",
                table: "CustomerAccounts");

            migrationBuilder.DropColumn(
                name: "SubjectToWithholdingTax",
                table: "SupplierAccounts");

            migrationBuilder.DropColumn(
                name: "WithholdingTaxRate",
                table: "SupplierAccounts");

            migrationBuilder.DropColumn(
                name: "SalesTerritory",
                table: "CustomerAccounts");

            migrationBuilder.DropColumn(
                name: "SalespersonId",
                table: "CustomerAccounts");
        }
    }
}
