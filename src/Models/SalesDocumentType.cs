/*
 * Sales-side document kinds, numbered from zero in declaration order; Quotation is the default.
 */
namespace Talnomex.Backend.Models
{
    public enum SalesDocumentType
    {
        Quotation,
        Order,
        Invoice,
        CreditNote,
        DebitNote,
        Receipt
    }
}
