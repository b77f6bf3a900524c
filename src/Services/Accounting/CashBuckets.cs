/*
 * Groups bank movements into named buckets, assigns each bucket to one of three statement
 * sections, and builds a zeroed total for every bucket. The three arrays decide each bucket's
 * section. SectionOf checks them in order, and Empty joins them into one dictionary keyed by
 * bucket name.
 */
namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// The named buckets bank movements are grouped into, and the statement section each one reports under.
/// </summary>
public static class CashBuckets
{
    public const string CustomerCollections = "Customer Collections";
    public const string OtherIncome = "Interest & Other Income";
    public const string Payroll = "Payroll & Benefits";
    public const string Suppliers = "Suppliers & Direct Costs";
    public const string Overheads = "Overheads & Facilities";
    public const string Taxes = "Taxes & Compliance (SARS)";
    public const string FinanceCosts = "Finance Costs (Interest & Fees)";
    public const string DebtPrincipal = "Debt Principal Repayments";
    public const string Capex = "CAPEX (Asset Purchases)";
    public const string DividendsDrawings = "Dividends & Drawings";
    /// <summary>
    /// Although it records inflows, this bucket sits in NonOperatingBuckets, so SectionOf reports
    /// it as NON_OPERATING.
    /// </summary>
    public const string FinancingInflows = "Financing & Capital Inflows";
    public const string Suspense = "Clearing & Suspense (Unclassified)";

    public const string SectionInflows = "INFLOWS";
    public const string SectionOperatingOutflows = "OPERATING_OUTFLOWS";
    public const string SectionNonOperating = "NON_OPERATING";

    public static readonly string[] InflowBuckets = { CustomerCollections, OtherIncome };

    public static readonly string[] OperatingOutflowBuckets = { Payroll, Suppliers, Overheads, Taxes, FinanceCosts };

    /// <summary>
    /// Each bucket must appear in only one array, or the ToDictionary call in Empty throws on the
    /// duplicate key.
    /// </summary>
    public static readonly string[] NonOperatingBuckets = { DebtPrincipal, Capex, DividendsDrawings, FinancingInflows, Suspense };

    /// <summary>Section a bucket reports under; anything not an inflow or operating outflow is non-operating.</summary>
    public static string SectionOf(string bucket)
    {
        // The match is exact and case-sensitive, so a null, misspelled or differently cased name
        // such as "payroll & benefits" falls through to NON_OPERATING.
        if (InflowBuckets.Contains(bucket)) return SectionInflows;
        if (OperatingOutflowBuckets.Contains(bucket)) return SectionOperatingOutflows;
        return SectionNonOperating;
    }

    /// <summary>Every bucket at zero.</summary>
    public static Dictionary<string, decimal> Empty() =>
        InflowBuckets
            .Concat(OperatingOutflowBuckets)
            .Concat(NonOperatingBuckets)
            .ToDictionary(b => b, _ => 0m);
}
