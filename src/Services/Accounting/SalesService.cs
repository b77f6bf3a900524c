/*
 * Handles the customer side of sales: quotations, orders, invoices, credit and debit notes and
 * receipts are created, edited, converted, voided, posted to the general ledger and turned into
 * DTOs. Creating and editing follow the same path: the currency and exchange rate are resolved
 * first, then each line and the document totals are computed in document currency and converted to
 * base. PostDocumentAsync turns a saved document into a journal against the debtors control
 * account, moves stock and the customer's running balance, and only after saving hands allocations
 * to the sub-ledger allocation service, because those allocations point at the saved control line.
 * Open balances and payment status in the DTOs are read back from those allocations.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Every method works on the one injected CompanyDbContext and stages changes on tracked
    /// entities, so when one public method calls another (CreateDocumentAsync, PostDocumentAsync,
    /// MapToDtoAsync), any SaveChangesAsync inside the inner call also commits changes the outer
    /// call has already staged.
    /// </summary>
    public class SalesService
    {
        private readonly CompanyDbContext _context;
        /// <summary>
        /// Supplies the home currency and spot rates for a currency on a date. Every rate here is
        /// base units per one unit of document currency, because base amounts are always computed
        /// as foreign amount × rate.
        /// </summary>
        private readonly ForexService _forexService;
        /// <summary>
        /// Links debtors journal lines to one another (allocation and unallocation) and reports how
        /// much of a line is still open. It is used after posting, when a receipt is reversed and
        /// when DTOs are built.
        /// </summary>
        private readonly SubLedgerAllocationService _allocationService;

        public SalesService(CompanyDbContext context, ForexService forexService, SubLedgerAllocationService allocationService)
        {
            _context = context;
            _forexService = forexService;
            _allocationService = allocationService;
        }

        /// <summary>
        /// Guard called by create, update, receipt and post, and by convert when an explicit period
        /// is given. It throws when the id matches no period, when the whole period is closed, or
        /// when only the customer ledger is closed for it.
        /// </summary>
        private async Task ValidatePeriodOpenAsync(Guid periodId)
        {
            var period = await _context.FinancialPeriods.FindAsync(periodId);
            if (period == null || period.IsClosed || period.IsCustomersClosed)
            {
                throw new Exception("The selected financial period is closed for Sales transactions.");
            }
        }

        /// <summary>
        /// Decides the document currency and its rate. The currency comes from the request, then
        /// the source document, then the customer's default, then the home currency. The rate is 1
        /// for the home currency; otherwise it is the requested rate, then a rate inherited from
        /// the source document, then the spot rate on the document date. All rates are rounded to
        /// six places.
        /// </summary>
        private async Task<(Currency homeCurrency, Currency docCurrency, bool isHome, decimal exchangeRate)> ResolveCurrencyAndRateAsync(
            Guid customerAccountId,
            SalesDocumentType docType,
            DateTime docDate,
            Guid? requestedCurrencyId,
            decimal? requestedRate,
            Guid? sourceDocumentId)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            // Existing source/current document values are pinned whenever editing or fallback is needed.
            CustomerTransaction sourceDoc = null;
            // The source document is read without tracking, so reading it here never turns it into
            // a pending change. It supplies both a fallback currency and, for credit notes and
            // locked invoices, the rate to inherit.
            if (sourceDocumentId.HasValue)
            {
                sourceDoc = await _context.CustomerTransactions.AsNoTracking().FirstOrDefaultAsync(t => t.DocumentId == sourceDocumentId.Value);
            }

            var docCurrencyId = homeCurrency.CurrencyId;
            // Guid.Empty counts as "not chosen" at every step of this chain, so an empty id from a
            // client falls through to the next source instead of being looked up.
            if (requestedCurrencyId.HasValue && requestedCurrencyId.Value != Guid.Empty)
            {
                docCurrencyId = requestedCurrencyId.Value;
            }
            else if (sourceDoc?.CurrencyId.HasValue == true && sourceDoc.CurrencyId != Guid.Empty)
            {
                docCurrencyId = sourceDoc.CurrencyId.Value;
            }
            else
            {
                // The customer is queried only when neither the request nor the source document
                // names a currency; a missing customer simply leaves the home currency in place.
                var customer = await _context.CustomerAccounts.AsNoTracking().FirstOrDefaultAsync(c => c.CustomerAccountId == customerAccountId);
                if (customer != null && customer.DefaultCurrencyId.HasValue && customer.DefaultCurrencyId != Guid.Empty)
                {
                    docCurrencyId = customer.DefaultCurrencyId.Value;
                }
            }

            // An id that matches no currency row falls back to the home currency, so an unknown
            // currency id gives a home-currency document at rate 1 rather than an error.
            var docCurrency = await _context.Currencies.FindAsync(docCurrencyId) ?? homeCurrency;
            // The IsHome flag and the id comparison are both checked, so a currency marked as home
            // is treated as home even if its id differs from the one the forex service returns.
            bool isHome = docCurrency.IsHome || docCurrency.CurrencyId == homeCurrency.CurrencyId;

            decimal exchangeRate;

            if (isHome)
            {
                exchangeRate = 1.0m;
            }
            else
            {
                // Only a positive requested rate wins. For example, 18.1234567 is stored as
                // 18.123457, and zero or a negative value falls through to inheritance or the spot
                // rate.
                if (requestedRate.HasValue && requestedRate.Value > 0)
                {
                    exchangeRate = Math.Round(requestedRate.Value, 6);
                }
                else if (sourceDoc != null && sourceDoc.CurrencyId == docCurrency.CurrencyId && sourceDoc.ExchangeRate > 0 && (docType == SalesDocumentType.CreditNote || sourceDoc.IsExchangeRateLocked))
                {
                    // Credit notes always inherit the original invoice's rate.
                    // If an invoice was explicitly locked at an agreed-upon rate, we inherit it to assure consistency.
                    exchangeRate = Math.Round(sourceDoc.ExchangeRate, 6);
                }
                else
                {
                    // Default to current market spot rate based on the actual document date
                    exchangeRate = Math.Round(await _forexService.GetCurrentRateAsync(docCurrency.CurrencyId, docDate), 6);
                }

                // Requested and inherited rates were already checked as positive, so this mainly
                // catches a spot rate of zero or less from the forex service, or any rate that
                // rounds to zero at six places.
                if (exchangeRate <= 0)
                    throw new Exception($"Exchange rate for {docCurrency.Code} must be greater than zero.");
            }

            return (homeCurrency, docCurrency, isHome, exchangeRate);
        }

        /// <summary>
        /// Builds the lines of a document and sets its six totals from the request lines. The
        /// caller must have cleared the existing lines on edit, because lines are only appended
        /// here. Foreign amounts are rounded to the currency's decimals and base amounts to two
        /// places. The document totals are sums of the already-rounded line amounts, so they match
        /// what posting later writes line by line.
        /// </summary>
        private async Task PopulateDocumentLinesAndTotalsAsync(
            CustomerTransaction document,
            List<CreateSalesLineRequest> lineRequests,
            Currency docCurrency,
            bool isHome,
            decimal exchangeRate)
        {
            // The currency's decimal places are held between 0 and 4. For example, 2 stays 2, 8
            // becomes 4 and -1 becomes 0. All foreign rounding below uses this value.
            int dec = Math.Clamp(docCurrency.DecimalPlaces, 0, 4);
            decimal sumForeignNet = 0;
            decimal sumForeignVat = 0;
            decimal sumBaseNet = 0;
            decimal sumBaseVat = 0;
            // SortOrder follows the request order from 0, notes included. Posting of receipts and
            // mapping to DTOs both order by it.
            int sortOrder = 0;

            foreach (var lineReq in lineRequests)
            {
                // Note lines keep only their type and description; quantity, prices, ids and all
                // amounts are forced to zero or null, so they never add to totals or reach the
                // journal.
                bool isNote = lineReq.Type == SalesLineType.Note;

                decimal qty = isNote ? 0 : lineReq.Quantity;
                // The discount is held between 0 and 100 percent. For example, 120 becomes 100 and
                // -5 becomes 0, so a line can never go above its gross or turn negative through
                // its discount.
                decimal discountPct = isNote ? 0 : Math.Clamp(lineReq.DiscountPercent, 0, 100);

                // Each of material and labour prefers the foreign price, then the base price, then
                // zero. The same preference shows up in the unit price below.
                decimal foreignMaterialPrice = isNote ? 0 : (lineReq.ForeignMaterialPrice ?? lineReq.MaterialPrice ?? 0);
                decimal foreignLabourPrice = isNote ? 0 : (lineReq.ForeignLabourPrice ?? lineReq.LabourPrice ?? 0);
                decimal foreignUnitPrice;
                if (isNote)
                {
                    foreignUnitPrice = 0;
                }
                else if (lineReq.ForeignMaterialPrice.HasValue || lineReq.ForeignLabourPrice.HasValue || lineReq.MaterialPrice.HasValue || lineReq.LabourPrice.HasValue)
                {
                    // When any material or labour price is supplied, the unit price is their sum.
                    // For example, material 60 and labour 40 give a unit price of 100, whatever
                    // unit price the request sent.
                    decimal sumMaterialLabour = foreignMaterialPrice + foreignLabourPrice;
                    decimal receivedUnitPrice = lineReq.ForeignUnitPrice ?? lineReq.UnitPrice;
                    // All split prices are zero but a unit price was sent, so the unit price is
                    // kept and counted entirely as material. For example, a unit price of 50 gives
                    // material 50 and labour 0.
                    if (sumMaterialLabour == 0 && receivedUnitPrice != 0)
                    {
                        foreignUnitPrice = receivedUnitPrice;
                        foreignMaterialPrice = receivedUnitPrice;
                    }
                    else
                    {
                        foreignUnitPrice = sumMaterialLabour;
                    }
                }
                else
                {
                    // With no split given at all, the whole unit price is material, so the
                    // material plus labour split always adds up to the unit price.
                    foreignUnitPrice = lineReq.ForeignUnitPrice ?? lineReq.UnitPrice;
                    foreignMaterialPrice = foreignUnitPrice;
                    foreignLabourPrice = 0;
                }

                // Prices are stored to four decimals, independent of the currency's decimals.
                // Amount fields are filled in below only for non-note lines.
                var line = new CustomerTransactionLine
                {
                    DocumentId = document.DocumentId,
                    Type = lineReq.Type,
                    ItemId = isNote ? null : lineReq.ItemId,
                    GlAccountId = isNote ? null : lineReq.GlAccountId,
                    Description = lineReq.Description,
                    Quantity = qty,
                    DiscountPercent = discountPct,
                    ForeignUnitPrice = Math.Round(foreignUnitPrice, 4),
                    ForeignMaterialPrice = Math.Round(foreignMaterialPrice, 4),
                    ForeignLabourPrice = Math.Round(foreignLabourPrice, 4),
                    VatRateId = isNote ? null : lineReq.VatRateId,
                    ProjectId = isNote ? null : lineReq.ProjectId,
                    CostCenterId = isNote ? null : lineReq.CostCenterId,
                    WarehouseId = isNote ? null : lineReq.WarehouseId,
                    SortOrder = sortOrder++
                };

                if (!isNote)
                {
                    if (lineReq.ItemId.HasValue)
                    {
                        // An item line takes the item's revenue account only when the request gave
                        // no GL account, so an explicit account always wins. An item id that
                        // matches no row leaves the account unset.
                        var item = await _context.InventoryItems.FindAsync(lineReq.ItemId.Value);
                        if (item != null)
                        {
                            if (!line.GlAccountId.HasValue)
                            {
                                line.GlAccountId = item.RevenueAccountId;
                            }
                        }
                    }

                    // A GL line with no account falls back to the first active, non-group account
                    // that the query returns whose number starts with "4" or whose name contains
                    // "sales" or "revenue". The query has no ordering, and if nothing matches the
                    // line stays without an account, which PostDocumentAsync later refuses to
                    // post.
                    if (line.Type == SalesLineType.GLAccount && !line.GlAccountId.HasValue)
                    {
                        var salesAccount = await _context.ChartOfAccounts
                            .FirstOrDefaultAsync(a => !a.IsGroup && a.IsActive && (a.AccountNumber.StartsWith("4") || a.AccountName.ToLower().Contains("sales") || a.AccountName.ToLower().Contains("revenue")));
                        if (salesAccount != null)
                        {
                            line.GlAccountId = salesAccount.AccountId;
                        }
                    }

                    // Example with 2 decimals: quantity 3 at 12.50 with a 10% discount gives gross
                    // 37.50, discount 3.75 and net 33.75. Math.Round on decimal rounds half to
                    // even unless a mode is given.
                    decimal foreignGross = qty * foreignUnitPrice;
                    decimal foreignDiscount = Math.Round(foreignGross * (discountPct / 100m), dec);
                    decimal foreignNet = Math.Round(foreignGross - foreignDiscount, dec);

                    decimal vatPct = 0;
                    // A VAT rate id that matches no row is treated as 0%, so the line posts
                    // without VAT instead of failing.
                    if (lineReq.VatRateId.HasValue)
                    {
                        var vatRate = await _context.VatRates.FindAsync(lineReq.VatRateId.Value);
                        if (vatRate != null) vatPct = vatRate.Percentage;
                    }
                    // Continuing the example, 15% VAT on 33.75 is 5.0625, which rounds to 5.06, so
                    // the foreign line total is 38.81.
                    decimal foreignVat = Math.Round(foreignNet * (vatPct / 100m), dec);
                    decimal foreignLineTotal = Math.Round(foreignNet + foreignVat, dec);

                    // Base amounts are foreign × rate rounded to two places, per line. At a rate
                    // of 18.5, net 33.75 becomes 624.375, rounded to 624.38, and VAT 5.06 becomes
                    // 93.61, giving a base line total of 717.99.
                    decimal baseNet = isHome ? Math.Round(foreignNet, 2) : Math.Round(foreignNet * exchangeRate, 2);
                    decimal baseVat = isHome ? Math.Round(foreignVat, 2) : Math.Round(foreignVat * exchangeRate, 2);
                    decimal baseLineTotal = Math.Round(baseNet + baseVat, 2);

                    line.ForeignDiscountAmount = foreignDiscount;
                    line.ForeignVatAmount = foreignVat;
                    line.ForeignLineTotal = foreignLineTotal;

                    // The stored base UnitPrice is the base net per unit after discount, not the
                    // gross price. In the example it is 624.38 / 3 = 208.1267. With quantity zero
                    // the whole net is stored instead of dividing.
                    line.UnitPrice = (qty != 0) ? Math.Round(baseNet / qty, 4) : Math.Round(baseNet, 4);
                    // Material and labour are converted to base at the same rate but are not
                    // discounted, so in base they can add up to more than UnitPrice when a
                    // discount applies.
                    line.MaterialPrice = isHome ? Math.Round(foreignMaterialPrice, 4) : Math.Round(foreignMaterialPrice * exchangeRate, 4);
                    line.LabourPrice = isHome ? Math.Round(foreignLabourPrice, 4) : Math.Round(foreignLabourPrice * exchangeRate, 4);
                    line.VatAmount = baseVat;
                    line.LineTotal = baseLineTotal;

                    // The running sums take the already-rounded line values, so the document
                    // totals equal the sum of line amounts exactly. Posting depends on this for
                    // its debtors debit to balance the revenue and VAT credits.
                    sumForeignNet += foreignNet;
                    sumForeignVat += foreignVat;
                    sumBaseNet += baseNet;
                    sumBaseVat += baseVat;
                }

                // Notes are added too, keeping their place in SortOrder even though they carry no
                // amounts.
                document.Lines.Add(line);
            }

            document.ForeignTotalNet = Math.Round(sumForeignNet, dec);
            document.ForeignTotalVat = Math.Round(sumForeignVat, dec);
            // Gross is net plus VAT after each is rounded, never a separate sum of line totals.
            // This keeps gross = net + VAT exact at the document level.
            document.ForeignTotalGross = Math.Round(document.ForeignTotalNet + document.ForeignTotalVat, dec);

            // The base totals are rounded to two places regardless of the document currency's
            // decimals.
            document.TotalNet = Math.Round(sumBaseNet, 2);
            document.TotalVat = Math.Round(sumBaseVat, 2);
            document.TotalGross = Math.Round(document.TotalNet + document.TotalVat, 2);
        }

        /// <summary>
        /// Saves a new sales document from a request and returns it as a DTO. The period check
        /// comes first, so nothing (not even a sequence number) is consumed for a closed period.
        /// The number, currency, lines and totals are set before one SaveChangesAsync, which also
        /// commits the number sequence and any change to a source document's status.
        /// </summary>
        public async Task<CustomerTransactionDto> CreateDocumentAsync(CreateSalesDocumentRequest request)
        {
            await ValidatePeriodOpenAsync(request.FinancialPeriodId);

            string docNumber;
            // A blank number or the word "NEW" asks for a generated number; anything else is
            // trimmed and used as given.
            if (!string.IsNullOrWhiteSpace(request.DocumentNumber) && request.DocumentNumber.Trim() != "NEW")
            {
                var customNum = request.DocumentNumber.Trim();
                // Uniqueness is checked across every customer transaction type, so a custom number
                // cannot repeat even a receipt's number.
                var exists = await _context.CustomerTransactions.AnyAsync(t => t.DocumentNumber == customNum);
                if (exists) throw new Exception($"Transaction number '{customNum}' is already in use.");
                docNumber = customNum;
            }
            else
            {
                // The generated number only advances a tracked sequence row, which is saved
                // together with the document below; if the save fails, the number is not used up.
                docNumber = await GenerateDocumentNumberAsync(request.DocumentType);
            }

            var (homeCurrency, docCurrency, isHome, exchangeRate) = await ResolveCurrencyAndRateAsync(
                request.CustomerAccountId,
                request.DocumentType,
                request.DocumentDate,
                request.CurrencyId,
                request.ExchangeRate,
                request.SourceDocumentId);

            var document = new CustomerTransaction
            {
                DocumentType = request.DocumentType,
                DocumentNumber = docNumber,
                CustomerAccountId = request.CustomerAccountId,
                DocumentDate = request.DocumentDate,
                DueDate = request.DueDate,
                ExpiryDate = request.ExpiryDate,
                FinancialPeriodId = request.FinancialPeriodId,
                Reference = request.Reference,
                Description = request.Description,
                Status = request.Status,
                SourceDocumentId = request.SourceDocumentId,
                CurrencyId = docCurrency.CurrencyId,
                ExchangeRate = exchangeRate,
                IsExchangeRateLocked = request.IsExchangeRateLocked,
                ReturnStock = request.ReturnStock ?? true
            };

            // Lines are built on the new, not-yet-added document. It is only added to the context
            // after all lookups inside have run.
            await PopulateDocumentLinesAndTotalsAsync(document, request.Lines, docCurrency, isHome, exchangeRate);

            // Creating an order or invoice from a quotation or order marks that source as
            // Converted in the same save, unless it was voided. Any other pairing leaves the
            // source's status alone.
            if (request.SourceDocumentId.HasValue &&
                (request.DocumentType == SalesDocumentType.Order || request.DocumentType == SalesDocumentType.Invoice))
            {
                var source = await _context.CustomerTransactions.FindAsync(request.SourceDocumentId.Value);
                if (source != null && (source.DocumentType == SalesDocumentType.Quotation || source.DocumentType == SalesDocumentType.Order))
                {
                    if (source.Status != SalesDocumentStatus.Void)
                        source.Status = SalesDocumentStatus.Converted;
                }
            }

            // The document's DocumentId is copied onto its lines before it is added; the
            // line-to-document link also comes through the Lines collection.
            _context.CustomerTransactions.Add(document);
            await _context.SaveChangesAsync();
            return await MapToDtoAsync(document);
        }

        /// <summary>
        /// Copies a quotation or order into a new order or invoice. It picks the period and rate,
        /// builds a create request from the source's lines, creates the document, marks the source
        /// Converted and, on request, posts an invoice straight away. Any failure before creation
        /// leaves the source unchanged.
        /// </summary>
        public async Task<CustomerTransactionDto> ConvertDocumentAsync(Guid sourceDocumentId, ConvertSalesDocumentRequest request)
        {
            var source = await _context.CustomerTransactions
                .Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.DocumentId == sourceDocumentId)
                ?? throw new Exception("Source document not found.");

            // Voided and already converted sources are rejected before any period or rate work, so
            // a second conversion of the same source always fails here.
            if (source.Status == SalesDocumentStatus.Void)
                throw new Exception("Cannot convert a voided document.");

            if (source.Status == SalesDocumentStatus.Converted)
                throw new Exception($"{source.DocumentNumber} has already been converted.");

            // Only three paths are allowed: quotation to order, quotation to invoice, and order to
            // invoice. Same-type copies and anything involving notes or receipts throw.
            bool isValidConvert =
                (source.DocumentType == SalesDocumentType.Quotation &&
                 (request.TargetDocumentType == SalesDocumentType.Order || request.TargetDocumentType == SalesDocumentType.Invoice)) ||
                (source.DocumentType == SalesDocumentType.Order &&
                 request.TargetDocumentType == SalesDocumentType.Invoice);

            if (!isValidConvert)
            {
                throw new Exception($"Cannot convert {source.DocumentType} to {request.TargetDocumentType}.");
            }

            // The time part is dropped, and with no date given the conversion is dated today.
            var docDate = (request.DocumentDate ?? DateTime.Today).Date;
            Guid periodId;
            // An explicit period is checked as open; otherwise the open period containing the date
            // is used, then the open period with the latest start date, and the method throws only
            // when no open period exists at all.
            if (request.FinancialPeriodId.HasValue && request.FinancialPeriodId.Value != Guid.Empty)
            {
                periodId = request.FinancialPeriodId.Value;
                await ValidatePeriodOpenAsync(periodId);
            }
            else
            {
                var openPeriod = await _context.FinancialPeriods
                    .FirstOrDefaultAsync(p => p.StartDate <= docDate && p.EndDate >= docDate && !p.IsClosed && !p.IsCustomersClosed)
                    ?? await _context.FinancialPeriods
                        .Where(p => !p.IsClosed && !p.IsCustomersClosed)
                        .OrderByDescending(p => p.StartDate)
                        .FirstOrDefaultAsync()
                    ?? throw new Exception("No open financial period is available for the converted document.");

                periodId = openPeriod.FinancialPeriodId;
            }

            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // A source without a currency id is treated as home currency. Here home is judged by
            // id alone, not by the currency's IsHome flag.
            var currencyId = source.CurrencyId ?? homeCurrency.CurrencyId;
            bool isHome = currencyId == homeCurrency.CurrencyId;
            decimal rate = 1.0m;
            if (!isHome)
            {
                // Rate priority for foreign sources: a positive override, then a fresh spot rate
                // when RefreshSpotRate is set, then the source's own rate if positive, then the
                // spot rate. CreateDocumentAsync rounds the chosen rate to six places again when
                // it resolves the currency.
                if (request.OverrideExchangeRate.HasValue && request.OverrideExchangeRate.Value > 0)
                {
                    rate = Math.Round(request.OverrideExchangeRate.Value, 6);
                }
                else if (request.RefreshSpotRate)
                {
                    rate = Math.Round(await _forexService.GetCurrentRateAsync(currencyId, docDate), 6);
                }
                else
                {
                    rate = source.ExchangeRate > 0
                        ? source.ExchangeRate
                        : Math.Round(await _forexService.GetCurrentRateAsync(currencyId, docDate), 6);
                }
            }

            // The new document is always a draft, except an auto-posted order, which starts Open.
            // Invoices get a due date 30 days after the document date. The reference falls back to
            // the source's number. The rate lock carries over unless a fresh spot rate was asked
            // for. Lines are copied in SortOrder, with foreign prices preferred and base prices
            // used when the foreign ones are zero. Foreign and base request fields get the same
            // value, so PopulateDocumentLinesAndTotalsAsync always reads the foreign one.
            var createReq = new CreateSalesDocumentRequest
            {
                DocumentType = request.TargetDocumentType,
                CustomerAccountId = source.CustomerAccountId,
                DocumentDate = docDate,
                DueDate = request.TargetDocumentType == SalesDocumentType.Invoice ? docDate.AddDays(30) : null,
                FinancialPeriodId = periodId,
                Reference = string.IsNullOrWhiteSpace(source.Reference) ? source.DocumentNumber : source.Reference,
                Description = source.Description,
                Status = (request.AutoPost && request.TargetDocumentType == SalesDocumentType.Order)
                                ? SalesDocumentStatus.Open
                                : SalesDocumentStatus.Draft,
                SourceDocumentId = source.DocumentId,
                CurrencyId = currencyId,
                ExchangeRate = rate,
                IsExchangeRateLocked = !request.RefreshSpotRate && source.IsExchangeRateLocked,
                Lines = source.Lines
                    .OrderBy(l => l.SortOrder)
                    .Select(l => new CreateSalesLineRequest
                    {
                        Type = l.Type,
                        ItemId = l.ItemId,
                        GlAccountId = l.GlAccountId,
                        Description = l.Description,
                        Quantity = l.Quantity,
                        DiscountPercent = l.DiscountPercent,
                        ForeignUnitPrice = l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice,
                        UnitPrice = l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice,
                        ForeignMaterialPrice = (l.ForeignMaterialPrice != 0 || l.ForeignLabourPrice != 0) ? l.ForeignMaterialPrice : (l.MaterialPrice != 0 || l.LabourPrice != 0) ? l.MaterialPrice : (l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice),
                        MaterialPrice = (l.ForeignMaterialPrice != 0 || l.ForeignLabourPrice != 0) ? l.ForeignMaterialPrice : (l.MaterialPrice != 0 || l.LabourPrice != 0) ? l.MaterialPrice : (l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice),
                        ForeignLabourPrice = (l.ForeignMaterialPrice != 0 || l.ForeignLabourPrice != 0) ? l.ForeignLabourPrice : l.LabourPrice,
                        LabourPrice = (l.ForeignMaterialPrice != 0 || l.ForeignLabourPrice != 0) ? l.ForeignLabourPrice : l.LabourPrice,
                        VatRateId = l.VatRateId,
                        ProjectId = l.ProjectId,
                        CostCenterId = l.CostCenterId,
                        WarehouseId = l.WarehouseId
                    })
                    .ToList()
            };

            // Because a positive rate and a non-empty currency are passed,
            // ResolveCurrencyAndRateAsync uses them as given rather than re-inheriting from the
            // source. CreateDocumentAsync also flags the source Converted in its own save.
            var created = await CreateDocumentAsync(createReq);

            // The source is fetched again and set to Converted explicitly with its own save, so
            // the status holds even when CreateDocumentAsync's own source update did not run.
            var sourceDoc = await _context.CustomerTransactions.FindAsync(source.DocumentId);
            if (sourceDoc != null)
            {
                sourceDoc.Status = SalesDocumentStatus.Converted;
                await _context.SaveChangesAsync();
            }

            // Only invoices are posted here. An auto-posted order was already created as Open and
            // needs no journal.
            if (request.AutoPost && request.TargetDocumentType == SalesDocumentType.Invoice)
            {
                await PostDocumentAsync(created.DocumentId, null, null, null);
                // The invoice is reloaded with customer, currency and lines, so the DTO reflects
                // the Posted status, the journal link and the open balance written by
                // PostDocumentAsync.
                var postedInvoice = await _context.CustomerTransactions.Include(d => d.Customer).Include(d => d.Currency).Include(d => d.Lines).FirstAsync(d => d.DocumentId == created.DocumentId);
                return await MapToDtoAsync(postedInvoice);
            }

            return created;
        }

        /// <summary>
        /// Records customer money received. A zero amount with credit note applications only
        /// allocates credit notes to invoices. Otherwise it builds a receipt with a bank line and
        /// an optional bank-charge line, saves it, posts it with the requested invoice allocations,
        /// then applies any credit notes, and returns the reloaded receipt.
        /// </summary>
        public async Task<CustomerTransactionDto> CreateReceiptAsync(CreateReceiptRequest request)
        {
            await ValidatePeriodOpenAsync(request.FinancialPeriodId);

            // A zero receipt is allowed only when it carries credit note applications; a zero
            // receipt without them throws before anything is written.
            if (request.TotalAmount == 0)
            {
                if (request.CreditNoteApplications == null || request.CreditNoteApplications.Count == 0)
                {
                    throw new Exception("Receipt amount must be non-zero (or include credit note applications).");
                }
            }

            // Execute zero-payment Credit Note allocations directly
            if (request.TotalAmount == 0 && request.CreditNoteApplications != null && request.CreditNoteApplications.Count > 0)
            {
                // In this path no receipt document, number or journal is created. The result maps
                // the document whose id equals the first application's credit source id, or is
                // null when that id is not a document.
                var items = request.CreditNoteApplications.Select(cn => new SubLedgerAllocationItemRequest
                {
                    SourceLineId = cn.CreditSourceId,
                    TargetLineId = cn.TargetInvoiceId,
                    Amount = cn.Amount,
                    ForeignAmount = cn.ForeignAmount
                }).ToList();

                await _allocationService.AllocateCustomerTransactionsAsync(
                    request.CustomerAccountId,
                    items,
                    request.DocumentDate,
                    request.FinancialPeriodId);

                var existing = await _context.CustomerTransactions
                    .Include(d => d.Customer).Include(d => d.Currency).Include(d => d.Lines)
                    .FirstOrDefaultAsync(d => d.DocumentId == request.CreditNoteApplications[0].CreditSourceId);

                if (existing != null) return await MapToDtoAsync(existing);
                return null;
            }

            // The number is taken before the customer and bank checks; a failure on either throws
            // before any save, so the advanced sequence is never committed.
            string docNumber = await GenerateDocumentNumberAsync(SalesDocumentType.Receipt);
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            var customer = await _context.CustomerAccounts.FindAsync(request.CustomerAccountId)
                    ?? throw new Exception("Customer account not found.");
            var bankAccount = await _context.ChartOfAccounts
                .Include(a => a.Currency)
                .FirstOrDefaultAsync(a => a.AccountId == request.BankAccountId)
                    ?? throw new Exception("Selected Bank Account not found.");
            // Currency priority: the request, then the customer's default, then the bank account's
            // currency, then home. Unlike ResolveCurrencyAndRateAsync, no empty-id filtering is
            // done here.
            var currencyId = request.CurrencyId ?? customer.DefaultCurrencyId ?? bankAccount.CurrencyId ?? homeCurrency.CurrencyId;

            var receiptCurrency = await _context.Currencies.FindAsync(currencyId) ?? homeCurrency;
            bool isReceiptHome = receiptCurrency.IsHome || receiptCurrency.CurrencyId == homeCurrency.CurrencyId;
            int dec = Math.Clamp(receiptCurrency.DecimalPlaces, 0, 4);

            // The amount is rounded to the receipt currency's decimals before any conversion, so
            // base amounts come from the stored foreign figure.
            decimal foreignGross = Math.Round(request.TotalAmount, dec);
            decimal exchangeRate;
            decimal baseGross;
            if (isReceiptHome)
            {
                exchangeRate = 1.0m;
                baseGross = Math.Round(foreignGross, 2);
            }
            else
            {
                // For foreign-currency customers, resolve the actual Base Amount received at the Bank.
                // Priority chain:
                //   1. Explicit BaseBankAmount from the bank confirmation (user-confirmed actual Base received)
                //   2. Explicit ExchangeRate from the request
                //   3. GetCurrentRateAsync spot rate (fallback only)
                if (request.BaseBankAmount.HasValue && Math.Abs(request.BaseBankAmount.Value) > 0)
                {
                    // The confirmed base amount fixes the rate. For example, 1,000.00 foreign with
                    // 18,250.00 received gives a rate of 18.25. Both sides are taken as absolute
                    // values, so the rate stays positive while the base sign follows the foreign
                    // amount for negative receipts.
                    decimal actualBaseReceived = Math.Abs(Math.Round(request.BaseBankAmount.Value, 2));
                    baseGross = foreignGross < 0 ? -actualBaseReceived : actualBaseReceived;
                    // When the foreign amount rounds to zero the rate falls back to 1, because
                    // dividing by it is not possible.
                    exchangeRate = Math.Abs(foreignGross) > 0
                        ? Math.Round(actualBaseReceived / Math.Abs(foreignGross), 6)
                        : 1.0m;
                }
                else
                {
                    if (request.ExchangeRate.HasValue && request.ExchangeRate.Value > 0)
                        exchangeRate = Math.Round(request.ExchangeRate.Value, 6);
                    else
                        exchangeRate = Math.Round(await _forexService.GetCurrentRateAsync(receiptCurrency.CurrencyId, request.DocumentDate), 6);

                    if (exchangeRate <= 0)
                        throw new Exception($"Exchange rate for {receiptCurrency.Code} must be greater than zero.");

                    // Without a confirmed bank amount, base is foreign × rate rounded to two
                    // places; for example 1,000.00 at 18.25 gives 18,250.00.
                    baseGross = Math.Round(foreignGross * exchangeRate, 2);
                }
            }

            // The bank charge is in base currency and a negative charge counts as zero. Its
            // foreign value is base ÷ rate; for example, 150.00 at 18.25 is 8.219…, stored as
            // 8.22.
            decimal baseBankFee = Math.Max(0, Math.Round(request.BankChargeAmount, 2));
            decimal foreignBankFee = isReceiptHome ? baseBankFee : Math.Round(baseBankFee / exchangeRate, dec);

            var resolvedBankChargeAccountId = request.BankChargeAccountId;
            // An account is needed only when there is a charge and none was chosen. The lookup
            // takes account 6300 or any account named like "bank charge", and fails the receipt if
            // neither exists.
            if (baseBankFee > 0 && !resolvedBankChargeAccountId.HasValue)
            {
                var defaultBankChargeAcc = await _context.ChartOfAccounts
                    .FirstOrDefaultAsync(a => a.AccountNumber == "6300" || a.AccountName.ToLower().Contains("bank charge"));
                resolvedBankChargeAccountId = defaultBankChargeAcc?.AccountId;
                if (!resolvedBankChargeAccountId.HasValue)
                {
                    throw new Exception("Bank Charges GL account (6300) not found. Please select a Bank Charge Account.");
                }
            }

            // Deducting the fee gives the net deposit booked to the bank line. It is not floored,
            // so a fee larger than the payment gives a negative deposit that is posted as a bank
            // credit, keeping the journal balanced.
            decimal foreignNet = request.DeductBankChargeFromDeposit
                ? Math.Round(foreignGross - foreignBankFee, dec)
                : foreignGross;

            decimal baseNet = request.DeductBankChargeFromDeposit
                ? Math.Round(baseGross - baseBankFee, 2)
                : baseGross;

            // Document totals stay at the full gross received, while the bank line may hold only
            // the net deposit. The charge amount and account are kept on the document even when
            // the charge is not deducted and so gets no line.
            var document = new CustomerTransaction
            {
                DocumentType = SalesDocumentType.Receipt,
                DocumentNumber = docNumber,
                CustomerAccountId = request.CustomerAccountId,
                DocumentDate = request.DocumentDate,
                FinancialPeriodId = request.FinancialPeriodId,
                Reference = request.Reference,
                Description = request.Description,
                Status = SalesDocumentStatus.Draft,
                CurrencyId = receiptCurrency.CurrencyId,
                ExchangeRate = exchangeRate,
                IsExchangeRateLocked = true,
                ForeignTotalNet = foreignGross,
                ForeignTotalVat = 0,
                ForeignTotalGross = foreignGross,
                TotalNet = baseGross,
                TotalVat = 0,
                TotalGross = baseGross,
                BankChargeAmount = baseBankFee,
                BankChargeAccountId = resolvedBankChargeAccountId
            };

            // The bank line has SortOrder 0. PostDocumentAsync orders receipt lines by SortOrder
            // and applies the bank override amount only to its first line, which must be this one.
            document.Lines.Add(new CustomerTransactionLine
            {
                Type = SalesLineType.GLAccount,
                GlAccountId = request.BankAccountId,
                Description = $"Payment from Customer - {(request.Reference ?? docNumber)}",
                Quantity = 1.0m,
                ForeignUnitPrice = foreignNet,
                ForeignLineTotal = foreignNet,
                UnitPrice = baseNet,
                LineTotal = baseNet,
                SortOrder = 0
            });

            // The charge line appears only when the fee is deducted. Then bank net + charge =
            // gross in both currencies (for example 18,100.00 + 150.00 = 18,250.00), matching the
            // debtors credit at posting.
            if (request.DeductBankChargeFromDeposit && baseBankFee > 0 && resolvedBankChargeAccountId.HasValue)
            {
                document.Lines.Add(new CustomerTransactionLine
                {
                    Type = SalesLineType.GLAccount,
                    GlAccountId = resolvedBankChargeAccountId.Value,
                    Description = $"Bank / SWIFT Charges - {(request.Reference ?? docNumber)}",
                    Quantity = 1.0m,
                    ForeignUnitPrice = foreignBankFee,
                    ForeignLineTotal = foreignBankFee,
                    UnitPrice = baseBankFee,
                    LineTotal = baseBankFee,
                    SortOrder = 1
                });
            }

            // The receipt must be saved before posting, because PostDocumentAsync loads it from
            // the database by id.
            _context.CustomerTransactions.Add(document);
            await _context.SaveChangesAsync();

            // Invoice allocations and the bank-side foreign amount and rate are passed through;
            // posting links the allocations to the receipt's debtors line after its own save.
            await PostDocumentAsync(document.DocumentId, request.Allocations, request.BankForeignAmount, request.BankExchangeRate);

            // Credit notes are applied only after the receipt posts, in separate allocation calls
            // that do not refer to the receipt's journal.
            if (request.CreditNoteApplications != null && request.CreditNoteApplications.Count > 0)
            {
                var items = request.CreditNoteApplications.Select(cn => new SubLedgerAllocationItemRequest
                {
                    SourceLineId = cn.CreditSourceId,
                    TargetLineId = cn.TargetInvoiceId,
                    Amount = cn.Amount,
                    ForeignAmount = cn.ForeignAmount
                }).ToList();

                await _allocationService.AllocateCustomerTransactionsAsync(
                    request.CustomerAccountId,
                    items,
                    request.DocumentDate,
                    request.FinancialPeriodId);
            }

            // The receipt is reloaded with its relations so the DTO shows the Posted status and
            // the open balance left after the allocations above.
            var resultDoc = await _context.CustomerTransactions
                .Include(d => d.Customer)
                .Include(d => d.Currency)
                .Include(d => d.Lines)
                .FirstAsync(d => d.DocumentId == document.DocumentId);

            return await MapToDtoAsync(resultDoc);
        }

        /// <summary>
        /// Voids a posted or unposted receipt. If it has a journal, the allocations on its debtors
        /// line are undone first, a mirror journal is posted and the customer balance is restored.
        /// It returns false only when the id is unknown, and throws for other document types or a
        /// receipt that is already void.
        /// </summary>
        public async Task<bool> ReverseReceiptAsync(Guid receiptId, string reason)
        {
            var doc = await _context.CustomerTransactions
                .Include(d => d.Customer)
                .FirstOrDefaultAsync(d => d.DocumentId == receiptId);

            if (doc == null) return false;
            if (doc.DocumentType != SalesDocumentType.Receipt)
            {
                throw new Exception("Only Customer Receipts can be reversed with this action. Use a Credit Note for Tax Invoices.");
            }
            if (doc.Status == SalesDocumentStatus.Void)
            {
                throw new Exception("Receipt is already reversed/voided.");
            }

            // A receipt that has no posted journal, or whose journal row is missing, is simply
            // voided with no ledger entries.
            if (doc.PostedJournalId.HasValue)
            {
                var origJournal = await _context.JournalEntries
                    .Include(j => j.Lines)
                    .FirstOrDefaultAsync(j => j.JournalId == doc.PostedJournalId.Value);

                if (origJournal != null)
                {
                    // 1. Break any existing subledger allocations for this receipt's debtor line before reversing
                    var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
                    if (debtorsAccount != null)
                    {
                        // Only the non-FX debtors line on account 1230 counts as the receipt's
                        // control line. Allocations where it is either the source or the target
                        // are removed.
                        var receiptControlLine = origJournal.Lines.FirstOrDefault(l => l.AccountId == debtorsAccount.AccountId && !l.IsFxAdjustment);
                        if (receiptControlLine != null)
                        {
                            var allocationIds = await _context.SubLedgerAllocations
                                .Where(a => a.SourceLineId == receiptControlLine.JournalLineId || a.TargetLineId == receiptControlLine.JournalLineId)
                                .Select(a => a.AllocationId)
                                .ToListAsync();

                            // Allocations are undone one by one through the allocation service
                            // before the reversal journal is built, so the original lines no
                            // longer carry allocated amounts from them.
                            foreach (var allocId in allocationIds)
                            {
                                await _allocationService.UnallocateAsync(allocId);
                            }
                        }
                    }

                    // 2. Identify target period for reversal
                    var targetPeriod = await _context.FinancialPeriods
                        .FirstOrDefaultAsync(p => p.FinancialPeriodId == doc.FinancialPeriodId && !p.IsClosed && !p.IsCustomersClosed);

                    // The reversal goes into the receipt's own period if that is still open for
                    // customers; otherwise it goes into the open period with the latest start
                    // date.
                    if (targetPeriod == null)
                    {
                        targetPeriod = await _context.FinancialPeriods
                            .Where(p => !p.IsClosed && !p.IsCustomersClosed)
                            .OrderByDescending(p => p.StartDate)
                            .FirstOrDefaultAsync()
                            ?? throw new Exception("No open financial period is available to post the receipt reversal.");
                    }

                    // The original date is kept in the original period; a reversal moved to
                    // another period is dated today.
                    var reversalDate = (targetPeriod.FinancialPeriodId == doc.FinancialPeriodId) ? doc.DocumentDate : DateTime.Today;

                    // The id is set explicitly, so ReversalOfJournalId and the link between lines
                    // belong to a known journal before saving. References are cut to 100
                    // characters and descriptions to 500.
                    var revJournal = new JournalEntry
                    {
                        JournalId = Guid.NewGuid(),
                        JournalDate = reversalDate,
                        Reference = Truncate($"REV-{doc.DocumentNumber}", 100),
                        Description = Truncate($"Reversal of Receipt {doc.DocumentNumber}: {reason}", 500),
                        FinancialPeriodId = targetPeriod.FinancialPeriodId,
                        IsPosted = true,
                        ReversalOfJournalId = origJournal.JournalId
                    };

                    foreach (var origLine in origJournal.Lines)
                    {
                        // Each line is copied with debit and credit swapped, so the reversal nets
                        // the original to zero for every account, currency and customer.
                        revJournal.Lines.Add(new JournalLine
                        {
                            AccountId = origLine.AccountId,
                            Debit = origLine.Credit,
                            Credit = origLine.Debit,
                            Narration = Truncate($"Reversal of {doc.DocumentNumber}: {reason}"),
                            CustomerAccountId = origLine.CustomerAccountId,
                            CurrencyId = origLine.CurrencyId,
                            ForeignAmount = origLine.ForeignAmount,
                            ExchangeRate = origLine.ExchangeRate,
                            AllocatedAmount = origLine.CustomerAccountId.HasValue ? (origLine.Credit + origLine.Debit) : 0,
                            ForeignAllocatedAmount = origLine.CustomerAccountId.HasValue ? origLine.ForeignAmount : 0
                        });

                        // Customer lines on both journals are marked fully allocated (debit +
                        // credit, one of which is zero), so neither the receipt nor its reversal
                        // shows up as an open item to allocate later.
                        if (origLine.CustomerAccountId.HasValue)
                        {
                            origLine.AllocatedAmount = origLine.Credit + origLine.Debit;
                            origLine.ForeignAllocatedAmount = origLine.ForeignAmount;
                        }
                    }

                    _context.JournalEntries.Add(revJournal);

                    // Revert customer balance
                    if (doc.Customer != null)
                    {
                        // Adding the gross back undoes the subtraction made when the receipt was
                        // posted.
                        doc.Customer.CurrentBalance += doc.TotalGross;
                    }
                }
            }

            doc.Status = SalesDocumentStatus.Void;
            // A blank reason is replaced by a default text. Status, reason, reversal journal and
            // allocation marks are all committed by this one save.
            doc.VoidReason = string.IsNullOrWhiteSpace(reason) ? "Receipt Reversed" : reason;
            await _context.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Replaces an unposted document's header and lines from a request. Header fields, number,
        /// status, currency and rate are set first, then the old lines are removed and rebuilt, all
        /// in one save. Posted and converted documents, and quotations or orders already used as a
        /// source, cannot be edited.
        /// </summary>
        public async Task<CustomerTransactionDto> UpdateDocumentAsync(Guid id, CreateSalesDocumentRequest request)
        {
            // The period checked is the one in the request, so a document can be moved into an
            // open period but not into a closed one.
            await ValidatePeriodOpenAsync(request.FinancialPeriodId);

            var doc = await _context.CustomerTransactions
                .Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.DocumentId == id)
                    ?? throw new Exception("Document not found.");

            if (doc.Status == SalesDocumentStatus.Posted)
                throw new Exception("Cannot edit a posted document.");

            if (doc.Status == SalesDocumentStatus.Converted)
                throw new Exception("Cannot edit a converted document.");

            // Any non-void document that names this one as its source blocks editing, whether the
            // link was made by conversion or by hand.
            if (doc.DocumentType == SalesDocumentType.Order && await IsOrderLinkedAsync(id))
                throw new Exception("Cannot edit an order that has been converted to an invoice.");

            if (doc.DocumentType == SalesDocumentType.Quotation && await IsOrderLinkedAsync(id))
                throw new Exception("Cannot edit a quotation that has been converted to an order or invoice.");

            // The source document id is taken from the request too, which changes where
            // ResolveCurrencyAndRateAsync below inherits its currency and rate from.
            doc.CustomerAccountId = request.CustomerAccountId;
            doc.DocumentDate = request.DocumentDate;
            doc.DueDate = request.DueDate;
            doc.ExpiryDate = request.ExpiryDate;
            doc.FinancialPeriodId = request.FinancialPeriodId;
            doc.Reference = request.Reference;
            doc.Description = request.Description;
            doc.SourceDocumentId = request.SourceDocumentId;
            // ReturnStock keeps its current value when the request leaves it null, unlike create,
            // which defaults it to true.
            doc.ReturnStock = request.ReturnStock ?? doc.ReturnStock;
            doc.IsExchangeRateLocked = request.IsExchangeRateLocked;

            // The uniqueness check excludes this document, so saving with its current number is
            // allowed.
            if (!string.IsNullOrWhiteSpace(request.DocumentNumber) && request.DocumentNumber.Trim() != "NEW")
            {
                var customNum = request.DocumentNumber.Trim();
                var exists = await _context.CustomerTransactions.AnyAsync(t => t.DocumentId != id && t.DocumentNumber == customNum);
                if (exists) throw new Exception($"Transaction number '{customNum}' is already in use.");
                doc.DocumentNumber = customNum;
            }
            else
            {
                // A blank or "NEW" number replaces the current number with a freshly generated
                // one, advancing the sequence again.
                doc.DocumentNumber = await GenerateDocumentNumberAsync(doc.DocumentType);
            }

            // Moving a voided document back to Draft or Open clears its void reason; moving it to
            // any other status keeps the reason.
            if (doc.Status == SalesDocumentStatus.Void)
            {
                if (request.Status == SalesDocumentStatus.Draft || request.Status == SalesDocumentStatus.Open)
                {
                    doc.VoidReason = null;
                }
            }

            doc.Status = request.Status;

            // The document's stored type is used, not the request's, so rate inheritance for
            // credit notes follows what the document already is.
            var (homeCurrency, docCurrency, isHome, exchangeRate) = await ResolveCurrencyAndRateAsync(
                request.CustomerAccountId,
                doc.DocumentType,
                request.DocumentDate,
                request.CurrencyId,
                request.ExchangeRate,
                request.SourceDocumentId);

            doc.CurrencyId = docCurrency.CurrencyId;
            doc.ExchangeRate = exchangeRate;

            // The old lines are marked for deletion and the collection is cleared before
            // rebuilding, because PopulateDocumentLinesAndTotalsAsync only appends.
            _context.CustomerTransactionLines.RemoveRange(doc.Lines);
            doc.Lines.Clear();

            await PopulateDocumentLinesAndTotalsAsync(doc, request.Lines, docCurrency, isHome, exchangeRate);

            await _context.SaveChangesAsync();

            // After the tracked save, Status and VoidReason are written again straight to the row
            // with an interpolated statement, whose values EF Core sends as parameters.
            await _context.Database.ExecuteSqlInterpolatedAsync($@"
                UPDATE ""CustomerTransactions"" 
                SET ""Status"" = {(int)request.Status}, ""VoidReason"" = {doc.VoidReason} 
                WHERE ""DocumentId"" = {id}");
            // The tracked entity's Status is set to the value just written, so the DTO below shows
            // the requested status.
            doc.Status = request.Status;

            return await MapToDtoAsync(doc);
        }

        /// <summary>
        /// Voids a document by id. Posted receipts are reversed through ReverseReceiptAsync. Other
        /// posted documents are refused. Anything else, drafts and converted documents included, is
        /// simply marked Void with the given reason. It returns false only for an unknown id.
        /// </summary>
        public async Task<bool> VoidDocumentAsync(Guid id, string reason)
        {
            var doc = await _context.CustomerTransactions.FindAsync(id);
            if (doc == null) return false;

            if (doc.DocumentType == SalesDocumentType.Receipt && doc.Status == SalesDocumentStatus.Posted)
            {
                return await ReverseReceiptAsync(id, reason);
            }

            if (doc.Status == SalesDocumentStatus.Posted)
                throw new Exception("Cannot void a posted document. Please use a Credit Note instead.");

            doc.Status = SalesDocumentStatus.Void;
            doc.VoidReason = reason;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// True when any non-void document names this id as its source. Despite the name, it is
        /// used for quotations as well as orders and by MapToDtoAsync for every type.
        /// </summary>
        public async Task<bool> IsOrderLinkedAsync(Guid orderId)
        {
            return await _context.CustomerTransactions.AnyAsync(d => d.SourceDocumentId == orderId && d.Status != SalesDocumentStatus.Void);
        }

        /// <summary>
        /// Posts a saved document. Quotations and orders only become Open. Invoices, debit and
        /// credit notes and receipts get a journal against debtors account 1230, stock and cost
        /// entries where they apply, a customer balance change and the Posted status in one save.
        /// After that save come the credit note auto-allocation and the receipt allocations, which
        /// need the saved control line's id.
        /// </summary>
        public async Task<bool> PostDocumentAsync(Guid documentId, List<ReceiptAllocationRequest> allocations = null, decimal? overrideBankForeignAmount = null, decimal? overrideBankExchangeRate = null)
        {
            var doc = await _context.CustomerTransactions
                .Include(d => d.Lines)
                .Include(d => d.Customer)
                .Include(d => d.Currency)
                .FirstOrDefaultAsync(d => d.DocumentId == documentId);

            // Returns false rather than throwing when the document is missing, already posted or
            // voided, so repeated calls do not post twice and a voided draft never posts.
            if (doc == null || doc.Status == SalesDocumentStatus.Posted || doc.Status == SalesDocumentStatus.Void) return false;

            // The period is checked after the status test, so repeat calls on posted documents
            // return false even if the period has since closed.
            await ValidatePeriodOpenAsync(doc.FinancialPeriodId);

            // Every non-note line must have a GL account before anything is changed, so a failure
            // here leaves the document unposted and untouched.
            foreach (var line in doc.Lines)
            {
                if (line.Type != SalesLineType.Note && !line.GlAccountId.HasValue)
                {
                    throw new Exception($"Cannot post document: Line item '{line.Description}' is missing a valid General Ledger Account.");
                }
            }

            // Quotations and orders produce no journal, stock move or balance change; "posting"
            // them only opens them.
            if (doc.DocumentType == SalesDocumentType.Quotation || doc.DocumentType == SalesDocumentType.Order)
            {
                doc.Status = SalesDocumentStatus.Open;
                await _context.SaveChangesAsync();
                return true;
            }

            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // The currency comes from the loaded navigation, then by id, then home. The resolved
            // id and rate are written back, so a document without a currency is stored as home
            // currency at rate 1 once posted.
            var docCurrency = doc.Currency ?? (doc.CurrencyId.HasValue
                ? await _context.Currencies.FindAsync(doc.CurrencyId.Value)
                : null) ?? homeCurrency;

            bool isHome = docCurrency.IsHome || docCurrency.CurrencyId == homeCurrency.CurrencyId;
            int dec = Math.Clamp(docCurrency.DecimalPlaces, 0, 4);
            // A foreign document whose stored rate is zero or negative posts at rate 1 instead of
            // failing.
            decimal rate = isHome ? 1.0m : (doc.ExchangeRate > 0 ? doc.ExchangeRate : 1.0m);

            doc.CurrencyId = docCurrency.CurrencyId;
            doc.ExchangeRate = rate;

            // A document with base totals but no foreign totals gets its base totals copied into
            // the foreign fields, so the journal's foreign amounts are never zero for a non-zero
            // document.
            if (doc.ForeignTotalGross == 0 && doc.TotalGross != 0)
            {
                doc.ForeignTotalNet = doc.TotalNet;
                doc.ForeignTotalVat = doc.TotalVat;
                doc.ForeignTotalGross = doc.TotalGross;
            }

            var journal = new JournalEntry
            {
                JournalDate = doc.DocumentDate,
                Reference = doc.DocumentNumber,
                Description = Truncate(!string.IsNullOrWhiteSpace(doc.Description) ? doc.Description : $"{doc.DocumentType} - {doc.Customer?.CustomerName}", 500),
                FinancialPeriodId = doc.FinancialPeriodId,
                IsPosted = true
            };

            // The debtors control account is found by its number, 1230, and posting fails without
            // it. The same lookup is used when reversing and when reading open balances.
            var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230")
                ?? throw new Exception("Debtors Control account (1230) not found.");

            // VAT account resolution: 2150 (primary) → 2600 (fallback)
            ChartOfAccount vatAccount = null;
            // A VAT account is required only when the document has VAT. Account 2150 is tried
            // first, then 2600.
            if (doc.TotalVat != 0)
            {
                vatAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2150")
                              ?? await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2600");

                if (vatAccount == null)
                    throw new Exception("VAT Output Control account (2150 / 2600) not found. Cannot post a document with VAT.");
            }

            JournalLine controlLine = null;

            // Invoice and debit note: debtors is debited with the base gross, and each line's net
            // and VAT are credited to its own account and the VAT account. Because the totals were
            // built from the same rounded line amounts, debits and credits balance.
            if (doc.DocumentType == SalesDocumentType.Invoice || doc.DocumentType == SalesDocumentType.DebitNote)
            {
                controlLine = new JournalLine
                {
                    AccountId = debtorsAccount.AccountId,
                    Debit = doc.TotalGross,
                    CustomerAccountId = doc.CustomerAccountId,
                    CurrencyId = docCurrency.CurrencyId,
                    ForeignAmount = doc.ForeignTotalGross,
                    ExchangeRate = rate,
                    Narration = Truncate(!string.IsNullOrWhiteSpace(doc.Description) ? doc.Description : $"Sales {doc.DocumentType} {doc.DocumentNumber}")
                };
                journal.Lines.Add(controlLine);

                foreach (var line in doc.Lines.Where(l => l.Type != SalesLineType.Note && l.GlAccountId.HasValue))
                {
                    // The line net is the base total less VAT, or quantity × UnitPrice when the
                    // total is zero. A negative net moves to the other side. For example, -50.00
                    // is posted as a debit of 50.00 rather than a negative credit.
                    decimal signedBase = line.LineTotal != 0 ? Math.Round(line.LineTotal - line.VatAmount, 2) : Math.Round(line.Quantity * line.UnitPrice, 2);
                    // The foreign net is computed the same way in document decimals; a line with
                    // no foreign total reuses the base net.
                    decimal signedFgn = line.ForeignLineTotal != 0 ? Math.Round(line.ForeignLineTotal - line.ForeignVatAmount, dec) : signedBase;

                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = line.GlAccountId.Value,
                        Credit = signedBase >= 0 ? signedBase : 0,
                        Debit = signedBase < 0 ? Math.Abs(signedBase) : 0,
                        Narration = Truncate(line.Description),
                        VatAmount = line.VatAmount,
                        VatRateId = line.VatRateId,
                        ProjectId = line.ProjectId,
                        CostCenterId = line.CostCenterId,
                        CurrencyId = docCurrency.CurrencyId,
                        ForeignAmount = Math.Abs(signedFgn),
                        ExchangeRate = rate
                    });

                    // VAT is posted per line, not as one document figure, so each VAT line carries
                    // its own foreign amount and sign.
                    if (line.VatAmount != 0 && vatAccount != null)
                    {
                        journal.Lines.Add(new JournalLine
                        {
                            AccountId = vatAccount.AccountId,
                            Credit = line.VatAmount >= 0 ? line.VatAmount : 0,
                            Debit = line.VatAmount < 0 ? Math.Abs(line.VatAmount) : 0,
                            Narration = $"VAT on {doc.DocumentNumber}",
                            CurrencyId = docCurrency.CurrencyId,
                            ForeignAmount = Math.Abs(line.ForeignVatAmount),
                            ExchangeRate = rate
                        });
                    }
                }
            }
            else if (doc.DocumentType == SalesDocumentType.CreditNote)
            {
                // Credit note: the invoice entries are mirrored, crediting debtors with the gross
                // and debiting revenue and VAT per line, with negative amounts again moved to the
                // opposite side.
                controlLine = new JournalLine
                {
                    AccountId = debtorsAccount.AccountId,
                    Credit = doc.TotalGross,
                    CustomerAccountId = doc.CustomerAccountId,
                    CurrencyId = docCurrency.CurrencyId,
                    ForeignAmount = doc.ForeignTotalGross,
                    ExchangeRate = rate,
                    Narration = Truncate(string.IsNullOrWhiteSpace(doc.Description) ? $"Credit Note {doc.DocumentNumber}" : doc.Description)
                };
                journal.Lines.Add(controlLine);

                foreach (var line in doc.Lines.Where(l => l.Type != SalesLineType.Note && l.GlAccountId.HasValue))
                {
                    decimal signedBase = line.LineTotal != 0 ? Math.Round(line.LineTotal - line.VatAmount, 2) : Math.Round(line.Quantity * line.UnitPrice, 2);
                    decimal signedFgn = line.ForeignLineTotal != 0 ? Math.Round(line.ForeignLineTotal - line.ForeignVatAmount, dec) : signedBase;

                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = line.GlAccountId.Value,
                        Debit = signedBase >= 0 ? signedBase : 0,
                        Credit = signedBase < 0 ? Math.Abs(signedBase) : 0,
                        Narration = Truncate(line.Description),
                        VatAmount = line.VatAmount,
                        VatRateId = line.VatRateId,
                        ProjectId = line.ProjectId,
                        CostCenterId = line.CostCenterId,
                        CurrencyId = docCurrency.CurrencyId,
                        ForeignAmount = Math.Abs(signedFgn),
                        ExchangeRate = rate
                    });

                    if (line.VatAmount != 0 && vatAccount != null)
                    {
                        journal.Lines.Add(new JournalLine
                        {
                            AccountId = vatAccount.AccountId,
                            Debit = line.VatAmount >= 0 ? line.VatAmount : 0,
                            Credit = line.VatAmount < 0 ? Math.Abs(line.VatAmount) : 0,
                            Narration = $"VAT Reversal {doc.DocumentNumber}",
                            CurrencyId = docCurrency.CurrencyId,
                            ForeignAmount = Math.Abs(line.ForeignVatAmount),
                            ExchangeRate = rate
                        });
                    }
                }
            }
            else if (doc.DocumentType == SalesDocumentType.Receipt)
            {
                // Receipt: debtors is credited with the absolute gross, or debited when the
                // receipt is negative. Each receipt line (bank, then charge) is debited, so bank
                // net plus charge equals the debtors credit.
                var bankDebitBase = Math.Abs(doc.TotalGross);
                var bankDebitForeign = Math.Abs(doc.ForeignTotalGross);

                controlLine = new JournalLine
                {
                    AccountId = debtorsAccount.AccountId,
                    Credit = doc.TotalGross >= 0 ? bankDebitBase : 0,
                    Debit = doc.TotalGross < 0 ? bankDebitBase : 0,
                    CustomerAccountId = doc.CustomerAccountId,
                    CurrencyId = docCurrency.CurrencyId,
                    ForeignAmount = bankDebitForeign,
                    ExchangeRate = rate,
                    Narration = Truncate(string.IsNullOrWhiteSpace(doc.Description) ? $"Receipt {doc.DocumentNumber}" : doc.Description)
                };
                journal.Lines.Add(controlLine);

                int idx = 0;
                // Lines are taken in SortOrder, so idx 0 is the bank line built by
                // CreateReceiptAsync, the only line the bank override can apply to.
                foreach (var line in doc.Lines.Where(l => l.Type != SalesLineType.Note && l.GlAccountId.HasValue).OrderBy(l => l.SortOrder))
                {
                    // A line's currency is its GL account's currency; an account without one, or a
                    // missing account, is treated as home currency.
                    var acc = await _context.ChartOfAccounts.FindAsync(line.GlAccountId.Value);
                    var lineCurrencyId = acc?.CurrencyId ?? homeCurrency.CurrencyId;
                    bool lineIsHome = lineCurrencyId == homeCurrency.CurrencyId;

                    decimal signedBase = line.LineTotal != 0 ? line.LineTotal : Math.Round(line.Quantity * line.UnitPrice, 2);
                    var absBase = Math.Abs(signedBase);

                    decimal absForeign;
                    decimal lineExchangeRate;

                    // Home-currency accounts record the base amount as the foreign amount at rate
                    // 1.
                    if (lineIsHome)
                    {
                        lineCurrencyId = homeCurrency.CurrencyId;
                        absForeign = absBase;
                        lineExchangeRate = 1.0m;
                    }
                    else if (idx == 0 && overrideBankForeignAmount.HasValue && Math.Abs(overrideBankForeignAmount.Value) > 0)
                    {
                        // The bank override applies to the first line only, and only when its
                        // account is in a foreign currency. For example, a base amount of
                        // 18,250.00 with an override of 1,000.00 and no override rate gives a rate
                        // of 18.25.
                        absForeign = Math.Abs(overrideBankForeignAmount.Value);
                        lineExchangeRate = overrideBankExchangeRate.HasValue && overrideBankExchangeRate.Value > 0
                            ? overrideBankExchangeRate.Value
                            : Math.Round(absBase / absForeign, 6);
                    }
                    else if (lineCurrencyId == docCurrency.CurrencyId)
                    {
                        // An account in the receipt's currency uses the receipt rate and the
                        // line's stored foreign total, or base ÷ rate when that total is zero.
                        absForeign = line.ForeignLineTotal != 0 ? Math.Abs(line.ForeignLineTotal) : Math.Round(absBase / rate, dec);
                        lineExchangeRate = rate;
                    }
                    else
                    {
                        // An account in a third currency uses that currency's spot rate on the
                        // document date. A rate of zero or less becomes 1, and the foreign amount
                        // is always rounded to two places here.
                        lineExchangeRate = await _forexService.GetCurrentRateAsync(lineCurrencyId, doc.DocumentDate);
                        if (lineExchangeRate <= 0) lineExchangeRate = 1.0m;
                        absForeign = Math.Round(absBase / lineExchangeRate, 2);
                    }

                    journal.Lines.Add(new JournalLine
                    {
                        AccountId = line.GlAccountId.Value,
                        Debit = signedBase >= 0 ? absBase : 0,
                        Credit = signedBase < 0 ? absBase : 0,
                        Narration = Truncate(line.Description),
                        CurrencyId = lineCurrencyId,
                        ForeignAmount = absForeign,
                        ExchangeRate = lineExchangeRate
                    });
                    idx++;
                }
            }

            // Stock moves only for invoices and for credit notes with ReturnStock set; debit notes
            // and receipts never touch stock.
            if (doc.DocumentType == SalesDocumentType.Invoice || (doc.DocumentType == SalesDocumentType.CreditNote && doc.ReturnStock))
            {
                // Accounts 1250 and 5100 are the last fallbacks for inventory and cost of sales,
                // after the item's own account and its category's default.
                var defaultInvAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1250");
                var defaultCosAcc = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "5100");

                foreach (var line in doc.Lines.Where(l => l.ItemId.HasValue))
                {
                    var item = await _context.InventoryItems
                        .Include(i => i.Category)
                        .FirstOrDefaultAsync(i => i.ItemId == line.ItemId);

                    if (item != null && !item.IsService)
                    {
                        // Cost is quantity × the item's average cost now, rounded to two places.
                        // For example, 3 × 41.667 = 125.001, posted as 125.00. Service items are
                        // skipped entirely.
                        decimal totalCogs = Math.Round(line.Quantity * item.AverageCostPrice, 2);
                        var inventoryAcc = item.InventoryAccountId ?? item.Category?.DefaultInventoryAccountId ?? defaultInvAcc?.AccountId;
                        var cosAcc = item.CogsAccountId ?? item.Category?.DefaultCogsAccountId ?? defaultCosAcc?.AccountId;

                        // Stock comes from the line's warehouse row if there is one, else the
                        // first row found for the item; with no row, the quantity is not changed.
                        var stock = line.WarehouseId.HasValue
                            ? await _context.InventoryStocks.FirstOrDefaultAsync(s => s.InventoryItemId == item.ItemId && s.WarehouseId == line.WarehouseId.Value)
                                ?? await _context.InventoryStocks.FirstOrDefaultAsync(s => s.InventoryItemId == item.ItemId)
                            : await _context.InventoryStocks.FirstOrDefaultAsync(s => s.InventoryItemId == item.ItemId);

                        if (doc.DocumentType == SalesDocumentType.Invoice)
                        {
                            // The cost pair is written only when the cost is positive and both
                            // accounts resolved. Each pair is balanced and in home currency at
                            // rate 1, so skipping it never unbalances the journal.
                            if (totalCogs > 0 && inventoryAcc.HasValue && cosAcc.HasValue)
                            {
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = cosAcc.Value,
                                    Debit = totalCogs,
                                    Narration = $"COS: {item.ItemCode}",
                                    CurrencyId = homeCurrency.CurrencyId,
                                    ForeignAmount = totalCogs,
                                    ExchangeRate = 1m
                                });
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = inventoryAcc.Value,
                                    Credit = totalCogs,
                                    Narration = $"Stock Out: {item.ItemCode}",
                                    CurrencyId = homeCurrency.CurrencyId,
                                    ForeignAmount = totalCogs,
                                    ExchangeRate = 1m
                                });
                            }
                            // On-hand stock drops even when no cost entry was written, for example
                            // for an item with zero average cost.
                            if (stock != null) stock.QuantityOnhand -= line.Quantity;
                        }
                        else if (doc.DocumentType == SalesDocumentType.CreditNote && doc.ReturnStock)
                        {
                            if (totalCogs > 0 && inventoryAcc.HasValue && cosAcc.HasValue)
                            {
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = inventoryAcc.Value,
                                    Debit = totalCogs,
                                    Narration = $"Stock In (Return): {item.ItemCode}",
                                    CurrencyId = homeCurrency.CurrencyId,
                                    ForeignAmount = totalCogs,
                                    ExchangeRate = 1m
                                });
                                journal.Lines.Add(new JournalLine
                                {
                                    AccountId = cosAcc.Value,
                                    Credit = totalCogs,
                                    Narration = $"COS Reversal: {item.ItemCode}",
                                    CurrencyId = homeCurrency.CurrencyId,
                                    ForeignAmount = totalCogs,
                                    ExchangeRate = 1m
                                });
                            }
                            // A returning credit note adds the quantity back to the same row the
                            // lookup above found.
                            if (stock != null) stock.QuantityOnhand += line.Quantity;
                        }
                    }
                }
            }

            // The journal and all its lines are added together with the status, journal link,
            // stock and balance changes, and committed in the single save below.
            _context.JournalEntries.Add(journal);

            doc.Status = SalesDocumentStatus.Posted;
            doc.PostedJournalId = journal.JournalId;

            // Invoices and debit notes raise the customer's balance by the base gross; credit
            // notes and receipts lower it. ReverseReceiptAsync relies on this sign when it adds a
            // receipt back.
            if (doc.Customer != null)
            {
                if (doc.DocumentType == SalesDocumentType.Invoice || doc.DocumentType == SalesDocumentType.DebitNote)
                    doc.Customer.CurrentBalance += doc.TotalGross;
                else if (doc.DocumentType == SalesDocumentType.CreditNote || doc.DocumentType == SalesDocumentType.Receipt)
                    doc.Customer.CurrentBalance -= doc.TotalGross;
            }

            await _context.SaveChangesAsync();

            // A credit note with a source document is allocated against it automatically after the
            // save, because the request needs the control line's id. For foreign documents the
            // amount is the foreign gross; for home documents it is the base gross with no foreign
            // amount.
            if (doc.DocumentType == SalesDocumentType.CreditNote && doc.SourceDocumentId.HasValue && controlLine != null)
            {
                await _allocationService.AllocateCustomerTransactionsAsync(
                    doc.CustomerAccountId,
                    new[]
                    {
                        new SubLedgerAllocationItemRequest
                        {
                            SourceLineId = controlLine.JournalLineId,
                            TargetLineId = doc.SourceDocumentId.Value,
                            Amount = doc.ForeignTotalGross > 0 && !isHome ? doc.ForeignTotalGross : doc.TotalGross,
                            ForeignAmount = isHome ? null : doc.ForeignTotalGross,
                            Notes = "Auto-allocation of Credit Note " + doc.DocumentNumber
                        }
                    },
                    doc.DocumentDate,
                    doc.FinancialPeriodId);
            }

            // Allocations with both amounts zero are dropped; the others are turned positive. A
            // foreign receipt without a foreign amount reuses the base amount as the foreign value
            // and passes the receipt rate as the cross rate.
            if (doc.DocumentType == SalesDocumentType.Receipt && allocations != null && allocations.Count > 0 && controlLine != null)
            {
                var items = allocations
                    .Where(a => Math.Abs(a.Amount) > 0 || (a.ForeignAmount.HasValue && Math.Abs(a.ForeignAmount.Value) > 0))
                    .Select(a => new SubLedgerAllocationItemRequest
                    {
                        SourceLineId = controlLine.JournalLineId,
                        TargetLineId = a.InvoiceId,
                        Amount = Math.Abs(a.Amount),
                        ForeignAmount = a.ForeignAmount.HasValue ? Math.Abs(a.ForeignAmount.Value) : (isHome ? (decimal?)null : Math.Abs(a.Amount)),
                        CrossCurrencyExchangeRate = !isHome ? rate : (decimal?)null,
                        Notes = "Receipt " + doc.DocumentNumber
                    }).ToList();

                if (items.Count > 0)
                {
                    await _allocationService.AllocateCustomerTransactionsAsync(
                        doc.CustomerAccountId,
                        items,
                        doc.DocumentDate,
                        doc.FinancialPeriodId);
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the next number for a document type from a per-type sequence row, creating the row
        /// on first use. The increment is only staged on the tracked row, so it is saved with the
        /// caller's document.
        /// </summary>
        private async Task<string> GenerateDocumentNumberAsync(SalesDocumentType type)
        {
            // The key is the upper-cased enum name, so each document type has its own sequence,
            // for example SALES_INVOICE.
            string key = $"SALES_{type.ToString().ToUpper()}";
            var seq = await _context.NumberingSequences.FindAsync(key);
            if (seq == null)
            {
                // Known types get fixed three-letter prefixes; any other type uses the first three
                // letters of its enum name in upper case.
                string prefix = type switch
                {
                    SalesDocumentType.Quotation => "QUO",
                    SalesDocumentType.Order => "ORD",
                    SalesDocumentType.Invoice => "INV",
                    SalesDocumentType.CreditNote => "CRN",
                    SalesDocumentType.DebitNote => "DBN",
                    SalesDocumentType.Receipt => "REC",
                    _ => type.ToString().Substring(0, 3).ToUpper()
                };

                seq = new NumberingSequence
                {
                    ModuleKey = key,
                    Prefix = prefix,
                    LastNumber = 0,
                    Padding = 6
                };
                _context.NumberingSequences.Add(seq);
            }

            seq.LastNumber++;
            // The number is padded to the sequence's width. For example, the first invoice with
            // the default padding of 6 becomes INV000001.
            return $"{seq.Prefix}{seq.LastNumber.ToString().PadLeft(seq.Padding, '0')}";
        }

        /// <summary>
        /// Maps many documents with a fixed number of queries in total rather than several per
        /// document. Source numbers, the "used as source" flags and open balances are loaded in
        /// bulk and then looked up per document. Lines are always left empty here, unlike
        /// MapToDtoAsync.
        /// </summary>
        public async Task<List<CustomerTransactionDto>> MapToDtosBatchAsync(List<CustomerTransaction> docs)
        {
            // Null or empty input returns an empty list without touching the database.
            if (docs == null || docs.Count == 0)
                return new List<CustomerTransactionDto>();

            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            var debtorsAccount = await _context.ChartOfAccounts
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.AccountNumber == "1230");

            var config = await _context.SystemSettings
                .AsNoTracking()
                .Where(s => s.SettingKey == "CUSTOMER_TRANS_MATERIAL_LABOUR_ENABLED")
                .Select(s => s.SettingValue)
                .FirstOrDefaultAsync();
            // The material and labour flag is on only when the setting reads "true" in any letter
            // case; a missing setting means off.
            bool materialAndLabourEnabled = string.Equals(config, "true", StringComparison.OrdinalIgnoreCase);

            // Batch-load source document numbers for linked Invoice lineage tags
            var sourceIds = docs.Where(d => d.SourceDocumentId.HasValue).Select(d => d.SourceDocumentId.Value).Distinct().ToList();
            var sourceDocNumbers = new Dictionary<Guid, string>();
            // Source ids are matched first as document ids. Ids that match no document are then
            // tried as journal line ids and shown with their journal's reference, or "OPENING"
            // when there is none.
            if (sourceIds.Count > 0)
            {
                var sources = await _context.CustomerTransactions
                    .AsNoTracking()
                    .Where(t => sourceIds.Contains(t.DocumentId))
                    .Select(t => new { t.DocumentId, t.DocumentNumber })
                    .ToListAsync();
                foreach (var s in sources)
                {
                    if (!string.IsNullOrEmpty(s.DocumentNumber))
                        sourceDocNumbers[s.DocumentId] = s.DocumentNumber;
                }

                var missingIds = sourceIds.Where(id => !sourceDocNumbers.ContainsKey(id)).ToList();
                if (missingIds.Count > 0)
                {
                    var journalLinesMatch = await _context.JournalLines
                        .AsNoTracking()
                        .Include(l => l.Journal)
                        .Where(l => missingIds.Contains(l.JournalLineId))
                        .Select(l => new { l.JournalLineId, Ref = l.Journal != null ? l.Journal.Reference : "OPENING" })
                        .ToListAsync();
                    foreach (var s in journalLinesMatch)
                    {
                        sourceDocNumbers[s.JournalLineId] = s.Ref ?? "OPENING";
                    }
                }
            }

            // Pre-load all documents that have been used as sources for other document conversions to determine editability
            var docIds = docs.Select(d => d.DocumentId).ToList();
            // Documents named as the source by any non-void document become non-editable. This is
            // the bulk form of IsOrderLinkedAsync.
            var usedAsSourceIds = (await _context.CustomerTransactions
                .AsNoTracking()
                .Where(d => d.SourceDocumentId.HasValue && docIds.Contains(d.SourceDocumentId.Value) && d.Status != SalesDocumentStatus.Void)
                .Select(d => d.SourceDocumentId.Value)
                .Distinct()
                .ToListAsync())
                .ToHashSet();

            // Pre-compute open balances in a single batch query
            var postedJournalIds = docs.Where(d => d.Status == SalesDocumentStatus.Posted && d.PostedJournalId.HasValue)
                                       .Select(d => d.PostedJournalId.Value)
                                       .Distinct()
                                       .ToList();

            var debtorLinesMap = new Dictionary<(Guid journalId, Guid customerId), JournalLine>();
            var allBalances = new Dictionary<Guid, (decimal baseRem, decimal foreignRem, Guid currencyId, decimal exchangeRate, bool isHome)>();

            // Open balances are loaded only for posted documents that have a journal and only when
            // the debtors account exists. Everything else shows its full gross as remaining.
            if (debtorsAccount != null && postedJournalIds.Count > 0)
            {
                var debtorLines = await _context.JournalLines
                    .AsNoTracking()
                    .Where(l => postedJournalIds.Contains(l.JournalId) && l.AccountId == debtorsAccount.AccountId && l.CustomerAccountId != null && !l.IsFxAdjustment)
                    .ToListAsync();

                // Only the first debtors line returned per journal and customer is kept; that is
                // the line whose open balance the document shows.
                foreach (var l in debtorLines)
                {
                    var k = (l.JournalId, l.CustomerAccountId.Value);
                    if (!debtorLinesMap.ContainsKey(k))
                    {
                        debtorLinesMap[k] = l;
                    }
                }

                allBalances = await _allocationService.GetLinesOpenBalancesBatchAsync(debtorLines, true, homeCurrency);
            }

            var dtos = new List<CustomerTransactionDto>(docs.Count);

            foreach (var doc in docs)
            {
                var customer = doc.Customer;
                var currency = doc.Currency ?? homeCurrency;
                bool isHome = currency.IsHome || currency.CurrencyId == homeCurrency.CurrencyId;

                string sourceNum = null;
                if (doc.SourceDocumentId.HasValue)
                {
                    sourceDocNumbers.TryGetValue(doc.SourceDocumentId.Value, out sourceNum);
                }

                // Base gross is shown as a magnitude. The foreign gross falls back to base when
                // the foreign total is zero but base is not, matching the copy PostDocumentAsync
                // makes.
                decimal baseGr = Math.Abs(doc.TotalGross);
                decimal fgnGr = (doc.ForeignTotalGross != 0 || doc.TotalGross == 0) ? doc.ForeignTotalGross : doc.TotalGross;
                decimal fgnGrAbs = Math.Abs(fgnGr);

                decimal baseAlloc = 0, fgnAlloc = 0;
                decimal baseRem = baseGr;
                decimal fgnRem = fgnGrAbs;

                if (doc.Status == SalesDocumentStatus.Posted && doc.PostedJournalId.HasValue)
                {
                    // Look up the open balance of the debtors control line
                    if (debtorLinesMap.TryGetValue((doc.PostedJournalId.Value, doc.CustomerAccountId), out var debtorLine) &&
                        allBalances.TryGetValue(debtorLine.JournalLineId, out var bal))
                    {
                        baseRem = bal.baseRem;
                        fgnRem = bal.foreignRem;
                        // The allocated amount is gross less remaining, floored at zero. For
                        // example, a gross of 1,150.00 with 400.00 remaining shows 750.00
                        // allocated.
                        baseAlloc = Math.Max(0, Math.Round(baseGr - baseRem, 2));
                        fgnAlloc = Math.Max(0, Math.Round(fgnGrAbs - fgnRem, 2));
                    }
                }

                string status = ComputePaymentStatus(doc, baseAlloc, baseRem, fgnAlloc, fgnRem, isHome);

                var dto = new CustomerTransactionDto
                {
                    DocumentId = doc.DocumentId,
                    DocumentType = doc.DocumentType,
                    DocumentNumber = doc.DocumentNumber,
                    CustomerAccountId = doc.CustomerAccountId,
                    CustomerName = customer?.CustomerName ?? "Unknown",
                    CustomerVatNo = customer?.VatNumber,
                    CustomerAddress = customer?.AddressInformation,
                    MaterialAndLabourEnabled = materialAndLabourEnabled,
                    DocumentDate = doc.DocumentDate,
                    DueDate = doc.DueDate,
                    ExpiryDate = doc.ExpiryDate,
                    FinancialPeriodId = doc.FinancialPeriodId,
                    Reference = doc.Reference,
                    Description = doc.Description,
                    CurrencyId = currency.CurrencyId,
                    CurrencyCode = currency.Code,
                    CurrencySymbol = currency.Symbol,
                    CurrencyDecimalPlaces = currency.DecimalPlaces,
                    IsHomeCurrency = isHome,
                    ExchangeRate = doc.ExchangeRate > 0 ? doc.ExchangeRate : 1.0m,
                    IsExchangeRateLocked = doc.IsExchangeRateLocked,
                    ForeignTotalNet = (doc.ForeignTotalNet != 0 || doc.TotalNet == 0) ? doc.ForeignTotalNet : doc.TotalNet,
                    ForeignTotalVat = (doc.ForeignTotalVat != 0 || doc.TotalVat == 0) ? doc.ForeignTotalVat : doc.TotalVat,
                    ForeignTotalGross = fgnGr,
                    TotalNet = doc.TotalNet,
                    TotalVat = doc.TotalVat,
                    TotalGross = doc.TotalGross,
                    AllocatedBaseAmount = baseAlloc,
                    RemainingBaseAmount = baseRem,
                    AllocatedForeignAmount = fgnAlloc,
                    RemainingForeignAmount = fgnRem,
                    PaymentStatus = status,
                    Status = doc.Status,
                    VoidReason = doc.VoidReason,
                    SourceDocumentId = doc.SourceDocumentId,
                    SourceDocumentNumber = sourceNum,
                    PostedJournalId = doc.PostedJournalId,
                    ReturnStock = doc.ReturnStock,
                    BankChargeAmount = doc.BankChargeAmount,
                    BankChargeAccountId = doc.BankChargeAccountId,
                    IsEditable = doc.Status != SalesDocumentStatus.Posted &&
                                 doc.Status != SalesDocumentStatus.Converted &&
                                 !usedAsSourceIds.Contains(doc.DocumentId),
                    Lines = new List<CustomerTransactionLineDto>()
                };

                dtos.Add(dto);
            }

            return dtos;
        }

        /// <summary>
        /// Maps one document, loading anything missing on demand: customer, currency, source
        /// number, the open balance of its debtors line, the material and labour setting, and, per
        /// line, item codes, account codes and VAT percentages. It gives the same header figures as
        /// MapToDtosBatchAsync, plus lines.
        /// </summary>
        public async Task<CustomerTransactionDto> MapToDtoAsync(CustomerTransaction doc)
        {
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();
            // Navigation properties are used when loaded; otherwise the customer and currency are
            // found by id, and an unknown currency shows as home.
            var customer = doc.Customer ?? await _context.CustomerAccounts.FindAsync(doc.CustomerAccountId);
            var currency = doc.Currency ?? (doc.CurrencyId.HasValue
                ? await _context.Currencies.FindAsync(doc.CurrencyId.Value)
                : null) ?? homeCurrency;
            bool isHome = currency.IsHome || currency.CurrencyId == homeCurrency.CurrencyId;

            string sourceNum = null;
            if (doc.SourceDocumentId.HasValue)
            {
                // The source is looked up as a document first and then as a journal line id, the
                // same two-step rule as the batch mapper.
                sourceNum = await _context.CustomerTransactions
                    .Where(t => t.DocumentId == doc.SourceDocumentId.Value)
                    .Select(t => t.DocumentNumber)
                    .FirstOrDefaultAsync();
                if (sourceNum == null)
                {
                    // Check opening balance journal
                    sourceNum = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.JournalLineId == doc.SourceDocumentId.Value)
                        .Select(l => l.Journal != null ? l.Journal.Reference : "OPENING")
                        .FirstOrDefaultAsync();
                }
            }

            // The foreign gross falls back to base when only base totals exist, so a document
            // never shows a zero foreign gross next to a non-zero base gross.
            decimal docBaseGross = Math.Abs(doc.TotalGross);
            decimal docFgnGross = doc.ForeignTotalGross != 0 || doc.TotalGross == 0 ? doc.ForeignTotalGross : doc.TotalGross;
            decimal docFgnGrossAbs = Math.Abs(docFgnGross);

            decimal baseAlloc = 0, baseRem = docBaseGross;
            decimal fgnAlloc = 0, fgnRem = docFgnGrossAbs;

            if (doc.Status == SalesDocumentStatus.Posted && doc.PostedJournalId.HasValue)
            {
                var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
                if (debtorsAccount != null)
                {
                    // Only the non-FX debtors line for this document's customer in its posted
                    // journal counts; without one, the full gross stays remaining.
                    var debtorLine = await _context.JournalLines
                        .FirstOrDefaultAsync(l => l.JournalId == doc.PostedJournalId.Value && l.AccountId == debtorsAccount.AccountId && l.CustomerAccountId == doc.CustomerAccountId && !l.IsFxAdjustment);

                    if (debtorLine != null)
                    {
                        var balances = await _allocationService.GetLineOpenBalanceAsync(debtorLine, true, homeCurrency);
                        baseRem = balances.Item1;
                        fgnRem = balances.Item2;
                        // Allocated is gross less remaining, floored at zero and rounded to two
                        // places. A remaining amount larger than gross therefore shows 0
                        // allocated.
                        baseAlloc = Math.Max(0, Math.Round(docBaseGross - baseRem, 2));
                        fgnAlloc = Math.Max(0, Math.Round(docFgnGrossAbs - fgnRem, 2));
                    }
                }
            }

            string status = ComputePaymentStatus(doc, baseAlloc, baseRem, fgnAlloc, fgnRem, isHome);

            var materialLabourStr = await _context.SystemSettings
                .AsNoTracking()
                .Where(s => s.SettingKey == "CUSTOMER_TRANS_MATERIAL_LABOUR_ENABLED")
                .Select(s => s.SettingValue)
                .FirstOrDefaultAsync();
            bool materialAndLabourEnabled = string.Equals(materialLabourStr, "true", StringComparison.OrdinalIgnoreCase);

            // Line fields fall back from foreign to base values when the foreign one is zero and
            // the base is not. Codes and VAT percentages use loaded navigations or a synchronous
            // Find per line; Find skips the query for entities the context already tracks.
            var dto = new CustomerTransactionDto
            {
                DocumentId = doc.DocumentId,
                DocumentType = doc.DocumentType,
                DocumentNumber = doc.DocumentNumber,
                CustomerAccountId = doc.CustomerAccountId,
                CustomerName = customer?.CustomerName ?? "Unknown",
                CustomerVatNo = customer?.VatNumber,
                CustomerAddress = customer?.AddressInformation,
                MaterialAndLabourEnabled = materialAndLabourEnabled,
                DocumentDate = doc.DocumentDate,
                DueDate = doc.DueDate,
                ExpiryDate = doc.ExpiryDate,
                FinancialPeriodId = doc.FinancialPeriodId,
                Reference = doc.Reference,
                Description = doc.Description,
                CurrencyId = currency.CurrencyId,
                CurrencyCode = currency.Code,
                CurrencySymbol = currency.Symbol,
                CurrencyDecimalPlaces = currency.DecimalPlaces,
                IsHomeCurrency = isHome,
                ExchangeRate = doc.ExchangeRate > 0 ? doc.ExchangeRate : 1.0m,
                IsExchangeRateLocked = doc.IsExchangeRateLocked,
                ForeignTotalNet = (doc.ForeignTotalNet != 0 || doc.TotalNet == 0) ? doc.ForeignTotalNet : doc.TotalNet,
                ForeignTotalVat = (doc.ForeignTotalVat != 0 || doc.TotalVat == 0) ? doc.ForeignTotalVat : doc.TotalVat,
                ForeignTotalGross = docFgnGross,
                TotalNet = doc.TotalNet,
                TotalVat = doc.TotalVat,
                TotalGross = doc.TotalGross,
                AllocatedBaseAmount = baseAlloc,
                RemainingBaseAmount = baseRem,
                AllocatedForeignAmount = fgnAlloc,
                RemainingForeignAmount = fgnRem,
                PaymentStatus = status,
                Status = doc.Status,
                VoidReason = doc.VoidReason,
                SourceDocumentId = doc.SourceDocumentId,
                SourceDocumentNumber = sourceNum,
                PostedJournalId = doc.PostedJournalId,
                ReturnStock = doc.ReturnStock,
                BankChargeAmount = doc.BankChargeAmount,
                BankChargeAccountId = doc.BankChargeAccountId,
                IsEditable = doc.Status != SalesDocumentStatus.Posted &&
                             doc.Status != SalesDocumentStatus.Converted &&
                             !(await IsOrderLinkedAsync(doc.DocumentId)),
                Lines = (doc.Lines ?? Enumerable.Empty<CustomerTransactionLine>())
                    .OrderBy(l => l.SortOrder)
                    .Select(l => new CustomerTransactionLineDto
                    {
                        LineId = l.LineId,
                        Type = l.Type,
                        ItemId = l.ItemId,
                        ItemCode = l.InventoryItem?.ItemCode ?? (l.ItemId.HasValue ? _context.InventoryItems.Find(l.ItemId.Value)?.ItemCode : null),
                        GlAccountId = l.GlAccountId,
                        GlAccountCode = l.GlAccount?.AccountNumber ?? (l.GlAccountId.HasValue ? _context.ChartOfAccounts.Find(l.GlAccountId.Value)?.AccountNumber : null),
                        GlAccountName = l.GlAccount?.AccountName ?? (l.GlAccountId.HasValue ? _context.ChartOfAccounts.Find(l.GlAccountId.Value)?.AccountName : null),
                        Description = l.Description,
                        Quantity = l.Quantity,
                        DiscountPercent = l.DiscountPercent,
                        ForeignUnitPrice = (l.ForeignUnitPrice != 0 || l.UnitPrice == 0) ? l.ForeignUnitPrice : l.UnitPrice,
                        ForeignMaterialPrice = (l.ForeignMaterialPrice != 0 || l.ForeignLabourPrice != 0) ? l.ForeignMaterialPrice : (l.MaterialPrice != 0 || l.LabourPrice != 0) ? l.MaterialPrice : ((l.ForeignUnitPrice != 0 || l.UnitPrice == 0) ? l.ForeignUnitPrice : l.UnitPrice),
                        ForeignLabourPrice = (l.ForeignMaterialPrice != 0 || l.ForeignLabourPrice != 0) ? l.ForeignLabourPrice : l.LabourPrice,
                        ForeignDiscountAmount = l.ForeignDiscountAmount,
                        ForeignVatAmount = (l.ForeignVatAmount != 0 || l.VatAmount == 0) ? l.ForeignVatAmount : l.VatAmount,
                        ForeignLineTotal = (l.ForeignLineTotal != 0 || l.LineTotal == 0) ? l.ForeignLineTotal : l.LineTotal,
                        UnitPrice = l.UnitPrice,
                        MaterialPrice = (l.MaterialPrice != 0 || l.LabourPrice != 0) ? l.MaterialPrice : l.UnitPrice,
                        LabourPrice = l.LabourPrice,
                        VatRateId = l.VatRateId,
                        VatPercentage = l.VatRate?.Percentage ?? (l.VatRateId.HasValue ? _context.VatRates.Find(l.VatRateId.Value)?.Percentage ?? 0 : 0),
                        VatAmount = l.VatAmount,
                        LineTotal = l.LineTotal,
                        ProjectId = l.ProjectId,
                        CostCenterId = l.CostCenterId,
                        WarehouseId = l.WarehouseId
                    }).ToList()
            };

            return dto;
        }

        /// <summary>
        /// Turns status and amounts into a display label. Void, Converted and Draft win first;
        /// quotations and orders show their status name. Invoices and debit notes are Paid,
        /// Partially Paid or Unpaid, and credit notes and receipts are Allocated, Partially
        /// Allocated or Unallocated. Foreign documents are judged on foreign amounts only.
        /// </summary>
        private static string ComputePaymentStatus(
            CustomerTransaction doc,
            decimal baseAlloc,
            decimal baseRem,
            decimal foreignAlloc,
            decimal foreignRem,
            bool isHome)
        {
            if (doc.Status == SalesDocumentStatus.Void) return "Void";
            if (doc.Status == SalesDocumentStatus.Converted) return "Converted";
            if (doc.Status == SalesDocumentStatus.Draft) return "Draft";

            if (doc.DocumentType == SalesDocumentType.Quotation || doc.DocumentType == SalesDocumentType.Order)
                return doc.Status.ToString();

            // The amounts are picked by currency, so a foreign invoice with 0.00 foreign remaining
            // reads as Paid even if its base remaining differs.
            decimal rem = isHome ? baseRem : foreignRem;
            decimal alloc = isHome ? baseAlloc : foreignAlloc;

            if (doc.DocumentType == SalesDocumentType.Invoice || doc.DocumentType == SalesDocumentType.DebitNote)
            {
                // A remaining amount up to 0.01 counts as settled, which absorbs rounding. A
                // zero-value invoice never reads as Paid; it shows Unpaid unless something was
                // allocated to it.
                if (rem <= 0.01m && doc.TotalGross > 0)
                    return "Paid";
                if (alloc > 0.01m)
                    return "Partially Paid";
                return "Unpaid";
            }
            else if (doc.DocumentType == SalesDocumentType.CreditNote || doc.DocumentType == SalesDocumentType.Receipt)
            {
                // Credit notes and receipts are checked on the size of their gross, so a negative
                // receipt can still read as Allocated.
                if (rem <= 0.01m && Math.Abs(doc.TotalGross) > 0)
                    return "Allocated";
                if (alloc > 0.01m)
                    return "Partially Allocated";
                return "Unallocated";
            }

            return doc.Status.ToString();
        }

        /// <summary>
        /// Cuts text to maxLen characters (255 unless given) and turns null or empty into an empty
        /// string, so journal narrations and descriptions are never null.
        /// </summary>
        private static string Truncate(string value, int maxLen = 255)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= maxLen ? value : value.Substring(0, maxLen);
        }
    }
}
