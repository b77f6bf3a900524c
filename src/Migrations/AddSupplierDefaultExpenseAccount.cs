/*
 * Adds an optional link from each supplier account to a chart-of-accounts entry as its default
 * expense account. Up adds the column, indexes it and then binds it with a foreign key to
 * ChartOfAccounts.AccountId; Down undoes these steps in reverse order.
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
    [Migration("20260613064536_AddSupplierDefaultExpenseAccount")]
    public partial class AddSupplierDefaultExpenseAccount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing supplier rows need no value; null means no default expense
            // account.
            migrationBuilder.AddColumn<Guid>(
                name: "DefaultExpenseAccountId",
                table: "SupplierAccounts",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_SupplierAccounts_DefaultExpenseAccountId",
                table: "SupplierAccounts",
                column: "DefaultExpenseAccountId");

            // No onDelete is given, so EF Core's NoAction default applies and the database rejects
            // deleting a ChartOfAccounts row still referenced here.
            migrationBuilder.AddForeignKey(
                name: "FK_SupplierAccounts_ChartOfAccounts_DefaultExpenseAccountId",
                table: "SupplierAccounts",
                column: "DefaultExpenseAccountId",
                principalTable: "ChartOfAccounts",
                principalColumn: "AccountId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because it depends on the column dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_SupplierAccounts_ChartOfAccounts_DefaultExpenseAccountId",
                table: "SupplierAccounts");

            migrationBuilder.DropIndex(
                name: "IX_SupplierAccounts_DefaultExpenseAccountId",
                table: "SupplierAccounts");

            // Any stored default expense account links are lost when the column is dropped.
            migrationBuilder.DropColumn(
                name: "DefaultExpenseAccountId",
                table: "SupplierAccounts");
        }
    }
}
