using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting;

public class RecurringInvoiceService
{
    private readonly CompanyDbContext _context;
     private readonly SalesService _salesService;
    private readonly ForexService _forexService;

    public RecurringInvoiceService(
        CompanyDbContext context,
         SalesService salesService,
        ForexService forexService)
    {
        _context = context;
        _salesService = salesService;
        _forexService = forexService;
    }

    /// <summary>
    /// Finds all active templates and creates invoices for the target month/year.
    /// </summary>
    public async Task<List<CustomerTransactionDto>> ProcessBatchAsync(int month, int year)
    {
        var results = new List<CustomerTransactionDto>();
        var firstOfMonth = new DateTime(year, month, 1);

        var homeCurrency = await _forexService.GetHomeCurrencyAsync();

        var templates = await _context.RecurringInvoices
            .Include(t => t.Customer)
            .Include(t => t.Currency)
            .Include(t => t.Lines)
            .Where(t => t.IsActive)
            .ToListAsync();

        foreach (var template in templates)
        {
            if (template.LastRunDate.HasValue)
            {
                var alreadyRan = new DateTime(
                    template.LastRunDate.Value.Year,
                    template.LastRunDate.Value.Month, 1);
                // A template whose last run falls in the target month or later is skipped, so
                // rerunning the same month never creates a second invoice.
                if (firstOfMonth <= alreadyRan) continue;
            }

            // Clamps the day to the month's length, e.g. day 31 in February 2025 gives the 28th.
            int clampedDay = Math.Min(template.DayOfMonth, DateTime.DaysInMonth(year, month));
            var docDate = new DateTime(year, month, clampedDay);

            var period = await _context.FinancialPeriods.FirstOrDefaultAsync(p =>
                p.StartDate <= docDate &&
                p.EndDate >= docDate &&
                !p.IsClosed && !p.IsCustomersClosed);

            // Templates with no open period covering the document date are skipped and keep their
            // LastRunDate, so a later batch can still bill that month.
            if (period is null) continue;

            // Resolve the invoice currency: template → customer default → home
            var currencyId = template.CurrencyId
                ?? template.Customer?.DefaultCurrencyId
                ?? homeCurrency.CurrencyId;

            // The chain always ends in the home currency, so currencyId always has a value here.
            var isForeign = currencyId != homeCurrency.CurrencyId;

            // Determine the rate to use at posting time
            decimal invoiceRate;
            if (!isForeign)
            {
                // Home currency — rate is always 1
                invoiceRate = 1.000000m;
            }
            else if (!template.UseSpotRateOnRun
                  && template.FixedExchangeRate.HasValue
                  && template.FixedExchangeRate.Value > 0)
            {
                // Operator wants an agreed fixed rate stamped permanently on the document
                invoiceRate = template.FixedExchangeRate.Value;
            }
            else
            {
                // UseSpotRateOnRun = true, OR no fixed rate set:
                // resolve the current spot rate at the time this batch is being run.
                invoiceRate = await _forexService.GetCurrentRateAsync(currencyId, docDate);
            }

            var req = new CreateSalesDocumentRequest
            {
                DocumentType = SalesDocumentType.Invoice,
                CustomerAccountId = template.CustomerAccountId,
                DocumentDate = docDate,
                DueDate = docDate.AddDays(30),
                FinancialPeriodId = period.FinancialPeriodId,
                Status = SalesDocumentStatus.Draft,
                Reference = $"Recurring - {firstOfMonth:MMM yyyy}",
                Description = template.TemplateName,
                CurrencyId = currencyId,
                ExchangeRate = invoiceRate,
                IsExchangeRateLocked = !template.UseSpotRateOnRun,
                Lines = template.Lines.Select(l => new CreateSalesLineRequest
                {
                    ItemId = l.ItemId,
                    GlAccountId = l.GlAccountId,
                    Description = l.Description,
                    Quantity = l.Quantity,
                    ForeignUnitPrice = l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice,
                    UnitPrice = l.ForeignUnitPrice != 0 ? l.ForeignUnitPrice : l.UnitPrice,
                    VatRateId = l.VatRateId
                }).ToList()
            };

            var generated = await _salesService.CreateDocumentAsync(req);
            // Status and IsEditable are set on the returned DTO only after posting succeeds, so
            // the results mirror the posted state.
            await _salesService.PostDocumentAsync(generated.DocumentId);
            generated.Status = SalesDocumentStatus.Posted;
            generated.IsEditable = false;
            results.Add(generated);

            // LastRunDate is saved as soon as each invoice is posted, so a later template that
            // throws cannot leave an earlier posted invoice without its LastRunDate.
            template.LastRunDate = docDate;
            await _context.SaveChangesAsync();
        }

        await _context.SaveChangesAsync();
        return results;
    }

    /// <summary>
    /// Recalculates ForeignUnitPrice, UnitPrice, VatAmount and LineTotal for all
    /// recurring invoice lines using the item's updated selling price.
    /// </summary>
    public async Task SyncPricesAsync(Guid itemId, decimal newPrice)
    {
        // Home currency stored as UnitPrice — always stays in home currency.
        // Foreign currency rate applied to ForeignUnitPrice only.
        var homeCurrency   = await _forexService.GetHomeCurrencyAsync();

        var linesToUpdate = await _context.RecurringInvoiceLines
            .Where(l => l.ItemId == itemId)
            .ToListAsync();

        if (!linesToUpdate.Any()) return;

        // Step 1 — update ForeignUnitPrice and UnitPrice on each line
        foreach (var line in linesToUpdate)
        {
            var template = await _context.RecurringInvoices
                .Include(t => t.Customer)
                .FirstOrDefaultAsync(t => t.RecurringInvoiceId == line.RecurringInvoiceId);

            // The currency resolves as in the batch: template, then the customer's default;
            // with neither, it counts as home currency.
            var docCurrencyId = template?.CurrencyId ?? template?.Customer?.DefaultCurrencyId;
            bool isFxDoc = docCurrencyId.HasValue
                        && docCurrencyId.Value != homeCurrency.CurrencyId;

            if (isFxDoc)
            {
                // Use locked rate if operator set FixedExchangeRate and doesn't want
                // to follow spot rates at run time; otherwise resolve current rate
                decimal rate;
                if (!template!.UseSpotRateOnRun
                    && template.FixedExchangeRate.HasValue
                    && template.FixedExchangeRate.Value > 0)
                {
                    rate = template.FixedExchangeRate.Value;
                }
                else
                {
                    // The spot rate is taken for today, not for any document date, because
                    // templates are repriced ahead of their next run.
                    rate = await _forexService.GetCurrentRateAsync(
                        docCurrencyId, DateTime.Today);
                    // A non-positive rate falls back to 1, which keeps the division below from
                    // failing or flipping sign.
                    if (rate <= 0) rate = 1m;
                }

                // The home price is converted by dividing by the rate, e.g. 1500 at rate 15 gives
                // 100.0000 in the foreign currency.
                line.ForeignUnitPrice = Math.Round(newPrice / rate, 4);
            }
            else
            {
                line.ForeignUnitPrice = newPrice;
            }

            // UnitPrice always holds the home-currency price, whatever the template currency.
            line.UnitPrice = newPrice;

            var vatRate = line.VatRateId.HasValue
                ? await _context.VatRates.FindAsync(line.VatRateId.Value)
                : (VatRate?)null;

            // VAT is worked from the home UnitPrice and rounded per line, e.g. 3 × 100 at 15%
            // gives 45.00.
            line.VatAmount = vatRate != null
                ? Math.Round(line.Quantity * line.UnitPrice * (vatRate.Percentage / 100m), 2)
                : 0m;

            line.LineTotal = Math.Round(line.Quantity * line.UnitPrice + line.VatAmount, 2);
        }

        // Step 2 — update template header totals
        var affectedTemplateIds = linesToUpdate
            .Select(l => l.RecurringInvoiceId).Distinct();

        foreach (var tid in affectedTemplateIds)
        {
            // Lines are reloaded with the template so the totals also cover lines of that template
            // for other items.
            var t = await _context.RecurringInvoices
                .Include(t => t.Lines)
                .FirstOrDefaultAsync(t => t.RecurringInvoiceId == tid);

            if (t is not null)
            {
                // Net is rebuilt from quantity times price rather than from LineTotal, so VAT is
                // not counted twice.
                t.TotalNet   = Math.Round(t.Lines.Sum(l => l.Quantity * l.UnitPrice), 2);
                t.TotalVat   = Math.Round(t.Lines.Sum(l => l.VatAmount), 2);
                t.TotalGross = Math.Round(t.TotalNet + t.TotalVat, 2);
            }
        }

        await _context.SaveChangesAsync();
    }
}
