/*
 * Carries one account's revaluation figures as plain settable properties; nothing here computes
 * one value from another.
 */
namespace Talnomex.Backend.Services.Accounting
{
    public class RevaluationBalance
    {
        public Guid AccountId { get; set; }
        public Guid? CustomerAccountId { get; set; }
        public Guid? SupplierAccountId { get; set; }
        public string AccountName { get; set; } = string.Empty;
        /// <summary>
        /// Stays "Bank / GL" unless the code filling this object assigns another label.
        /// </summary>
        public string ItemType { get; set; } = "Bank / GL";
        
        public Guid CurrencyId { get; set; }
        public string CurrencyCode { get; set; } = string.Empty;
        
        public decimal ForeignBalance { get; set; }
        public decimal BookValueBase { get; set; }
        
        public decimal MarketValueBase { get; set; }
        public decimal ExchangeRate { get; set; }
        
        /// <summary>
        /// Holds whatever value it is given and does not update when the balances or rate change.
        /// </summary>
        public decimal AdjustmentRequired { get; set; }
        
        public bool RequiresAutoReversal { get; set; } = false;
    }
}
