/*
 * Turns one sales or purchase document into a general-ledger journal and hands both to that
 * document's repository for posting. Each post method first resolves the tenant context, which
 * rejects companies whose status is neither Active nor Setup. It then loads the document, refuses
 * one already marked immutable, checks the posting period, and builds a JournalHeader whose
 * description and reference come from the document type. Home-currency documents get lines from
 * the header totals. Foreign-currency documents get converted lines per document line plus a
 * rounding line on 5201. The VAT accounting call runs only after the repository post returns, so a
 * failed post never reaches VAT bookkeeping.
 */
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Models.Entities.Core;
using Talnomex.Backend.Models.Entities.Tenant;
using Talnomex.Backend.Repositories.Interfaces;
using Talnomex.Backend.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Holds only readonly collaborators and keeps no per-call state, so each post works solely on
    /// the document it loads.
    /// </summary>
    public class JournalEngineService : IJournalEngineService
    {
        private readonly ITenantDbProvider _tenantDbProvider;
        private readonly ITenantResolver _tenantResolver;
        private readonly IPeriodGuardService _periodGuardService;
        private readonly ISalesRepository _salesRepository;
        private readonly IPurchasesRepository _purchasesRepository;
        private readonly ICoreRepository<Client> _coreClients;
        private readonly ICoreRepository<TenantUser> _coreUsers;
        private readonly IVatAccountingService _vatAccountingService;
        private readonly IAdjustmentForeignBalanceService _adjustmentForeignBalanceService;
        private readonly ILogger<JournalEngineService> _logger;

        /// <summary>
        /// Stores each injected collaborator as given. Nothing is validated here, so a missing
        /// dependency only shows up when a post method first uses it.
        /// </summary>
        public JournalEngineService(
            ITenantDbProvider tenantDbProvider,
            ITenantResolver tenantResolver,
            IPeriodGuardService periodGuardService,
            ISalesRepository salesRepository,
            IPurchasesRepository purchasesRepository,
            ICoreRepository<Client> coreClients,
            ICoreRepository<TenantUser> coreUsers,
            IVatAccountingService vatAccountingService,
            IAdjustmentForeignBalanceService adjustmentForeignBalanceService,
            ILogger<JournalEngineService> logger)
        {
            _tenantDbProvider = tenantDbProvider;
            _tenantResolver = tenantResolver;
            _periodGuardService = periodGuardService;
            _salesRepository = salesRepository;
            _purchasesRepository = purchasesRepository;
            _coreClients = coreClients;
            _coreUsers = coreUsers;
            _vatAccountingService = vatAccountingService;
            _adjustmentForeignBalanceService = adjustmentForeignBalanceService;
            _logger = logger;
        }

        /// <summary>
        /// Posts one sales document. A missing id throws KeyNotFoundException and an immutable
        /// document throws InvalidOperationException. skipPeriodGuard only bypasses the period
        /// check; every other step runs as usual.
        /// </summary>
        public async Task PostSalesTransactionAsync(Guid transactionId, bool skipPeriodGuard = false)
        {
            // Runs before the document is read, so an inactive company fails without touching
            // sales data. The resolved user's Id becomes PostedBy on the header.
            var (client, user, _) = await GetTenantContextAsync();
            var tx = await _salesRepository.GetByIdAsync(transactionId);

            if (tx == null) throw new KeyNotFoundException("Sales transaction not found.");
            // IsImmutable is how this method tells that a document was already journaled, and it
            // stops a second journal for the same document.
            if (tx.IsImmutable) throw new InvalidOperationException("This transaction has already been posted to the GL.");

            if (!skipPeriodGuard)
                await _periodGuardService.ValidateDateAsync(tx.Date);

            // For every document type, du takes the first non-null of FiscalNo2, FiscalNo and
            // DocumentNo.
            var du = tx.DocumentType.ToString().ToUpperInvariant() switch
            {
                "CASHSALE" or "CASH_SALE" => tx.FiscalNo2 ?? tx.FiscalNo ?? tx.DocumentNo,
                "ADJUSTMENT" or "ADJ" => tx.FiscalNo2 ?? tx.FiscalNo ?? tx.DocumentNo,
                _ => tx.FiscalNo2 ?? tx.FiscalNo ?? tx.DocumentNo
            };

            // Customer invoices and cash sales replace du with a string built from the transaction
            // id and the UTC posting time to the millisecond. The time is written in the 17-digit
            // yyyyMMddHHmmssfff form, so two postings of the same document at different times give
            // different descriptions.
            if (tx.DocumentType == DocumentType.CustomerInvoice || tx.DocumentType == DocumentType.CashSale)
            {
                var timestampStr = tx.PostingDate.ToUniversalTime().ToString("yyyyMMddHHmmssfff");
                du = $"SALE-ACCOUNTING-{transactionId}-{timestampStr}";
            }

            // A document counts as a reversal if it is a credit note, or if both the header gross
            // and the sum of line grosses are negative. For example, header -115 with lines -100
            // and -15 is a reversal, while header -115 with lines summing to +115 is not. Lines
            // are only summed when the header gross is negative.
            bool isReversal = tx.DocumentType == DocumentType.CreditNote || (tx.TotalGross < 0 && tx.Lines.Sum(l => l.GrossAmount) < 0);
            // Matches on the upper-cased enum name, so only names that equal one of these
            // spellings pick a specific prefix. Anything else falls to Document or Document
            // Reversal, and a credit note is always "SI Credit" whatever its sign.
            string descPrefix = tx.DocumentType.ToString().ToUpperInvariant() switch
            {
                "CUSTOMERINVOICE" or "CUSTOMER_INVOICE" or "SALESINVOICE" or "SALES_INVOICE" or "SALEINVOICE" => isReversal ? "SI Credit" : "SI Added",
                "CASHSALE" or "CASH_SALE" => isReversal ? "Cash Sale Credit" : "Cash Sale",
                "CREDITNOTE" or "CREDIT_NOTE" => "SI Credit",
                "ADJUSTMENT" or "ADJ" => "Adjustment",
                "RECEIPT" or "RECEIPTS" or "STANDALONERECEIPT" or "STANDALONE_RECEIPT" => isReversal ? "Receipt Reversal" : "Receipt",
                _ => isReversal ? "Document Reversal" : "Document"
            };

            // This second prefix names the document on the receivable lines, unlike descPrefix,
            // which is used only in the header description.
            var acDescPrefix = tx.DocumentType.ToString().ToUpperInvariant() switch
            {
                "CUSTOMERINVOICE" or "CUSTOMER_INVOICE" or "SALESINVOICE" or "SALES_INVOICE" or "SALEINVOICE" => "Sales Invoice",
                "CASHSALE" or "CASH_SALE" => "Cash Sale",
                "CREDITNOTE" or "CREDIT_NOTE" => "Credit Note",
                "ADJUSTMENT" or "ADJ" => "Adjustment",
                "RECEIPT" or "RECEIPTS" or "STANDALONERECEIPT" or "STANDALONE_RECEIPT" => "Receipt",
                _ => "Document"
            };

            // The reference is the first non-null of InvNo, Reference and DocumentNo. Trim removes
            // the trailing space left when du is null.
            var header = new JournalHeader
            {
                Id = Guid.NewGuid(),
                JournalDocumentTypeId = GetJournalTypeIdFromDocument(tx.DocumentType),
                Date = tx.Date,
                PostingDate = tx.PostingDate,
                Reference = tx.InvNo ?? tx.Reference ?? tx.DocumentNo,
                Description = $"{descPrefix} {du}".Trim(),
                HasGstAnomaly = tx.HasGstAnomaly,
                AnomalyComment = tx.AnomalyReason,
                SourceModule = SourceModule.SalesModule,
                SourceDocumentId = tx.Id,
                IsForeignCurrency = tx.IsForeignCurrency,
                ExchangeRate = tx.ExchangeRate,
                PostedBy = user.Id,
                Lines = new List<JournalEntry>()
            };

            // The home-currency path uses only the header totals, not the individual lines. The
            // sign of each total picks the side and the absolute value is posted, and a zero total
            // writes no line. For example, net 100, VAT 15 and gross 115 give Cr 4000 100, Cr 2200
            // 15 and Dr 1100 115 Open, which balances.
            if (!tx.IsForeignCurrency)
            {
                if (tx.TotalNet > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "4000", Debit = 0, Credit = tx.TotalNet, Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(tx.ProductCode) ? tx.ProductCode : "Product")} {tx.Reference}" });
                else if (tx.TotalNet < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "4000", Debit = Math.Abs(tx.TotalNet), Credit = 0, Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(tx.ProductCode) ? tx.ProductCode : "Product")} Reversal {tx.Reference}" });

                // Output VAT follows the same sign rule on 2200: a positive total is credited and
                // a negative one is debited by its absolute value.
                if (tx.TotalVat > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "2200", Debit = 0, Credit = tx.TotalVat, Status = TransactionStatus.Allocated, Description = $"Output VAT {tx.Reference}" });
                else if (tx.TotalVat < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "2200", Debit = Math.Abs(tx.TotalVat), Credit = 0, Status = TransactionStatus.Allocated, Description = $"Output VAT Reversal {tx.Reference}" });

                // A non-zero GrossAnomalyAmount adds to the receivable gross line. The anomaly
                // amount goes to 1100 as Matched and is offset to 8300 (shortfall) or 8400
                // (surplus). The full-gross Open line is still written, so both receivable forms
                // can appear.
                var anomalyAmt = tx.GrossAnomalyAmount;
                // The two anomaly lines are equal and opposite, so they never change the journal's
                // balance. For example, an anomaly of 0.50 gives Cr 1100 0.50 Matched and Dr 8300
                // 0.50.
                if (anomalyAmt > 0)
                {
                    header.Lines.Add(new JournalEntry { AccountCode = "1100", Debit = 0, Credit = anomalyAmt, Status = TransactionStatus.Matched, Description = $"{acDescPrefix} Ref {tx.Reference}" });
                    header.Lines.Add(new JournalEntry { AccountCode = "8300", Debit = anomalyAmt, Credit = 0, Status = TransactionStatus.Allocated, Description = "GST Shortfall" });
                }
                else if (anomalyAmt < 0)
                {
                    // This mirrors the positive case. For example, -0.50 gives Dr 1100 0.50
                    // Matched and Cr 8400 0.50.
                    header.Lines.Add(new JournalEntry { AccountCode = "1100", Debit = Math.Abs(anomalyAmt), Credit = 0, Status = TransactionStatus.Matched, Description = $"{acDescPrefix} Credit/Adjustment Ref {tx.Reference}" });
                    header.Lines.Add(new JournalEntry { AccountCode = "8400", Debit = 0, Credit = Math.Abs(anomalyAmt), Status = TransactionStatus.Allocated, Description = "GST Surplus" });
                }
                {
                    // The receivable always carries the full gross as Open, so later
                    // allocation can match it.
                    if (tx.TotalGross > 0)
                        header.Lines.Add(new JournalEntry { AccountCode = "1100", Debit = tx.TotalGross, Credit = 0, Status = TransactionStatus.Open, Description = $"{acDescPrefix} {tx.Reference}" });
                    else if (tx.TotalGross < 0)
                        header.Lines.Add(new JournalEntry { AccountCode = "1100", Debit = 0, Credit = Math.Abs(tx.TotalGross), Status = TransactionStatus.Open, Description = $"{acDescPrefix} Credit/Adjustment {tx.Reference}" });
                }
            }
            else
            {
                // In foreign currency each line's net and VAT is converted and rounded to 2 places
                // on its own. The receivable uses the header gross, converted once. The gap
                // between that and the summed converted net and VAT is collected in
                // totalAdjustmentGroup and posted to 5201.
                decimal totalForeignGross = tx.TotalGross;
                // totalAdjustmentGroup ends as the converted header gross minus the sum of each
                // line's converted net and VAT. Math.Round uses its default to-even rule at the
                // midpoint, so 0.125 becomes 0.12.
                decimal totalAdjustmentGroup = 0;
                // Example at rate 18.3 with one line of net 10.01, VAT 1.51 and gross 11.52: net
                // 183.183 rounds to 183.18, VAT 27.633 to 27.63, and the gross 210.816 to 210.82.
                // That leaves a gap of 0.01.
                decimal baseGrossBalance = Math.Round(tx.TotalGross * tx.ExchangeRate, 2);

                // When Lines is null no net or VAT lines are written. The gap then equals the
                // whole converted gross, and 5201 takes it opposite the receivable, so the journal
                // still balances.
                if (tx.Lines != null)
                {
                    foreach (var line in tx.Lines)
                    {
                        decimal lineBaseNet = Math.Round(line.NetAmount * tx.ExchangeRate, 2);
                        decimal lineBaseVat = Math.Round(line.VatAmount * tx.ExchangeRate, 2);
                        decimal lineBaseGross = Math.Round(line.GrossAmount * tx.ExchangeRate, 2);
                        // Each line's converted net plus VAT is taken off here; the converted
                        // header gross is added after the loop.
                        totalAdjustmentGroup -= (lineBaseNet + lineBaseVat);

                        // Debit and Credit hold the absolute converted amount, while ForeignAmount
                        // keeps the signed original line amount.
                        if (line.NetAmount > 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "4000", Debit = 0, Credit = lineBaseNet, ForeignAmount = line.NetAmount, Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(line.ProductCode) ? line.ProductCode : "Product")} {tx.Reference}" });
                        else if (line.NetAmount < 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "4000", Debit = Math.Abs(lineBaseNet), Credit = 0, ForeignAmount = line.NetAmount, Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(line.ProductCode) ? line.ProductCode : "Product")} Reversal {tx.Reference}" });

                        if (line.VatAmount > 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "2200", Debit = 0, Credit = lineBaseVat, ForeignAmount = line.VatAmount, Status = TransactionStatus.Allocated, Description = $"Output VAT {tx.Reference}" });
                        else if (line.VatAmount < 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "2200", Debit = Math.Abs(lineBaseVat), Credit = 0, ForeignAmount = line.VatAmount, Status = TransactionStatus.Allocated, Description = $"Output VAT Reversal {tx.Reference}" });
                    }
                }

                // Adding the converted header gross completes the difference. With the figures
                // above this gives 210.82 - 210.81 = 0.01.
                totalAdjustmentGroup += baseGrossBalance;

                // The receivable uses the header gross converted once, not the sum of line
                // grosses. ForeignAmount stays signed on both sides.
                if (totalForeignGross > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "1100", Debit = baseGrossBalance, Credit = 0, ForeignAmount = totalForeignGross, Status = TransactionStatus.Open, Description = $"{acDescPrefix} {tx.Reference}" });
                else if (totalForeignGross < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "1100", Debit = 0, Credit = Math.Abs(baseGrossBalance), ForeignAmount = totalForeignGross, Status = TransactionStatus.Open, Description = $"{acDescPrefix} Credit/Adjustment {tx.Reference}" });

                // On sales, a positive gap is credited to 5201. In the example this gives Cr 4000
                // 183.18, Cr 2200 27.63 and Cr 5201 0.01 against Dr 1100 210.82.
                if (totalAdjustmentGroup > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "5201", Debit = 0, Credit = totalAdjustmentGroup, ForeignAmount = 0, Status = TransactionStatus.Allocated, Description = $"Rounding/Forex Adjustment {tx.Reference}" });
                else if (totalAdjustmentGroup < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "5201", Debit = Math.Abs(totalAdjustmentGroup), Credit = 0, ForeignAmount = 0, Status = TransactionStatus.Allocated, Description = $"Rounding/Forex Adjustment {tx.Reference}" });
            }

            // The journal is persisted first. The VAT call follows only if this await completes,
            // and any exception propagates to the caller.
            await _salesRepository.PostJournalTransactionAsync(tx, header);
            await _vatAccountingService.AccountForSalesDocumentVatAsync(tx);
        }

        /// <summary>
        /// Mirrors PostSalesTransactionAsync for supplier documents, with expense, input VAT and
        /// payable accounts in place of income, output VAT and receivable. Unlike the sales path,
        /// there is no way to skip the period guard.
        /// </summary>
        public async Task PostPurchaseTransactionAsync(Guid transactionId, string? notes = null)
        {
            var (client, user, _) = await GetTenantContextAsync();
            var tx = await _purchasesRepository.GetByIdAsync(transactionId);

            if (tx == null) throw new KeyNotFoundException("Purchase transaction not found.");
            if (tx.IsImmutable) throw new InvalidOperationException("This transaction has already been posted.");

            // Always runs here, so a date in a guarded period stops the post before any journal
            // line is built.
            await _periodGuardService.ValidateDateAsync(tx.Date);

            // For every purchase type, du is SupplierInvoiceNo, or DocumentNo when that is null.
            var du = tx.DocumentType.ToString().ToUpperInvariant() switch
            {
                "CASHPURCHASE" or "CASH_PURCHASE" => tx.SupplierInvoiceNo ?? tx.DocumentNo,
                "ADJUSTMENT" or "ADJ" => tx.SupplierInvoiceNo ?? tx.DocumentNo,
                _ => tx.SupplierInvoiceNo ?? tx.DocumentNo
            };

            // Purchase invoices and cash purchases get a description built from the id and the
            // millisecond UTC posting time, as on the sales side but with the PUR prefix.
            if (tx.DocumentType == PurchaseDocumentType.PurchaseInvoice || tx.DocumentType == PurchaseDocumentType.CashPurchase)
            {
                var timestampStr = tx.PostingDate.ToUniversalTime().ToString("yyyyMMddHHmmssfff");
                du = $"PUR-ACCOUNTING-{transactionId}-{timestampStr}";
            }

            // Uses the same reversal test as sales: either a credit note, or both the header gross
            // and the line-gross sum below zero.
            bool isReversal = tx.DocumentType == PurchaseDocumentType.CreditNote || (tx.TotalGross < 0 && tx.Lines.Sum(l => l.GrossAmount) < 0);
            // A purchase credit note is always "PI Credit". Unmatched enum names fall back to
            // Document or Document Reversal.
            string descPrefix = tx.DocumentType.ToString().ToUpperInvariant() switch
            {
                "PURCHASEINVOICE" or "PURCHASE_INVOICE" or "PURCHASENVOICE" => isReversal ? "PI Credit" : "Inv Added",
                "CASHPURCHASE" or "CASH_PURCHASE" => isReversal ? "Cash Purchase Credit" : "Cash Purchase",
                "CREDITNOTE" or "CREDIT_NOTE" => "PI Credit",
                "ADJUSTMENT" or "ADJ" => "Adjustment",
                "SUPPLIERPAYMENT" or "SUPPLIERPAY" or "SUPPLIER_PAYMENT" => isReversal ? "Supplier Payment Reversal" : "Supplier Payment",
                _ => isReversal ? "Document Reversal" : "Document"
            };

            var acDescPrefix = tx.DocumentType.ToString().ToUpperInvariant() switch
            {
                "PURCHASEINVOICE" or "PURCHASE_INVOICE" or "PURCHASENVOICE" => "Purchase Invoice",
                "CASHPURCHASE" or "CASH_PURCHASE" => "Cash Purchase",
                "CREDITNOTE" or "CREDIT_NOTE" => "Credit Note",
                "ADJUSTMENT" or "ADJ" => "Adjustment",
                "SUPPLIERPAYMENT" or "SUPPLIERPAY" or "SUPPLIER_PAYMENT" => "Supplier Payment",
                _ => "Document"
            };

            // Same header shape as sales, but it uses the purchase module and the purchase
            // journal-type mapping.
            var header = new JournalHeader
            {
                Id = Guid.NewGuid(),
                JournalDocumentTypeId = GetJournalTypeIdFromPurchase(tx.DocumentType),
                Date = tx.Date,
                PostingDate = tx.PostingDate,
                Reference = tx.InvNo ?? tx.Reference ?? tx.DocumentNo,
                Description = $"{descPrefix} {du}".Trim(),
                HasGstAnomaly = tx.HasGstAnomaly,
                AnomalyComment = tx.AnomalyReason,
                SourceModule = SourceModule.PurchaseModule,
                SourceDocumentId = tx.Id,
                IsForeignCurrency = tx.IsForeignCurrency,
                ExchangeRate = tx.ExchangeRate,
                PostedBy = user.Id,
                Lines = new List<JournalEntry>()
            };

            if (!tx.IsForeignCurrency)
            {
                // Sides are mirrored from sales. For example, net 200, VAT 30 and gross 230 give
                // Dr 5000 200, Dr 1400 30 and Cr 2000 230 Open.
                if (tx.TotalNet > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "5000", Debit = tx.TotalNet, Credit = 0, Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(tx.ProductCode) ? tx.ProductCode : "Product")} {tx.Reference}" });
                else if (tx.TotalNet < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "5000", Debit = 0, Credit = Math.Abs(tx.TotalNet), Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(tx.ProductCode) ? tx.ProductCode : "Product")} Reversal {tx.Reference}" });

                if (tx.TotalVat > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "1400", Debit = tx.TotalVat, Credit = 0, Status = TransactionStatus.Allocated, Description = $"Input VAT {tx.Reference}" });
                else if (tx.TotalVat < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "1400", Debit = 0, Credit = Math.Abs(tx.TotalVat), Status = TransactionStatus.Allocated, Description = $"Input VAT Reversal {tx.Reference}" });

                // A non-zero GrossAnomalyAmount posts to the payable as Matched with an 8300 or
                // 8400 offset, in addition to the full-gross Open payable line.
                var anomalyAmt = tx.GrossAnomalyAmount;
                // The anomaly pair nets to zero: the payable 2000 is credited Matched against a
                // debit to 8300, or debited against a credit to 8400 when the amount is negative.
                if (anomalyAmt > 0)
                {
                    header.Lines.Add(new JournalEntry { AccountCode = "2000", Debit = 0, Credit = anomalyAmt, Status = TransactionStatus.Matched, Description = $"{acDescPrefix} Ref {tx.Reference}" });
                    header.Lines.Add(new JournalEntry { AccountCode = "8300", Debit = anomalyAmt, Credit = 0, Status = TransactionStatus.Allocated, Description = "GST Shortfall" });
                }
                else if (anomalyAmt < 0)
                {
                    header.Lines.Add(new JournalEntry { AccountCode = "2000", Debit = Math.Abs(anomalyAmt), Credit = 0, Status = TransactionStatus.Matched, Description = $"{acDescPrefix} Credit/Adjustment Ref {tx.Reference}" });
                    header.Lines.Add(new JournalEntry { AccountCode = "8400", Debit = 0, Credit = Math.Abs(anomalyAmt), Status = TransactionStatus.Allocated, Description = "GST Surplus" });
                }
                {
                    // The full gross always goes to the payable as Open, separate from any Matched
                    // anomaly line.
                    if (tx.TotalGross > 0)
                        header.Lines.Add(new JournalEntry { AccountCode = "2000", Debit = 0, Credit = tx.TotalGross, Status = TransactionStatus.Open, Description = $"{acDescPrefix} {tx.Reference}" });
                    else if (tx.TotalGross < 0)
                        header.Lines.Add(new JournalEntry { AccountCode = "2000", Debit = Math.Abs(tx.TotalGross), Credit = 0, Status = TransactionStatus.Open, Description = $"{acDescPrefix} Credit/Adjustment {tx.Reference}" });
                }
            }
            else
            {
                // Same conversion and gap calculation as the sales foreign path, with each line's
                // net and VAT rounded to 2 places on its own.
                decimal totalForeignGross = tx.TotalGross;
                decimal totalAdjustmentGroup = 0;
                decimal baseGrossBalance = Math.Round(tx.TotalGross * tx.ExchangeRate, 2);

                if (tx.Lines != null)
                {
                    foreach (var line in tx.Lines)
                    {
                        decimal lineBaseNet = Math.Round(line.NetAmount * tx.ExchangeRate, 2);
                        decimal lineBaseVat = Math.Round(line.VatAmount * tx.ExchangeRate, 2);
                        decimal lineBaseGross = Math.Round(line.GrossAmount * tx.ExchangeRate, 2);
                        totalAdjustmentGroup -= (lineBaseNet + lineBaseVat);

                        if (line.NetAmount > 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "5000", Debit = lineBaseNet, Credit = 0, ForeignAmount = line.NetAmount, Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(line.ProductCode) ? line.ProductCode : "Product")} {tx.Reference}" });
                        else if (line.NetAmount < 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "5000", Debit = 0, Credit = Math.Abs(lineBaseNet), ForeignAmount = line.NetAmount, Status = TransactionStatus.Allocated, Description = $"{(!string.IsNullOrWhiteSpace(line.ProductCode) ? line.ProductCode : "Product")} Reversal {tx.Reference}" });

                        if (line.VatAmount > 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "1400", Debit = lineBaseVat, Credit = 0, ForeignAmount = line.VatAmount, Status = TransactionStatus.Allocated, Description = $"Input VAT {tx.Reference}" });
                        else if (line.VatAmount < 0)
                            header.Lines.Add(new JournalEntry { AccountCode = "1400", Debit = 0, Credit = Math.Abs(lineBaseVat), ForeignAmount = line.VatAmount, Status = TransactionStatus.Allocated, Description = $"Input VAT Reversal {tx.Reference}" });
                    }
                }

                totalAdjustmentGroup += baseGrossBalance;

                if (totalForeignGross > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "2000", Debit = 0, Credit = baseGrossBalance, ForeignAmount = totalForeignGross, Status = TransactionStatus.Open, Description = $"{acDescPrefix} {tx.Reference}" });
                else if (totalForeignGross < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "2000", Debit = Math.Abs(baseGrossBalance), Credit = 0, ForeignAmount = totalForeignGross, Status = TransactionStatus.Open, Description = $"{acDescPrefix} Credit/Adjustment {tx.Reference}" });

                // On purchases a positive gap is debited to 5201. With the sales example's figures
                // the payable is Cr 210.82 against debits of 183.18 and 27.63, so Dr 5201 0.01
                // balances it.
                if (totalAdjustmentGroup > 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "5201", Debit = totalAdjustmentGroup, Credit = 0, ForeignAmount = 0, Status = TransactionStatus.Allocated, Description = $"Rounding/Forex Adjustment {tx.Reference}" });
                else if (totalAdjustmentGroup < 0)
                    header.Lines.Add(new JournalEntry { AccountCode = "5201", Debit = 0, Credit = Math.Abs(totalAdjustmentGroup), ForeignAmount = 0, Status = TransactionStatus.Allocated, Description = $"Rounding/Forex Adjustment {tx.Reference}" });
            }

            // Persists the journal before the purchase VAT accounting runs on the same document.
            await _purchasesRepository.PostJournalTransactionAsync(tx, header);
            await _vatAccountingService.AccountForPurchaseDocumentVatAsync(tx);
        }

        /// <summary>
        /// Maps CashSale to 1, Receipts to 5 and Adjustment to 3. Every other sales type, including
        /// invoices and credit notes, maps to 2.
        /// </summary>
        private int GetJournalTypeIdFromDocument(DocumentType type)
            => type == DocumentType.CashSale ? 1 : type == DocumentType.Receipts ? 5 : type == DocumentType.Adjustment ? 3 : 2;

        /// <summary>
        /// Maps CashPurchase to 1 and SupplierPayment to 5, and every other purchase type to 2.
        /// There is no separate id for purchase adjustments.
        /// </summary>
        private int GetJournalTypeIdFromPurchase(PurchaseDocumentType type)
            => type == PurchaseDocumentType.CashPurchase ? 1 : type == PurchaseDocumentType.SupplierPayment ? 5 : 2;

        /// <summary>
        /// Returns the resolved client, user and tenant database name. The name falls back to an
        /// empty string when the resolver gives no tenant database.
        /// </summary>
        private async Task<(Client Client, TenantUser User, string TenantDbName)> GetTenantContextAsync()
        {
            var (client, user, tenantDb) = await _tenantResolver.GetResolvedTenantContextAsync();
            // The status comparison ignores case. Any status other than Active or Setup throws
            // UnauthorizedAccessException, and both post methods let it propagate.
            if (!string.Equals(client.Status, "Active", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(client.Status, "Setup", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Company account is not active (Status: " + client.Status + ").");

            return (client, user, tenantDb?.TenantDbName ?? "");
        }
    }
}
