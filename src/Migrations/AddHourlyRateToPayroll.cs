/*
 * Extends the schema behind CompanyDbContext so supplier transactions can point at a journal entry
 * and payroll employees carry an hourly rate, and seeds twenty SARS IPR5 code mappings. Up adds
 * the two columns, inserts the mapping rows, then indexes the new supplier column and ties it to
 * JournalEntries.JournalId. Down undoes each step in reverse order: the foreign key and index go
 * first, then the seeded rows, then both columns. The Migration attribute's identifier sets where
 * this runs in the migration sequence, so it applies after every migration with an earlier
 * identifier.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    [DbContext(typeof(CompanyDbContext))]
    [Migration("20260420202345_AddHourlyRateToPayroll")]
    /// <inheritdoc />
    public partial class AddHourlyRateToPayroll : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing supplier transactions keep a null link, and only
            // rows holding a value are checked by the foreign key added below.
            migrationBuilder.AddColumn<Guid>(
                name: "PostedJournalId",
                table: "SupplierTransactions",
                type: "uuid",
                nullable: true);

            // Existing payroll rows need a value for a non-nullable column, so the database fills
            // every current row with 0. The numeric(18,2) type keeps 2 digits after the point out
            // of 18 in total, leaving 16 before it.
            migrationBuilder.AddColumn<decimal>(
                name: "HourlyRate",
                table: "PayrollEmployees",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Each row sets exactly one of the three flags. Codes 3606 to 3716 are income (10
            // rows), 3801 to 3825 are fringe benefits (5 rows), and 4003 to 4497 are deductions (5
            // rows).
            migrationBuilder.InsertData(
                table: "SarsIpr5CodeMaps",
                columns: new[] { "SarsCode", "Description", "IsDeduction", "IsFringeBenefit", "IsIncome" },
                values: new object[,]
                {
                    { "3606", "Commission", false, false, true },
                    { "3616", "Independent Contractors", false, false, true },
                    { "3702", "Reimbursive Travel (Taxable)", false, false, true },
                    { "3703", "Reimbursive Travel (Non-taxable)", false, false, true },
                    { "3704", "Subsistence Allowance (Local - Taxable)", false, false, true },
                    { "3705", "Subsistence Allowance (Local - Non-taxable)", false, false, true },
                    { "3713", "Other Allowances (Taxable)", false, false, true },
                    { "3714", "Other Allowances (Non-taxable)", false, false, true },
                    { "3715", "Subsistence Allowance (Foreign - Taxable)", false, false, true },
                    { "3716", "Subsistence Allowance (Foreign - Non-taxable)", false, false, true },
                    { "3801", "General Fringe Benefit", false, true, false },
                    { "3802", "Right of Use of Asset", false, true, false },
                    { "3813", "Medical Aid paid by Employer", false, true, false },
                    { "3817", "Pension Fund paid by Employer", false, true, false },
                    { "3825", "Debt Waiver", false, true, false },
                    { "4003", "Provident Fund Contribution", true, false, false },
                    { "4005", "Medical Aid Contribution", true, false, false },
                    { "4006", "Retirement Annuity", true, false, false },
                    { "4030", "Donations", true, false, false },
                    { "4497", "Total Deductions", true, false, false }
                });

            // The index covers lookups of transactions by journal and the reference checks the
            // database runs when a journal entry is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_SupplierTransactions_PostedJournalId",
                table: "SupplierTransactions",
                column: "PostedJournalId");

            // With NoAction, deleting a journal entry that a supplier transaction still references
            // fails with an error instead of nulling or cascading. Unlinking the transaction first
            // is what allows the delete.
            migrationBuilder.AddForeignKey(
                name: "FK_SupplierTransactions_JournalEntries_PostedJournalId",
                table: "SupplierTransactions",
                column: "PostedJournalId",
                principalTable: "JournalEntries",
                principalColumn: "JournalId",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint is dropped before its index and column, the reverse of the order in
            // which Up created them.
            migrationBuilder.DropForeignKey(
                name: "FK_SupplierTransactions_JournalEntries_PostedJournalId",
                table: "SupplierTransactions");

            migrationBuilder.DropIndex(
                name: "IX_SupplierTransactions_PostedJournalId",
                table: "SupplierTransactions");

            // Each DeleteData call removes the one row whose SarsCode matches. These twenty calls
            // mirror the twenty inserted rows, so mapping rows with other codes are left
            // untouched.
            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3606");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3616");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3702");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3703");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3704");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3705");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3713");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3714");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3715");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3716");

            // From here the fringe-benefit codes are removed, matching the second group in the
            // insert.
            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3801");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3802");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3813");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3817");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "3825");

            // From here the deduction codes are removed, the last group in the insert.
            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "4003");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "4005");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "4006");

            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "4030");

            // This is the last of the twenty seeded codes, so the mapping table returns to the
            // rows it held before Up.
            migrationBuilder.DeleteData(
                table: "SarsIpr5CodeMaps",
                keyColumn: "SarsCode",
                keyValue: "4497");

            // Dropping the column discards every stored journal link. Re-running Up brings the
            // column back as all nulls, not the earlier links.
            migrationBuilder.DropColumn(
                name: "PostedJournalId",
                table: "SupplierTransactions");

            // Rolling back loses every stored hourly rate. A later Up restores the column with 0
            // for each row.
            migrationBuilder.DropColumn(
                name: "HourlyRate",
                table: "PayrollEmployees");
        }
    }
}
