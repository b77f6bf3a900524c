/*
 * Turns a batch of supplier transaction entities into DTOs, using one query per kind of related
 * data rather than one per document. It loads the base currency, supplier names, product lines and
 * journal lines in turn, and keys each set by document or supplier id in memory. The final
 * projection then assembles each document from these lookups. Documents with no matching data get
 * empty values instead of being dropped.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using System.Data;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        /// <summary>
        /// Returns one DTO per input document, in the same order; an empty input returns at once
        /// without touching the database.
        /// </summary>
        private async Task<List<SupplierTransactionDto>> GetPurchasesInternalAsync(List<SupplierTransaction> docs)
        {

            // Skipping here also keeps the queries below from running with an empty id set.
            if (docs.Count == 0)
                return new();

            // Prefetch base currency once
            var baseCurrency = await _ctx.Currencies.FirstOrDefaultAsync(x => x.IsBase);

            // A set removes duplicate ids before they feed the Contains filters in the line and
            // journal queries.
            var docIds = docs.Select(d => d.Id).ToHashSet();

            // Suppliers
            var supplierIds = docs
                .Where(d => d.CustomerID.HasValue)
                .Select(d => d.CustomerID!.Value)
                .Distinct()
                .ToList();

            // Builds a lookup from customer id to name, skipping the query when no document has a
            // CustomerID. Each value repeats the id beside the name.
            var suppliers = supplierIds.Count == 0
                ? new Dictionary<Guid, (Guid CustomerID, string Name)>()
                : await _ctx.Customers
                    .Where(x => supplierIds.Contains(x.Id))
                    .Select(x => new { x.Id, x.Name })
                    .ToDictionaryAsync(x => x.Id, x => (x.Id, x.Name));

            // Lines per doc
            var linesLookup = (await _ctx.SupplierTransactionLines
                .Where(l => docIds.Contains(l.SupplierTransactionID))
                .Select(l => new SupplierTransactionLineDto(
                    l.Id,
                    l.SupplierTransactionID,
                    l.Product!.Id,
                    l.Product!.Sku,
                    l.Product!.Name,
                    l.Quantity,
                    l.UnitPrice,
                    l.LineTotal,
                    l.DFCPValue,
                    l.DFCPAffectConvertion,
                    l.TaxPercent,
                    l.TaxAmount))
                .AsNoTracking()
                .AsSplitQuery()
                .ToListAsync())
                .GroupBy(l => l.SupplierTransactionID)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Journal lines are grouped by their source document id, which must be set on every
            // returned line, and the account label is built as code, " - ", name.
            var journalLines = await GetJournalLinesBySourceDocumentIds(docIds);
            var journalLinesBy = journalLines
                .GroupBy(x => x.SourceDocumentID!.Value)
                .ToDictionary(x => x.Key,
                              x => x.Select(jl => new JournalLineDTO(
                                            jl.Id,
                                            jl.ChartOfAccountId,
                                            jl.Chart!.Code + " - " + jl.Chart.Name,
                                            jl.DebitAmount,
                                            jl.DebitAmountBaseCurrency,
                                            jl.CreditAmount,
                                            jl.CreditAmountBaseCurrency
                                            ))
                              .ToList());


            // Runs in memory over the prefetched lookups. A document with no supplier match gets
            // an empty name, and one with no lines or journal entries gets empty lists.
            return docs.Select(d =>
            {
                // Supplier
                var (supplierName, srcTransactionLineDtos) = (string.Empty, new List<SupplierTransactionLineDto>());
                // The name is looked up through CustomerID, while SupplierId is passed on to the
                // DTO separately.
                if (d.CustomerID.HasValue && suppliers.TryGetValue(d.CustomerID.Value, out var sup))
                    supplierName = sup.Name;

                // Items
                if (linesLookup.TryGetValue(d.Id, out var linesQuery))
                    srcTransactionLineDtos = linesQuery.ToList();

                // Documents in the base currency report an exchange rate of 1 whatever value is
                // stored.
                if (baseCurrency!.Id == d.CurrencyId)
                {
                    // This assignment changes the entity object passed in, so the caller sees the
                    // new rate as well.
                    d.ExchangeRate = 1;
                }

                // supplierName fills two separate DTO arguments, and the product lines and journal
                // lines are copied into new collections.
                return new SupplierTransactionDto(
                    d.Id,
                    d.SupplierTransactionType,
                    d.SupplierTransactionKind,
                    d.Number,
                    d.TransactionDate,
                    d.SupplierId,
                    supplierName,
                    d.InvoiceNumber,
                    d.SalesCondition,
                    d.VatType,
                    d.ExchangeRate,
                    d.SubTotal,
                    d.TaxAmount,
                    d.OtherTax,
                    d.GrandTotal,
                    supplierName,
                    [.. srcTransactionLineDtos],
                    [],
                    [.. (journalLinesBy.TryGetValue(d.Id, out var journalTransactionLines) ?
                                        journalTransactionLines : Enumerable.Empty<JournalLineDTO>())],

                    d.CreatedAt,
                    d.UpdatedAt,
                    d.IsApproved,
                    d.CanUpdate,
                    d.WithDFCP,
                    d.DFCPValue,
                    d.DFCPAffectInConvertion,
                    d.GrandTotalInTransactionCurrency,
                    d.VatDeclared,
                    d.VatDeclaredDate, true);

            }).ToList();
        }
    }
}
