using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Payroll
{
    /// <summary>
    /// Field helpers shared by the fixed-width and CSV bank payment files.
    /// </summary>
    public static class PayrollExportService
    {
        /// <summary>
        /// Left-aligns the text in a field of exactly len characters: padded with spaces, cut when
        /// longer.
        /// </summary>
        public static string StrFormat(string value, int len)
        {
            var s = value ?? string.Empty;
            return s.Length > len ? s.Substring(0, len) : s.PadRight(len);
        }

        /// <summary>
        /// Right-aligns the digits of the value in a zero-filled field of exactly len characters;
        /// when longer, the rightmost digits are kept.
        /// </summary>
        public static string StrFormatZero(string value, int len)
        {
            var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
            return digits.Length > len ? digits.Substring(digits.Length - len) : digits.PadLeft(len, '0');
        }

        public static string StrFormatZero(long value, int len) => StrFormatZero(value.ToString(System.Globalization.CultureInfo.InvariantCulture), len);

        /// <summary>
        /// The amount in whole cents without a decimal point, e.g. 1234.5 gives "123450".
        /// </summary>
        public static string RemoveDecimal(decimal amount) =>
            ((long)Math.Round(amount * 100, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// ACB account type code: 1 current/cheque, 2 savings, 3 transmission, 4 bond,
        /// 6 subscription share. A code already given as a digit is kept; anything else is 1.
        /// </summary>
        public static string MapAcbAccountTypeCode(string accountType)
        {
            var t = (accountType ?? string.Empty).Trim().ToLowerInvariant();
            if (t.Length == 1 && char.IsDigit(t[0])) return t;
            if (t.Contains("saving")) return "2";
            if (t.Contains("transmission")) return "3";
            if (t.Contains("bond")) return "4";
            if (t.Contains("subscription")) return "6";
            return "1";
        }

        private static string Key(string format) => new string((format ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        public static bool IsFnbAcbFormat(string format) => Key(format) == "fnbacb";
        public static bool IsCapitecAcbFormat(string format) => Key(format) == "capitecacb";
        public static bool IsFnbBatchCsvFormat(string format) => Key(format) is "fnbbatchcsv" or "fnbcsv";
        public static bool IsCapitecBatchCsvFormat(string format) => Key(format) is "capitecbatchcsv" or "capiteccsv";
        /// <summary>
        /// Any ACB layout: the generic one ("Acb", "StandardBankAcb") and the FNB and Capitec ones.
        /// </summary>
        public static bool IsAcbFormat(string format) => Key(format).EndsWith("acb");

        /// <summary>
        /// The company's own branch code, account number and bank name: from the company record
        /// where set, else from the first active bank sync account (with the bank's universal
        /// branch code); blanks when neither has them.
        /// </summary>
        public static (string BranchCode, string AccountNumber, string BankName) ExtractFallbackBankDetails(CompanyInformation company, List<BankSyncAccount> syncAccounts)
        {
            var branch = company?.BankBranchCode?.Trim() ?? string.Empty;
            var account = company?.BankAccountNumber?.Trim() ?? string.Empty;
            var bankName = company?.BankName?.Trim() ?? string.Empty;
            var sync = syncAccounts?.FirstOrDefault(a => a.IsActive && !string.IsNullOrWhiteSpace(a.AccountNumber));
            if (sync != null)
            {
                if (account.Length == 0) account = sync.AccountNumber.Trim();
                if (bankName.Length == 0) bankName = sync.BankType.ToString();
                if (branch.Length == 0) branch = sync.BankType switch
                {
                    BankType.FNB => "250655",
                    BankType.ABSA => "632005",
                    BankType.StandardBank => "051001",
                    BankType.Nedbank => "198765",
                    BankType.Capitec => "470010",
                    BankType.Investec => "580105",
                    BankType.Discovery => "679000",
                    _ => string.Empty
                };
            }
            return (branch, account, bankName);
        }
    }
}
