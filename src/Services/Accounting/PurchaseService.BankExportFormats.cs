/*
 * Builds bank upload files for supplier payments from a set of remittances and one options object.
 * There are five formats: a fixed-width layout with SB, SD, SC and ST records, a 180-character
 * ACB-style layout, two CSV batch layouts and a generic quoted CSV. Each generator is static and
 * independent of the others, and each reads the remittances in one pass. Each skips amounts of
 * zero or less, and returns the whole file as one string. All five resolve the beneficiary name
 * the same way: the account holder name, then the supplier name, then the literal "Supplier". The
 * fixed-width fields are built with Payroll.PayrollExportService.StrFormat and StrFormatZero, and
 * the CSV text is cleaned by the helpers at the end of the file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using System.Text.Json;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        /// <summary>
        /// Writes one SB header line, one SD line per positive remittance, one SC line for the
        /// paying company and one ST line with the count and hash total, each ending in CRLF. With
        /// no positive remittances, the file still has its SB, SC and ST lines, and the ST count is
        /// zero.
        /// </summary>
        public static string GenerateSupplierStandardBankContent(IEnumerable<SupplierPaymentRemittance> remittances, SupplierBankExportOptionsDto options)
        {
            // A missing action date falls back to today, so options must not be null, though every
            // other option may be.
            var actionDate = options.ActionDate ?? DateTime.Today;
            var formattedDate = actionDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            var batchDate = actionDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // The batch name is the label followed by the dd/MM/yyyy date, and it is reused in
            // both name fields of the SC record.
            var batchLabel = !string.IsNullOrWhiteSpace(options.BatchLabelPrefix) ? options.BatchLabelPrefix.Trim() : "Supplier Payments";
            var batchName = $"{batchLabel} {batchDate}";
            // CompanyName, branch code and account are trimmed, and null becomes empty, so the
            // later Length and Substring calls cannot fail.
            var uploadingBankName = (options.CompanyName ?? string.Empty).Trim();
            var uploadingBranchCode = (options.CompanyBranchCode ?? string.Empty).Trim();
            var uploadingAcc = (options.CompanyAccountNumber ?? string.Empty).Trim();

            var fileContent = new System.Text.StringBuilder();
            
            // SB Header
            var headerContent = Payroll.PayrollExportService.StrFormat("SB" + formattedDate + batchName, 143);
            fileContent.Append(headerContent).Append("\r\n");

            // Only positive remittances are counted and summed, so the ST trailer matches the
            // number of SD lines actually written.
            int recordCount = 0;
            long hashTotal = 0;
            // This is the company name cut to the 47-character width of the SD reference field,
            // and it is used only when the built reference is blank.
            var uploadingBankNameSd = uploadingBankName.Length > 47 ? uploadingBankName.Substring(0, 47) : uploadingBankName;

            foreach (var r in remittances)
            {
                // Amounts of zero or less produce no line and do not touch the count or hash
                // total.
                if (r.TotalAmount <= 0) continue;

                var supplier = r.Supplier;
                var benBranch = supplier?.BranchCode ?? string.Empty;
                var benAcc = supplier?.AccountNumber ?? string.Empty;
                
                // The else branch guards the null supplier with `?.`, and the first branch runs
                // only when the holder name is non-blank, which means the supplier is not null
                // there.
                var name = !string.IsNullOrWhiteSpace(supplier?.AccountHolderName) 
                    ? supplier.AccountHolderName.Trim() 
                    : (supplier?.SupplierName ?? "Supplier").Trim();

                // The hash total adds the amount in whole cents, with midpoints rounded away from
                // zero, so 0.125 gives 12.5 cents, which becomes 13. The SD amount field itself
                // comes from RemoveDecimal instead.
                var amtCents = (long)Math.Round(r.TotalAmount * 100, MidpointRounding.AwayFromZero);
                hashTotal += amtCents;
                recordCount++;

                // The reference is CompanyName plus the remittance Reference when one is set.
                // Otherwise it is CompanyName plus the RemittanceNumber, or the bare
                // RemittanceNumber when there is no company name.
                string ref47 = !string.IsNullOrWhiteSpace(r.Reference) 
                    ? (uploadingBankName + " " + r.Reference).Trim() 
                    : (!string.IsNullOrWhiteSpace(uploadingBankName) ? (uploadingBankName + " " + r.RemittanceNumber).Trim() : r.RemittanceNumber);
                
                // The reference is cut to 47 characters before formatting, so the longest 47
                // characters are kept from the front.
                if (ref47.Length > 47) ref47 = ref47.Substring(0, 47);

                // SD Record
                var sd = "SD0010000000000C" +
                      Payroll.PayrollExportService.StrFormatZero(benBranch, 6) +
                      Payroll.PayrollExportService.StrFormatZero(benAcc, 13) +
                      Payroll.PayrollExportService.StrFormat(name, 30) +
                      Payroll.PayrollExportService.StrFormat(" ", 16) +
                      Payroll.PayrollExportService.StrFormatZero(Payroll.PayrollExportService.RemoveDecimal(r.TotalAmount), 15) +
                      Payroll.PayrollExportService.StrFormat(string.IsNullOrWhiteSpace(ref47) ? uploadingBankNameSd : ref47, 47);

                // Each SD line begins with a fixed prefix and a C, followed by the beneficiary's
                // branch, account, name, a blank filler, the amount and the reference.
                fileContent.Append(sd).Append("\r\n");
            }

            // SC Record
            var sc = "SC001" +
                  Payroll.PayrollExportService.StrFormat(batchName, 30) +
                  "D" +
                  Payroll.PayrollExportService.StrFormatZero(uploadingBranchCode, 6) +
                  Payroll.PayrollExportService.StrFormatZero(uploadingAcc, 13) +
                  Payroll.PayrollExportService.StrFormat(batchName, 30) +
                  Payroll.PayrollExportService.StrFormat(uploadingBankName, 58);
            // The SC record carries the company branch and account with a fixed D between the
            // batch name and the branch.
            fileContent.Append(sc).Append("\r\n");

            // ST Record
            var st = "ST0000001" +
                  Payroll.PayrollExportService.StrFormatZero(recordCount, 7) +
                  "001" +
                  Payroll.PayrollExportService.StrFormatZero(hashTotal, 30) +
                  Payroll.PayrollExportService.StrFormat(" ", 94);
            // The ST record uses the same recordCount and hashTotal that the loop accumulated. For
            // example, amounts of 100.00 and 50.50 give a count of 2 and a hash of 15050.
            fileContent.Append(st).Append("\r\n");

            // The returned string ends with CRLF after the trailer line.
            return fileContent.ToString();
        }

        /// <summary>
        /// Writes a 180-character record file in this order: header 02, user header 04, one detail
        /// per positive remittance, one contra record for the company account, user trailer 92 and
        /// outer trailer 94. Each record passes through StrFormat with the Record width and ends in
        /// CRLF.
        /// </summary>
        public static string GenerateSupplierAcbContent(IEnumerable<SupplierPaymentRemittance> remittances, SupplierBankExportOptionsDto options)
        {
            var actionDate = options.ActionDate ?? DateTime.Today;
            var acbDate = actionDate.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            var batchDate = actionDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var batchLabel = !string.IsNullOrWhiteSpace(options.BatchLabelPrefix) ? options.BatchLabelPrefix.Trim() : "Supplier Payments";
            var batchName = $"{batchLabel} {batchDate}";
            var userName = (options.CompanyName ?? string.Empty).Trim();
            // When CompanyBranchCode is blank, the default branch is one of these two fixed codes,
            // chosen by IsFnbAcbFormat on the requested format.
            var uploadingBankCode = Payroll.PayrollExportService.IsFnbAcbFormat(options.Format) ? "250655" : "470010";
            var uploadingBranchCode = !string.IsNullOrWhiteSpace(options.CompanyBranchCode) ? options.CompanyBranchCode.Trim() : uploadingBankCode;
            var uploadingAcc = (options.CompanyAccountNumber ?? string.Empty).Trim();
            var uploadingAccType = Payroll.PayrollExportService.MapAcbAccountTypeCode(options.CompanyAccountType);
            // The user code, sequence number and destination code each default to "0001" when
            // blank, and each goes through StrFormatZero with width 4.
            var userCode = Payroll.PayrollExportService.StrFormatZero(string.IsNullOrWhiteSpace(options.AcbUserCode) ? "0001" : options.AcbUserCode, 4);
            var actionDateCode = Payroll.PayrollExportService.StrFormatZero(string.IsNullOrWhiteSpace(options.AcbSequenceNumber) ? "0001" : options.AcbSequenceNumber, 4);
            var destinationCode = Payroll.PayrollExportService.StrFormatZero(string.IsNullOrWhiteSpace(options.AcbDestinationCode) ? "0001" : options.AcbDestinationCode, 4);
            var entryClass = Payroll.PayrollExportService.StrFormat(string.IsNullOrWhiteSpace(options.AcbEntryClass) ? "SUPPLIERS" : options.AcbEntryClass.Trim().ToUpperInvariant(), 10);
            // An AcbRecordType of "12" switches the detail records to type 12 and the contra
            // record to 52. Any other value, including null, gives 10 and 50.
            var alreadyProcessedNet = string.Equals(options.AcbRecordType?.Trim(), "12", StringComparison.OrdinalIgnoreCase);
            var detailTx = alreadyProcessedNet ? "12" : "10";
            var creditTrace = alreadyProcessedNet ? "52" : "50";

            var fileContent = new System.Text.StringBuilder();
            // Record is the fixed line width applied to every record, after its content has been
            // built.
            const int Record = 180;
            var entryRecordCount = 0;

            // actionDateCode appears twice in the header, followed by the yyMMdd date and the
            // destination code.
            var headerContent = "02" + actionDateCode + actionDateCode + acbDate + destinationCode + Payroll.PayrollExportService.StrFormat(" ", 160);
            fileContent.Append(Payroll.PayrollExportService.StrFormat(headerContent, Record)).Append("\r\n");
            // entryRecordCount counts every record written, including the headers, so it can be
            // reported in the final 94 trailer.
            entryRecordCount++;

            var userHeaderContent = "04" + userCode + actionDateCode + acbDate + Payroll.PayrollExportService.StrFormat(userName, 30) + entryClass + Payroll.PayrollExportService.StrFormat(" ", 124);
            fileContent.Append(Payroll.PayrollExportService.StrFormat(userHeaderContent, Record)).Append("\r\n");
            entryRecordCount++;

            var detailCount = 0;
            long creditTotalCents = 0;
            long creditAccountHashTotal = 0;

            foreach (var r in remittances)
            {
                // Amounts of zero or less are skipped before anything is counted, so detailCount,
                // creditTotalCents and the hash cover only written details.
                if (r.TotalAmount <= 0) continue;

                var supplier = r.Supplier;
                var txBankCode = Payroll.PayrollExportService.StrFormatZero(supplier?.BranchCode, 6);
                // Only the digits of the account number are kept, so spaces and dashes do not
                // affect length or hashing.
                var beneficiaryAcc = new string((supplier?.AccountNumber ?? string.Empty).Where(char.IsDigit).ToArray());
                string txBranchCode;
                string txBankAcc;
                // A digit string longer than 11 cannot fit the 11-wide field. In that case the
                // field is zero-filled, the full number goes to the 20-wide field, and only its
                // last 11 digits join the hash. For example, "123456789012345" adds 56789012345.
                if (beneficiaryAcc.Length > 11)
                {
                    txBranchCode = new string('0', 11);
                    txBankAcc = Payroll.PayrollExportService.StrFormatZero(beneficiaryAcc, 20);
                    if (long.TryParse(beneficiaryAcc.Substring(beneficiaryAcc.Length - 11), out var accHash)) { creditAccountHashTotal += accHash; }
                }
                else
                {
                    // Accounts of up to 11 digits go in the 11-wide field, the 20-wide field is
                    // blank, and the formatted value joins the hash if it parses as a long.
                    txBranchCode = Payroll.PayrollExportService.StrFormatZero(beneficiaryAcc, 11);
                    txBankAcc = Payroll.PayrollExportService.StrFormat(" ", 20);
                    if (long.TryParse(txBranchCode, out var accHash)) { creditAccountHashTotal += accHash; }
                }

                // A missing supplier account type is mapped as "Current".
                var txType = Payroll.PayrollExportService.MapAcbAccountTypeCode(supplier?.AccountType ?? "Current");
                // The credit total is kept in whole cents, with midpoints rounded away from zero,
                // and it feeds both the contra record and the 92 trailer.
                var amtCents = (long)Math.Round(r.TotalAmount * 100, MidpointRounding.AwayFromZero);
                creditTotalCents += amtCents;
                detailCount++;

                var accName = !string.IsNullOrWhiteSpace(supplier?.AccountHolderName) ? supplier.AccountHolderName.Trim() : (supplier?.SupplierName ?? "Supplier").Trim();
                // The reference falls back from the remittance Reference, to CompanyName plus
                // RemittanceNumber, to the batch name.
                var reference = !string.IsNullOrWhiteSpace(r.Reference) ? r.Reference.Trim() : (!string.IsNullOrWhiteSpace(userName) ? (userName + " " + r.RemittanceNumber).Trim() : batchName);
                // Without a RemittanceNumber, the statement name is SUP plus the four-digit detail
                // position, such as SUP0003 for the third written detail.
                var statementName = !string.IsNullOrWhiteSpace(r.RemittanceNumber) ? r.RemittanceNumber.Trim() : $"SUP{detailCount:D4}";

                var detailRecordContent = detailTx + txBankCode + txBranchCode + txType +
                    Payroll.PayrollExportService.StrFormatZero(amtCents, 11) +
                    acbDate +
                    "0021" +
                    Payroll.PayrollExportService.StrFormat(accName, 30) +
                    Payroll.PayrollExportService.StrFormat(reference, 30) +
                    Payroll.PayrollExportService.StrFormat(statementName, 10) +
                    txBankAcc +
                    Payroll.PayrollExportService.StrFormat(" ", 49);
                // Each detail holds the bank code, branch or short account, account type, amount,
                // date, a fixed "0021" code, name, reference, statement name and long account.
                fileContent.Append(Payroll.PayrollExportService.StrFormat(detailRecordContent, Record)).Append("\r\n");
                entryRecordCount++;
            }

            // The company's own account is added to the same hash as the beneficiary accounts, but
            // only when its formatted value parses as a long.
            var followOnBankCode = Payroll.PayrollExportService.StrFormatZero(uploadingBranchCode, 6);
            var followOnAcc = Payroll.PayrollExportService.StrFormatZero(uploadingAcc, 11);
            if (long.TryParse(followOnAcc, out var followOnAccHash))
            {
                creditAccountHashTotal += followOnAccHash;
            }

            // The contra record takes the 50 or 52 trace code and carries the total of all details
            // as one entry against the company account.
            var creditTotalContent = creditTrace + followOnBankCode + followOnAcc + uploadingAccType +
                Payroll.PayrollExportService.StrFormatZero(creditTotalCents, 11) +
                acbDate +
                Payroll.PayrollExportService.StrFormat(userName, 30) +
                Payroll.PayrollExportService.StrFormat(batchName, 30) +
                Payroll.PayrollExportService.StrFormat(" ", 83);
            fileContent.Append(Payroll.PayrollExportService.StrFormat(creditTotalContent, Record)).Append("\r\n");
            entryRecordCount++;

            var userTrailerContent = "92" + userCode + Payroll.PayrollExportService.StrFormatZero(detailCount, 6) +
                Payroll.PayrollExportService.StrFormatZero(creditTotalCents, 12) +
                Payroll.PayrollExportService.StrFormatZero(creditAccountHashTotal, 12) +
                Payroll.PayrollExportService.StrFormat(" ", 144);
            // The user trailer repeats the detail count, the credit total and the account hash
            // total that the loop built.
            fileContent.Append(Payroll.PayrollExportService.StrFormat(userTrailerContent, Record)).Append("\r\n");
            entryRecordCount++;

            // This extra increment counts the 94 trailer itself before it is written. Two payments
            // therefore give 2 headers, 2 details, 1 contra and 2 trailers, which is 7.
            entryRecordCount++;

            var outerTrailerContent = "94" + Payroll.PayrollExportService.StrFormatZero(entryRecordCount, 6) +
                Payroll.PayrollExportService.StrFormat(" ", 172);
            fileContent.Append(Payroll.PayrollExportService.StrFormat(outerTrailerContent, Record)).Append("\r\n");

            return fileContent.ToString();
        }

        /// <summary>
        /// Writes a CSV with a fixed first line, a second line with the date and the company's
        /// digits-only account, then one line per positive remittance. Every line ends in CRLF.
        /// </summary>
        public static string GenerateSupplierFnbBatchCsvContent(IEnumerable<SupplierPaymentRemittance> remittances, SupplierBankExportOptionsDto options)
        {
            var actionDate = options.ActionDate ?? DateTime.Today;
            var batchDate = actionDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var batchLabel = !string.IsNullOrWhiteSpace(options.BatchLabelPrefix) ? options.BatchLabelPrefix.Trim() : "Supplier Payments";
            var batchName = $"{batchLabel} {batchDate}";
            var uploadingUserName = (options.CompanyName ?? string.Empty).Trim();
            // Only the digits of the company account are written on the second line.
            var uploadingAcc = new string((options.CompanyAccountNumber ?? string.Empty).Where(char.IsDigit).ToArray());

            var fileContent = new System.Text.StringBuilder();
            fileContent.Append("BInnings,1.0\r\n");
            // The second line uses the dd/MM/yyyy date, not the batch name.
            fileContent.Append($"{batchDate},{uploadingAcc}\r\n");
            
            int detailCount = 0;
            foreach (var r in remittances)
            {
                // detailCount rises only for written rows, so the SUP fallback numbers follow row
                // order among positive amounts.
                if (r.TotalAmount <= 0) continue;
                detailCount++;

                var supplier = r.Supplier;
                var accName = !string.IsNullOrWhiteSpace(supplier?.AccountHolderName) ? supplier.AccountHolderName.Trim() : (supplier?.SupplierName ?? "Supplier").Trim();
                // Account number and branch code go into the row without cleaning, so the account
                // is reduced to its digits first.
                var beneficiaryAcc = new string((supplier?.AccountNumber ?? string.Empty).Where(char.IsDigit).ToArray());
                var branchCode = Payroll.PayrollExportService.StrFormatZero(supplier?.BranchCode, 6);
                var amount = r.TotalAmount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                // The reference falls back from the remittance Reference, to CompanyName alone, to
                // the batch name. CleanFnbCsvField then cuts it to 20 characters.
                var reference = !string.IsNullOrWhiteSpace(r.Reference) ? r.Reference.Trim() : (!string.IsNullOrWhiteSpace(uploadingUserName) ? uploadingUserName : batchName);
                var supplierRef = !string.IsNullOrWhiteSpace(r.RemittanceNumber) ? r.RemittanceNumber.Trim() : $"SUP{detailCount:D4}";

                // Free-text fields go through CleanFnbCsvField, so no comma, quote or line break
                // can shift the columns. The amount uses invariant F2, so 1500 becomes 1500.00.
                fileContent.Append(
                    $"{CleanFnbCsvField(accName, 30)}," +
                    $"{beneficiaryAcc}," +
                    $"{branchCode}," +
                    $"{amount}," +
                    $"{CleanFnbCsvField(reference, 20)}," +
                    $"{CleanFnbCsvField(supplierRef, 20)}" +
                    "\r\n"
                );
            }

            return fileContent.ToString();
        }

        /// <summary>
        /// Writes a CSV with a column header line, then one CRLF-terminated row per positive
        /// remittance.
        /// </summary>
        public static string GenerateSupplierCapitecBatchCsvContent(IEnumerable<SupplierPaymentRemittance> remittances, SupplierBankExportOptionsDto options)
        {
            var actionDate = options.ActionDate ?? DateTime.Today;
            var batchDate = actionDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var batchLabel = !string.IsNullOrWhiteSpace(options.BatchLabelPrefix) ? options.BatchLabelPrefix.Trim() : "Supplier Payments";
            var batchName = $"{batchLabel} {batchDate}";
            var uploadingUserName = (options.CompanyName ?? string.Empty).Trim();

            var fileContent = new System.Text.StringBuilder();
            // The columns are fixed here, and each row below writes them in this same order.
            fileContent.Append("Beneficiary Name,Account Number,Branch Code,Account Type,Amount,Own Reference,Beneficiary Reference\r\n");
            
            int detailCount = 0;
            foreach (var r in remittances)
            {
                if (r.TotalAmount <= 0) continue;
                detailCount++;

                var supplier = r.Supplier;
                var accName = !string.IsNullOrWhiteSpace(supplier?.AccountHolderName) ? supplier.AccountHolderName.Trim() : (supplier?.SupplierName ?? "Supplier").Trim();
                var beneficiaryAcc = new string((supplier?.AccountNumber ?? string.Empty).Where(char.IsDigit).ToArray());
                var branchCode = Payroll.PayrollExportService.StrFormatZero(supplier?.BranchCode, 6);
                // A blank supplier account type is written as "Current", and it is then cut to 15
                // characters.
                var accountType = string.IsNullOrWhiteSpace(supplier?.AccountType) ? "Current" : supplier.AccountType.Trim();
                var amount = r.TotalAmount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                var supplierRef = !string.IsNullOrWhiteSpace(r.RemittanceNumber) ? r.RemittanceNumber.Trim() : $"SUP{detailCount:D4}";
                // The Own Reference column gets the RemittanceNumber or SUP fallback, and the
                // Beneficiary Reference column gets this reference.
                var reference = !string.IsNullOrWhiteSpace(r.Reference) ? r.Reference.Trim() : (!string.IsNullOrWhiteSpace(uploadingUserName) ? uploadingUserName : batchName);

                // Each text field is cleaned and given its own width, and the amount uses
                // invariant F2 with a dot separator.
                fileContent.Append(
                    $"{CleanCapitecCsvField(accName, 30)}," +
                    $"{beneficiaryAcc}," +
                    $"{branchCode}," +
                    $"{CleanCapitecCsvField(accountType, 15)}," +
                    $"{amount}," +
                    $"{CleanCapitecCsvField(supplierRef, 20)}," +
                    $"{CleanCapitecCsvField(reference, 30)}" +
                    "\r\n"
                );
            }

            return fileContent.ToString();
        }

        /// <summary>
        /// Writes a fully quoted CSV with a header row, then one row per positive remittance, each
        /// line ended by AppendLine with Environment.NewLine.
        /// </summary>
        public static string GenerateSupplierGenericCsvContent(IEnumerable<SupplierPaymentRemittance> remittances, SupplierBankExportOptionsDto options)
        {
            var actionDate = options.ActionDate ?? DateTime.Today;
            var dateStr = actionDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var sb = new System.Text.StringBuilder();
            // The columns are fixed here, and each row below writes them in this same order.
            sb.AppendLine("RemittanceNumber,SupplierName,BeneficiaryName,BankName,BranchCode,AccountNumber,AccountType,Reference,PaymentDate,Amount");

            foreach (var r in remittances)
            {
                if (r.TotalAmount <= 0) continue;
                var s = r.Supplier;
                // Quotes are doubled in the name, beneficiary, bank and reference fields so each
                // can sit inside quotes. For example, 'Big "A" Co' becomes 'Big ""A"" Co'.
                var supplierName = (s?.SupplierName ?? "Supplier").Replace("\"", "\"\"");
                var beneficiaryName = string.IsNullOrWhiteSpace(s?.AccountHolderName) ? s?.SupplierName ?? "Supplier" : s.AccountHolderName;
                beneficiaryName = beneficiaryName.Replace("\"", "\"\"");
                var bank = (s?.BankName ?? string.Empty).Replace("\"", "\"\"");
                // The reference falls back to RemittanceNumber when Reference is blank.
                var reference = (!string.IsNullOrWhiteSpace(r.Reference) ? r.Reference : r.RemittanceNumber).Replace("\"", "\"\"");
                var accType = string.IsNullOrWhiteSpace(s?.AccountType) ? "Current" : s.AccountType.Trim();

                // Every field except Amount is quoted, and the amount uses invariant F2 so the
                // decimal separator is always a dot.
                sb.AppendLine($"\"{r.RemittanceNumber}\",\"{supplierName}\",\"{beneficiaryName}\",\"{bank}\",\"{s?.BranchCode}\",\"{s?.AccountNumber}\",\"{accType}\",\"{reference}\",\"{dateStr}\",{r.TotalAmount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}");
            }

            return sb.ToString();
        }

        private static string Truncate(string value, int maxLen = 255)
        {
            // Null or empty input returns an empty string. Longer input keeps its first maxLen
            // characters, so with the default of 255, a 300-character value becomes 255.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            if (value.Length > maxLen) return value.Substring(0, maxLen);
            return value;
        }

        internal static string CleanFnbCsvField(string val, int maxLen = 30)
        {
            // Commas and line breaks become spaces, and quotes are removed, so the value cannot
            // open a new column or row. For example, "Acme, Ltd" becomes "Acme  Ltd".
            var normalized = (val ?? string.Empty).Replace(",", " ").Replace("\"", "").Replace("\r", " ").Replace("\n", " ").Trim();
            // The second Trim drops a space left at the cut point. For example, "Acme  Ltd" cut to
            // 5 gives "Acme " and returns "Acme".
            return normalized.Length > maxLen ? normalized.Substring(0, maxLen).Trim() : normalized;
        }

        /// <summary>
        /// Does the same cleanup and cutting as CleanFnbCsvField.
        /// </summary>
        internal static string CleanCapitecCsvField(string val, int maxLen = 30)
        {
            // Callers pass widths of 30, 15, 20 and 30, and null input comes back as an empty
            // string.
            var normalized = (val ?? string.Empty).Replace(",", " ").Replace("\"", "").Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length > maxLen ? normalized.Substring(0, maxLen).Trim() : normalized;
        }
    }
}
