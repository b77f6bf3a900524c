namespace Talnomex.Backend.Models
{
    /// <summary>
    /// Kind of document behind a journal, as the VAT detail report reads it from the journal's
    /// DocumentType. Implicit values follow declaration order.
    /// </summary>
    public enum JournalDocumentType
    {
        SupplierCreditNote,
        VatAdjustment
    }
}
