using System.Text.RegularExpressions;

namespace Talnomex.Backend.Services.Payroll;

public class PayrollService
{
    /// <summary>
    /// Sort key that orders employee codes naturally: digit runs are zero-padded, so "E2" sorts
    /// before "E10". A null code gives an empty key.
    /// </summary>
    public static string BuildNaturalCodeKey(string? code) =>
        Regex.Replace((code ?? string.Empty).Trim().ToUpperInvariant(), @"\d+", m => m.Value.PadLeft(10, '0'));
}
