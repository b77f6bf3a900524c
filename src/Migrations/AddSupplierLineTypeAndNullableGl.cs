/*
 * Migration for the csw_pv_cuerpo table, run through CompanyDbContext. Up makes id_cuenta
 * optional, adds a required cuerpo_tipo text column and recreates the foreign key to
 * csw_plan_cuentas with a restrict delete rule. Down undoes these steps in reverse and recreates
 * the key with a cascade delete rule. The key is dropped first in both directions because it comes
 * back with a different delete rule.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260602060937_AddSupplierLineTypeAndNullableGl")]
    public partial class AddSupplierLineTypeAndNullableGl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_csw_pv_cuerpo_csw_plan_cuentas",
                table: "csw_pv_cuerpo");

            // Allowing null lets a row exist without pointing at csw_plan_cuentas; any non-null
            // value is still checked by the key added below.
            migrationBuilder.AlterColumn<int>(
                name: "id_cuenta",
                table: "csw_pv_cuerpo",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // Because the column is non-nullable, existing rows receive the declared default when
            // it is added.
            migrationBuilder.AddColumn<string>(
                name: "cuerpo_tipo",
                table: "csw_pv_cuerpo",
                type: "character varying(16)",
                maxLength: 16,
                nullable: false,
                defaultValue: "");

            // Restrict blocks deleting a csw_plan_cuentas row while any csw_pv_cuerpo row still
            // references it.
            migrationBuilder.AddForeignKey(
                name: "FK_csw_pv_cuerpo_csw_plan_cuentas",
                table: "csw_pv_cuerpo",
                column: "id_cuenta",
                principalTable: "csw_plan_cuentas",
                principalColumn: "id_cuenta",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_csw_pv_cuerpo_csw_plan_cuentas",
                table: "csw_pv_cuerpo");

            migrationBuilder.DropColumn(
                name: "cuerpo_tipo",
                table: "csw_pv_cuerpo");

            // The column becomes required again, and inserts that omit id_cuenta get the column
            // default of 0.
            migrationBuilder.AlterColumn<int>(
                name: "id_cuenta",
                table: "csw_pv_cuerpo",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // Cascade makes deleting a csw_plan_cuentas row also delete the csw_pv_cuerpo rows
            // that reference it.
            migrationBuilder.AddForeignKey(
                name: "FK_csw_pv_cuerpo_csw_plan_cuentas",
                table: "csw_pv_cuerpo",
                column: "id_cuenta",
                principalTable: "csw_plan_cuentas",
                principalColumn: "id_cuenta",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
