/*
 * Migration for CompanyDbContext that adds two nullable columns to FixedAssets in Up and drops the
 * same two in Down, so a rollback reverses its schema change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260702141439_AddAssetPaymentScheduleFields")]
    public partial class AddAssetPaymentScheduleFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing asset rows need no default value and are left null.
            migrationBuilder.AddColumn<int>(
                name: "DefaultPaymentDay",
                table: "FixedAssets",
                type: "integer",
                nullable: true);

            // The 100-character limit appears in both the store type and maxLength; nullable for
            // the same reason as DefaultPaymentDay.
            migrationBuilder.AddColumn<string>(
                name: "SkipPaymentMonths",
                table: "FixedAssets",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values stored in these columns, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "DefaultPaymentDay",
                table: "FixedAssets");

            migrationBuilder.DropColumn(
                name: "SkipPaymentMonths",
                table: "FixedAssets");
        }
    }
}
