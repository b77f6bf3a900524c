/*
 * Plain data holders for the logistics import: a transaction row, a miscellaneous GL line, and a
 * group that carries shared header fields plus its rows. They hold no logic; strings default to
 * empty and Rows to an empty list, so a freshly created instance has no null members.
 */
namespace Talnomex.Backend.Services.Logistics
{
    public class PaymentReceiptGroup
    {
        public string TranType { get; set; } = string.Empty;
        public string TranNo { get; set; } = string.Empty;
        public int SystemType { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public DateTime TranDate { get; set; }
        public string FinCode { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public int TranPeriod { get; set; }
        /// <summary>
        /// Set independently and not computed from Rows, so whoever fills a group must keep the two
        /// consistent.
        /// </summary>
        public decimal TotalAmount { get; set; }

        public List<AuditTransRow> Rows { get; set; } = new List<AuditTransRow>();
    }

    public class MiscTransLine
    {
        public string GlAccount { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal VatAmount { get; set; }
    }

    public class AuditTransRow
    {
        public int AutoNo { get; set; }
        public string TranType { get; set; } = string.Empty;
        public string TranNo { get; set; } = string.Empty;
        public int SystemType { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public DateTime TranDate { get; set; }
        /// <summary>
        /// Debit and credit are separate fields, and nothing here stops both from being non-zero.
        /// </summary>
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string FinCode { get; set; } = string.Empty;
        public int TranPeriod { get; set; }
        public string LinkedInvNo { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal VatAmount { get; set; }
    }
}
