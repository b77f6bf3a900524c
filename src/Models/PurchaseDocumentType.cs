/*
 * Purchase-side document kinds, numbered implicitly from zero in declaration order, so
 * PurchaseOrder is the default.
 */
namespace Talnomex.Backend.Models
{
    public enum PurchaseDocumentType
    {
        PurchaseOrder,
        SupplierGRN,
        SupplierInvoice,
        ReturnToSupplier,
        SupplierDebitNote,
        SupplierPayment,
        SupplierQuotation
    }
}
