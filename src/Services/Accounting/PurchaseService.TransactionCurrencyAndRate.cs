/*
 * Works out which currency a purchase document is recorded in and the rate that converts it to the
 * home currency. The currency is chosen in order of preference: the requested one, then the source
 * document's, then the supplier's default, and finally the home currency. The rate is fixed at 1
 * for home-currency documents. Otherwise it comes from the request, from a locked or returned
 * source transaction, or from the forex service for the document date.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        private async Task<(Currency HomeCurrency,
                            Currency TransactionCurrency,
                            bool IsHomeTransaction,
                            decimal ExchangeRate)> ResolveTransactionCurrencyAndRateAsync(
            Guid supplierAccountId,
            Guid? requestedCurrencyId,
            decimal? requestedRate,
            PurchaseDocumentType docType,
            DateTime docDate,
            Guid? sourceDocumentId)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            const decimal homeCurrencyRate = 1.000000m;

            SupplierTransaction? sourceTx = null;

            if (sourceDocumentId.HasValue)
            {
                // Untracked lookup of the source document's transaction. When nothing matches it
                // stays null, and both the currency and the rate choices fall through to later
                // options.
                sourceTx = await _context.SupplierTransactions
                    .AsNoTracking()
                    .FirstOrDefaultAsync(t => t.DocumentId == sourceDocumentId.Value);
            }

            var targetCurrencyId = homeCurrency.CurrencyId;

            // Guid.Empty counts as no request, the same as null.
            if (requestedCurrencyId.HasValue && requestedCurrencyId.Value != Guid.Empty)
            {
                targetCurrencyId = requestedCurrencyId.Value;
            }
            else if (sourceTx?.CurrencyId is Guid sourceCurrencyId && sourceCurrencyId != Guid.Empty)
            {
                targetCurrencyId = sourceCurrencyId;
            }
            else
            {
                var supplier = await _context.SupplierAccounts
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.SupplierAccountId == supplierAccountId);

                if (supplier?.DefaultCurrencyId is Guid supplierCurrencyId && supplierCurrencyId != Guid.Empty)
                {
                    targetCurrencyId = supplierCurrencyId;
                }
            }

            // An id with no matching currency row falls back to the home currency rather than
            // failing.
            var transactionCurrency =
                await _context.Currencies.FindAsync(targetCurrencyId) ?? homeCurrency;

            // Either the home flag or an id match with the home currency marks the document as
            // home-currency.
            var isHomeTransaction =
                transactionCurrency.IsHome || transactionCurrency.CurrencyId == homeCurrency.CurrencyId;

            decimal exchangeRate;

            if (isHomeTransaction)
            {
                exchangeRate = homeCurrencyRate;
            }
            else if (requestedRate.HasValue && requestedRate.Value > 0)
            {
                // A caller's rate is kept to six decimals, so 18.1234567 becomes 18.123457.
                exchangeRate = Math.Round(requestedRate.Value, 6);
            }
            else if (sourceTx != null &&
                     sourceTx.CurrencyId == transactionCurrency.CurrencyId &&
                     sourceTx.ExchangeRate > 0 &&
                     (docType == PurchaseDocumentType.ReturnToSupplier ||
                      sourceTx.IsExchangeRateLocked))
            {
                exchangeRate = Math.Round(sourceTx.ExchangeRate, 6);
            }
            else
            {
                exchangeRate = Math.Round(
                    await _forexService.GetCurrentRateAsync(
                        transactionCurrency.CurrencyId,
                        docDate),
                    6);
            }

            // Rounding can zero a tiny positive rate, for example 0.0000004, and the forex path is
            // not filtered beforehand, so both cases are caught here.
            if (exchangeRate <= 0)
            {
                throw new Exception(
                    $"Exchange rate for {transactionCurrency.Code} must be greater than zero.");
            }

            return (homeCurrency,
                    transactionCurrency,
                    isHomeTransaction,
                    exchangeRate);
        }
    }
}
