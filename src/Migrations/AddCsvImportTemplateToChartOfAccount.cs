/*
 * Links chart-of-accounts rows to an optional CSV import template. Up adds a nullable uuid column,
 * indexes it, and ties it by foreign key to CsvImportTemplates.TemplateId; Down undoes those steps
 * in reverse order.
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
    [Migration("20260721145809_AddCsvImportTemplateToChartOfAccount")]
    public partial class AddCsvImportTemplateToChartOfAccount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing accounts get a null reference and need no default value.
            migrationBuilder.AddColumn<Guid>(
                name: "CsvImportTemplateId",
                table: "ChartOfAccounts",
                type: "uuid",
                nullable: true);

            // Indexing the referencing column speeds up finding accounts by template, including
            // the check made when a template is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ChartOfAccounts_CsvImportTemplateId",
                table: "ChartOfAccounts",
                column: "CsvImportTemplateId");

            // With NoAction, the database refuses to delete a template that an account still
            // references, rather than cascading or clearing the reference.
            migrationBuilder.AddForeignKey(
                name: "FK_ChartOfAccounts_CsvImportTemplates_CsvImportTemplateId",
                table: "ChartOfAccounts",
                column: "CsvImportTemplateId",
                principalTable: "CsvImportTemplates",
                principalColumn: "TemplateId",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because it depends on the column removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_ChartOfAccounts_CsvImportTemplates_CsvImportTemplateId",
                table: "ChartOfAccounts");

            migrationBuilder.DropIndex(
                name: "IX_ChartOfAccounts_CsvImportTemplateId",
                table: "ChartOfAccounts");

            migrationBuilder.DropColumn(
                name: "CsvImportTemplateId",
                table: "ChartOfAccounts");
        }
    }
}
