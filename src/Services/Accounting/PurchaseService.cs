/*
 * Builds and saves a new supplier purchase document. CreateDocumentAsync picks an open financial
 * period and settles the document number. It rejects a duplicate number or reference for the same
 * supplier and document type, then resolves currency and exchange rate. It fills the lines and
 * totals, marks a quotation, order or GRN source as converted, saves once and maps the result.
 * Line amounts are kept in the document currency, rounded to its decimal places clamped to 0–4,
 * and converted to base amounts rounded to 2 places. All reads and the single save go through the
 * injected CompanyDbContext, so the new document and its source's status change are written by the
 * same SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        /// <summary>
        /// Used for every lookup in this class and for the one save at the end of
        /// CreateDocumentAsync.
        /// </summary>
        private readonly CompanyDbContext _context;
        private readonly ForexService _forexService;
        private readonly SubLedgerAllocationService _allocationService;

        public PurchaseService(
            CompanyDbContext context,
            ForexService forexService,
            SubLedgerAllocationService allocationService)
        {
            _context = context;
            _forexService = forexService;
            _allocationService = allocationService;
        }

        // ======================================================================
        // HELPER METHODS
        // ======================================================================

        private async Task ValidatePeriodOpenAsync(Guid periodId)
        {
            var period = await _context.FinancialPeriods.FindAsync(periodId);
            // An unknown period id gives null and is rejected with the same message as a closed
            // one; a period closed only for suppliers is rejected too.
            if (period == null || period.IsClosed || period.IsSuppliersClosed)
            {
                throw new Exception("The selected financial period is closed for Purchase transactions.");
            }
        }

        private async Task<Guid> ResolveOpenPeriodIdAsync(Guid requestedPeriodId, DateTime docDate, bool allowAutoFallback = true)
        {
            // Guid.Empty means no period was requested, so the search by date below runs directly.
            if (requestedPeriodId != Guid.Empty)
            {
                var requestedPeriod = await _context.FinancialPeriods.FindAsync(requestedPeriodId);
                if (requestedPeriod != null && !requestedPeriod.IsClosed && !requestedPeriod.IsSuppliersClosed)
                {
                    return requestedPeriod.FinancialPeriodId;
                }

                // With fallback disabled, a closed or unknown requested period throws instead of
                // being replaced by another period.
                if (!allowAutoFallback)
                {
                    throw new Exception("The selected financial period is closed for Purchase transactions.");
                }
            }

            // A default DateTime counts as no date; the time part is dropped so the
            // StartDate/EndDate checks compare whole days.
            var targetDate = docDate == default ? DateTime.Today : docDate.Date;
            var today = DateTime.Today;

            // Fallbacks are tried in this order: the open period containing the document date, the
            // open period containing today, the earliest open period starting on or after the
            // document date, then the open period with the latest start. For example, a document
            // dated inside a closed period while today's period is open is placed in today's
            // period.
            var openPeriod = await _context.FinancialPeriods
                .Where(p => !p.IsClosed && !p.IsSuppliersClosed && p.StartDate <= targetDate && p.EndDate >= targetDate)
                .FirstOrDefaultAsync()
                ?? await _context.FinancialPeriods
                    .Where(p => !p.IsClosed && !p.IsSuppliersClosed && p.StartDate <= today && p.EndDate >= today)
                    .FirstOrDefaultAsync()
                ?? await _context.FinancialPeriods
                    .Where(p => !p.IsClosed && !p.IsSuppliersClosed && p.StartDate >= targetDate)
                    .OrderBy(p => p.StartDate)
                    .FirstOrDefaultAsync()
                ?? await _context.FinancialPeriods
                    .Where(p => !p.IsClosed && !p.IsSuppliersClosed)
                    .OrderByDescending(p => p.StartDate)
                    .FirstOrDefaultAsync();

            // Throws only when no open period exists at all.
            return openPeriod?.FinancialPeriodId
                ?? throw new Exception("The selected financial period is closed for Purchase transactions.");
        }

        private async Task PopulateDocumentLinesAndTotalsAsync(
            SupplierTransaction document,
            List<CreatePurchaseLineRequest> lineRequests,
            Currency docCurrency,
            bool isHome,
            decimal exchangeRate)
        {
            // Foreign amounts are rounded to this many places, so a currency set to 6 places is
            // treated as 4.
            int dec = Math.Clamp(docCurrency.DecimalPlaces, 0, 4); // Supports dynamic decimal precision 0–4

            decimal sumForeignNet = 0;
            decimal sumForeignVat = 0;
            decimal sumBaseNet = 0;
            decimal sumBaseVat = 0;

            // SortOrder starts at 0 and follows request order, including note lines.
            int sortOrder = 0;
            foreach (var lineReq in lineRequests)
            {
                bool isNote = lineReq.Type == SalesLineType.Note;
                // Note lines carry no quantity, discount, price or account references, so they add
                // nothing to the totals.
                decimal qty = isNote ? 0m : lineReq.Quantity;
                // Clamping keeps the discount between 0 and 100 percent, so an input of 150
                // behaves as 100 and cannot push net below zero.
                decimal discountPct = isNote ? 0m : Math.Clamp(lineReq.DiscountPercent, 0m, 100m);
                // ForeignUnitPrice is preferred; UnitPrice is used only when it is null.
                decimal foreignUnitPrice = isNote ? 0m : (lineReq.ForeignUnitPrice ?? lineReq.UnitPrice);

                var line = new SupplierTransactionLine
                {
                    DocumentId = document.DocumentId,
                    Type = lineReq.Type,
                    ItemId = isNote ? null : lineReq.ItemId,
                    GlAccountId = isNote ? null : lineReq.GlAccountId,
                    Description = Truncate(string.IsNullOrWhiteSpace(lineReq.Description) ? "Line Item" : lineReq.Description.Trim(), 500),
                    Quantity = qty,
                    DiscountPercent = discountPct,
                    ForeignUnitPrice = Math.Round(foreignUnitPrice, 4),
                    VatRateId = isNote ? null : lineReq.VatRateId,
                    WarehouseId = isNote ? null : lineReq.WarehouseId,
                    ProjectId = isNote ? null : lineReq.ProjectId,
                    CostCenterId = isNote ? null : lineReq.CostCenterId,
                    SortOrder = sortOrder++
                };

                if (!isNote)
                {
                    // Resolve capitalization inventory account
                    if (lineReq.ItemId.HasValue)
                    {
                        // The item only supplies an account when the request gave none, and its
                        // inventory account takes precedence over its COGS account.
                        var item = await _context.InventoryItems.FindAsync(lineReq.ItemId.Value);
                        if (item != null && line.GlAccountId == null)
                        {
                            line.GlAccountId = item.InventoryAccountId ?? item.CogsAccountId;
                        }
                    }

                    if (line.Type == SalesLineType.Inventory && line.GlAccountId == null)
                    {
                        // An inventory line still without an account gets the first active,
                        // non-group account whose number starts with "5" or whose name mentions
                        // cost, inventory or purchase. No ordering is applied, so the match is
                        // whichever row the query returns first.
                        var cogsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a =>
                            !a.IsGroup && a.IsActive &&
                            (a.AccountNumber.StartsWith("5") ||
                             a.AccountName.ToLower().Contains("cost") ||
                             a.AccountName.ToLower().Contains("inventory") ||
                             a.AccountName.ToLower().Contains("purchase")));
                        if (cogsAccount != null)
                        {
                            line.GlAccountId = cogsAccount.AccountId;
                        }
                    }

                    // Tax-inclusive extraction or exclusive calculation
                    decimal foreignVat = 0m;
                    decimal foreignDiscount = 0m;
                    decimal foreignNet;
                    decimal foreignTotal;

                    // A non-zero LineTotal is treated as the VAT-inclusive total and the net is
                    // derived from it. A null or zero LineTotal makes the line be priced from
                    // quantity, unit price and discount instead.
                    if (lineReq.LineTotal.HasValue && lineReq.LineTotal.Value != 0m)
                    {
                        foreignTotal = Math.Round(lineReq.LineTotal.Value, dec);
                        if (lineReq.VatAmount.HasValue)
                        {
                            // An explicit VAT amount wins, and net is whatever remains of the
                            // total.
                            foreignVat = Math.Round(lineReq.VatAmount.Value, dec);
                            foreignNet = Math.Round(foreignTotal - foreignVat, dec);
                        }
                        else if (line.VatRateId != null)
                        {
                            var vatRate = await _context.VatRates.FindAsync(line.VatRateId);
                            if (vatRate != null && vatRate.Percentage > 0)
                            {
                                // VAT is extracted from the inclusive total. For example, 115.00
                                // at 15% gives net 115 / 1.15 = 100.00 and VAT 15.00. VAT is taken
                                // as the remainder so that net plus VAT always equals the total.
                                foreignNet = Math.Round(foreignTotal / (1.0m + (vatRate.Percentage / 100.0m)), dec);
                                foreignVat = Math.Round(foreignTotal - foreignNet, dec);
                            }
                            else
                            {
                                // A missing rate or a zero rate leaves the whole total as net.
                                foreignNet = foreignTotal;
                            }
                        }
                        else
                        {
                            foreignNet = foreignTotal;
                        }

                        // In this mode the unit price is recomputed from net, so any discount is
                        // absorbed into it and foreignDiscount stays 0. With zero quantity, the
                        // unit price equals the net amount.
                        line.ForeignUnitPrice = qty > 0m ? Math.Round(foreignNet / qty, 4) : Math.Round(foreignNet, 4);
                    }
                    else
                    {
                        // Example with dec = 2: quantity 3 at 10.00 with a 10% discount gives
                        // gross 30.00, discount 3.00 and net 27.00. At a 15% rate, VAT is 4.05 and
                        // the total is 31.05.
                        decimal foreignGross = qty * foreignUnitPrice;
                        foreignDiscount = Math.Round(foreignGross * (discountPct / 100.0m), dec);
                        foreignNet = Math.Round(foreignGross - foreignDiscount, dec);

                        if (line.VatRateId != null)
                        {
                            var vatRate = await _context.VatRates.FindAsync(line.VatRateId);
                            if (vatRate != null)
                            {
                                foreignVat = Math.Round(foreignNet * (vatRate.Percentage / 100.0m), dec);
                            }
                        }

                        foreignTotal = Math.Round(foreignNet + foreignVat, dec);
                    }

                    // Exchange rate conversions
                    decimal baseNet = isHome ? Math.Round(foreignNet, 2) : Math.Round(foreignNet * exchangeRate, 2);
                    decimal baseVat = isHome ? Math.Round(foreignVat, 2) : Math.Round(foreignVat * exchangeRate, 2);
                    // The base total is the sum of the rounded base parts, not the converted
                    // foreign total, so base net plus VAT always matches it.
                    decimal baseLineTotal = Math.Round(baseNet + baseVat, 2);

                    line.ForeignDiscountAmount = foreignDiscount;
                    line.ForeignVatAmount = foreignVat;
                    line.ForeignLineTotal = foreignTotal;

                    // The base unit price comes from base net, so it is a discount-inclusive net
                    // price per unit.
                    line.UnitPrice = qty > 0m ? Math.Round(baseNet / qty, 4) : Math.Round(baseNet, 4);
                    line.VatAmount = baseVat;
                    line.LineTotal = baseLineTotal;

                    // Summing the already rounded line values keeps the header totals equal to the
                    // sum of the lines.
                    sumForeignNet += foreignNet;
                    sumForeignVat += foreignVat;
                    sumBaseNet += baseNet;
                    sumBaseVat += baseVat;
                }
                else
                {
                    // For notes, ensure VatAmount and LineTotal are 0
                    line.VatAmount = 0m;
                    line.LineTotal = 0m;
                }

                document.Lines.Add(line);
            }

            // Foreign Totals
            document.ForeignTotalNet = Math.Round(sumForeignNet, dec);
            document.ForeignTotalVat = Math.Round(sumForeignVat, dec);
            document.ForeignTotalGross = Math.Round(document.ForeignTotalNet + document.ForeignTotalVat, dec);

            // System / Base Totals
            document.TotalNet = Math.Round(sumBaseNet, 2);
            document.TotalVat = Math.Round(sumBaseVat, 2);
            document.TotalGross = Math.Round(document.TotalNet + document.TotalVat, 2);
        }

        // ======================================================================
        // CORE TRANSACTION WORKFLOWS
        // ======================================================================

        public async Task<SupplierTransactionDto> CreateDocumentAsync(CreatePurchaseDocumentRequest request)
        {
            // The request is updated in place: a missing date becomes today and the resolved
            // period id is written back.
            request.DocumentDate = request.DocumentDate == default ? DateTime.Today : request.DocumentDate;
            // Fallback is allowed, so a closed requested period is replaced by another open period
            // instead of failing.
            var resolvedPeriodId = await ResolveOpenPeriodIdAsync(request.FinancialPeriodId ?? Guid.Empty, request.DocumentDate, allowAutoFallback: true);
            request.FinancialPeriodId = resolvedPeriodId;

            // Automatic Document Numbering Generation
            string docNumber;
            // A blank number or the placeholder "NEW" produces a generated number; any other value
            // is kept, after being trimmed and cut to 50 characters.
            if (!string.IsNullOrWhiteSpace(request.DocumentNumber) && request.DocumentNumber != "NEW")
            {
                string cleanDocNo = Truncate(request.DocumentNumber.Trim(), 50);
                // The match ignores case and voided documents, and is limited to the same supplier
                // and document type. The same number under another supplier or document type is
                // accepted.
                bool exists = await _context.SupplierTransactions.AnyAsync(t =>
                    t.SupplierAccountId == request.SupplierAccountId &&
                    t.DocumentType == request.DocumentType &&
                    t.DocumentNumber.ToLower() == cleanDocNo.ToLower() &&
                    t.Status != PurchaseDocumentStatus.Void);

                if (exists)
                {
                    throw new Exception($"Duplicate Transaction: A {request.DocumentType} with document number '{cleanDocNo}' already exists for this supplier account.");
                }
                docNumber = cleanDocNo;
            }
            else
            {
                docNumber = await GenerateDocumentNumberAsync(request.DocumentType);
            }

            // Reference uniqueness is not enforced for purchase orders or supplier quotations.
            if (!string.IsNullOrWhiteSpace(request.Reference) && request.DocumentType != PurchaseDocumentType.PurchaseOrder && request.DocumentType != PurchaseDocumentType.SupplierQuotation)
            {
                string cleanRef = Truncate(request.Reference.Trim(), 100);
                bool exists = await _context.SupplierTransactions.AnyAsync(t =>
                    t.SupplierAccountId == request.SupplierAccountId &&
                    t.DocumentType == request.DocumentType &&
                    t.Reference != null && t.Reference.ToLower() == cleanRef.ToLower() &&
                    t.Status != PurchaseDocumentStatus.Void);

                if (exists)
                {
                    throw new Exception($"Duplicate Transaction: A {request.DocumentType} with reference '{cleanRef}' already exists for this supplier account.");
                }
            }

            // Returns and debit notes raised against a source document are refused while that
            // document is held in a payment remittance.
            if (request.SourceDocumentId.HasValue && (request.DocumentType == PurchaseDocumentType.ReturnToSupplier || request.DocumentType == PurchaseDocumentType.SupplierDebitNote))
            {
                var holdRemittance = await GetActiveRemittanceHoldAsync(request.SourceDocumentId.Value);
                if (holdRemittance.HasValue)
                {
                    throw new Exception($"Cannot create a {request.DocumentType} against invoice {holdRemittance.Value.DocumentNumber} because it is currently on hold in Payment Remittance {holdRemittance.Value.RemittanceNumber}. Remove the invoice from the remittance before making credit or debit changes.");
                }
            }

            // The currency and rate can depend on the supplier, the requested currency and rate,
            // the document type, the date and the source document.
            var (homeCurrency, docCurrency, isHome, exchangeRate) = await ResolveTransactionCurrencyAndRateAsync(
                request.SupplierAccountId, request.CurrencyId, request.ExchangeRate, request.DocumentType, request.DocumentDate, request.SourceDocumentId);

            // Status is taken from the request as given, and ReturnStock defaults to true when it
            // is not specified.
            var document = new SupplierTransaction
            {
                DocumentType = request.DocumentType,
                DocumentNumber = docNumber,
                SupplierAccountId = request.SupplierAccountId,
                DocumentDate = request.DocumentDate,
                DueDate = request.DueDate,
                ExpiryDate = request.ExpiryDate,
                FinancialPeriodId = resolvedPeriodId,
                Reference = string.IsNullOrWhiteSpace(request.Reference) ? null : Truncate(request.Reference.Trim(), 100),
                Description = string.IsNullOrWhiteSpace(request.Description) ? null : Truncate(request.Description.Trim(), 500),
                Status = request.Status,
                SourceDocumentId = request.SourceDocumentId,
                CurrencyId = docCurrency.CurrencyId,
                ExchangeRate = exchangeRate,
                IsExchangeRateLocked = request.IsExchangeRateLocked,
                ReturnStock = request.ReturnStock ?? true
            };

            // Lines and both sets of totals are filled on the document before it is added to the
            // context.
            await PopulateDocumentLinesAndTotalsAsync(document, request.Lines, docCurrency, isHome, exchangeRate);

            // Close out source quote or order on conversion
            if (request.SourceDocumentId.HasValue &&
                (request.DocumentType == PurchaseDocumentType.PurchaseOrder || request.DocumentType == PurchaseDocumentType.SupplierGRN || request.DocumentType == PurchaseDocumentType.SupplierInvoice))
            {
                // Only a PO, GRN or invoice created from a quotation, PO or GRN closes its source.
                // A voided source keeps its status, and a source of any other type is left
                // untouched.
                var sourceDoc = await _context.SupplierTransactions.FindAsync(request.SourceDocumentId.Value);
                if (sourceDoc != null &&
                   (sourceDoc.DocumentType == PurchaseDocumentType.SupplierQuotation || sourceDoc.DocumentType == PurchaseDocumentType.PurchaseOrder || sourceDoc.DocumentType == PurchaseDocumentType.SupplierGRN))
                {
                    if (sourceDoc.Status != PurchaseDocumentStatus.Void)
                    {
                        sourceDoc.Status = PurchaseDocumentStatus.Converted;
                    }
                }
            }

            // The new document, its lines and any change to the source status are all persisted by
            // this one SaveChangesAsync call.
            _context.SupplierTransactions.Add(document);
            await _context.SaveChangesAsync();

            // Mapping happens after the save, so the DTO reflects the stored document.
            return await MapToDtoAsync(document);
        }
    }
}
