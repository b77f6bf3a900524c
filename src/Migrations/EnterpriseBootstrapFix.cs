/*
 * Adds eighteen columns to seven payroll-related tables in Up, and drops the same eighteen columns
 * in the same order in Down. Entity Framework Core runs Up when the migration is applied and Down
 * when it is reverted. The store types "uuid", "numeric", "integer" and "boolean" are PostgreSQL
 * types. Each non-nullable column is given a default, so existing rows are filled as the column is
 * added. The three uuid columns without a default start as NULL.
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
    [Migration("20260423172348_EnterpriseBootstrapFix")]
    public partial class EnterpriseBootstrapFix : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing loan gets NULL here. No foreign key or
            // index is created, so the database does not check that the value matches an account
            // row.
            migrationBuilder.AddColumn<Guid>(
                name: "GLAccountId",
                table: "StaffLoans",
                type: "uuid",
                nullable: true);

            // numeric(18,2) stores two decimal places, so PostgreSQL rounds input to that scale;
            // for example, 12.345 is stored as 12.35. The default of 0 fills existing payslips.
            migrationBuilder.AddColumn<decimal>(
                name: "AdditionalMedicalTaxCredit",
                table: "Payslips",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Existing payslips get 0 dependents, so every row reads as having no dependents until
            // it is updated.
            migrationBuilder.AddColumn<int>(
                name: "MedicalDependents",
                table: "Payslips",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<decimal>(
                name: "MedicalTaxCredit",
                table: "Payslips",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Plain numeric has no fixed scale, so 1.125 is kept exactly here. In the
            // EmployeeBenefits Quantity column, which is numeric(18,2), the same value would be
            // stored as 1.13.
            migrationBuilder.AddColumn<decimal>(
                name: "Quantity",
                table: "PayslipLines",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Rate",
                table: "PayslipLines",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // The false default marks every existing period as not posted, whatever journals may
            // already exist for it.
            migrationBuilder.AddColumn<bool>(
                name: "IsJournalPosted",
                table: "PayrollPeriods",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nothing in this schema links this column to IsJournalPosted, so the two values can
            // disagree unless the model keeps them in step.
            migrationBuilder.AddColumn<Guid>(
                name: "JournalId",
                table: "PayrollPeriods",
                type: "uuid",
                nullable: true);

            // Existing employees start with a count of 0.
            migrationBuilder.AddColumn<int>(
                name: "EtiMonthsClaimed",
                table: "PayrollEmployees",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Stored as an integer, so every existing employee gets 0, whichever payment method
            // the model maps to that value.
            migrationBuilder.AddColumn<int>(
                name: "PaymentMethod",
                table: "PayrollEmployees",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<Guid>(
                name: "SalaryExpenseAccountId",
                table: "PayrollEmployees",
                type: "uuid",
                nullable: true);

            // Existing employees get 0 standard hours until a real value is set. Any calculation
            // that divides by this column has to handle zero.
            migrationBuilder.AddColumn<decimal>(
                name: "StandardDailyHours",
                table: "PayrollEmployees",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // Two-decimal numeric with a default of 0, so existing deductions start with no
            // adjustment.
            migrationBuilder.AddColumn<decimal>(
                name: "AdjustmentAmount",
                table: "EmployeeDeductions",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<Guid>(
                name: "GLAccountId",
                table: "EmployeeDeductions",
                type: "uuid",
                nullable: true);

            // The false default flags no existing deduction as private medical aid.
            migrationBuilder.AddColumn<bool>(
                name: "IsPrivateMedicalAid",
                table: "EmployeeDeductions",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<Guid>(
                name: "GLAccountId",
                table: "EmployeeBenefits",
                type: "uuid",
                nullable: true);

            // Unlike PayslipLines, quantity and rate here are fixed at two decimal places.
            migrationBuilder.AddColumn<decimal>(
                name: "Quantity",
                table: "EmployeeBenefits",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Rate",
                table: "EmployeeBenefits",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drops mirror Up one for one. No column depends on another, so their order does
            // not matter. Dropping a column discards its data, and if Up runs again, the rows get
            // the defaults back, not the earlier values.
            migrationBuilder.DropColumn(
                name: "GLAccountId",
                table: "StaffLoans");

            migrationBuilder.DropColumn(
                name: "AdditionalMedicalTaxCredit",
                table: "Payslips");

            migrationBuilder.DropColumn(
                name: "MedicalDependents",
                table: "Payslips");

            migrationBuilder.DropColumn(
                name: "MedicalTaxCredit",
                table: "Payslips");

            migrationBuilder.DropColumn(
                name: "Quantity",
                table: "PayslipLines");

            migrationBuilder.DropColumn(
                name: "Rate",
                table: "PayslipLines");

            migrationBuilder.DropColumn(
                name: "IsJournalPosted",
                table: "PayrollPeriods");

            migrationBuilder.DropColumn(
                name: "JournalId",
                table: "PayrollPeriods");

            migrationBuilder.DropColumn(
                name: "EtiMonthsClaimed",
                table: "PayrollEmployees");

            migrationBuilder.DropColumn(
                name: "PaymentMethod",
                table: "PayrollEmployees");

            migrationBuilder.DropColumn(
                name: "SalaryExpenseAccountId",
                table: "PayrollEmployees");

            migrationBuilder.DropColumn(
                name: "StandardDailyHours",
                table: "PayrollEmployees");

            migrationBuilder.DropColumn(
                name: "AdjustmentAmount",
                table: "EmployeeDeductions");

            migrationBuilder.DropColumn(
                name: "GLAccountId",
                table: "EmployeeDeductions");

            migrationBuilder.DropColumn(
                name: "IsPrivateMedicalAid",
                table: "EmployeeDeductions");

            migrationBuilder.DropColumn(
                name: "GLAccountId",
                table: "EmployeeBenefits");

            migrationBuilder.DropColumn(
                name: "Quantity",
                table: "EmployeeBenefits");

            // This is the last of the eighteen drops. After it runs, the seven tables have the
            // shape they had before Up.
            migrationBuilder.DropColumn(
                name: "Rate",
                table: "EmployeeBenefits");
        }
    }
}
