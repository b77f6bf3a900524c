/*
 * Posts a supplier-side document to the ledger, or only marks it Open for quotations, orders and
 * GRNs. PostDocumentAsync loads the document with its lines, supplier and currency, then checks
 * its status, the financial period, any remittance hold and the GL accounts on its lines.
 * Invoices, debit notes, returns and payments get one journal entry: a creditors control line, an
 * optional VAT line, and one line per GL-coded item line. Invoices and stock-returning returns
 * also change warehouse stock, and invoices recompute moving average cost. One SaveChangesAsync
 * commits all of this, and the sub-ledger allocations run afterwards using the saved control
 * line's id.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// Financial posting service for Supplier Transactions (Invoices, Credit Notes, Payments).
/// Handles VAT splitting, inventory stock updates and average cost price updates.
/// </summary>
public partial class PurchaseService
{
    /// <summary>
    /// Posts one supplier document and returns false when it is missing, already posted or voided.
    /// Quotations, orders and GRNs are only marked Open, with no journal. Other types build one
    /// journal, move stock and average cost for invoices and stock returns, adjust the supplier
    /// balance, save, and then run allocations. The allocations run after the save because they
    /// reference the saved control line's JournalLineId.
    /// </summary>
    public async Task<bool> PostDocumentAsync(
        Guid documentId,
        List<PaymentAllocationRequest>? allocations = null,
        decimal? overrideBankForeignAmount = null,
        decimal? overrideBankExchangeRate = null,
        bool allowRemittanceHeldInvoices = false)
    {
        // Supplier and Currency are loaded with the document so the currency fallback and the
        // balance update below need no extra queries. The supplier is tracked, so its balance
        // change is saved in the same SaveChangesAsync.
        var doc = await _context.SupplierTransactions
            .Include(d => d.Lines)
            .Include(d => d.Supplier)
            .Include(d => d.Currency)
            .FirstOrDefaultAsync(d => d.DocumentId == documentId);

        // A document that is missing, posted or void gives false instead of an exception. Any
        // other status continues, including Open, so a quotation or order can be marked Open
        // again.
        if (doc == null || doc.Status == PurchaseDocumentStatus.Posted || doc.Status == PurchaseDocumentStatus.Void)
            return false;

        // This runs before anything is modified, so if it throws, the document and ledger are left
        // untouched.
        await ValidatePeriodOpenAsync(doc.FinancialPeriodId);

        // ─── REMITTANCE LOCK: block credit/debit notes that would free a held invoice ───
        if (!allowRemittanceHeldInvoices
            && doc.SourceDocumentId.HasValue
            && (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier
                || doc.DocumentType == PurchaseDocumentType.SupplierDebitNote))
        {
            // The hold is looked up on the linked source document, which is the invoice being
            // credited or debited. The caller's allowRemittanceHeldInvoices flag skips this check
            // and is also passed on to the allocation service further down.
            var hold = await GetActiveRemittanceHoldAsync(doc.SourceDocumentId.Value);
            if (hold.HasValue)
                throw new Exception(
                    $"Cannot post {doc.DocumentNumber} because linked invoice {hold.Value.DocumentNumber} is currently on hold in Payment Remittance {hold.Value.RemittanceNumber}. Remove the invoice from the remittance before posting credits or debits.");
        }

        foreach (var line in doc.Lines)
        {
            // This check runs before the quotation/order/GRN early return, so those types also
            // need a GL account on every non-Note line. It throws on the first line that fails.
            if (line.Type != SalesLineType.Note && line.GlAccountId == null)
                throw new Exception($"Cannot post document: Line item '{line.Description}' is missing a valid General Ledger Account.");
        }

        // ─── PRE-DELIVERY / ORDER: no journal, just mark as such ───
        if (doc.DocumentType == PurchaseDocumentType.SupplierQuotation ||
            doc.DocumentType == PurchaseDocumentType.PurchaseOrder ||
            doc.DocumentType == PurchaseDocumentType.SupplierGRN)
        {
            // Pre-delivery types change only their status. They create no journal and change no
            // stock or supplier balance.
            doc.Status = PurchaseDocumentStatus.Open;
            await _context.SaveChangesAsync();
            return true;
        }

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();
        // The currency comes from the loaded navigation first, then a lookup by CurrencyId, then
        // the home currency. A document with neither is therefore posted in home currency.
        var docCurrency = doc.Currency
            ?? (doc.CurrencyId.HasValue ? await _context.Currencies.FindAsync(doc.CurrencyId.Value) : null)
            ?? homeCurrency;
        var isHome = docCurrency.IsHome || docCurrency.CurrencyId == homeCurrency.CurrencyId;
        // Decimal places are clamped to 0..4. The result rounds foreign line nets and payment
        // foreign amounts.
        var dec = Math.Clamp(docCurrency.DecimalPlaces, 0, 4);
        // Home documents use rate 1. A foreign document with a zero or negative stored rate also
        // falls back to 1, so its foreign amounts equal base amounts. Example: a USD document
        // stored at 18.5 keeps 18.5, and one stored at 0 posts at 1.
        var rate = isHome
            ? 1m
            : doc.ExchangeRate > 0m ? doc.ExchangeRate : 1m;

        // The resolved currency and rate are written back, so the saved document matches the
        // journal lines.
        doc.CurrencyId = docCurrency.CurrencyId;
        doc.ExchangeRate = rate;
        // When only base totals were filled in, they are copied unchanged into the foreign totals,
        // without dividing by the rate. Example: a home invoice with TotalGross 1150 and
        // ForeignTotalGross 0 ends up with ForeignTotalGross 1150.
        if (doc.ForeignTotalGross == 0 && doc.TotalGross != 0)
        {
            doc.ForeignTotalNet = doc.TotalNet;
            doc.ForeignTotalVat = doc.TotalVat;
            doc.ForeignTotalGross = doc.TotalGross;
        }

        // Each posting builds exactly one journal, created already marked posted. Its description
        // falls back to the document type and supplier name and is truncated to 500 characters.
        var journal = new JournalEntry
        {
            JournalDate = doc.DocumentDate,
            Reference = doc.DocumentNumber,
            Description = Truncate(!string.IsNullOrWhiteSpace(doc.Description) ? doc.Description : $"{doc.DocumentType} - {doc.Supplier?.SupplierName}", 500),
            FinancialPeriodId = doc.FinancialPeriodId,
            IsPosted = true
        };

        // Creditors Control account (2100) must exist
        var suppliersAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
        if (suppliersAccount == null)
        {
            // This throws before the journal is added to the context, so nothing is persisted.
            throw new Exception("Creditors Control account (2100) not found.");
        }

        // VAT Input account (2151/2150)
        ChartOfAccount? vatInputAccount = null;
        // The VAT account is only needed when the document carries VAT. Account 2151 is tried
        // first and 2150 second. The error text names only 2151, but either account satisfies the
        // check.
        if (doc.TotalVat != 0)
        {
            vatInputAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2151");
            vatInputAccount ??= await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2150");
            if (vatInputAccount == null)
            {
                throw new Exception("VAT Input account (2151) not found.");
            }
        }

        // This holds the creditors line so allocations can reference its JournalLineId after
        // saving. It stays null for a document type not handled by the branches below, and both
        // allocation blocks then do nothing.
        JournalLine? controlLine = null;

        // ─── SUPPLIER INVOICE / DEBIT NOTE: Dr Expenses, Cr Creditors (TotalGross) ───
        if (doc.DocumentType == PurchaseDocumentType.SupplierInvoice ||
            doc.DocumentType == PurchaseDocumentType.SupplierDebitNote)
        {
            // The control credit and its foreign amount take the document's gross totals as
            // stored.
            var control = new JournalLine
            {
                AccountId = suppliersAccount.AccountId,
                Credit = doc.TotalGross,
                SupplierAccountId = doc.SupplierAccountId,
                CurrencyId = docCurrency.CurrencyId,
                ForeignAmount = doc.ForeignTotalGross,
                ExchangeRate = rate,
                Narration = Truncate(!string.IsNullOrWhiteSpace(doc.Description) ? doc.Description : $"Purchase {doc.DocumentType} {doc.DocumentNumber}", 255)
            };
            controlLine = control;
            journal.Lines.Add(control);

            if (doc.TotalVat != 0 && vatInputAccount != null)
            {
                // The VAT side follows its sign: positive VAT is a debit and negative VAT a
                // credit. Example: TotalVat -15 gives Credit 15 and Debit 0, and the foreign
                // amount is always positive.
                journal.Lines.Add(new JournalLine
                {
                    AccountId = vatInputAccount.AccountId,
                    Debit = doc.TotalVat >= 0 ? doc.TotalVat : 0m,
                    Credit = doc.TotalVat < 0 ? Math.Abs(doc.TotalVat) : 0m,
                    Narration = "VAT on " + doc.DocumentNumber,
                    CurrencyId = docCurrency.CurrencyId,
                    ForeignAmount = Math.Abs(doc.ForeignTotalVat),
                    ExchangeRate = rate
                });
            }

            foreach (var line in doc.Lines.Where(l => l.Type != SalesLineType.Note && l.GlAccountId.HasValue))
            {
                // The net is LineTotal minus VatAmount, rounded to 2 places, when LineTotal is
                // set. Otherwise it is quantity times price. Example: LineTotal 115 with VAT 15
                // gives 100, and LineTotal 0 with qty 3 at 9.999 gives 30.00.
                var netAmount = line.LineTotal != 0 ? Math.Round(line.LineTotal - line.VatAmount, 2) : Math.Round(line.Quantity * line.UnitPrice, 2);
                // Without a foreign line total, the base net is reused as the foreign amount,
                // which matches rate 1 for home documents.
                var foreignNet = line.ForeignLineTotal != 0m
                    ? Math.Round(line.ForeignLineTotal - line.ForeignVatAmount, dec)
                    : netAmount;
                // A positive net debits the line's GL account and a negative net credits it. The
                // VAT, project and cost-center details are copied onto the journal line.
                journal.Lines.Add(new JournalLine
                {
                    AccountId = line.GlAccountId!.Value,
                    Debit = netAmount >= 0 ? netAmount : 0m,
                    Credit = netAmount < 0 ? Math.Abs(netAmount) : 0m,
                    Narration = Truncate(line.Description, 255),
                    VatAmount = line.VatAmount,
                    VatRateId = line.VatRateId,
                    ProjectId = line.ProjectId,
                    CostCenterId = line.CostCenterId,
                    CurrencyId = docCurrency.CurrencyId,
                    ForeignAmount = Math.Abs(foreignNet),
                    ExchangeRate = rate
                });
            }
        }
        // ─── RETURN TO SUPPLIER: mirror of sales CREDIT_NOTE ───
        else if (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier)
        {
            // Returns mirror the invoice: the creditors control account is debited with
            // TotalGross, reducing what is owed to the supplier.
            var control = new JournalLine
            {
                AccountId = suppliersAccount.AccountId,
                Debit = doc.TotalGross,
                SupplierAccountId = doc.SupplierAccountId,
                CurrencyId = docCurrency.CurrencyId,
                ForeignAmount = doc.ForeignTotalGross,
                ExchangeRate = rate,
                Narration = Truncate(string.IsNullOrWhiteSpace(doc.Description) ? "Supplier Credit Note " + doc.DocumentNumber : doc.Description, 255)
            };
            controlLine = control;
            journal.Lines.Add(control);

            if (doc.TotalVat != 0 && vatInputAccount != null)
            {
                // VAT is reversed, so positive VAT is credited here. Example: TotalVat 7.50 gives
                // Credit 7.50.
                journal.Lines.Add(new JournalLine
                {
                    AccountId = vatInputAccount.AccountId,
                    Credit = doc.TotalVat >= 0 ? doc.TotalVat : 0m,
                    Debit = doc.TotalVat < 0 ? Math.Abs(doc.TotalVat) : 0m,
                    Narration = "VAT Reversal " + doc.DocumentNumber,
                    CurrencyId = docCurrency.CurrencyId,
                    ForeignAmount = Math.Abs(doc.ForeignTotalVat),
                    ExchangeRate = rate
                });
            }

            foreach (var line in doc.Lines.Where(l => l.Type != SalesLineType.Note && l.GlAccountId.HasValue))
            {
                // The net is calculated as for invoices, but posted to the opposite side. Example:
                // a return line of 57.50 including 7.50 VAT credits 50.00 to its GL account.
                var netAmount = line.LineTotal != 0 ? Math.Round(line.LineTotal - line.VatAmount, 2) : Math.Round(line.Quantity * line.UnitPrice, 2);
                var foreignNet = line.ForeignLineTotal != 0m
                    ? Math.Round(line.ForeignLineTotal - line.ForeignVatAmount, dec)
                    : netAmount;
                journal.Lines.Add(new JournalLine
                {
                    AccountId = line.GlAccountId!.Value,
                    Credit = netAmount >= 0 ? netAmount : 0m,
                    Debit = netAmount < 0 ? Math.Abs(netAmount) : 0m,
                    Narration = Truncate(line.Description, 255),
                    VatAmount = line.VatAmount,
                    VatRateId = line.VatRateId,
                    ProjectId = line.ProjectId,
                    CostCenterId = line.CostCenterId,
                    CurrencyId = docCurrency.CurrencyId,
                    ForeignAmount = Math.Abs(foreignNet),
                    ExchangeRate = rate
                });
            }
        }
        // ─── SUPPLIER PAYMENT: Dr Creditors, Cr Bank/GL (TotalGross) ───
        else if (doc.DocumentType == PurchaseDocumentType.SupplierPayment)
        {
            // The payment's control side follows the sign of TotalGross. A positive payment debits
            // creditors and a negative one credits them, with the amounts posted as absolute
            // values.
            var absGross = Math.Abs(doc.TotalGross);
            var absForeign = Math.Abs(doc.ForeignTotalGross);
            var control = new JournalLine
            {
                AccountId = suppliersAccount.AccountId,
                Debit = doc.TotalGross >= 0 ? absGross : 0m,
                Credit = doc.TotalGross < 0 ? absGross : 0m,
                SupplierAccountId = doc.SupplierAccountId,
                CurrencyId = docCurrency.CurrencyId,
                ForeignAmount = absForeign,
                ExchangeRate = rate,
                Narration = Truncate(string.IsNullOrWhiteSpace(doc.Description) ? "Supplier Payment " + doc.DocumentNumber : doc.Description, 255)
            };
            controlLine = control;
            journal.Lines.Add(control);

            // Lines are ordered by SortOrder so that the "first line" targeted by the bank
            // override is well defined.
            var lines = doc.Lines
                .Where(l => l.Type != SalesLineType.Note && l.GlAccountId.HasValue)
                .OrderBy(l => l.SortOrder)
                .ToList();
            int idx = 0;
            foreach (var line in lines)
            {
                // Each line's currency comes from its GL account. A missing account or an account
                // without a currency counts as home currency.
                var acc = await _context.ChartOfAccounts.FindAsync(line.GlAccountId!.Value);
                var lineCurrencyId = acc?.CurrencyId ?? homeCurrency.CurrencyId;
                var isHomeLine = lineCurrencyId == homeCurrency.CurrencyId;

                // Unlike invoice lines, payment lines use LineTotal as is, with no VAT deducted.
                // Quantity times price is used only when LineTotal is zero.
                var signedBase = line.LineTotal != 0m
                    ? line.LineTotal
                    : Math.Round(line.Quantity * line.UnitPrice, 2);
                var absBase = Math.Abs(signedBase);

                decimal foreignAbs;
                decimal lineRate;

                // Home-currency accounts post the base amount at rate 1.
                if (isHomeLine)
                {
                    lineCurrencyId = homeCurrency.CurrencyId;
                    foreignAbs = absBase;
                    lineRate = 1m;
                }
                else if (idx == 0
                         && overrideBankForeignAmount is not null
                         && Math.Abs(overrideBankForeignAmount.Value) > 0m)
                {
                    // This applies only to the first sorted line, when its account is foreign and
                    // a non-zero override amount is given. A supplied positive rate wins.
                    // Otherwise the rate is base divided by foreign, rounded to 6 places. Example:
                    // base 1850 and override 100 give rate 18.5.
                    foreignAbs = Math.Abs(overrideBankForeignAmount.Value);
                    lineRate = overrideBankExchangeRate is not null
                               && overrideBankExchangeRate.Value > 0m
                        ? overrideBankExchangeRate.Value
                        : Math.Round(absBase / foreignAbs, 6);
                }
                else if (lineCurrencyId == docCurrency.CurrencyId)
                {
                    // When the bank account shares the document currency, the line's foreign total
                    // is used. Failing that, base divided by the document rate, rounded to dec
                    // places. Example: 1850 / 18.5 = 100.
                    foreignAbs = line.ForeignLineTotal != 0m
                        ? Math.Abs(line.ForeignLineTotal)
                        : Math.Round(absBase / rate, dec);
                    lineRate = rate;
                }
                else
                {
                    // For a third currency, the current rate on the document date is used, or 1
                    // when that rate is not positive. The foreign amount is rounded to 2 places
                    // rather than dec. Example: 1000 at 12.5 gives 80.
                    var cr = await _forexService.GetCurrentRateAsync(lineCurrencyId, doc.DocumentDate);
                    lineRate = cr;
                    if (lineRate <= 0m) lineRate = 1m;
                    foreignAbs = Math.Round(absBase / lineRate, 2);
                }

                // Bank lines sit opposite the control line: a positive base credits the account.
                journal.Lines.Add(new JournalLine
                {
                    AccountId = line.GlAccountId!.Value,
                    Credit = signedBase >= 0 ? absBase : 0m,
                    Debit = signedBase < 0 ? absBase : 0m,
                    Narration = Truncate(line.Description, 255),
                    CurrencyId = lineCurrencyId,
                    ForeignAmount = foreignAbs,
                    ExchangeRate = lineRate
                });
                // idx counts every line, including home-currency ones. If the first sorted line is
                // in home currency, no later line gets the override.
                idx++;
            }
        }

        // ─── INVENTORY: adjust stock for item lines on non-service items ───
        if (doc.DocumentType == PurchaseDocumentType.SupplierInvoice || (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier && doc.ReturnStock))
        {
            // Stock moves only for Inventory lines with an item, on invoices and on returns
            // flagged ReturnStock. Debit notes and payments leave stock alone.
            foreach (var line in doc.Lines.Where(l => l.Type == SalesLineType.Inventory && l.ItemId.HasValue))
            {
                var item = await _context.InventoryItems.FindAsync(line.ItemId!.Value);
                // Service items and items that no longer exist are skipped entirely, with no stock
                // or cost change.
                if (item != null && !item.IsService)
                {
                    // The line's warehouse is used when set; otherwise any stock row for the item
                    // is used.
                    var stock = line.WarehouseId != null
                        ? await _context.InventoryStocks.FirstOrDefaultAsync(s => s.InventoryItemId == item.ItemId && s.WarehouseId == line.WarehouseId.Value)
                        : await _context.InventoryStocks.FirstOrDefaultAsync(s => s.InventoryItemId == item.ItemId);

                    if (stock == null)
                    {
                        // Without a line warehouse, the first warehouse the query returns is used.
                        // If no warehouse exists, stock stays null: the quantity is not recorded,
                        // but average cost is still updated below.
                        var warehouseId = line.WarehouseId
                                          ?? await _context.Warehouses.Select(w => (Guid?)w.WarehouseId).FirstOrDefaultAsync();
                        if (warehouseId != null)
                        {
                            stock = new InventoryStock
                            {
                                InventoryItemId = item.ItemId,
                                WarehouseId = warehouseId.Value,
                                QuantityOnhand = 0
                            };
                            // The new row starts at zero on hand, so after the invoice it holds
                            // exactly the purchased quantity.
                            _context.InventoryStocks.Add(stock);
                        }
                    }

                    if (doc.DocumentType == PurchaseDocumentType.SupplierInvoice)
                    {
                        // ─── MOVING AVERAGE COST PRICE ───
                        var netAmount = line.LineTotal != 0 ? Math.Round(line.LineTotal - line.VatAmount, 2) : Math.Round(line.Quantity * line.UnitPrice, 2);
                        // Unit cost is rounded to 4 places. With zero or negative quantity, the
                        // net itself is used.
                        var purchaseUnitCost = line.Quantity > 0 ? Math.Round(netAmount / line.Quantity, 4) : Math.Round(netAmount, 4);

                        // Negative on-hand stock is treated as zero so it cannot pull the average
                        // down. Example: 10 on hand at 5.00, then 5 bought for net 40, gives (50 +
                        // 40) / 15 = 6.0000, and LastCostPrice becomes 8.0000.
                        var previousQty = Math.Max(0m, stock?.QuantityOnhand ?? 0m);
                        var previousTotalCost = previousQty * item.AverageCostPrice;
                        var newTotalQty = previousQty + line.Quantity;

                        // Only positive purchase quantities change the average.
                        if (newTotalQty > 0 && line.Quantity > 0)
                        {
                            item.AverageCostPrice = Math.Round((previousTotalCost + netAmount) / newTotalQty, 4);
                        }

                        if (purchaseUnitCost > 0)
                        {
                            item.LastCostPrice = purchaseUnitCost;
                        }

                        if (stock != null)
                        {
                            stock.QuantityOnhand += line.Quantity;
                        }
                    }
                    else if (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier && doc.ReturnStock)
                    {
                        if (stock != null)
                        {
                            // Returns reduce on-hand stock, which can go below zero, and leave the
                            // average cost unchanged.
                            stock.QuantityOnhand -= line.Quantity;
                        }
                    }
                }
            }
        }

        // The journal, its lines, stock and cost changes, status and balance are all pending until
        // the single save below.
        _context.JournalEntries.Add(journal);

        // The Posted status is what makes a repeated call return false at the status check.
        doc.Status = PurchaseDocumentStatus.Posted;
        doc.PostedJournalId = journal.JournalId;

        // Update supplier balance
        if (doc.Supplier != null)
        {
            // Invoices and debit notes add gross to the balance, while returns and payments
            // subtract it. Example: an invoice of 1150 followed by a payment of 1150 leaves the
            // balance unchanged.
            if (doc.DocumentType == PurchaseDocumentType.SupplierInvoice || doc.DocumentType == PurchaseDocumentType.SupplierDebitNote)
                doc.Supplier.CurrentBalance += doc.TotalGross;
            else if (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier || doc.DocumentType == PurchaseDocumentType.SupplierPayment)
                doc.Supplier.CurrentBalance -= doc.TotalGross;
        }

        // After this save, the control line's JournalLineId can be used by the allocation calls
        // below.
        await _context.SaveChangesAsync();

        // ─── AUTO-ALLOCATION: Return to Supplier ───
        if (doc.DocumentType == PurchaseDocumentType.ReturnToSupplier && doc.SourceDocumentId.HasValue && controlLine != null)
        {
            // A return linked to a source document is allocated against that document. The amount
            // is the foreign gross for a positive foreign-currency total, and base gross
            // otherwise. The foreign amount is null for home documents.
            await _allocationService.AllocateSupplierTransactionsAsync(
                doc.SupplierAccountId,
                new[]
                {
                    new SubLedgerAllocationItemRequest
                    {
                        SourceLineId = controlLine.JournalLineId,
                        TargetLineId = doc.SourceDocumentId.Value,
                        Amount = doc.ForeignTotalGross > 0 && !isHome ? doc.ForeignTotalGross : doc.TotalGross,
                        ForeignAmount = isHome ? null : doc.ForeignTotalGross,
                        Notes = "Auto-allocation of Supplier Credit Note " + doc.DocumentNumber
                    }
                },
                doc.DocumentDate,
                doc.FinancialPeriodId,
                allowRemittanceHeldInvoices
            );
        }

        // ─── ALLOCATIONS ───
        if (doc.DocumentType == PurchaseDocumentType.SupplierPayment &&
            allocations is { Count: > 0 } &&
            controlLine != null)
        {
            // Translate UI PaymentAllocationRequest.Amount (supplier base) to sub-ledger allocation requests
            var subAllocations = allocations
                .Where(a => Math.Abs(a.Amount) > 0m || (a.ForeignAmount.HasValue && Math.Abs(a.ForeignAmount.Value) > 0m))
                .Select(a => new SubLedgerAllocationItemRequest
                {
                    SourceLineId = controlLine.JournalLineId, // Payment's Credit or Debit line (mirrored)
                    TargetLineId = a.InvoiceId,
                    Amount = Math.Abs(a.Amount),
                    ForeignAmount = a.ForeignAmount.HasValue
                        ? Math.Abs(a.ForeignAmount.Value)
                        : (isHome ? (decimal?)null : Math.Abs(a.Amount)),
                    CrossCurrencyExchangeRate = !isHome ? rate : null,
                    Notes = "Payment " + doc.DocumentNumber
                })
                .ToList();

            // Allocation lines with a zero base amount and a zero or missing foreign amount are
            // dropped. If nothing is left, the allocation call is skipped. The cross-currency rate
            // is passed only for documents not in the home currency.
            if (subAllocations.Count > 0)
            {
                // When an allocation gives no foreign amount on a foreign document, the absolute
                // base Amount is sent as the foreign amount. Because this runs after the save, an
                // exception here leaves the document, journal and balances already committed as
                // posted.
                await _allocationService.AllocateSupplierTransactionsAsync(
                    doc.SupplierAccountId,
                    subAllocations,
                    doc.DocumentDate,
                    doc.FinancialPeriodId,
                    allowRemittanceHeldInvoices
                );
            }
        }

        // True means the document was posted and any requested allocations completed.
        return true;
    }
}
