/*
 * Records a supplier payment and can later reverse it. CreatePaymentAsync checks the period and
 * remittance holds. For a zero amount it only applies credit notes against invoices. Otherwise it
 * builds a draft payment with a bank line and an optional bank-charge line, saves it, and hands it
 * to PostDocumentAsync with the invoice allocations. It then applies any credit notes and returns
 * the reloaded document as a DTO. ReversePaymentAsync works from the journal named by the
 * document's PostedJournalId: it removes allocations on the payment's creditors control line,
 * posts a mirror journal, raises the supplier balance and marks the document Void.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Models;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PurchaseService
    {
        /// <summary>
        /// allowRemittanceHeldInvoices skips the hold check below and is also passed on to the
        /// allocation and posting calls, so one flag governs all of them. Null is returned only on
        /// the credit-note-only path, when the credit note document is not found.
        /// </summary>
        public async Task<SupplierTransactionDto?> CreatePaymentAsync(CreatePaymentRequest request, bool allowRemittanceHeldInvoices = false)
        {
            // Checked first, before any remittance hold or amount is examined.
            await ValidatePeriodOpenAsync(request.FinancialPeriodId);

            // An invoice held in an active Payment Remittance cannot be paid unless explicitly allowed.
            if (!allowRemittanceHeldInvoices && request.Allocations != null)
            {
                foreach (var alloc in request.Allocations)
                {
                    // Only invoices named in request.Allocations are checked here; credit note
                    // target invoices are not looked up. The first held invoice found stops the
                    // whole request.
                    var hold = await GetActiveRemittanceHoldAsync(alloc.InvoiceId);
                    if (hold != null)
                        throw new Exception($"Invoice {hold.Value.DocumentNumber} is currently on hold in Payment Remittance {hold.Value.RemittanceNumber}. Remove it from the remittance or release the remittance to pay it.");
                }
            }

            // A zero amount is only allowed together with credit note applications
            if (request.TotalAmount == 0 && (request.CreditNoteApplications == null || request.CreditNoteApplications.Count == 0))
            {
                // Negative amounts pass this check; only an amount of exactly zero without credit
                // notes is rejected.
                throw new Exception("Payment amount must be non-zero (or include credit note applications).");
            }

            // If zero payment but with credit note applications, handle credit note application only
            if (request.TotalAmount == 0 && request.CreditNoteApplications != null && request.CreditNoteApplications.Count > 0)
            {
                // Each credit note application becomes one allocation pairing its credit source
                // with the target invoice, with the home and foreign amounts taken unchanged.
                var cnAllocations = request.CreditNoteApplications.Select(cn => new SubLedgerAllocationItemRequest
                {
                    SourceLineId = cn.CreditSourceId,
                    TargetLineId = cn.TargetInvoiceId,
                    Amount = cn.Amount,
                    ForeignAmount = cn.ForeignAmount
                }).ToList();
                await _allocationService.AllocateSupplierTransactionsAsync(request.SupplierAccountId, cnAllocations, request.DocumentDate, request.FinancialPeriodId, allowRemittanceHeldInvoices);
                
                // Return the credit note transaction when it is found
                var cnTx = await _context.SupplierTransactions.Include(d => d.Supplier).Include(d => d.Currency).Include(d => d.Lines).FirstOrDefaultAsync(d => d.DocumentId == request.CreditNoteApplications[0].CreditSourceId);
                // When the credit note document cannot be found, no payment document is created
                // and null is returned.
                if (cnTx != null)
                {
                    // The DTO describes the transaction whose DocumentId equals the first
                    // application's CreditSourceId, because no payment document exists on this
                    // path.
                    return await MapToDtoAsync(cnTx);
                }
                return null;
            }

            var docNumber = await GenerateDocumentNumberAsync(PurchaseDocumentType.SupplierPayment);
            var homeCurrency = await _forexService.GetHomeCurrencyAsync();

            var supplier = await _context.SupplierAccounts.FindAsync(request.SupplierAccountId)
                ?? throw new Exception("Supplier account not found.");

            // Resolve Payment Currency
            var bankAccount = await _context.ChartOfAccounts.Include(a => a.Currency)
                .FirstOrDefaultAsync(a => a.AccountId == request.BankAccountId)
                ?? throw new Exception("Selected Bank Account not found.");

            // Currency falls back in order: request, supplier default, bank account currency, home
            // currency. Example: no request currency, no supplier default and a USD bank account
            // give USD.
            var paymentCurrencyId = request.CurrencyId ?? supplier.DefaultCurrencyId ?? bankAccount.CurrencyId ?? homeCurrency.CurrencyId;
            // An id that does not resolve to a Currency row falls back to the home currency
            // instead of failing.
            var paymentCurrency = await _context.Currencies.FindAsync(paymentCurrencyId) ?? homeCurrency;
            var isPaymentHome = paymentCurrency.IsHome || paymentCurrency.CurrencyId == homeCurrency.CurrencyId;

            // Foreign amounts round to the currency's decimal places, clamped to 0–4; home amounts
            // always round to 2 places, whatever the currency's setting.
            int dec = Math.Clamp(paymentCurrency.DecimalPlaces, 0, 4);
            decimal foreignGross = Math.Round(request.TotalAmount, dec);
            decimal exchangeRate;
            decimal baseGross;

            if (isPaymentHome)
            {
                exchangeRate = 1.000000m;
                baseGross = Math.Round(foreignGross, 2);
            }
            else
            {
                // A known home amount taken by the bank wins over any rate, and the rate is
                // derived from it. Example: foreign 1000.00 with BaseBankAmount 18500 gives rate
                // 18.500000 and baseGross 18500; foreign -1000.00 with the same bank amount gives
                // -18500, because the sign follows the foreign amount.
                if (request.BaseBankAmount.HasValue && Math.Abs(request.BaseBankAmount.Value) > 0)
                {
                    decimal absBase = Math.Abs(Math.Round(request.BaseBankAmount.Value, 2));
                    baseGross = foreignGross < 0 ? -absBase : absBase;
                    // foreignGross can still be zero here after rounding, for example 0.001 at 2
                    // decimals, so the division is skipped and the rate defaults to 1.
                    exchangeRate = Math.Abs(foreignGross) > 0 ? Math.Round(absBase / Math.Abs(foreignGross), 6) : 1.000000m;
                }
                else
                {
                    // A positive request rate is used as given; otherwise the forex service's rate
                    // for the document date is used. Either way the rate is rounded to 6 places.
                    if (request.ExchangeRate.HasValue && request.ExchangeRate.Value > 0)
                    {
                        exchangeRate = Math.Round(request.ExchangeRate.Value, 6);
                    }
                    else
                    {
                        exchangeRate = Math.Round(await _forexService.GetCurrentRateAsync(paymentCurrency.CurrencyId, request.DocumentDate), 6);
                    }

                    // Guards the rate from the forex service, since a request rate of zero or less
                    // has already been passed over above.
                    if (exchangeRate <= 0)
                        throw new Exception($"Exchange rate for {paymentCurrency.Code} must be greater than zero.");

                    // Example: 1000.00 × 18.500000 gives a baseGross of 18500.00.
                    baseGross = Math.Round(foreignGross * exchangeRate, 2);
                }
            }

            // Calculate Bank Charge / SWIFT fee
            decimal baseBankFee = Math.Max(0m, Math.Round(request.BankChargeAmount, 2));
            // The fee is entered in home currency, and a negative fee is clamped to zero above.
            // The foreign fee divides it by the rate: 25.00 at 18.5 with 2 decimals gives 1.35.
            decimal foreignBankFee = isPaymentHome ? baseBankFee : Math.Round(baseBankFee / exchangeRate, dec);

            Guid? chargeAccountId = request.BankChargeAccountId;
            if (baseBankFee > 0 && chargeAccountId == null)
            {
                // Used only when the fee is positive and no account was supplied. It takes the
                // first account numbered 6300 or whose lower-cased name contains "bank charge".
                var chargeAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "6300" || a.AccountName.ToLower().Contains("bank charge"));
                chargeAccountId = chargeAccount?.AccountId;
                if (chargeAccountId == null)
                    throw new Exception("Bank Charges GL account (6300) not found. Please select a Bank Charge Account.");
            }

            // Bank charges (SWIFT fees) post as their own line to the Bank Charges GL account.
            // When added to the withdrawal, the supplier is settled for the gross plus the charge;
            // otherwise the charge is netted from the bank amount.
            decimal paymentBankAmount = request.AddBankChargeToWithdrawal
                ? baseGross
                : (baseGross >= 0 ? Math.Round(baseGross - baseBankFee, 2) : Math.Round(baseGross + baseBankFee, 2));
            // Same netting rule as the home amount, so both the foreign and home totals describe
            // one withdrawal. For a positive payment the net is not floored, so a fee above the
            // payment keeps the journal balanced; for a negative one the fee moves the amount
            // towards zero.
            decimal paymentForeignBankAmount = request.AddBankChargeToWithdrawal
                ? foreignGross
                : (foreignGross >= 0 ? Math.Round(foreignGross - foreignBankFee, dec) : Math.Round(foreignGross + foreignBankFee, dec));

            decimal supplierSettled = request.AddBankChargeToWithdrawal ? Math.Round(baseGross + baseBankFee, 2) : baseGross;
            decimal supplierForeignSettled = request.AddBankChargeToWithdrawal ? Math.Round(foreignGross + foreignBankFee, dec) : foreignGross;

            // Created as Draft with a locked exchange rate; VAT is always zero, so net equals
            // gross.
            var document = new SupplierTransaction
            {
                DocumentType = PurchaseDocumentType.SupplierPayment,
                DocumentNumber = docNumber,
                SupplierAccountId = request.SupplierAccountId,
                DocumentDate = request.DocumentDate,
                FinancialPeriodId = request.FinancialPeriodId,
                Reference = request.Reference,
                Description = request.Description,
                Status = PurchaseDocumentStatus.Draft,
                CurrencyId = paymentCurrency.CurrencyId,
                ExchangeRate = exchangeRate,
                IsExchangeRateLocked = true,
                ForeignTotalNet = paymentForeignBankAmount,
                ForeignTotalVat = 0,
                ForeignTotalGross = paymentForeignBankAmount,
                TotalNet = paymentBankAmount,
                TotalVat = 0,
                TotalGross = paymentBankAmount,
                BankChargeAmount = baseBankFee,
                BankChargeAccountId = chargeAccountId
            };

            // Bank Line
            document.Lines.Add(new SupplierTransactionLine
            {
                Type = SalesLineType.GLAccount,
                GlAccountId = request.BankAccountId,
                Description = "Payment to Supplier - " + (request.Reference ?? docNumber),
                Quantity = 1,
                ForeignUnitPrice = supplierForeignSettled,
                ForeignLineTotal = supplierForeignSettled,
                UnitPrice = supplierSettled,
                LineTotal = supplierSettled,
                SortOrder = 0
            });

            // The charge line carries the fee negated and sorts after the bank line.
            if (baseBankFee > 0 && chargeAccountId.HasValue)
            {
                document.Lines.Add(new SupplierTransactionLine
                {
                    Type = SalesLineType.GLAccount,
                    GlAccountId = chargeAccountId.Value,
                    Description = "SWIFT / Bank Charges - " + (request.Reference ?? docNumber),
                    Quantity = 1,
                    ForeignUnitPrice = -foreignBankFee,
                    ForeignLineTotal = -foreignBankFee,
                    UnitPrice = -baseBankFee,
                    LineTotal = -baseBankFee,
                    SortOrder = 1
                });
            }

            _context.SupplierTransactions.Add(document);
            // Saved before posting so that the document row exists when PostDocumentAsync receives
            // its DocumentId.
            await _context.SaveChangesAsync();

            // Build allocations
            // For payments, we allocate the payment line to the specified invoices.
            await PostDocumentAsync(document.DocumentId, request.Allocations, request.BankForeignAmount, request.BankExchangeRate, allowRemittanceHeldInvoices);

            // Now apply credit note applications if any
            if (request.CreditNoteApplications != null && request.CreditNoteApplications.Count > 0)
            {
                var cnAllocations = request.CreditNoteApplications.Select(cn => new SubLedgerAllocationItemRequest
                {
                    SourceLineId = cn.CreditSourceId,
                    TargetLineId = cn.TargetInvoiceId,
                    Amount = cn.Amount,
                    ForeignAmount = cn.ForeignAmount
                }).ToList();
                // Credit notes are applied only after the payment has been posted, for the same
                // supplier, date and period.
                await _allocationService.AllocateSupplierTransactionsAsync(request.SupplierAccountId, cnAllocations, request.DocumentDate, request.FinancialPeriodId, allowRemittanceHeldInvoices);
            }

            // Reloaded with supplier, currency and lines for mapping; FirstAsync throws if the row
            // is missing.
            var loaded = await _context.SupplierTransactions.Include(d => d.Supplier).Include(d => d.Currency).Include(d => d.Lines)
                .FirstAsync(d => d.DocumentId == document.DocumentId);
            return await MapToDtoAsync(loaded);
        }

        /// <summary>
        /// Returns false only when no document has the id; a document of the wrong type or one
        /// already Void throws. A payment with no PostedJournalId, or whose journal row is missing,
        /// is only marked Void, with no journal or balance change.
        /// </summary>
        public async Task<bool> ReversePaymentAsync(Guid paymentId, string reason)
        {
            var doc = await _context.SupplierTransactions.Include(d => d.Supplier)
                .FirstOrDefaultAsync(d => d.DocumentId == paymentId);

            if (doc == null) return false;
            if (doc.DocumentType != PurchaseDocumentType.SupplierPayment)
                throw new Exception("Only Supplier Payments can be reversed with this action. Use a Credit Note / Return for Supplier Invoices.");
            if (doc.Status == PurchaseDocumentStatus.Void)
                throw new Exception("Payment is already reversed/voided.");

            if (doc.PostedJournalId.HasValue)
            {
                var origJournal = await _context.JournalEntries.Include(j => j.Lines).FirstOrDefaultAsync(j => j.JournalId == doc.PostedJournalId.Value);
                if (origJournal != null)
                {
                    // Reverse allocations from the payment's supplier control line
                    var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
                    // The control line is the first line on account 2100 that is not an FX
                    // adjustment. If account 2100 does not exist, no allocations are removed.
                    var paymentControlLine = creditorsAccount == null
                        ? null
                        : origJournal.Lines.FirstOrDefault(l => l.AccountId == creditorsAccount.AccountId && !l.IsFxAdjustment);

                    if (paymentControlLine != null)
                    {
                        // Every allocation in which the control line is either the source or the
                        // target is removed, with one UnallocateAsync call per id.
                        var allocIds = await _context.SubLedgerAllocations
                            .Where(a => a.SourceLineId == paymentControlLine.JournalLineId || a.TargetLineId == paymentControlLine.JournalLineId)
                            .Select(a => a.AllocationId)
                            .ToListAsync();
                        foreach (var aid in allocIds)
                        {
                            await _allocationService.UnallocateAsync(aid);
                        }
                    }

                    // Determine period
                    var period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.FinancialPeriodId == doc.FinancialPeriodId && !p.IsClosed && !p.IsSuppliersClosed)
                                ?? await _context.FinancialPeriods.Where(p => !p.IsClosed && !p.IsSuppliersClosed).OrderByDescending(p => p.StartDate).FirstOrDefaultAsync()
                                ?? throw new Exception("No open financial period is available to post the payment reversal.");

                    // The period chosen above is the payment's own period if it is open for both
                    // general and supplier posting; otherwise it is the open period with the
                    // latest start date. The original document date is kept only when the original
                    // period is used; otherwise the reversal is dated today.
                    var reversalDate = period.FinancialPeriodId == doc.FinancialPeriodId ? doc.DocumentDate : DateTime.Today;

                    var reversalJournal = new JournalEntry
                    {
                        JournalId = Guid.NewGuid(),
                        JournalDate = reversalDate,
                        Reference = Truncate("REV-" + doc.DocumentNumber, 100),
                        Description = Truncate($"Reversal of Supplier Payment {doc.DocumentNumber}: {reason}", 500),
                        FinancialPeriodId = period.FinancialPeriodId,
                        IsPosted = true,
                        ReversalOfJournalId = origJournal.JournalId
                    };

                    // Each original line is mirrored with debit and credit swapped, so a debit of
                    // 1000 becomes a credit of 1000. The foreign amount and rate are copied
                    // unchanged.
                    foreach (var line in origJournal.Lines)
                    {
                        reversalJournal.Lines.Add(new JournalLine
                        {
                            AccountId = line.AccountId,
                            Debit = line.Credit,
                            Credit = line.Debit,
                            Narration = Truncate($"Reversal of {doc.DocumentNumber}: {reason}", 255),
                            SupplierAccountId = line.SupplierAccountId,
                            CurrencyId = line.CurrencyId,
                            ForeignAmount = line.ForeignAmount,
                            ExchangeRate = line.ExchangeRate,
                            AllocatedAmount = line.SupplierAccountId.HasValue ? (line.Credit + line.Debit) : 0,
                            ForeignAllocatedAmount = line.SupplierAccountId.HasValue ? line.ForeignAmount : 0
                        });

                        // Supplier lines on both the original and the reversal are marked fully
                        // allocated, with amount Credit + Debit, so neither carries an unallocated
                        // remainder.
                        if (line.SupplierAccountId.HasValue)
                        {
                            line.AllocatedAmount = line.Credit + line.Debit;
                            line.ForeignAllocatedAmount = line.ForeignAmount;
                        }
                    }

                    _context.JournalEntries.Add(reversalJournal);

                    if (doc.Supplier != null)
                    {
                        // Adds back TotalGross, which is the netted bank amount of the payment and
                        // not the settled amount.
                        doc.Supplier.CurrentBalance += doc.TotalGross;
                    }
                }
            }

            // Set on every path that reaches here, and saved together with the journal, line and
            // balance changes by the single SaveChangesAsync below.
            doc.Status = PurchaseDocumentStatus.Void;
            doc.VoidReason = string.IsNullOrWhiteSpace(reason) ? "Payment Reversed" : reason;
            await _context.SaveChangesAsync();
            return true;
        }
    }
}
