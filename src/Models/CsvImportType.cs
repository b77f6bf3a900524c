/*
 * Kinds of CSV import; an unset value reads as BankImport, which is zero.
 */
namespace Talnomex.Backend.Models
{
    public enum CsvImportType
    {
        BankImport = 0,
        SupplierInvoiceBatch = 1
    }
}
