/*
 * Reads uploaded VIP payroll employee exports, either XLSX packages or delimited text, and turns
 * each data row into a preview item that can be shown or written to the database. PreviewAsync
 * reads each file into string rows, finds the header row and builds a map from normalised header
 * names to column indexes. It then maps each row through GetField, the normalisers and
 * FindMatchingEmployee into a VipEmployeeExcelPreviewItem with a change summary. CommitAsync
 * re-runs PreviewAsync on the same streams and matches each item again against tracked
 * PayrollEmployees. It then creates or updates them with ApplyPreviewItemToEntity, links core
 * Employee rows through SyncCoreEmployee, and saves once at the end. Both public entry points
 * first run EnsureSchemaColumnsAsync, and the injected context is the only state the methods
 * share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Payroll
{
    /// <summary>
    /// Specialized VIP Payroll Systems Excel export detector and parser for VIP Payroll master company detail exports.
    /// Maps employee columns (e.g. Surname, Initials, Pay No, ID Number CO NO, Tax Number, Account details, Res/Postal addresses, etc.) onto payroll employee fields.
    /// </summary>
    public class VipEmployeeExcelImportService
    {
        /// <summary>
        /// Database context used for the schema statements, the employee lookups and the final
        /// save; the static helpers cannot reach it and get everything they need as arguments.
        /// </summary>
        private readonly CompanyDbContext _context;

        public VipEmployeeExcelImportService(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Self-healing extended VIP Master Schema column migration.
        /// Adds the extended VIP contact, address and banking columns to the PayrollEmployees table when missing.
        /// </summary>
        private async Task EnsureSchemaColumnsAsync()
        {
            // Each statement adds one column only when it is absent, using PostgreSQL's ADD COLUMN
            // IF NOT EXISTS, so repeating the list on a database that already has these columns
            // changes nothing. HoursPerPeriod is the only column declared NOT NULL with DEFAULT 0,
            // so rows that existed before it was added read as zero rather than null.
            var sqlCommands = new[]
            {
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"JobTitle\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"Department\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"CompanyCode\" character varying(20);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"Title\" character varying(20);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"Initials\" character varying(20);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"SecondName\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"KnownAs\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"MaritalStatus\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PassportCountry\" character varying(20);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"CellNumber\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"WorkPhoneNumber\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"HomePhoneNumber\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"SosContactName\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"SosCellNumber\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PostalUnitNo\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PostalComplexName\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PostalStreetNo\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PostalStreetName\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PostalSuburb\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PostalCity\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"PostalCode\" character varying(20);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"HoursPerPeriod\" decimal(18,2) NOT NULL DEFAULT 0;",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"Paypoint\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"JobTitleCode\" character varying(30);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"UifStatus\" character varying(50);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"BranchName\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"AccountHolderName\" character varying(100);",
                "ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"AccountRelationship\" character varying(50);"
            };

            // Statements run one at a time, each inside its own try, so a failure on one column
            // does not stop the remaining columns from being attempted.
            foreach (var sql in sqlCommands)
            {
                try
                {
                    await _context.Database.ExecuteSqlRawAsync(sql);
                }
                catch
                {
                    // Ignore errors if table doesn't exist yet or columns are already present
                }
            }
        }

        /// <summary>
        /// Process one or multiple VIP Payroll company 'Account List / Employee Master' export files and generate a detailed preview matching database fields.
        /// </summary>
        public async Task<VipEmployeeExcelPreviewResult> PreviewAsync(IReadOnlyList<(string FileName, Stream Stream)> files, string payFrequencyMode = "Auto", bool createMissingEmployees = true)
        {
            // Runs before the PayrollEmployees query below, so the columns it adds already exist
            // when that query executes.
            await EnsureSchemaColumnsAsync();

            var result = new VipEmployeeExcelPreviewResult();
            // Loaded once without change tracking and passed to every row mapping, so the preview
            // can match against stored rows without attaching them to the context.
            var existingPayrollEmployees = await _context.PayrollEmployees.AsNoTracking().ToListAsync();

            foreach (var file in files)
            {
                // An entry with a null stream is skipped silently: it adds no warning, no log and
                // does not count as processed.
                if (file.Stream == null) continue;

                try
                {
                    // XLSX rows come back padded to the widest row of the sheet, while CSV rows
                    // keep whatever field count each line produced, so later code must
                    // bounds-check column indexes.
                    var rows = ReadSpreadsheetRows(file.FileName, file.Stream, result.Warnings);
                    if (rows.Count == 0)
                    {
                        result.Warnings.Add($"File '{file.FileName}' contained no readable rows.");
                        continue;
                    }

                    // Find standard VIP header row index (e.g. Company, Emp, Employee, Surname, Initials, First Name, Pay No, etc.)
                    int headerRowIndex = FindHeaderRowIndex(rows);
                    if (headerRowIndex < 0)
                    {
                        result.Warnings.Add($"Could not locate a valid VIP header row in '{file.FileName}'.");
                        continue;
                    }

                    var headerRow = rows[headerRowIndex];
                    // Header texts become normalised keys, each mapping to every column index that
                    // carries it; GetField uses this one map for all rows of this file.
                    var headerMap = BuildHeaderMap(headerRow);

                    // Log detected columns
                    foreach (var col in headerRow.Where(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        // Column names from all files are merged into one list, compared after
                        // trimming and ignoring case, so a header repeated within or across files
                        // is listed once, with the spelling seen first.
                        if (!result.DetectedColumns.Contains(col.Trim(), StringComparer.OrdinalIgnoreCase))
                        {
                            result.DetectedColumns.Add(col.Trim());
                        }
                    }

                    int rowsParsedInFile = 0;
                    // Data starts on the row after the header; title or banner rows above it are
                    // never mapped.
                    for (int i = headerRowIndex + 1; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        // Rows that are entirely blank are skipped here; rows with content but
                        // neither a Pay No nor a surname are dropped later when
                        // MapRowToPreviewItem returns null.
                        if (row == null || row.All(string.IsNullOrWhiteSpace)) continue;

                        // A null frequency mode is treated as Auto, the same as this method's
                        // parameter default.
                        var previewItem = MapRowToPreviewItem(row, headerMap, file.FileName, payFrequencyMode ?? "Auto", existingPayrollEmployees, createMissingEmployees);
                        if (previewItem != null)
                        {
                            result.Employees.Add(previewItem);
                            rowsParsedInFile++;
                        }
                    }

                    // A file counts as processed only after all of its rows were mapped; files
                    // skipped for having no rows or no header, or stopped by the catch below, are
                    // not counted.
                    result.TotalFilesProcessed++;
                    result.Logs.Add($"Parsed '{file.FileName}': found {rowsParsedInFile} employee record(s) across {headerRow.Length} column(s).");

                }
                catch (Exception ex)
                {
                    // Any exception while reading or mapping a file becomes a warning and the loop
                    // continues with the next file; items already added from the failing file stay
                    // in the result.
                    result.Warnings.Add($"Error reading '{file.FileName}': {ex.Message}");
                }
            }

            // Totals cover all files together. Example: three items, two matched and one new with
            // Action Create, give 3 found, 2 to update and 1 to create; a new item whose Action is
            // Skip counts toward neither of the last two.
            result.TotalEmployeesFound = result.Employees.Count;
            result.ExistingEmployeesToUpdate = result.Employees.Count(e => e.ExistsInDatabase == true);
            result.NewEmployeesToCreate = result.Employees.Count(e => e.ExistsInDatabase == false && e.Action == "Create");
            // These counts test the normalised values, so an ID or account cell holding only
            // zeros, which normalises to empty, is not counted.
            result.EmployeesWithSaId = result.Employees.Count(e => !string.IsNullOrWhiteSpace(e.SA_ID));
            result.EmployeesWithPassport = result.Employees.Count(e => !string.IsNullOrWhiteSpace(e.PassportNumber));
            result.EmployeesWithBankDetails = result.Employees.Count(e => !string.IsNullOrWhiteSpace(e.AccountNumber));

            return result;
        }

        /// <summary>
        /// Commit parsed and reviewed VIP Excel payroll details, creating or updating PayrollEmployee and syncing core Employee records.
        /// </summary>
        public async Task<VipEmployeeExcelCommitResult> CommitAsync(IReadOnlyList<(string FileName, Stream Stream)> files, VipEmployeeExcelImportOptions options)
        {
            await EnsureSchemaColumnsAsync();

            // Re-parse and preview the files to generate structured employee items
            var preview = await PreviewAsync(files, options.PayFrequencyMode, options.CreateMissingEmployees);
            // Parsing warnings and logs are copied into the commit result, so the caller sees them
            // together with the commit log lines added below.
            var commitResult = new VipEmployeeExcelCommitResult
            {
                Warnings = new List<string>(preview.Warnings),
                Logs = new List<string>(preview.Logs)
            };

            // Filter by selected employees if the frontend passed a selection filter
            var selectedFilter = options.SelectedEmployeeCodes != null && options.SelectedEmployeeCodes.Count > 0
                ? new HashSet<string>(options.SelectedEmployeeCodes.Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase)
                : null;

            // Load all existing payroll employees and core employees once for speed and updating
            var existingPayrollEmployees = await _context.PayrollEmployees.ToListAsync();
            // Both lists are loaded with tracking, so edits made to these objects below are
            // written by the one SaveChangesAsync call at the end. The preview matched against its
            // own untracked snapshot, so each item is matched again here against these tracked
            // rows.
            var coreEmployees = await _context.Employees.ToListAsync();

            // Items are processed in file and row order; a later item with the same Pay No can
            // match an entity created earlier in this loop, because new entities are also added to
            // the in-memory list.
            foreach (var item in preview.Employees)
            {
                // Selection codes were trimmed and compared ignoring case; with no selection, or
                // an empty one, every item passes. Items filtered out count as skipped but get no
                // log line.
                if (selectedFilter != null && !selectedFilter.Contains(item.EmployeeCode))
                {
                    commitResult.EmployeesSkipped++;
                    continue;
                }

                // Resolved frequency for matching Pay No + frequency
                var resolvedFrequency = ParsePayFrequencyEnum(item.PayFrequency, PayFrequency.Monthly);

                // Find match by Pay No (EmployeeCode) and optionally frequency
                var payrollEmp = FindMatchingEmployee(existingPayrollEmployees, item.EmployeeCode, item.LastName, resolvedFrequency, options.PayFrequencyMode);
                bool isNew = false;

                // No match means either a new employee or, when creation is turned off, a skip
                // that is logged below.
                if (payrollEmp == null)
                {
                    if (!options.CreateMissingEmployees)
                    {
                        commitResult.EmployeesSkipped++;
                        commitResult.Logs.Add($"[SKIP] {item.EmployeeCode} ({item.LastName}, {item.FirstName}) - Pay No does not exist and 'Create Missing Employees' is disabled.");
                        continue;
                    }

                    // Create brand new PayrollEmployee and Core Employee record
                    payrollEmp = new PayrollEmployee
                    {
                        PayrollEmployeeId = Guid.NewGuid(),
                        EmployeeCode = item.EmployeeCode,
                        Frequency = resolvedFrequency
                    };

                    // Standard default values for newly created employees if missing in import:
                    payrollEmp.StandardMonthlyHours = item.HoursPerPeriod > 0
                        ? (resolvedFrequency == PayFrequency.Fortnightly ? Math.Round(item.HoursPerPeriod * 26m / 12m, 2) : (resolvedFrequency == PayFrequency.Weekly ? Math.Round(item.HoursPerPeriod * 52m / 12m, 2) : item.HoursPerPeriod))
                        : 173.33m; // Fallback to standard monthly hours if unknown
                    
                    // The preview leaves daily hours at 0 when the sheet has none, so this guard
                    // supplies the default of 8 for new employees.
                    payrollEmp.StandardDailyHours = item.StandardDailyHours > 0 ? item.StandardDailyHours : 8m;
                    // New employees start with PaysSDL set; ApplyPreviewItemToEntity does not
                    // touch this flag, so no sheet value can change it here.
                    payrollEmp.PaysSDL = true;
                    // Set again with the same item value by ApplyPreviewItemToEntity just below.
                    payrollEmp.IsActive = item.IsActive;

                    _context.PayrollEmployees.Add(payrollEmp);
                    // Adding the new entity to the in-memory list lets FindMatchingEmployee find
                    // it for a later row with the same Pay No, so a duplicate row in the same
                    // upload updates this entity instead of creating a second one.
                    existingPayrollEmployees.Add(payrollEmp);
                    isNew = true;
                }

                // Update all details from preview onto the entity, handling Spreadsheet zero inputs smartly
                ApplyPreviewItemToEntity(item, payrollEmp, isNew, options.PayFrequencyMode);

                // Sync to core Employee entity
                var coreEmp = SyncCoreEmployee(payrollEmp, coreEmployees);
                // SyncCoreEmployee returns null when neither the stored link nor a real SA ID
                // finds an Employee; core Employee rows are never created here, so the synced
                // count can be lower than the processed count.
                if (coreEmp != null)
                {
                    commitResult.CoreEmployeesSynced++;
                }

                if (isNew)
                {
                    commitResult.EmployeesCreated++;
                    // Replace collapses the double space left when SecondName is null, and Trim
                    // drops the leading space left by a null Title. The ID column shows SA_ID when
                    // present, otherwise the passport, otherwise N/A.
                    commitResult.Logs.Add($"[CREATED] {payrollEmp.EmployeeCode}: {payrollEmp.Title} {payrollEmp.FirstName} {payrollEmp.SecondName} {payrollEmp.LastName}".Replace("  ", " ").Trim() + 
                        $" | ID/Passport: {(!string.IsNullOrWhiteSpace(payrollEmp.SA_ID) ? payrollEmp.SA_ID : (payrollEmp.PassportNumber ?? "N/A"))}" +
                        $" | Bank: {payrollEmp.BankName ?? "N/A"} ({payrollEmp.AccountNumber ?? "N/A"})");
                }
                else
                {
                    commitResult.EmployeesUpdated++;
                    commitResult.Logs.Add($"[UPDATED] {payrollEmp.EmployeeCode}: {payrollEmp.Title} {payrollEmp.FirstName} {payrollEmp.SecondName} {payrollEmp.LastName}".Replace("  ", " ").Trim() + 
                        $" | ID/Passport: {(!string.IsNullOrWhiteSpace(payrollEmp.SA_ID) ? payrollEmp.SA_ID : (payrollEmp.PassportNumber ?? "N/A"))}" +
                        $" | Tax: {payrollEmp.TaxNumber} | Bank: {payrollEmp.BankName ?? "N/A"} ({payrollEmp.AccountNumber ?? "N/A"})");
                }

                // Counts every item that reached create or update; skipped items are counted only
                // in EmployeesSkipped.
                commitResult.TotalEmployeesProcessed++;
            }

            // Save everything in a single atomic transaction
            await _context.SaveChangesAsync();

            // The closing summary is added after the save, so it is logged only when
            // SaveChangesAsync did not throw.
            commitResult.Logs.Add($"Completed VIP Employee Excel Import: {commitResult.EmployeesUpdated} updated, {commitResult.EmployeesCreated} created, {commitResult.EmployeesSkipped} skipped.");

            return commitResult;
        }

        /// <summary>
        /// Copies a preview item onto a PayrollEmployee. Most text fields are written only when the
        /// item value is non-blank, so an empty cell keeps the stored value. EmployeeCode,
        /// TerminationDate and IsActive are written unconditionally, so a blank termination cell
        /// clears a stored termination date and makes the employee active again.
        /// </summary>
        private static void ApplyPreviewItemToEntity(VipEmployeeExcelPreviewItem item, PayrollEmployee entity, bool isNew, string payFrequencyMode)
        {
            entity.EmployeeCode = item.EmployeeCode;
            if (!string.IsNullOrWhiteSpace(item.CompanyCode)) entity.CompanyCode = item.CompanyCode;
            if (!string.IsNullOrWhiteSpace(item.Title)) entity.Title = item.Title;
            if (!string.IsNullOrWhiteSpace(item.Initials)) entity.Initials = item.Initials;
            if (!string.IsNullOrWhiteSpace(item.FirstName)) entity.FirstName = item.FirstName;
            if (!string.IsNullOrWhiteSpace(item.SecondName)) entity.SecondName = item.SecondName;
            if (!string.IsNullOrWhiteSpace(item.LastName)) entity.LastName = item.LastName;
            if (!string.IsNullOrWhiteSpace(item.KnownAs)) entity.KnownAs = item.KnownAs;
            if (!string.IsNullOrWhiteSpace(item.MaritalStatus)) entity.MaritalStatus = item.MaritalStatus;

            // Robust SA_ID / PassportNumber overwrite logic:
            // If SA_ID (ID Number CO NO) is present, we import it.
            // If SA_ID is missing but PassportNumber is present, we clear a synthetic SA_ID so the entity relies on the Passport!
            if (!string.IsNullOrWhiteSpace(item.SA_ID))
            {
                entity.SA_ID = item.SA_ID;
            }
            else if (!string.IsNullOrWhiteSpace(item.PassportNumber) && IsSyntheticSaId(entity.SA_ID))
            {
                // A stored SA_ID counts as synthetic when it is blank or ends in the fixed suffix
                // that IsSyntheticSaId checks; a real stored ID is kept when the sheet supplies
                // only a passport.
                entity.SA_ID = string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(item.PassportNumber)) entity.PassportNumber = item.PassportNumber;
            if (!string.IsNullOrWhiteSpace(item.PassportCountry)) entity.PassportCountry = item.PassportCountry;

            if (!string.IsNullOrWhiteSpace(item.TaxNumber)) entity.TaxNumber = item.TaxNumber;
            if (!string.IsNullOrWhiteSpace(item.TaxStatus)) entity.TaxStatus = item.TaxStatus;
            // Zero or negative percentages are ignored, so a stored directive percentage cannot be
            // set to zero from the sheet.
            if (item.DirectivePercentage.HasValue && item.DirectivePercentage.Value > 0) entity.DirectivePercentage = item.DirectivePercentage.Value;

            if (item.BirthDate.HasValue) entity.BirthDate = item.BirthDate.Value;
            // The preview always fills EmploymentDate, falling back to the matched row's date and
            // then to today, so this assignment runs for every item; a new employee without a date
            // column gets today.
            if (item.EmploymentDate.HasValue)
            {
                entity.EmploymentDate = item.EmploymentDate.Value;
            }

            entity.TerminationDate = item.TerminationDate;
            entity.IsActive = item.IsActive;

            // Unknown is what NormalizeGender returns when neither the cell nor a 13-digit ID
            // gives a gender, and it never overwrites a stored gender.
            if (!string.IsNullOrWhiteSpace(item.Gender) && item.Gender != "Unknown") entity.Gender = item.Gender;
            if (!string.IsNullOrWhiteSpace(item.JobTitle)) entity.JobTitle = item.JobTitle;
            if (!string.IsNullOrWhiteSpace(item.JobTitleCode)) entity.JobTitleCode = item.JobTitleCode;
            if (!string.IsNullOrWhiteSpace(item.Department)) entity.Department = item.Department;
            if (!string.IsNullOrWhiteSpace(item.Paypoint)) entity.Paypoint = item.Paypoint;

            // Override hours ONLY if spreadsheet provides valid positive working pay period hours:
            if (item.HoursPerPeriod > 0) entity.HoursPerPeriod = item.HoursPerPeriod;
            if (item.StandardDailyHours > 0) entity.StandardDailyHours = item.StandardDailyHours;

            // Overwrite frequency on creation or if matching strictly by frequency
            if (isNew || (!string.IsNullOrWhiteSpace(payFrequencyMode) && !payFrequencyMode.Equals("Auto", StringComparison.OrdinalIgnoreCase)))
            {
                // item.PayFrequency holds an enum name produced by the preview, so the parse
                // normally succeeds; if it fails, the current frequency is kept. In Auto mode an
                // existing employee's frequency is left alone, and the preview already copied that
                // stored value in that mode.
                entity.Frequency = ParsePayFrequencyEnum(item.PayFrequency, entity.Frequency);
            }

            // Leave Entitlements
            if (item.AnnualLeaveEntitlement > 0 || isNew)
            {
                // For a matched employee the preview sends 0 when the sheet has no entitlement
                // column, so the stored value is kept; a new employee always takes the item value,
                // which the preview keeps at 1 or more.
                entity.AnnualLeaveEntitlement = item.AnnualLeaveEntitlement;
            }

            // Standard Deductions: UIF & Medical Aid
            if (!string.IsNullOrWhiteSpace(item.UifStatus))
            {
                entity.UifStatus = item.UifStatus;
                // PaysUIF changes only together with a non-blank UIF status; without that column
                // the stored flag stays, even though the preview computes PaysUIF as true for a
                // blank cell.
                entity.PaysUIF = item.PaysUIF;
            }
            if (item.MedicalAidDependents > 0)
            {
                // A sheet value of 0 leaves the stored dependent count; only a positive count
                // replaces it.
                entity.PrivateMedicalAidDependents = item.MedicalAidDependents;
            }
            if (!string.IsNullOrWhiteSpace(item.MedicalAidMembershipNo))
            {
                entity.PrivateMedicalAidMembershipNo = item.MedicalAidMembershipNo;
                // A membership number switches private medical aid on; nothing in this method
                // switches it off.
                entity.PrivateMedicalAid = true;
            }

            // Banking Details
            if (Enum.TryParse<PaymentMethod>(item.PaymentMethod, true, out var pm))
            {
                // The preview sends EFT, Cash, Cheque or an empty string. The empty string fails
                // to parse and leaves the stored method, and so does a name that is not a
                // PaymentMethod member.
                entity.PaymentMethod = pm;
            }
            if (!string.IsNullOrWhiteSpace(item.BankName)) entity.BankName = item.BankName;
            if (!string.IsNullOrWhiteSpace(item.BranchName)) entity.BranchName = item.BranchName;
            if (!string.IsNullOrWhiteSpace(item.BranchCode)) entity.BranchCode = item.BranchCode;
            if (!string.IsNullOrWhiteSpace(item.AccountNumber)) entity.AccountNumber = item.AccountNumber;
            if (!string.IsNullOrWhiteSpace(item.AccountType)) entity.AccountType = item.AccountType;
            if (!string.IsNullOrWhiteSpace(item.AccountHolderName)) entity.AccountHolderName = item.AccountHolderName;
            if (!string.IsNullOrWhiteSpace(item.AccountRelationship)) entity.AccountRelationship = item.AccountRelationship;

            // Contact Numbers & Email
            if (!string.IsNullOrWhiteSpace(item.CellNumber)) entity.CellNumber = item.CellNumber;
            if (!string.IsNullOrWhiteSpace(item.WorkPhoneNumber)) entity.WorkPhoneNumber = item.WorkPhoneNumber;
            if (!string.IsNullOrWhiteSpace(item.HomePhoneNumber)) entity.HomePhoneNumber = item.HomePhoneNumber;
            if (!string.IsNullOrWhiteSpace(item.EmailAddress)) entity.EmailAddress = item.EmailAddress;
            if (!string.IsNullOrWhiteSpace(item.SosContactName)) entity.SosContactName = item.SosContactName;
            if (!string.IsNullOrWhiteSpace(item.SosCellNumber)) entity.SosCellNumber = item.SosCellNumber;

            // Residential Address mapped 1:1 to VIP standard Res* columns
            if (!string.IsNullOrWhiteSpace(item.ResUnitNo)) entity.ResUnitNo = item.ResUnitNo;
            if (!string.IsNullOrWhiteSpace(item.ResComplexName)) entity.ResComplexName = item.ResComplexName;
            if (!string.IsNullOrWhiteSpace(item.ResStreetNo)) entity.ResStreetNo = item.ResStreetNo;
            if (!string.IsNullOrWhiteSpace(item.ResStreetName)) entity.ResStreetName = item.ResStreetName;
            if (!string.IsNullOrWhiteSpace(item.ResSuburb)) entity.ResSuburb = item.ResSuburb;
            if (!string.IsNullOrWhiteSpace(item.ResCity)) entity.ResCity = item.ResCity;
            if (!string.IsNullOrWhiteSpace(item.ResPostalCode)) entity.ResPostalCode = item.ResPostalCode;

            // Postal Address mapped 1:1 to VIP standard Pst* columns
            if (!string.IsNullOrWhiteSpace(item.PostalUnitNo)) entity.PostalUnitNo = item.PostalUnitNo;
            if (!string.IsNullOrWhiteSpace(item.PostalComplexName)) entity.PostalComplexName = item.PostalComplexName;
            if (!string.IsNullOrWhiteSpace(item.PostalStreetNo)) entity.PostalStreetNo = item.PostalStreetNo;
            if (!string.IsNullOrWhiteSpace(item.PostalStreetName)) entity.PostalStreetName = item.PostalStreetName;
            if (!string.IsNullOrWhiteSpace(item.PostalSuburb)) entity.PostalSuburb = item.PostalSuburb;
            if (!string.IsNullOrWhiteSpace(item.PostalCity)) entity.PostalCity = item.PostalCity;
            if (!string.IsNullOrWhiteSpace(item.PostalCode)) entity.PostalCode = item.PostalCode;
        }

        /// <summary>
        /// Finds the core Employee for a payroll record, first through the stored EmployeeId link
        /// and then by an SA ID compared ignoring case. It copies names, identifiers, job title,
        /// bank fields and employment date onto that Employee and stores the link on the payroll
        /// record. IDs that IsSyntheticSaId flags are never used for the lookup.
        /// </summary>
        private Employee? SyncCoreEmployee(PayrollEmployee payrollEmp, List<Employee> coreEmployees)
        {
            Employee? coreEmp = null;
            if (payrollEmp.EmployeeId.HasValue)
            {
                coreEmp = coreEmployees.FirstOrDefault(e => e.EmployeeId == payrollEmp.EmployeeId.Value);
            }

            if (coreEmp == null && !string.IsNullOrWhiteSpace(payrollEmp.SA_ID) && !IsSyntheticSaId(payrollEmp.SA_ID))
            {
                coreEmp = coreEmployees.FirstOrDefault(e => string.Equals(e.IdNumber, payrollEmp.SA_ID, StringComparison.OrdinalIgnoreCase));
            }

            if (coreEmp != null)
            {
                // First name, last name and employment date are copied unconditionally; the
                // remaining fields are copied only when the payroll value is non-blank.
                coreEmp.FirstName = payrollEmp.FirstName;
                coreEmp.LastName = payrollEmp.LastName;
                if (!string.IsNullOrWhiteSpace(payrollEmp.SA_ID)) coreEmp.IdNumber = payrollEmp.SA_ID;
                if (!string.IsNullOrWhiteSpace(payrollEmp.TaxNumber)) coreEmp.TaxNumber = payrollEmp.TaxNumber;
                if (!string.IsNullOrWhiteSpace(payrollEmp.JobTitle)) coreEmp.JobTitle = payrollEmp.JobTitle;
                if (!string.IsNullOrWhiteSpace(payrollEmp.BankName)) coreEmp.BankName = payrollEmp.BankName;
                if (!string.IsNullOrWhiteSpace(payrollEmp.AccountNumber)) coreEmp.AccountNumber = payrollEmp.AccountNumber;
                if (!string.IsNullOrWhiteSpace(payrollEmp.BranchCode)) coreEmp.BranchCode = payrollEmp.BranchCode;
                coreEmp.EmploymentDate = payrollEmp.EmploymentDate;

                // Once the link is stored, a later import finds this Employee through EmployeeId
                // even if the SA ID changes.
                payrollEmp.EmployeeId = coreEmp.EmployeeId;
            }

            return coreEmp;
        }

        /// <summary>
        /// Matches by Pay No, trimmed and ignoring case, and then chooses among the hits. Example:
        /// stored Pay No 100 for Smith (Monthly) and Jones (Weekly); a row 100/Brown/Weekly has no
        /// surname hit and two code hits, so the Weekly Jones record is returned. A blank Pay No
        /// never matches, because stored rows with blank codes are excluded and no non-blank code
        /// equals an empty one.
        /// </summary>
        private static PayrollEmployee? FindMatchingEmployee(List<PayrollEmployee> existingEmployees, string employeeCode, string lastName, PayFrequency resolvedFrequency, string payFrequencyMode)
        {
            // Match on Pay No first, then narrow by LastName if available (preventing collisions where multiple employees share the same Pay No)
            var byCode = existingEmployees.Where(e => !string.IsNullOrWhiteSpace(e.EmployeeCode) && string.Equals(e.EmployeeCode.Trim(), employeeCode.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // No stored employee has this Pay No, so the caller treats the row as new.
            if (byCode.Count == 0) return null;

            // If LastName is provided in spreadsheet, verify LastName matches in database
            if (!string.IsNullOrWhiteSpace(lastName))
            {
                // A surname match wins even when several rows share the Pay No; a stored null
                // surname is compared as empty.
                var lastNameMatch = byCode.FirstOrDefault(e => string.Equals((e.LastName ?? "").Trim(), lastName.Trim(), StringComparison.OrdinalIgnoreCase));
                if (lastNameMatch != null) return lastNameMatch;
            }

            // Stable fallback: if Pay No matched but LastName didn't, or LastName is empty:
            // 1. If there is exactly 1 Pay No match, return it (preventing duplicates where only name changed)
            if (byCode.Count == 1)
            {
                var match = byCode[0];
                
                bool hasDbLastName = !string.IsNullOrWhiteSpace(match.LastName);
                bool hasSpreadLastName = !string.IsNullOrWhiteSpace(lastName);
                
                // If both have LastNames and they differ completely (e.g. "Smith" vs "Johnson" with same Pay No),
                // and the frequencies differ, they are distinct processed employees. Do not overwrite.
                if (hasDbLastName && hasSpreadLastName && !string.Equals(match.LastName.Trim(), lastName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Example: the only stored row is 100/Smith/Monthly. Row 100/Jones/Weekly
                    // returns null and becomes a new employee, while row 100/Jones/Monthly returns
                    // Smith's record, which the update then renames to Jones.
                    if (match.Frequency != resolvedFrequency)
                    {
                        return null; // Different person with same Pay No, different frequency
                    }
                }

                return match;
            }
            
            // 2. If multiple Pay No matches, prefer one matching resolved frequency
            var freqMatch = byCode.FirstOrDefault(e => e.Frequency == resolvedFrequency);
            // With two or more code matches and no surname hit, the first row in list order with
            // the resolved frequency is chosen.
            if (freqMatch != null) return freqMatch;

            // 3. Ultimate fallback: return the first Pay No match
            return byCode[0];
        }

        /// <summary>
        /// Builds one preview item from a row: each field is looked up under a list of header
        /// spellings, cleaned by the normalisers, and combined with the stored match to choose
        /// defaults, the action and the change summary. Several fields get fixed defaults only when
        /// there is no match, and for a matched employee they stay blank so that
        /// ApplyPreviewItemToEntity keeps the stored values.
        /// </summary>
        private static VipEmployeeExcelPreviewItem? MapRowToPreviewItem(string[] row, Dictionary<string, List<int>> headerMap, string fileName, string payFrequencyMode, List<PayrollEmployee> existingEmployees, bool createMissingEmployees)
        {
            // Extract core match identifiers (Pay No, surname, first name):
            string empCodeField = GetField(row, headerMap, "employee", "employee code", "employeecode", "pay no", "payno", "emp no", "emp code");
            string lastNameField = GetField(row, headerMap, "surname", "last name", "lastname");
            // The exact pass tries 'name' and 'names' before any prefix match, and in the prefix
            // pass 'name' can also hit any header key that starts with it.
            string firstNameField = GetField(row, headerMap, "first name", "firstname", "name", "names");
            // Initials are read on their own because they replace the first name when the
            // first-name cell is blank.
            string initialsField = GetField(row, headerMap, "initials", "initial");

            // If both Pay No and surname are empty, skip this row entirely (e.g. it's a trailing footer total row)
            if (string.IsNullOrWhiteSpace(empCodeField) && string.IsNullOrWhiteSpace(lastNameField))
            {
                return null;
            }

            // Section A: Identity & Master
            string companyCode = GetField(row, headerMap, "company", "company code", "comp");
            string title = GetField(row, headerMap, "title");
            string secondName = GetField(row, headerMap, "second name", "secondname", "middle name", "middlename");
            string knownAs = GetField(row, headerMap, "known as", "knownas", "preferred name", "nickname");
            string saId = GetField(row, headerMap, "id number co no", "id number", "id no", "sa id", "identity number");
            // The ID is normalised once and reused for the birth date and the gender, so both see
            // the padded 13-digit form.
            string normSaId = NormalizeSaId(saId);
            string passport = GetField(row, headerMap, "passport no", "passport number");
            // 'passport' is looked up by exact key only, because a prefix lookup would also hit
            // headers such as 'passport country'.
            if (string.IsNullOrWhiteSpace(passport)) passport = GetExactField(row, headerMap, "passport");
            if (string.IsNullOrWhiteSpace(passport))
            {
                // Used only when neither the numbered passport headers nor a plain Passport column
                // gave a value.
                passport = GetField(row, headerMap, "namibia passport", "foreign passport");
            }
            string passportCountry = GetField(row, headerMap, "passport country", "country code", "nationality");
            
            string tax = GetField(row, headerMap, "tax number", "tax no", "income tax ref", "tax ref");
            // A 9-digit tax number gains one leading zero, so 123456789 becomes 0123456789; an
            // all-zero cell becomes empty.
            string normTax = NormalizeTaxNumber(tax);
            string taxStatus = GetField(row, headerMap, "tax status", "taxstatus");
            string normTaxStatus = NormalizeTaxStatus(taxStatus);
            decimal? directivePercent = ParseDecimal(GetField(row, headerMap, "directive", "directive %", "tax directive"));

            string birthDateRaw = GetField(row, headerMap, "date of birth", "birth date", "birthdate", "dob");
            // ParseVipDate also accepts the numeric day serials that XLSX date cells hold as raw
            // text.
            DateTime? birthDate = ParseVipDate(birthDateRaw);
            // Auto extract from SA ID if raw date of birth is empty
            if (!birthDate.HasValue && normSaId.Length == 13)
            {
                // Runs only when the normalised ID has exactly 13 characters, and yields a date
                // only when the first six digits form a valid month and day.
                birthDate = TryExtractBirthDateFromSaId(normSaId);
            }

            string hireDateRaw = GetField(row, headerMap, "date engaged", "employment date", "hire date", "start date", "date joined");
            DateTime? employmentDate = ParseVipDate(hireDateRaw);

            string terminationRaw = GetField(row, headerMap, "date terminated", "termination date", "end date");
            // A termination cell that cannot be parsed becomes null, and the employee is then
            // marked active.
            DateTime? terminationDate = ParseVipDate(terminationRaw);

            string genderField = GetField(row, headerMap, "gender", "sex");
            // A leading M or F in the cell decides the gender; otherwise NormalizeGender reads it
            // from the normalised ID.
            string gender = NormalizeGender(genderField, normSaId);

            string maritalRaw = GetField(row, headerMap, "marital status", "marital");
            // A cell of 0 becomes empty, and a coded value loses its prefix.
            string maritalStatus = StripVipCodePrefix(maritalRaw);

            // Section B: Employment & Pay Structure
            string jobTitle = GetField(row, headerMap, "job title", "jobtitle", "occupation", "position");
            // When the sheet has no plain job title column, the job title lookup above can
            // prefix-match this 'job title code' column as well.
            string jobTitleCode = GetField(row, headerMap, "job title code", "job code");
            string department = GetField(row, headerMap, "department", "dept");
            string paypoint = GetField(row, headerMap, "paypoint", "pay point", "cost centre", "cost center");

            // In Auto mode these hours also drive frequency detection below: for example 40 gives
            // Weekly, 80 Fortnightly and 173.33 Monthly.
            decimal hoursPerPeriod = ParseDecimal(GetField(row, headerMap, "hrs per period", "hours per period", "period hours")) ?? 0m;
            // A missing daily-hours cell gives 0, which keeps stored hours; new employees get 8 on
            // commit. A present but unparsable one also gives 0, because ParseDecimal returns null.
            decimal standardDailyHours = ParseDecimal(GetField(row, headerMap, "hours per day", "hrs per day", "daily hours")) ?? 0m;
            
            // A missing entitlement defaults to 15 for a new employee and to 0 for a matched one,
            // which keeps the stored value. An explicit zero or a value that rounds below
            // 1 also becomes 15 further down.
            decimal? annualLeaveParsed = ParseDecimal(GetField(row, headerMap, "annual leave", "leave entitlement", "annual leave days"));
            decimal annualLeaveEntitlement = annualLeaveParsed ?? 15m;
            // Midpoint rounding goes away from zero, so 14.5 becomes 15 and 20.4 becomes 20.
            int normAnnualLeave = (int)Math.Round(annualLeaveEntitlement, MidpointRounding.AwayFromZero);

            string payMethodRaw = GetField(row, headerMap, "pay method", "payment method");
            // Any non-blank method that mentions neither cash nor cheque becomes EFT.
            string paymentMethod = NormalizePaymentMethod(payMethodRaw);

            // Section C: Banking
            string accType = GetField(row, headerMap, "bank acc type", "account type", "acc type");
            string accountType = StripVipCodePrefix(accType);
            
            string branchCode = GetField(row, headerMap, "branch code", "branch no", "clearing code");
            // Numeric branch codes of 4 or 5 digits are left-padded to 6, so 1234 becomes 001234.
            string normBranchCode = NormalizeBranchCode(branchCode);
            
            string accNo = GetField(row, headerMap, "bank acc no", "account number", "account no", "acc no");
            // Only spaces and hyphens are removed; an all-zero account becomes empty and so is not
            // counted as bank details.
            string normAccNo = NormalizeAccountNumber(accNo);
            
            string bankNameRaw = GetField(row, headerMap, "bank name");
            // 'bank' is matched exactly, because as a prefix it would also pick up the Bank Acc No
            // and Bank Acc Type columns, whose keys begin with 'bank'.
            if (string.IsNullOrWhiteSpace(bankNameRaw)) bankNameRaw = GetExactField(row, headerMap, "bank");
            // Known bank names are reduced to one spelling by substring checks; any other name is
            // kept as typed.
            string bankName = NormalizeBankName(bankNameRaw, normBranchCode);
            
            string branchName = GetField(row, headerMap, "branch name");
            // The same exact-only rule applies here: 'branch' as a prefix would also match the
            // Branch Code column.
            if (string.IsNullOrWhiteSpace(branchName)) branchName = GetExactField(row, headerMap, "branch");
            string accountHolderName = GetField(row, headerMap, "acc holder", "account holder", "account holder name");
            // 'relationship' can also prefix-match any header key that begins with that word.
            string accountRelationship = StripVipCodePrefix(GetField(row, headerMap, "acc relationship", "account relationship", "relationship"));

            // Section D: Contacts
            string homePhone = NormalizePhone(GetField(row, headerMap, "home number", "home phone", "home tel"));
            string workPhone = NormalizePhone(GetField(row, headerMap, "business number", "work number", "work phone", "office number"));
            // 'cell' has four characters, so it takes part in the prefix pass and can match any
            // header starting with 'cell'.
            string cellPhone = NormalizePhone(GetField(row, headerMap, "cell number", "cell phone", "mobile", "mobile number", "cell"));
            // 'e mail' is the key that a header written as E-Mail normalises to.
            string email = GetField(row, headerMap, "e mail", "email", "email address");
            string sosName = GetField(row, headerMap, "sos name", "emergency contact", "next of kin");
            string sosCell = NormalizePhone(GetField(row, headerMap, "sos cell", "sos phone", "emergency phone", "emergency cell"));

            // Section E: Benefits
            string uifRaw = GetField(row, headerMap, "uif status", "uif");
            string uifStatus = StripVipCodePrefix(uifRaw);
            // A blank UIF status counts as paying. A value starting with 'N.' or containing
            // 'Exempt' counts as not paying; both checks run on the raw text before its prefix is
            // stripped.
            bool paysUif = string.IsNullOrWhiteSpace(uifRaw) || (!uifRaw.StartsWith("N.", StringComparison.OrdinalIgnoreCase) && !uifRaw.Contains("Exempt", StringComparison.OrdinalIgnoreCase));

            // 'med aid dep s' is the key that a header with an apostrophe, such as Med Aid Dep's,
            // normalises to.
            decimal medDepsVal = ParseDecimal(GetField(row, headerMap, "med aid dep s", "med aid deps", "medical aid dependents")) ?? 0m;
            // Math.Round defaults to banker's rounding, so 2.5 dependents become 2 and 3.5 become
            // 4.
            int medDeps = (int)Math.Round(medDepsVal);
            string medRefRaw = GetField(row, headerMap, "med aid ref", "medical aid ref", "medical aid no");
            // A reference of exactly '0' is treated as no membership number.
            string? medRef = medRefRaw == "0" ? null : medRefRaw;

            // Section F: Addresses
            string resUnitNo = GetField(row, headerMap, "res unit", "residential unit");
            string resComplexName = GetField(row, headerMap, "res complex", "residential complex");
            string resStreetNo = GetField(row, headerMap, "res street no", "res st no", "residential street no");
            string resStreetName = GetField(row, headerMap, "res street name", "res st name", "residential street name");
            string resSuburb = GetField(row, headerMap, "res suburb", "residential suburb");
            string resCity = GetField(row, headerMap, "res city", "residential city", "res town");
            // Three-digit numeric postal codes are padded to four, so 123 becomes 0123.
            string resCode = NormalizePostalCode(GetField(row, headerMap, "res post code", "res postal code", "residential postal code", "res p code"));

            string postalUnitNo = GetField(row, headerMap, "pst unit po number", "pst unit", "postal unit", "po box");
            string postalComplexName = GetField(row, headerMap, "pst complex agency", "pst complex", "postal complex");
            string postalStreetNo = GetField(row, headerMap, "pst st number", "pst street no", "postal street no");
            string postalStreetName = GetField(row, headerMap, "pst st name spc serv", "pst street name", "postal street name");
            string postalSuburb = GetField(row, headerMap, "pst suburb post off", "pst suburb", "postal suburb");
            string postalCity = GetField(row, headerMap, "pst city", "postal city");
            string postalCode = NormalizePostalCode(GetField(row, headerMap, "pst p code", "pst post code", "postal code"));

            // Resolve frequency mode
            var effectivePeriod = ResolvePayFrequency(payFrequencyMode, hoursPerPeriod, fileName);

            // Find existing matching employee to display correct Action status & whether it matches
            var match = FindMatchingEmployee(existingEmployees, empCodeField, lastNameField, effectivePeriod, payFrequencyMode);
            // In Auto mode a matched employee keeps its stored frequency; the guess from hours or
            // file name is used only for the lookup and for new rows.
            if (match != null && string.Equals(payFrequencyMode, "Auto", StringComparison.OrdinalIgnoreCase))
            {
                effectivePeriod = match.Frequency; // Inherit DB frequency inside Auto mode
            }

            // Determine First Name fallback:
            string resolvedFirstName = !string.IsNullOrWhiteSpace(firstNameField) 
                ? firstNameField 
                : (!string.IsNullOrWhiteSpace(initialsField) ? initialsField : (match?.FirstName ?? "Employee"));

            // The employee is marked active when no termination date was parsed.
            bool resolvedIsActive = !terminationDate.HasValue || terminationDate.Value.Year < 1900;

            // Only non-blank residential parts are joined, so the summary has no empty segments
            // and is empty when the row has no residential address.
            var residentialParts = new[] { resUnitNo, resComplexName, resStreetNo, resStreetName, resSuburb, resCity, resCode }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            // For rows with no match, tax status defaults to Standard and payment method to EFT.
            // For matched rows empty values pass through, and ApplyPreviewItemToEntity then keeps
            // the stored ones. Daily hours below or equal to zero are sent as 0, which the commit
            // treats as absent.
            var previewItem = new VipEmployeeExcelPreviewItem
            {
                SourceFileName = fileName,
                CompanyCode = companyCode,
                EmployeeCode = empCodeField,
                
                Title = string.IsNullOrWhiteSpace(title) ? null : title,
                Initials = string.IsNullOrWhiteSpace(initialsField) ? null : initialsField,
                FirstName = resolvedFirstName,
                SecondName = string.IsNullOrWhiteSpace(secondName) ? null : secondName,
                LastName = lastNameField,
                KnownAs = string.IsNullOrWhiteSpace(knownAs) ? null : knownAs,

                SA_ID = normSaId,
                PassportNumber = string.IsNullOrWhiteSpace(passport) ? null : passport,
                PassportCountry = string.IsNullOrWhiteSpace(passportCountry) ? null : passportCountry,
                TaxNumber = normTax,
                TaxStatus = string.IsNullOrEmpty(normTaxStatus) && match == null ? "Standard" : normTaxStatus,
                DirectivePercentage = directivePercent,

                BirthDate = birthDate,
                EmploymentDate = employmentDate ?? match?.EmploymentDate ?? DateTime.Today,
                TerminationDate = terminationDate,
                Gender = gender,
                MaritalStatus = string.IsNullOrWhiteSpace(maritalStatus) ? null : maritalStatus,

                JobTitle = string.IsNullOrWhiteSpace(jobTitle) ? null : jobTitle,
                JobTitleCode = string.IsNullOrWhiteSpace(jobTitleCode) ? null : jobTitleCode,
                Department = string.IsNullOrWhiteSpace(department) ? null : department,
                Paypoint = string.IsNullOrWhiteSpace(paypoint) ? null : paypoint,

                PayFrequency = effectivePeriod.ToString(),
                HoursPerPeriod = hoursPerPeriod,
                StandardDailyHours = standardDailyHours > 0 ? standardDailyHours : 0m,
                AnnualLeaveEntitlement = !annualLeaveParsed.HasValue && match != null ? 0 : (normAnnualLeave > 0 ? normAnnualLeave : 15),

                PaymentMethod = string.IsNullOrEmpty(paymentMethod) && match == null ? "EFT" : paymentMethod,
                BankName = string.IsNullOrWhiteSpace(bankName) ? null : bankName,
                BranchName = string.IsNullOrWhiteSpace(branchName) ? null : branchName,
                BranchCode = string.IsNullOrWhiteSpace(normBranchCode) ? null : normBranchCode,
                AccountNumber = string.IsNullOrWhiteSpace(normAccNo) ? null : normAccNo,
                AccountType = string.IsNullOrWhiteSpace(accountType) ? null : accountType,
                AccountHolderName = string.IsNullOrWhiteSpace(accountHolderName) ? null : accountHolderName,
                AccountRelationship = string.IsNullOrWhiteSpace(accountRelationship) ? null : accountRelationship,

                CellNumber = string.IsNullOrWhiteSpace(cellPhone) ? null : cellPhone,
                WorkPhoneNumber = string.IsNullOrWhiteSpace(workPhone) ? null : workPhone,
                HomePhoneNumber = string.IsNullOrWhiteSpace(homePhone) ? null : homePhone,
                EmailAddress = string.IsNullOrWhiteSpace(email) ? null : email,
                SosContactName = string.IsNullOrWhiteSpace(sosName) ? null : sosName,
                SosCellNumber = string.IsNullOrWhiteSpace(sosCell) ? null : sosCell,

                UifStatus = string.IsNullOrWhiteSpace(uifStatus) ? null : uifStatus,
                PaysUIF = paysUif,
                MedicalAidDependents = medDeps,
                MedicalAidMembershipNo = string.IsNullOrWhiteSpace(medRef) ? null : medRef,

                ResUnitNo = string.IsNullOrWhiteSpace(resUnitNo) ? null : resUnitNo,
                ResComplexName = string.IsNullOrWhiteSpace(resComplexName) ? null : resComplexName,
                ResStreetNo = string.IsNullOrWhiteSpace(resStreetNo) ? null : resStreetNo,
                ResStreetName = string.IsNullOrWhiteSpace(resStreetName) ? null : resStreetName,
                ResSuburb = string.IsNullOrWhiteSpace(resSuburb) ? null : resSuburb,
                ResCity = string.IsNullOrWhiteSpace(resCity) ? null : resCity,
                ResPostalCode = string.IsNullOrWhiteSpace(resCode) ? null : resCode,
                ResidentialAddressSummary = string.Join(", ", residentialParts),

                PostalUnitNo = string.IsNullOrWhiteSpace(postalUnitNo) ? null : postalUnitNo,
                PostalComplexName = string.IsNullOrWhiteSpace(postalComplexName) ? null : postalComplexName,
                PostalStreetNo = string.IsNullOrWhiteSpace(postalStreetNo) ? null : postalStreetNo,
                PostalStreetName = string.IsNullOrWhiteSpace(postalStreetName) ? null : postalStreetName,
                PostalSuburb = string.IsNullOrWhiteSpace(postalSuburb) ? null : postalSuburb,
                PostalCity = string.IsNullOrWhiteSpace(postalCity) ? null : postalCity,
                PostalCode = string.IsNullOrWhiteSpace(postalCode) ? null : postalCode,

                ExistsInDatabase = match != null,
                ExistingPayrollEmployeeId = match?.PayrollEmployeeId,
                Action = match != null ? "Update" : (createMissingEmployees ? "Create" : "Skip"),
                IsActive = resolvedIsActive
            };

            // Trace changed fields
            previewItem.UpdatedFieldsSummary = BuildChangedFieldsSummary(previewItem, match);

            return previewItem;
        }

        /// <summary>
        /// Lists readable differences between the item and the stored row for display; CommitAsync
        /// does not read it. Only some fields are compared, and most checks report only when the
        /// sheet value is non-blank.
        /// </summary>
        private static List<string> BuildChangedFieldsSummary(VipEmployeeExcelPreviewItem item, PayrollEmployee? existing)
        {
            var changes = new List<string>();
            // A row with no stored match gets one fixed entry instead of a field list.
            if (existing == null)
            {
                changes.Add($"New Employee Profile");
                return changes;
            }

            // Names are compared ordinally, so a change in letter case alone is reported.
            if (!string.Equals(existing.FirstName, item.FirstName, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(item.FirstName))
                changes.Add($"First Name ({existing.FirstName} → {item.FirstName})");

            if (!string.IsNullOrWhiteSpace(item.SecondName) && !string.Equals(existing.SecondName, item.SecondName, StringComparison.Ordinal))
                changes.Add($"Second Name ({item.SecondName})");

            if (!string.Equals(existing.LastName, item.LastName, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(item.LastName))
                changes.Add($"Surname ({existing.LastName} → {item.LastName})");

            if (!string.IsNullOrWhiteSpace(item.SA_ID) && !string.Equals(existing.SA_ID, item.SA_ID, StringComparison.Ordinal))
                changes.Add($"SA ID ({item.SA_ID})");

            if (!string.IsNullOrWhiteSpace(item.PassportNumber) && !string.Equals(existing.PassportNumber, item.PassportNumber, StringComparison.Ordinal))
                changes.Add($"Passport ({item.PassportNumber})");

            if (!string.IsNullOrWhiteSpace(item.TaxNumber) && !string.Equals(existing.TaxNumber, item.TaxNumber, StringComparison.Ordinal))
                changes.Add($"Tax No ({item.TaxNumber})");

            // Dates are compared by day only, and a stored null birth date differs from any sheet
            // date.
            if (item.BirthDate.HasValue && (existing.BirthDate?.Date != item.BirthDate.Value.Date))
                changes.Add($"DOB ({item.BirthDate.Value:yyyy-MM-dd})");

            // The preview always fills EmploymentDate, so this check runs for every matched row
            // and reports only when the day differs.
            if (item.EmploymentDate.HasValue && existing.EmploymentDate.Date != item.EmploymentDate.Value.Date)
                changes.Add($"Engaged ({item.EmploymentDate.Value:yyyy-MM-dd})");

            if (!string.IsNullOrWhiteSpace(item.AccountNumber) && !string.Equals(existing.AccountNumber, item.AccountNumber, StringComparison.Ordinal))
                changes.Add($"Bank Acc ({item.BankName} {item.AccountNumber})");

            if (!string.IsNullOrWhiteSpace(item.CellNumber) && !string.Equals(existing.CellNumber, item.CellNumber, StringComparison.Ordinal))
                changes.Add($"Cell ({item.CellNumber})");

            // The address change is judged by the suburb alone. A new street with the same suburb
            // reports nothing, while a row with residential parts but no suburb reports a change
            // whenever a suburb is stored.
            if (!string.IsNullOrWhiteSpace(item.ResidentialAddressSummary) && !string.Equals(existing.ResSuburb, item.ResSuburb, StringComparison.Ordinal))
                changes.Add($"Address");

            // The fallback entry keeps the list non-empty when no compared field differs.
            if (changes.Count == 0)
                changes.Add($"Master details verified / refreshed");

            return changes;
        }

        /// <summary>
        /// Chooses a parser by content first and file name second: a ZIP signature or a .xlsx name
        /// means XLSX, and anything else is parsed as delimited text.
        /// </summary>
        private static List<string[]> ReadSpreadsheetRows(string fileName, Stream stream, List<string> warnings)
        {
            // A seekable stream that was read before is parsed from its start; a non-seekable one
            // is read from its current position.
            if (stream.CanSeek) stream.Position = 0;

            // The in-memory copy can be rewound after the four-byte signature check and handed to
            // either parser.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;

            // Check ZIP XLSX magic header PK\x03\x04 (0x50, 0x4B, 0x03, 0x04)
            var header = new byte[4];
            int read = ms.Read(header, 0, 4);
            ms.Position = 0;

            // Fewer than four bytes, as in an empty upload, cannot match the signature and fall
            // through to the file name check.
            bool isXlsx = read == 4 && header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04;

            if (isXlsx || fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                // A file named .xlsx whose content is not a ZIP still comes here; ZipArchive then
                // throws, and PreviewAsync records the message as a warning.
                return ReadRowsFromXlsx(ms, warnings);
            }
            else
            {
                // CSV fallback parse
                return ReadRowsFromCsv(ms);
            }
        }

        /// <summary>
        /// Reads one worksheet of an XLSX package straight from its XML. Shared strings are loaded
        /// into a list, each cell is turned into text according to its type, and rows are returned
        /// as arrays indexed by column letter, with gaps filled by empty strings.
        /// </summary>
        private static List<string[]> ReadRowsFromXlsx(Stream stream, List<string> warnings)
        {
            var rows = new List<string[]>();
            // leaveOpen stops the archive from disposing the memory stream, which the caller's
            // using block disposes instead.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

            // Load shared strings table safely
            var sharedStrings = new List<string>();
            // Without a shared-string part the list stays empty, and any cell of type s then reads
            // as an empty string.
            var ssEntry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, "xl/sharedStrings.xml", StringComparison.OrdinalIgnoreCase));
            if (ssEntry != null)
            {
                using var ssStream = ssEntry.Open();
                var ssDoc = System.Xml.Linq.XDocument.Load(ssStream);
                foreach (var si in ssDoc.Descendants().Where(e => e.Name.LocalName == "si"))
                {
                    // Every t element inside an si is concatenated, so rich text split into
                    // several runs reads as one string; the position in the list is the index that
                    // cells refer to.
                    var text = string.Concat(si.Descendants().Where(e => e.Name.LocalName == "t").Select(t => t.Value));
                    sharedStrings.Add(text);
                }
            }

            // Take the first worksheet entry by name
            var targetSheetEntry = archive.Entries
                .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            // Entries are sorted by name as text, so sheet1.xml comes first, but sheet10.xml sorts
            // before sheet2.xml; the entry used is whichever name sorts first, which need not be
            // the first tab of the workbook.
            if (targetSheetEntry == null)
            {
                warnings.Add("No worksheet XML entry found inside the .xlsx archive.");
                return rows;
            }

            using var sheetStream = targetSheetEntry.Open();
            var sheetDoc = System.Xml.Linq.XDocument.Load(sheetStream);
            // Each row element becomes one output row in document order. The row number attribute
            // is not read, so rows missing from the XML, such as fully empty ones, produce no
            // array.
            var rowElements = sheetDoc.Descendants().Where(e => e.Name.LocalName == "row").ToList();
            
            // maxCols holds the widest row of the whole sheet, so every returned array has the
            // same length.
            int maxCols = 0;
            var parsedRows = new List<Dictionary<int, string>>();

            foreach (var rowNode in rowElements)
            {
                var rowDict = new Dictionary<int, string>();
                int currentIndex = 0;
                
                var cells = rowNode.Elements().Where(e => e.Name.LocalName == "c");
                foreach (var cell in cells)
                {
                    var ref_ = cell.Attribute("r")?.Value;
                    // The r attribute, such as C7, gives the column; a cell without one is placed
                    // right after the previous cell, starting at column 0. Example: cells A1 and
                    // D1 land at indexes 0 and 3, and indexes 1 and 2 are filled with empty
                    // strings later.
                    int colIndex = !string.IsNullOrWhiteSpace(ref_) ? ColRefToIndex(ref_!) : currentIndex;
                    currentIndex = colIndex + 1;

                    var type = cell.Attribute("t")?.Value;
                    string val = string.Empty;

                    // Type s holds an index into the shared strings; an index that does not parse
                    // or is out of range leaves the cell empty.
                    if (type == "s")
                    {
                        var idxStr = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value;
                        if (int.TryParse(idxStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int strIdx) && strIdx >= 0 && strIdx < sharedStrings.Count)
                            val = sharedStrings[strIdx];
                    }
                    else if (type == "inlineStr")
                    {
                        val = string.Concat(cell.Descendants().Where(e => e.Name.LocalName == "t").Select(t => t.Value));
                    }
                    else if (type == "b")
                    {
                        var vVal = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value;
                        // Boolean cells hold 1 or 0; any other value, including a missing v
                        // element, reads as FALSE.
                        val = vVal == "1" ? "TRUE" : "FALSE";
                    }
                    else
                    {
                        // numeric or general string (could contain scientific E notation like 103700E4)
                        var rawVal = cell.Elements().FirstOrDefault(e => e.Name.LocalName == "v")?.Value ?? string.Empty;
                        // Values with an exponent are expanded to plain decimal text, so 1.5E3
                        // becomes 1500, and the identifier normalisers never see exponent form; if
                        // decimal cannot hold the value, the raw text is kept.
                        if (!string.IsNullOrWhiteSpace(rawVal) && (rawVal.Contains('E') || rawVal.Contains('e')))
                        {
                            if (decimal.TryParse(rawVal, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal sciVal))
                            {
                                val = sciVal.ToString("0.################", CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                val = rawVal;
                            }
                        }
                        else
                        {
                            // Plain numbers, including date cells stored as day serials, are kept
                            // as their raw text; ParseVipDate turns serials into dates later.
                            val = rawVal;
                        }
                    }

                    // Every XLSX cell is trimmed here; a later cell with the same column index
                    // replaces an earlier one in the row.
                    rowDict[colIndex] = val.Trim();
                    if (colIndex + 1 > maxCols) maxCols = colIndex + 1;
                }

                parsedRows.Add(rowDict);
            }

            // Convert dictionaries into standard padded row arrays
            foreach (var rowDict in parsedRows)
            {
                var arr = new string[maxCols];
                for (int i = 0; i < maxCols; i++)
                {
                    // Columns with no cell become empty strings, so each array has a non-null
                    // entry for every index below maxCols.
                    arr[i] = rowDict.TryGetValue(i, out var v) ? v : "";
                }
                rows.Add(arr);
            }

            return rows;
        }

        /// <summary>
        /// Converts the letters at the start of a cell reference into a zero-based column index,
        /// counting in base 26 with A as 1. Example: AB12 reads A as 1, then 1*26 + 2 = 28, and
        /// returns 27; C5 returns 2. A reference with no leading letter returns 0.
        /// </summary>
        private static int ColRefToIndex(string cellRef)
        {
            int colIndex = 0;
            foreach (var c in cellRef)
            {
                if (!char.IsLetter(c)) break;
                colIndex = colIndex * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            }
            return Math.Max(0, colIndex - 1);
        }

        /// <summary>
        /// Parses delimited text line by line: the first line fixes the delimiter, and every later
        /// non-blank line is split with that delimiter and the same quote rules.
        /// </summary>
        private static List<string[]> ReadRowsFromCsv(Stream stream)
        {
            var rows = new List<string[]>();
            // UTF-8 is the default, but a byte-order mark switches the reader to the encoding it
            // marks; leaveOpen keeps the caller's memory stream open.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);

            var firstLine = reader.ReadLine();
            // An empty stream yields no rows, which PreviewAsync reports as a file with no
            // readable rows.
            if (firstLine == null) return rows;

            // The delimiter comes from the first line only, and that line is kept even when blank,
            // unlike later blank lines.
            char delimiter = DetectCsvDelimiter(firstLine);
            rows.Add(ParseCsvLine(firstLine, delimiter));

            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                rows.Add(ParseCsvLine(line, delimiter));
            }

            return rows;
        }

        /// <summary>
        /// Picks the candidate that appears most often in the header line. OrderByDescending keeps
        /// the list order for ties, so a tie goes to the earlier candidate, and a line with none of
        /// them gives a comma.
        /// </summary>
        private static char DetectCsvDelimiter(string headerLine)
        {
            var candidates = new[] { ',', ';', '\t', '|' };
            return candidates.OrderByDescending(c => headerLine.Count(x => x == c)).First();
        }

        /// <summary>
        /// Splits one line on delimiters that are outside double quotes. Inside quotes a doubled
        /// quote yields one literal quote, and the enclosing quotes are dropped. Example with
        /// commas: a,"b,c","x""y" gives a | b,c | x"y. Each field is trimmed.
        /// </summary>
        private static string[] ParseCsvLine(string line, char delimiter)
        {
            var cols = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == delimiter && !inQuotes)
                {
                    cols.Add(sb.ToString().Trim());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }

            // The last field is added after the loop, so n unquoted delimiters give n + 1 fields,
            // and a trailing delimiter yields a final empty field.
            cols.Add(sb.ToString().Trim());
            return cols.ToArray();
        }

        /// <summary>
        /// Scans at most the first 15 rows for one where at least two cells normalise exactly to
        /// known header words, and returns the first such row. Example: a title row, a blank row,
        /// then Employee | Surname | Initials returns 2. If no row qualifies, row 0 is used as the
        /// header when any rows exist; -1 is returned only for an empty list.
        /// </summary>
        private static int FindHeaderRowIndex(List<string[]> rows)
        {
            // VIP headers to detect: "Employee", "Surname", "Initials", "Pay No", "ID Number CO NO", "Tax Number", "Bank Acc No", etc.
            var knownHeaderTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "employee", "employeecode", "pay no", "payno", "surname", "last name", "first name", "initials", 
                "id number co no", "id number", "tax number", "bank acc no"
            };

            for (int i = 0; i < Math.Min(rows.Count, 15); i++)
            {
                var row = rows[i];
                // Cells go through the same normalisation used for lookups, so 'Pay No.' and 'PAY
                // NO' both count as 'pay no'.
                int matchCount = row.Select(cell => NormalizeHeaderKey(cell)).Count(norm => !string.IsNullOrWhiteSpace(norm) && knownHeaderTokens.Contains(norm));
                if (matchCount >= 2) // matches "Employee" + "Surname" directly!
                {
                    return i;
                }
            }

            return rows.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Maps each normalised header key to the indexes of all columns that carry it, from left
        /// to right, so a repeated header keeps every one of its columns; blank headers are left
        /// out.
        /// </summary>
        private static Dictionary<string, List<int>> BuildHeaderMap(string[] headerRow)
        {
            var map = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headerRow.Length; i++)
            {
                string norm = NormalizeHeaderKey(headerRow[i]);
                if (!string.IsNullOrWhiteSpace(norm))
                {
                    if (!map.TryGetValue(norm, out var list))
                    {
                        list = new List<int>();
                        map[norm] = list;
                    }
                    list.Add(i);
                }
            }
            return map;
        }

        /// <summary>
        /// Lowercases the header and turns each run of characters other than a-z, 0-9 and % into
        /// one space, which also replaces accented letters. Examples: 'ID Number (CO NO)' becomes
        /// 'id number co no', 'E-Mail' becomes 'e mail', and 'Directive %' keeps its sign as
        /// 'directive %'.
        /// </summary>
        private static string NormalizeHeaderKey(string? rawHeader)
        {
            if (string.IsNullOrWhiteSpace(rawHeader)) return string.Empty;
            var slug = Regex.Replace(rawHeader.ToLowerInvariant(), @"[^a-z0-9%]+", " ").Trim();
            return Regex.Replace(slug, @"\s+", " ");
        }

        /// <summary>
        /// Returns the first non-blank, trimmed cell for the candidate headers, or an empty string.
        /// All candidates are first tried as exact keys in the given order and only then as
        /// prefixes of header keys, so an exact hit on a later candidate beats a prefix hit on an
        /// earlier one.
        /// </summary>
        private static string GetField(string[] row, Dictionary<string, List<int>> headerMap, params string[] candidateHeaders)
        {
            // Look for exact matching header first
            foreach (var candidate in candidateHeaders)
            {
                string normCandidate = NormalizeHeaderKey(candidate);
                if (headerMap.TryGetValue(normCandidate, out var indices))
                {
                    foreach (var idx in indices)
                    {
                        // Indexes beyond the row's length are skipped, which matters for CSV lines
                        // shorter than the header.
                        if (idx >= 0 && idx < row.Length && !string.IsNullOrWhiteSpace(row[idx]))
                        {
                            return row[idx].Trim();
                        }
                    }
                }
            }

            // Look for partial header matches
            foreach (var candidate in candidateHeaders)
            {
                string normCandidate = NormalizeHeaderKey(candidate);
                if (normCandidate.Length < 4) continue; // Skip short tokens like "Dep", "Res" to prevent partial match collisions (e.g. "dep" in "department").

                foreach (var kvp in headerMap)
                {
                    // Prefix matching walks the header map in its enumeration order, so when
                    // several headers share the prefix, the first one in that order with a value
                    // in this row wins.
                    if (kvp.Key.StartsWith(normCandidate, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var idx in kvp.Value)
                        {
                            if (idx >= 0 && idx < row.Length && !string.IsNullOrWhiteSpace(row[idx]))
                            {
                                return row[idx].Trim();
                            }
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up one header by exact key with no prefix pass, for short words that would
        /// otherwise prefix-match longer related headers.
        /// </summary>
        private static string GetExactField(string[] row, Dictionary<string, List<int>> headerMap, string header)
        {
            if (!headerMap.TryGetValue(NormalizeHeaderKey(header), out var indices)) return string.Empty;
            foreach (var idx in indices)
            {
                if (idx >= 0 && idx < row.Length && !string.IsNullOrWhiteSpace(row[idx])) return row[idx].Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Removes spaces and hyphens, treats all zeros as missing, and brings numeric IDs to 13
        /// digits: 11 or 12 digits are left-padded with zeros and longer ones are cut to 13.
        /// Example: a 12-digit value starting with 8 becomes 13 digits starting with 08. Values
        /// with other characters keep their own length.
        /// </summary>
        private static string NormalizeSaId(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var digits = Regex.Replace(raw.Trim(), @"[\s\-]", "");
            if (digits == "0" || digits.All(c => c == '0')) return string.Empty;
            
            if (digits.All(char.IsDigit))
            {
                if (digits.Length >= 11 && digits.Length <= 12)
                {
                    digits = digits.PadLeft(13, '0');
                }
                if (digits.Length > 13) digits = digits.Substring(0, 13);
            }
            return digits;
        }

        /// <summary>
        /// Treats a blank value, or one ending in a fixed seven-digit suffix, as not a real ID.
        /// Such values are cleared when a passport is imported without an ID, and they are never
        /// used to find the core Employee.
        /// </summary>
        private static bool IsSyntheticSaId(string saId)
        {
            if (string.IsNullOrWhiteSpace(saId)) return true;
            return saId.EndsWith("0000080", StringComparison.Ordinal);
        }

        /// <summary>
        /// Strips spaces and hyphens, treats all zeros as missing, and gives a 9-digit number one
        /// leading zero to reach 10 digits; other lengths stay as they are.
        /// </summary>
        private static string NormalizeTaxNumber(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var digits = Regex.Replace(raw.Trim(), @"[\s\-]", "");
            if (digits == "0" || digits.All(c => c == '0')) return string.Empty;
            if (digits.All(char.IsDigit) && digits.Length == 9)
            {
                digits = digits.PadLeft(10, '0');
            }
            return digits;
        }

        /// <summary>
        /// Same cleanup as the tax number; numeric codes of 4 or 5 digits are padded to 6, while
        /// shorter or longer ones are kept as typed.
        /// </summary>
        private static string NormalizeBranchCode(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var digits = Regex.Replace(raw.Trim(), @"[\s\-]", "");
            if (digits == "0" || digits.All(c => c == '0')) return string.Empty;
            if (digits.All(char.IsDigit) && digits.Length >= 4 && digits.Length < 6)
            {
                digits = digits.PadLeft(6, '0');
            }
            return digits;
        }

        /// <summary>
        /// Only spaces and hyphens are removed, and the length is not checked.
        /// </summary>
        private static string NormalizeAccountNumber(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var digits = Regex.Replace(raw.Trim(), @"[\s\-]", "");
            if (digits == "0" || digits.All(c => c == '0')) return string.Empty;
            return digits;
        }

        /// <summary>
        /// Only exactly '0' or '0000' count as empty here, and a three-digit numeric code gains a
        /// leading zero.
        /// </summary>
        private static string NormalizePostalCode(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var trimmed = raw.Trim();
            if (trimmed == "0" || trimmed == "0000") return string.Empty;
            if (trimmed.All(char.IsDigit) && trimmed.Length == 3)
            {
                trimmed = trimmed.PadLeft(4, '0');
            }
            return trimmed;
        }

        /// <summary>
        /// A 9-digit number gets a leading 0, so 123456789 becomes 0123456789; values containing
        /// spaces, plus signs or other characters are kept as they are.
        /// </summary>
        private static string NormalizePhone(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var trimmed = raw.Trim();
            if (trimmed == "0" || trimmed.All(c => c == '0')) return string.Empty;
            if (trimmed.All(char.IsDigit) && trimmed.Length == 9)
            {
                trimmed = "0" + trimmed;
            }
            return trimmed;
        }

        /// <summary>
        /// Removes a leading code of one to three letters or digits followed by a dot, plus any
        /// spaces after it, and keeps the rest. A lone '0' becomes empty, and text without such a
        /// prefix is returned trimmed.
        /// </summary>
        private static string StripVipCodePrefix(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var trimmed = raw.Trim();
            if (trimmed == "0") return string.Empty;
            // Match patterns like "5. Divorced", "1. Single/c'ing", "F26. Other Foreign", "BK. Book", "Y.Yes"
            var m = Regex.Match(trimmed, @"^[A-Za-z0-9]{1,3}\.\s*(.+)$");
            if (!m.Success) return trimmed;
            return m.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Reduces the cleaned text to Directive, Non-Resident or Standard by substring checks in
        /// that order, so any non-blank status that mentions neither becomes Standard; blank input
        /// stays empty so the caller can tell a missing status apart from Standard.
        /// </summary>
        private static string NormalizeTaxStatus(string? raw)
        {
            var cleaned = StripVipCodePrefix(raw);
            if (string.IsNullOrWhiteSpace(cleaned)) return string.Empty;
            if (cleaned.Contains("Directive", StringComparison.OrdinalIgnoreCase))
            {
                return "Directive";
            }
            if (cleaned.Contains("Non-Resident", StringComparison.OrdinalIgnoreCase))
            {
                return "Non-Resident";
            }
            return "Standard";
        }

        /// <summary>
        /// Cleaned text mentioning Cash or Cheque maps to that method, any other non-blank text to
        /// EFT, and blank stays empty.
        /// </summary>
        private static string NormalizePaymentMethod(string? raw)
        {
            var cleaned = StripVipCodePrefix(raw);
            if (string.IsNullOrWhiteSpace(cleaned)) return string.Empty;
            if (cleaned.Contains("Cash", StringComparison.OrdinalIgnoreCase)) return "Cash";
            if (cleaned.Contains("Cheque", StringComparison.OrdinalIgnoreCase)) return "Cheque";
            return "EFT";
        }

        /// <summary>
        /// Normalises common bank names by substring checks, ignoring case and in the order
        /// written, and returns the first match; an unmatched name comes back trimmed and a blank
        /// one as empty.
        /// </summary>
        private static string NormalizeBankName(string? rawBankName, string? branchCode)
        {
            if (!string.IsNullOrWhiteSpace(rawBankName))
            {
                var n = rawBankName.Trim();
                if (n.Contains("Capitec", StringComparison.OrdinalIgnoreCase)) return "Capitec Bank";
                if (n.Contains("FNB", StringComparison.OrdinalIgnoreCase) || n.Contains("First National", StringComparison.OrdinalIgnoreCase)) return "FNB";
                if (n.Contains("ABSA", StringComparison.OrdinalIgnoreCase)) return "ABSA";
                if (n.Contains("Standard", StringComparison.OrdinalIgnoreCase) || n.Contains("Standar ", StringComparison.OrdinalIgnoreCase)) return "Standard Bank";
                if (n.Contains("Nedbank", StringComparison.OrdinalIgnoreCase)) return "Nedbank";
                if (n.Contains("Tyme", StringComparison.OrdinalIgnoreCase)) return "TymeBank";
                if (n.Contains("Investec", StringComparison.OrdinalIgnoreCase)) return "Investec";
                if (n.Contains("African Bank", StringComparison.OrdinalIgnoreCase)) return "African Bank";
                if (n.Contains("Discovery", StringComparison.OrdinalIgnoreCase)) return "Discovery Bank";
                return n;
            }
            return string.Empty;
        }

        /// <summary>
        /// Text starting with M gives Male and text starting with F gives Female. Otherwise a
        /// 13-digit numeric ID decides by its seventh digit: 0 to 4 gives Female and 5 to 9 gives
        /// Male. With neither, Unknown is returned, which ApplyPreviewItemToEntity does not store.
        /// </summary>
        private static string NormalizeGender(string? rawGender, string? saId)
        {
            if (!string.IsNullOrWhiteSpace(rawGender))
            {
                var g = rawGender.Trim();
                if (g.StartsWith("M", StringComparison.OrdinalIgnoreCase)) return "Male";
                if (g.StartsWith("F", StringComparison.OrdinalIgnoreCase)) return "Female";
            }

            if (!string.IsNullOrWhiteSpace(saId) && saId.Length == 13 && saId.All(char.IsDigit))
            {
                // Subtracting '0' turns the digit character into its numeric value, so '7' gives 7
                // and therefore Male.
                int genderDigits = saId[6] - '0';
                return genderDigits < 5 ? "Female" : "Male";
            }
            return "Unknown";
        }

        /// <summary>
        /// Tries fixed formats, then a general invariant-culture parse, then a spreadsheet day
        /// serial; the two text paths reject years before 1900, and anything else returns null.
        /// </summary>
        private static DateTime? ParseVipDate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var trimmed = raw.Trim();
            // A value of 0, or one with four zeros at either end, is treated as no date before any
            // parsing is attempted.
            if (trimmed == "0" || trimmed.StartsWith("0000", StringComparison.Ordinal) || trimmed.EndsWith("0000", StringComparison.Ordinal)) return null;

            var formats = new[] { "yyyy/MM/dd", "yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "yyyy/M/d", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy" };
            
            if (DateTime.TryParseExact(trimmed, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                if (dt.Year < 1900) return null;
                return dt;
            }

            // The general parse also accepts textual forms that the fixed patterns miss, under the
            // invariant culture.
            if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                if (dt.Year < 1900) return null;
                return dt;
            }

            // A plain number reaches this step because the text patterns fail on it; XLSX date
            // cells arrive this way as raw serial text.
            if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double oaDate))
            {
                if (oaDate > 10000 && oaDate < 80000)
                {
                    // FromOADate throws on input it cannot convert, and the empty catch turns that
                    // into null.
                    try { return DateTime.FromOADate(oaDate).Date; } catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the first six digits of the ID as a two-digit year, month and day. The century is
        /// chosen against today's two-digit year: a year part at or below it goes to the 2000s, and
        /// one above it to the 1900s. An invalid month or day gives null, and because the check
        /// uses DaysInMonth, leap years are handled.
        /// </summary>
        private static DateTime? TryExtractBirthDateFromSaId(string saId)
        {
            if (string.IsNullOrWhiteSpace(saId) || saId.Length < 6 || !saId.Substring(0, 6).All(char.IsDigit))
                return null;

            int year = int.Parse(saId.Substring(0, 2), CultureInfo.InvariantCulture);
            int month = int.Parse(saId.Substring(2, 2), CultureInfo.InvariantCulture);
            int day = int.Parse(saId.Substring(4, 2), CultureInfo.InvariantCulture);

            int currentYearShort = DateTime.Today.Year % 100;
            int fullYear = year <= currentYearShort ? 2000 + year : 1900 + year;

            if (month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(fullYear, month))
            {
                return new DateTime(fullYear, month, day);
            }
            return null;
        }

        private static decimal? ParseDecimal(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Spaces are removed and commas become dots. Example: '1 234,50' becomes 1234.50, but
            // '1,234.50' becomes '1.234.50', which fails and returns null, as does any text that
            // is not a number.
            var str = raw.Trim().Replace(" ", "").Replace(",", "."); // normalize comma decimals
            if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
            {
                return val;
            }
            return null;
        }

        /// <summary>
        /// An explicit mode other than Auto wins; it is parsed as a PayFrequency name, and an
        /// unknown name gives Monthly. In Auto mode positive hours decide: up to 50 is Weekly, over
        /// 50 up to 100 Fortnightly, and above that Monthly, so 45 gives Weekly, 90 Fortnightly and
        /// 160 Monthly.
        /// </summary>
        private static PayFrequency ResolvePayFrequency(string payFrequencyMode, decimal hoursPerPeriod, string fileName)
        {
            if (!string.IsNullOrWhiteSpace(payFrequencyMode) && !payFrequencyMode.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                return ParsePayFrequencyEnum(payFrequencyMode, PayFrequency.Monthly);
            }

            if (hoursPerPeriod > 0)
            {
                if (hoursPerPeriod <= 50) return PayFrequency.Weekly;
                if (hoursPerPeriod <= 100) return PayFrequency.Fortnightly;
                return PayFrequency.Monthly;
            }

            // With no hours, the file name is checked. "WEEK" counts as Weekly only when the name
            // does not contain "BIWEEK", which resolves to Fortnightly.
            if (fileName.Contains("WEEK", StringComparison.OrdinalIgnoreCase) && !fileName.Contains("BIWEEK", StringComparison.OrdinalIgnoreCase)) return PayFrequency.Weekly;
            // Any name that meets neither file-name rule falls through to Monthly.
            if (fileName.Contains("FORT", StringComparison.OrdinalIgnoreCase) || fileName.Contains("BIWEEK", StringComparison.OrdinalIgnoreCase)) return PayFrequency.Fortnightly;
            return PayFrequency.Monthly;
        }

        /// <summary>
        /// Parses a frequency name after trimming, ignoring case; blank or unrecognised text
        /// returns the fallback, and Enum.TryParse also accepts a numeric string as the underlying
        /// value.
        /// </summary>
        private static PayFrequency ParsePayFrequencyEnum(string? raw, PayFrequency fallback)
        {
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            if (Enum.TryParse<PayFrequency>(raw.Trim(), true, out var freq)) return freq;
            return fallback;
        }

        /// <summary>
        /// Returns null for blank input and the trimmed text otherwise.
        /// </summary>
        private static string? NullIfEmpty(string? val) => string.IsNullOrWhiteSpace(val) ? null : val.Trim();
    }
}
