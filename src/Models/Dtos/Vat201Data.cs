namespace Talnomex.Backend.Models.Dtos;

/// <summary>
/// VAT 201 return data structure aligned with SARS line items
/// </summary>
public class Vat201Data
{
    // Output Tax (Sales)
    public decimal StandardRateSales { get; set; }           // Line 1
    public decimal StandardRateVat { get; set; }             // Output Tax at 15% on Line 1
    /// <summary>
    /// Computed on each read, so the inclusive total never drifts from the two stored parts.
    /// </summary>
    public decimal StandardRateSalesIncl => StandardRateSales + StandardRateVat; // Line 2
    
    public decimal ZeroRatedSales { get; set; }              // Line 3
    public decimal ExemptSales { get; set; }                 // Line 4
    
    public decimal TotalOutputTax { get; set; }
    
    // Input Tax (Purchases)
    public decimal CapitalGoodsPurchases { get; set; }       // Line 5
    public decimal CapitalGoodsVat { get; set; }             // Input Tax on Capital Goods
    public decimal CapitalGoodsPurchasesIncl => CapitalGoodsPurchases + CapitalGoodsVat; // Line 6
    
    public decimal OtherGoodsPurchases { get; set; }         // Line 7
    public decimal OtherGoodsVat { get; set; }               // Input Tax on Other Goods/Services
    public decimal OtherGoodsPurchasesIncl => OtherGoodsPurchases + OtherGoodsVat;    // Line 8
    
    public decimal TotalInputTax { get; set; }
    
    // Net VAT
    public decimal NetVatPayable { get; set; }               // Total Output Tax - Total Input Tax (Positive = Pay, Negative = Refund)
}
