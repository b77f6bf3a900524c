/*
 * Turns supplier payment remittances in TransferredForPayment status into bank payment batch
 * content, either as a preview with per-row validation or as a downloadable file. Both entry
 * points load the company record and bank sync accounts to work out fallback company bank details,
 * then query the same remittance set with supplier, bank account, currency and lines eagerly
 * loaded. The preview classifies every candidate, totals the rows included by default, and renders
 * a sample through GenerateSupplierBankContentByFormat using a fully defaulted copy of the
 * options. The export fills blanks on the caller's options object in place, may save changed
 * company bank codes, then renders through the same dispatcher and picks a MIME type and file
 * name. MapRemittanceToDto is a separate entity-to-DTO mapping used for remittance display.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services.Payroll;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        private static SupplierPaymentRemittanceDto MapRemittanceToDto(SupplierPaymentRemittance r, Currency homeCurrency)
        {
            // A remittance with no loaded currency is treated as home currency, so isHome below is
            // then always true because the ids match.
            var remittanceCurrency = r.Currency ?? homeCurrency;
            bool isHome = remittanceCurrency.IsHome || remittanceCurrency.CurrencyId == homeCurrency.CurrencyId;
            // Only the four known statuses get friendly labels; any other enum value falls back to
            // its enum name.
            string statusName = r.Status switch
            {
                SupplierPaymentRemittanceStatus.Draft => "On Hold (Draft)",
                SupplierPaymentRemittanceStatus.TransferredForPayment => "Transferred for Payment",
                SupplierPaymentRemittanceStatus.Released => "Released & Paid",
                SupplierPaymentRemittanceStatus.Cancelled => "Cancelled",
                _ => r.Status.ToString()
            };

            // Bank details count as valid only when branch code and account number each contain at
            // least one digit after non-digits are stripped; for example "25-00-09" becomes
            // "250009", while "N/A" becomes empty and fails the check.
            var branchDigits = new string((r.Supplier?.BranchCode ?? string.Empty).Where(char.IsDigit).ToArray());
            var accountDigits = new string((r.Supplier?.AccountNumber ?? string.Empty).Where(char.IsDigit).ToArray());
            bool hasValidBankDetails = !string.IsNullOrEmpty(branchDigits) && !string.IsNullOrEmpty(accountDigits);

            // The raw branch code and account number are copied as stored; the stripped digits are
            // used only for the HasValidBankDetails flag. A non-positive exchange rate is reported
            // as 1, and lines are sorted by due date, falling back to document date when due date
            // is null, with ties broken by document number.
            return new SupplierPaymentRemittanceDto
            {
                RemittanceId = r.RemittanceId,
                RemittanceNumber = r.RemittanceNumber,
                SupplierAccountId = r.SupplierAccountId,
                SupplierName = r.Supplier?.SupplierName ?? "Unknown Supplier",
                SupplierVatNo = r.Supplier?.VatNumber,
                SupplierAddress = r.Supplier?.AddressInformation,
                SupplierBankName = r.Supplier?.BankName,
                SupplierBranchName = r.Supplier?.BranchName,
                SupplierBranchCode = r.Supplier?.BranchCode,
                SupplierAccountNumber = r.Supplier?.AccountNumber,
                SupplierAccountType = r.Supplier?.AccountType ?? "Current",
                SupplierAccountHolderName = r.Supplier?.AccountHolderName,
                HasValidBankDetails = hasValidBankDetails,
                BankAccountId = r.BankAccountId,
                BankAccountNumber = r.BankAccount?.AccountNumber ?? "",
                BankAccountName = r.BankAccount?.AccountName ?? "Bank Account",
                CurrencyId = remittanceCurrency.CurrencyId,
                CurrencyCode = remittanceCurrency.Code,
                CurrencySymbol = remittanceCurrency.Symbol,
                CurrencyDecimalPlaces = remittanceCurrency.DecimalPlaces,
                IsHomeCurrency = isHome,
                ExchangeRate = r.ExchangeRate > 0 ? r.ExchangeRate : 1.000000m,
                CreatedDate = r.CreatedDate,
                DueDateFilter = r.DueDateFilter,
                Reference = r.Reference,
                Notes = r.Notes,
                TotalAmount = r.TotalAmount,
                ForeignTotalAmount = r.ForeignTotalAmount,
                Status = r.Status,
                StatusName = statusName,
                TransferredDate = r.TransferredDate,
                TransferredBy = r.TransferredBy,
                ReleasedDate = r.ReleasedDate,
                PaymentDate = r.PaymentDate,
                GeneratedPaymentDocumentId = r.GeneratedPaymentDocumentId,
                GeneratedPaymentDocumentNumber = r.GeneratedPayment?.DocumentNumber,
                Lines = (r.Lines ?? new List<SupplierPaymentRemittanceLine>())
                    .OrderBy(l => l.DueDate ?? l.DocumentDate)
                    .ThenBy(l => l.DocumentNumber)
                    .Select(l => new SupplierPaymentRemittanceLineDto
                    {
                        RemittanceLineId = l.RemittanceLineId,
                        RemittanceId = l.RemittanceId,
                        InvoiceDocumentId = l.InvoiceDocumentId,
                        JournalLineId = l.JournalLineId,
                        DocumentNumber = l.DocumentNumber,
                        Reference = l.Reference,
                        DocumentDate = l.DocumentDate,
                        DueDate = l.DueDate,
                        InvoiceTotal = l.InvoiceTotal,
                        ForeignInvoiceTotal = l.ForeignInvoiceTotal,
                        AmountDue = l.AmountDue,
                        ForeignAmountDue = l.ForeignAmountDue
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Read-only: entities are loaded without tracking and nothing is saved, so this can be
        /// called repeatedly while the user adjusts options.
        /// </summary>
        public async Task<SupplierBankExportPreviewDto> PreviewSupplierBankExportAsync(SupplierBankExportOptionsDto? options = null)
        {
            // A null options argument behaves exactly like an empty options object, so every
            // default below applies.
            if (options == null) options = new SupplierBankExportOptionsDto();

            var company = await _context.CompanyInformation.AsNoTracking().FirstOrDefaultAsync();
            List<Models.BankSyncAccount>? syncAccounts = null;
        try 
        { 
            // If this query throws, the exception is discarded and syncAccounts stays null, and
            // the fallback extraction below is called with null.
            syncAccounts = await _context.BankSyncAccounts.AsNoTracking().ToListAsync(); 
        } 
        catch { }

            var (fallbackBranch, fallbackAccount, fallbackBankName) = PayrollExportService.ExtractFallbackBankDetails(company, syncAccounts);

            // Only remittances already transferred for payment are candidates, ordered by
            // remittance number so preview rows and sample output follow the same order.
            var candidates = await _context.SupplierPaymentRemittances
                .AsNoTracking()
                .Include(r => r.Supplier)
                .Include(r => r.BankAccount)
                .Include(r => r.Currency)
                .Include(r => r.Lines)
                .Where(r => r.Status == SupplierPaymentRemittanceStatus.TransferredForPayment)
                .OrderBy(r => r.RemittanceNumber)
                .ToListAsync();

            // Every option left blank is replaced here: prefix "Supplier Payments", company name
            // from the company record or "Company", and branch and account from the fallbacks. The
            // narrative appends the action date in dd/MM/yyyy with invariant culture, e.g. prefix
            // "  Suppliers " becomes "Suppliers" followed by a space and the date.
            var actionDate = options.ActionDate ?? DateTime.Today;
            string defaultBatchLabelPrefix = !string.IsNullOrWhiteSpace(options.BatchLabelPrefix) ? options.BatchLabelPrefix.Trim() : "Supplier Payments";
            string defaultNarrative = defaultBatchLabelPrefix + " " + actionDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string defaultCompanyName = string.IsNullOrWhiteSpace(options.CompanyName) ? (company?.CompanyName ?? "Company") : options.CompanyName.Trim();
            string effectiveCompanyBranchCode = !string.IsNullOrWhiteSpace(options.CompanyBranchCode) ? options.CompanyBranchCode.Trim() : fallbackBranch;
            string effectiveCompanyAccountNumber = !string.IsNullOrWhiteSpace(options.CompanyAccountNumber) ? options.CompanyAccountNumber.Trim() : fallbackAccount;

            // TotalRemittancesCount counts every transferred remittance, including ones later
            // excluded for a zero amount or deselection.
            var preview = new SupplierBankExportPreviewDto
            {
                ActionDate = actionDate,
                BatchLabelPrefix = defaultBatchLabelPrefix,
                BatchNarrative = defaultNarrative,
                CompanyName = defaultCompanyName,
                CompanyBankName = fallbackBankName,
                CompanyBranchCode = effectiveCompanyBranchCode,
                CompanyAccountNumber = effectiveCompanyAccountNumber,
                TotalRemittancesCount = candidates.Count
            };

            foreach (var r in candidates)
            {
                var sup = r.Supplier;
                // Trimmed values are what the row shows; digit checks run on these trimmed values.
                string branchCode = (sup?.BranchCode ?? string.Empty).Trim();
                string accountNumber = (sup?.AccountNumber ?? string.Empty).Trim();

                // Digits only checks
                string bDigits = new string((branchCode ?? string.Empty).Where(char.IsDigit).ToArray());
                string aDigits = new string((accountNumber ?? string.Empty).Where(char.IsDigit).ToArray());

                // Amount is checked before bank details, so a zero or negative total gets only the
                // exclusion warning even if bank details are also missing.
                bool hasPositiveAmount = r.TotalAmount > 0;
                bool hasValidBankDetails = !string.IsNullOrEmpty(bDigits) && !string.IsNullOrEmpty(aDigits);

                string? warning = null;
                if (!hasPositiveAmount) warning = "Zero Amount (Excluded)";
                else if (!hasValidBankDetails)
                {
                    // The warning names whichever part has no digits; for example branch "ABC"
                    // with account "123" yields "Missing Branch Code".
                    if (string.IsNullOrEmpty(bDigits) && string.IsNullOrEmpty(aDigits)) warning = "Missing Branch Code & Account No";
                    else if (string.IsNullOrEmpty(bDigits)) warning = "Missing Branch Code";
                    else warning = "Missing Account No";
                }

                // Missing bank details do not exclude a row; it is only flagged. A non-empty
                // selection narrows inclusion to selected ids, but a selected row with a
                // non-positive amount still stays excluded.
                bool included = hasPositiveAmount;
                if (options.SelectedRemittanceIds != null && options.SelectedRemittanceIds.Count > 0)
                {
                    included = hasPositiveAmount && options.SelectedRemittanceIds.Contains(r.RemittanceId);
                }

                // Beneficiary name prefers the account holder name over the supplier name; account
                // type defaults to "Current" both for display and for the ACB type code; reference
                // falls back to the remittance number. StatusName is fixed because the query
                // admits only that status.
                preview.Remittances.Add(new SupplierBankExportRowDto
                {
                    RemittanceId = r.RemittanceId,
                    RemittanceNumber = r.RemittanceNumber,
                    SupplierAccountId = r.SupplierAccountId,
                    SupplierName = sup?.SupplierName ?? "Unknown Supplier",
                    BeneficiaryName = !string.IsNullOrWhiteSpace(sup?.AccountHolderName) ? sup!.AccountHolderName!.Trim() : (sup?.SupplierName ?? "Supplier").Trim(),
                    BankName = sup?.BankName ?? string.Empty,
                    BranchCode = branchCode,
                    AccountNumber = accountNumber,
                    AccountType = string.IsNullOrWhiteSpace(sup?.AccountType) ? "Current" : sup!.AccountType!.Trim(),
                    AcbAccountTypeCode = PayrollExportService.MapAcbAccountTypeCode(string.IsNullOrWhiteSpace(sup?.AccountType) ? "Current" : sup!.AccountType!.Trim()),
                    Reference = !string.IsNullOrWhiteSpace(r.Reference) ? r.Reference!.Trim() : r.RemittanceNumber,
                    InvoiceCount = r.Lines?.Count ?? 0,
                    TotalAmount = r.TotalAmount,
                    StatusName = "Transferred for Payment",
                    IsIncludedByDefault = included,
                    HasValidBankDetails = hasValidBankDetails,
                    ValidationWarning = warning
                });
            }

            // Totals cover only default-included rows; MissingBankDetailsCount counts included
            // rows that lack digits, which will still be rendered into the sample.
            var payableRows = preview.Remittances.Where(r => r.IsIncludedByDefault).ToList();
            preview.PayableRemittancesCount = payableRows.Count;
            preview.MissingBankDetailsCount = payableRows.Count(r => !r.HasValidBankDetails);
            preview.TotalPayableAmount = payableRows.Sum(r => r.TotalAmount);

            // A separate options object with every field defaulted is passed to the renderer so
            // the sample does not depend on blanks. Its selection is replaced by the included row
            // ids, so the sample matches the preview's inclusion rules rather than the raw
            // selection.
            var effectiveOptions = new SupplierBankExportOptionsDto
            {
                Format = options.Format ?? "StandardBankBusiness",
                ActionDate = actionDate,
                BatchLabelPrefix = defaultBatchLabelPrefix,
                CompanyName = defaultCompanyName,
                CompanyBranchCode = effectiveCompanyBranchCode,
                CompanyAccountNumber = effectiveCompanyAccountNumber,
                CompanyAccountType = options.CompanyAccountType ?? "1",
                AcbUserCode = options.AcbUserCode ?? "0001",
                AcbSequenceNumber = options.AcbSequenceNumber ?? "0001",
                AcbDestinationCode = options.AcbDestinationCode ?? "0001",
                AcbEntryClass = options.AcbEntryClass ?? "SUPPLIERS",
                AcbRecordType = options.AcbRecordType ?? "10",
                SelectedRemittanceIds = payableRows.Select(r => r.RemittanceId).ToList()
            };

            // Filtering candidates keeps the remittance-number order from the query.
            var selectedPreviewRemittances = candidates
                .Where(r => effectiveOptions.SelectedRemittanceIds.Contains(r.RemittanceId))
                .ToList();
            preview.SampleFilePreview = GenerateSupplierBankContentByFormat(selectedPreviewRemittances, effectiveOptions);

            return preview;
        }

        /// <summary>
        /// Unlike the preview, this mutates the caller's options object and may write to the
        /// database before rendering.
        /// </summary>
        public async Task<(string Content, string MimeType, string FileName)> GenerateSupplierBankExportFileAsync(SupplierBankExportOptionsDto? options = null)
        {
            if (options == null) options = new SupplierBankExportOptionsDto();

            // The company record is loaded with tracking so that the bank code changes below are
            // persisted by SaveChangesAsync.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync();
            List<Models.BankSyncAccount>? syncAccounts = null;
        try 
        { 
            syncAccounts = await _context.BankSyncAccounts.AsNoTracking().ToListAsync(); 
        } 
        catch { }

            var (fallbackBranch, fallbackAccount, fallbackBankName) = PayrollExportService.ExtractFallbackBankDetails(company, syncAccounts);

            // Blanks are filled on the passed options object itself, so the caller sees the
            // resolved company name and bank details afterwards.
            if (string.IsNullOrWhiteSpace(options.CompanyName)) options.CompanyName = company?.CompanyName ?? "Company";
            if (string.IsNullOrWhiteSpace(options.CompanyBranchCode)) options.CompanyBranchCode = fallbackBranch;
            if (string.IsNullOrWhiteSpace(options.CompanyAccountNumber)) options.CompanyAccountNumber = fallbackAccount;

            // Update company bank codes if requested
            if (options.SaveCompanyBankDetails && company != null)
            {
                // Values are compared and stored trimmed, and blanks are never written. Because
                // blanks were filled from fallbacks above, a fallback value can be what gets
                // written back to the company record.
                bool companyUpdated = false;
                if (!string.IsNullOrWhiteSpace(options.CompanyBranchCode) && company.BankBranchCode != options.CompanyBranchCode.Trim())
                {
                    company.BankBranchCode = options.CompanyBranchCode.Trim();
                    companyUpdated = true;
                }
                if (!string.IsNullOrWhiteSpace(options.CompanyAccountNumber) && company.BankAccountNumber != options.CompanyAccountNumber.Trim())
                {
                    company.BankAccountNumber = options.CompanyAccountNumber.Trim();
                    companyUpdated = true;
                }
                if (companyUpdated)
                {
                    // Saving happens only when a value actually changed, and before the
                    // remittances are queried.
                    await _context.SaveChangesAsync();
                }
            }

            // Same query as the preview, so the preview's sample and the exported file draw from
            // the same remittance set.
            var allTransferred = await _context.SupplierPaymentRemittances
                .AsNoTracking()
                .Include(r => r.Supplier)
                .Include(r => r.BankAccount)
                .Include(r => r.Currency)
                .Include(r => r.Lines)
                .Where(r => r.Status == SupplierPaymentRemittanceStatus.TransferredForPayment)
                .OrderBy(r => r.RemittanceNumber)
                .ToListAsync();

            List<SupplierPaymentRemittance> selectedRemittances;
            // An explicit selection is honoured as given without the amount filter, and ids not
            // among transferred remittances are ignored. A null or empty selection means all
            // remittances with a positive total.
            if (options.SelectedRemittanceIds != null && options.SelectedRemittanceIds.Count > 0)
            {
                var selectedSet = new HashSet<Guid>(options.SelectedRemittanceIds);
                selectedRemittances = allTransferred.Where(r => selectedSet.Contains(r.RemittanceId)).ToList();
            }
            else
            {
                selectedRemittances = allTransferred.Where(r => r.TotalAmount > 0).ToList();
            }

            // The date part of the file name uses yyyyMMdd with invariant culture, so it is digits
            // only regardless of server culture.
            var actionDate = options.ActionDate ?? DateTime.Today;
            string dateStr = actionDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);

            // Rendering receives the mutated options, so format-specific defaults are left to the
            // individual writers here, unlike the preview's fully defaulted copy.
            string content = GenerateSupplierBankContentByFormat(selectedRemittances, options);

            // Format checks run in the same order as in GenerateSupplierBankContentByFormat so the
            // MIME type and extension match the content; both "GenericCsv" and "CSV" match
            // case-insensitively.
            if (string.Equals(options.Format, "GenericCsv", StringComparison.OrdinalIgnoreCase) || string.Equals(options.Format, "CSV", StringComparison.OrdinalIgnoreCase))
            {
                return (content, "text/csv", $"Supplier_Payments_CSV_{dateStr}.csv");
            }

            if (PayrollExportService.IsCapitecBatchCsvFormat(options.Format))
            {
                return (content, "text/csv", $"Capitec_Batch_Suppliers_{dateStr}.csv");
            }

            if (PayrollExportService.IsFnbBatchCsvFormat(options.Format))
            {
                return (content, "text/csv", $"FNB_Batch_Suppliers_{dateStr}.csv");
            }

            // The ACB layouts are named per bank here, and anything else falls through to the
            // default text file name.
            if (PayrollExportService.IsFnbAcbFormat(options.Format))
            {
                return (content, "text/plain", $"FNB_ACB_Suppliers_{dateStr}.txt");
            }

            if (PayrollExportService.IsCapitecAcbFormat(options.Format))
            {
                return (content, "text/plain", $"Capitec_ACB_Suppliers_{dateStr}.txt");
            }

            return (content, "text/plain", $"StdBank_Suppliers_{dateStr}.txt");
        }

        /// <summary>
        /// First match wins: the generic CSV names, then the two batch CSV checks, then the ACB
        /// check, and any remaining format, including a null one, goes to the default writer.
        /// </summary>
        public static string GenerateSupplierBankContentByFormat(IEnumerable<SupplierPaymentRemittance> remittances, SupplierBankExportOptionsDto options)
        {
            if (string.Equals(options.Format, "GenericCsv", StringComparison.OrdinalIgnoreCase) || string.Equals(options.Format, "CSV", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateSupplierGenericCsvContent(remittances, options);
            }
            
            if (PayrollExportService.IsCapitecBatchCsvFormat(options.Format))
            {
                return GenerateSupplierCapitecBatchCsvContent(remittances, options);
            }
            
            if (PayrollExportService.IsFnbBatchCsvFormat(options.Format))
            {
                return GenerateSupplierFnbBatchCsvContent(remittances, options);
            }
            
            if (PayrollExportService.IsAcbFormat(options.Format))
            {
                return GenerateSupplierAcbContent(remittances, options);
            }
            
            return GenerateSupplierStandardBankContent(remittances, options);
        }
    }
}
