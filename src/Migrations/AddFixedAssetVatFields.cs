/*
 * Adds VAT data to the FixedAssets table: a required VatAmount column and an optional VatRateId
 * link to VatRates. Up adds the columns before indexing and constraining VatRateId, and Down
 * undoes this in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    public partial class AddFixedAssetVatFields : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows are filled with 0 because the column is non-nullable, and
            // numeric(18,2) keeps two decimal places.
            migrationBuilder.AddColumn<decimal>(
                name: "VatAmount",
                table: "FixedAssets",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Nullable, so existing assets need no VAT rate.
            migrationBuilder.AddColumn<Guid>(
                name: "VatRateId",
                table: "FixedAssets",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_FixedAssets_VatRateId",
                table: "FixedAssets",
                column: "VatRateId");

            // With NoAction, deleting a VatRates row that assets still reference fails instead of
            // cascading.
            migrationBuilder.AddForeignKey(
                name: "FK_FixedAssets_VatRates_VatRateId",
                table: "FixedAssets",
                column: "VatRateId",
                principalTable: "VatRates",
                principalColumn: "VatRateId",
                onDelete: ReferentialAction.NoAction);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key and index depend on VatRateId, so they are dropped before the columns.
            migrationBuilder.DropForeignKey(
                name: "FK_FixedAssets_VatRates_VatRateId",
                table: "FixedAssets");

            migrationBuilder.DropIndex(
                name: "IX_FixedAssets_VatRateId",
                table: "FixedAssets");

            migrationBuilder.DropColumn(
                name: "VatAmount",
                table: "FixedAssets");

            migrationBuilder.DropColumn(
                name: "VatRateId",
                table: "FixedAssets");
        }
    }
}
