/*
 * Exposes authenticated REST endpoints for customer accounts: listing them with a foreign-currency
 * balance, creating and editing them, toggling suspension, and managing their emails and contacts.
 * The listing derives each foreign-currency customer's ForeignCurrentBalance from posted journal
 * lines on chart account 1230. Create and update can book opening balances as balanced, posted
 * journals between account 1230 and account 3999 ("Opening Balance Equity"), which is created on
 * first use. ResolveOpeningAmounts is the single place where a base amount, foreign amount and
 * exchange rate are reconciled before any journal line or CurrentBalance value is written. Every
 * action works through the one injected CompanyDbContext and commits with SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// The class-level Authorize attribute applies to every action, and the route resolves to
    /// api/CustomerAccounts.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Microsoft.AspNetCore.Authorization.Authorize]
    public class CustomerAccountsController : ControllerBase
    {
        /// <summary>
        /// Shared by all actions; every SaveChangesAsync call commits whatever is tracked on it at
        /// that moment, including changes made earlier in the same action.
        /// </summary>
        private readonly CompanyDbContext _context;

        /// <summary>
        /// Receives the context from dependency injection; the controller holds no other state.
        /// </summary>
        public CustomerAccountsController(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// GET api/CustomerAccounts: returns every account ordered by name, with
        /// ForeignCurrentBalance recomputed in memory for accounts whose default currency is not
        /// the home currency.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<CustomerAccount>>> GetCustomerAccounts()
        {
            // Despite its name, this list holds all accounts; only some of them receive a
            // recomputed foreign balance below.
            var foreignAccounts = await _context.CustomerAccounts
                .Include(a => a.CustomerGroup)
                .Include(a => a.DefaultCurrency)
                .Include(a => a.Emails)
                .Include(a => a.Contacts)
                .OrderBy(a => a.CustomerName)
                .ToListAsync();

            // Only accounts whose loaded currency exists and has IsHome false are included;
            // accounts with no default currency are treated as home-currency and skipped.
            var foreignCustIds = foreignAccounts
                .Where(a => a.DefaultCurrency != null && !a.DefaultCurrency!.IsHome)
                .Select(a => a.CustomerAccountId)
                .ToList();

            // With no foreign-currency customers, the journal query is skipped entirely.
            if (foreignCustIds.Any())
            {
                var debtorsControl = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
                // If account 1230 does not exist, no balances are recomputed and the accounts are
                // returned as loaded.
                if (debtorsControl != null)
                {
                    // Selects posted, non-FX-adjustment lines on account 1230 that belong to the
                    // foreign customers, projected to the five fields the sum needs; Contains on
                    // the id list is translated by EF Core into an SQL IN filter.
                    var fxLines = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.AccountId == debtorsControl.AccountId
                                 && l.CustomerAccountId != null
                                 && foreignCustIds.Contains(l.CustomerAccountId!.Value)
                                 && !l.IsFxAdjustment
                                 && l.Journal != null
                                 && l.Journal.IsPosted)
                        .Select(l => new { CustomerAccountId = l.CustomerAccountId!.Value, CurrencyId = l.CurrencyId, l.ForeignAmount, l.Debit, l.Credit })
                        .ToListAsync();

                    // Grouping and summing happen in memory after ToListAsync, one dictionary
                    // entry per customer with at least one matching line.
                    var foreignBalances = fxLines
                        .GroupBy(l => l.CustomerAccountId) // GroupBy at C# level
                        .ToDictionary(
                            g => g.Key,
                            g => Math.Round(g.Sum(l =>
                            {
                                // Uses the stored foreign amount when positive, otherwise falls
                                // back to the larger base side. Example: ForeignAmount 100 with
                                // Debit 1850 contributes +100; ForeignAmount 0 with Credit 50
                                // contributes -50; total 50.
                                var amount = l.ForeignAmount > 0 ? l.ForeignAmount : Math.Max(l.Debit, l.Credit);
                                return l.Debit > 0 ? amount : -amount;
                            }), 2)
                        );

                    foreach (var acc in foreignAccounts)
                    {
                        // Customers without matching lines keep the ForeignCurrentBalance value
                        // loaded from the database.
                        if (foreignBalances.TryGetValue(acc.CustomerAccountId, out var fb))
                            acc.ForeignCurrentBalance = fb;
                    }
                }
            }

            return foreignAccounts;
        }

        /// <summary>
        /// One opening-balance item. Amount is a signed base amount: positive debits account 1230
        /// for the customer, negative credits it. A FinancialPeriodId of Guid.Empty means no period
        /// was chosen. CurrencyId null falls back to the default currency, and ExchangeRate null or
        /// not above zero means a rate of 1.
        /// </summary>
        public class OpeningBalanceDto
        {
            public DateTime DocumentDate { get; set; }
            public string DocumentNumber { get; set; } = string.Empty;
            public Guid FinancialPeriodId { get; set; }
            public string? Description { get; set; }
            public decimal Amount { get; set; }
            public Guid? CurrencyId { get; set; }
            public decimal? ForeignAmount { get; set; }
            public decimal? ExchangeRate { get; set; }
        }

        /// <summary>
        /// Request body shared by create and update. The single-value fields OpeningBalance,
        /// ForeignOpeningBalance, OpeningExchangeRate and OpeningBalanceDate are read only by
        /// create, and only when OpeningBalances is null or empty; update reads only the list.
        /// </summary>
        public class CreateCustomerAccountDto
        {
            public Guid? CustomerGroupId { get; set; }
            public Guid? DefaultCurrencyId { get; set; }
            public string CustomerName { get; set; } = string.Empty;
            public string? AddressInformation { get; set; }
            public string? RegistrationNumber { get; set; }
            public string? VatNumber { get; set; }
            public int Terms { get; set; }
            public decimal CreditLimit { get; set; }
            public decimal OpeningBalance { get; set; }
            public decimal? ForeignOpeningBalance { get; set; }
            public decimal? OpeningExchangeRate { get; set; }
            public DateTime? OpeningBalanceDate { get; set; }
            public List<OpeningBalanceDto>? OpeningBalances { get; set; }

            public bool AllowDiesel { get; set; }
            public int FuelPriceTier { get; set; }
            public decimal FuelMarkupAmount { get; set; }
            public bool AllowMaintenance { get; set; }
            public int MaintenancePriceTier { get; set; }
        }

        /// <summary>
        /// Reconciles one opening amount. Returns a signed base amount rounded to 2 places, an
        /// unsigned foreign amount and the rate rounded to 6 places. Math.Round here uses .NET's
        /// default banker's rounding.
        /// </summary>
        private static (decimal baseAmount, decimal foreignAmount, decimal rate) ResolveOpeningAmounts(
            decimal rawBaseAmount, decimal? foreignAmount, decimal? exchangeRate)
        {
            // A missing, zero or negative rate becomes 1, so division below never hits zero.
            decimal rate = (exchangeRate.HasValue && exchangeRate.Value > 0) ? Math.Round(exchangeRate.Value, 6) : 1m;
            // When a non-zero foreign amount is given, it drives the base amount, and the base
            // amount takes its sign.
            if (foreignAmount.HasValue && foreignAmount.Value != 0)
            {
                decimal baseAmount = rate != 1m
                    ? Math.Round(foreignAmount.Value * rate, 2)
                    : Math.Round(foreignAmount.Value, 2);
                // A caller-supplied base within 0.05 of the computed one, with the same sign, is
                // kept. Example: raw 1850.03, foreign 100 and rate 18.5 compute 1850.00; the 0.03
                // difference is within tolerance, so 1850.03 is returned.
                if (rawBaseAmount != 0 && Math.Sign(rawBaseAmount) == Math.Sign(foreignAmount.Value) && Math.Abs(rawBaseAmount - baseAmount) <= 0.05m)
                {
                    baseAmount = Math.Round(rawBaseAmount, 2);
                }
                // The foreign amount is returned unsigned; only baseAmount carries the debit or
                // credit direction.
                return (baseAmount, Math.Abs(foreignAmount.Value), rate);
            }

            // Without a foreign amount, it is derived from the base. Example: raw -370 at rate
            // 18.5 gives base -370.00 and foreign 20.00; at rate 1, foreign is simply |raw|.
            decimal derivedForeign = (rate != 1m && rawBaseAmount != 0)
                ? Math.Round(Math.Abs(rawBaseAmount) / rate, 2)
                : Math.Abs(rawBaseAmount);
            return (Math.Round(rawBaseAmount, 2), derivedForeign, rate);
        }

        /// <summary>
        /// POST api/CustomerAccounts: creates the account and, when an opening balance is given,
        /// one posted journal per non-zero item.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<CustomerAccount>> CreateCustomerAccount([FromBody] CreateCustomerAccountDto dto)
        {
            // A group is optional, but a given one must exist and must not be suspended.
            if (dto.CustomerGroupId.HasValue)
            {
                var group = await _context.CustomerGroups.FindAsync(dto.CustomerGroupId.Value);
                if (group == null) return NotFound("Customer Group not found.");
                if (group.IsSuspended) return BadRequest("Cannot assign account to a suspended customer group.");
            }

            var homeCurrency = await _context.Currencies.FirstOrDefaultAsync(c => c.IsHome);
            // Uses the requested currency, otherwise the home currency; it stays null when neither
            // exists.
            var defaultCurId = dto.DefaultCurrencyId ?? homeCurrency?.CurrencyId;

            // The sum of resolved base amounts becomes the starting CurrentBalance. It uses the
            // same resolution as the journal lines, so the balance matches what is posted to
            // account 1230 when that account exists.
            decimal rawTotal = 0;
            if (dto.OpeningBalances != null && dto.OpeningBalances.Any())
            {
                // Zero items add nothing here and are skipped later when journals are built.
                rawTotal = dto.OpeningBalances.Sum(ob => ResolveOpeningAmounts(ob.Amount, ob.ForeignAmount, ob.ExchangeRate).baseAmount);
            }
            else
            {
                rawTotal = ResolveOpeningAmounts(dto.OpeningBalance, dto.ForeignOpeningBalance, dto.OpeningExchangeRate).baseAmount;
            }

            // New accounts always start unsuspended, with CurrentBalance set from the opening
            // total whether or not journals end up being written.
            var account = new CustomerAccount
            {
                CustomerGroupId = dto.CustomerGroupId,
                DefaultCurrencyId = defaultCurId,
                CustomerName = dto.CustomerName,
                AddressInformation = dto.AddressInformation,
                RegistrationNumber = dto.RegistrationNumber,
                VatNumber = dto.VatNumber,
                Terms = dto.Terms,
                CreditLimit = dto.CreditLimit,
                IsSuspended = false,
                CurrentBalance = rawTotal,
                AllowDiesel = dto.AllowDiesel,
                FuelPriceTier = dto.FuelPriceTier,
                FuelMarkupAmount = dto.FuelMarkupAmount,
                AllowMaintenance = dto.AllowMaintenance,
                MaintenancePriceTier = dto.MaintenancePriceTier
            };

            // Adding before any intermediate save means the equity-account save below also inserts
            // this customer.
            _context.CustomerAccounts.Add(account);

            if (dto.OpeningBalances != null && dto.OpeningBalances.Any())
            {
                // Account 1230 is never created here; without it, the list items produce no
                // journals.
                var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
                var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");
                if (equityAccount == null)
                {
                    equityAccount = new ChartOfAccount { AccountNumber = "3999", AccountName = "Opening Balance Equity", CategoryId = AccountCategory.Equity, IsGroup = false };
                    _context.ChartOfAccounts.Add(equityAccount);
                    // This save also commits the customer account added above, so it is persisted
                    // even if a later step fails.
                    await _context.SaveChangesAsync();
                }

                if (debtorsAccount != null)
                {
                    foreach (var ob in dto.OpeningBalances)
                    {
                        var resolved = ResolveOpeningAmounts(ob.Amount, ob.ForeignAmount, ob.ExchangeRate);
                        decimal baseAmt = resolved.baseAmount;
                        decimal foreignAbs = resolved.foreignAmount;
                        decimal rate = resolved.rate;
                        // Zero items produce no journal, since a zero-value entry would be
                        // meaningless.
                        if (baseAmt == 0) continue;

                        // Falls back to the account's default currency when the item names none.
                        var lineCurId = ob.CurrencyId ?? defaultCurId;

                        // Period resolution order: the explicit period id, then a period whose
                        // dates contain DocumentDate, then the first open period, then any period.
                        // FinancialPeriodId stays null only when no periods exist.
                        var selectedPeriod = ob.FinancialPeriodId != Guid.Empty
                            ? await _context.FinancialPeriods.FindAsync(ob.FinancialPeriodId)
                            : null;

                        if (selectedPeriod == null)
                        {
                            selectedPeriod = await _context.FinancialPeriods.FirstOrDefaultAsync(p => ob.DocumentDate >= p.StartDate && ob.DocumentDate <= p.EndDate);
                        }
                        if (selectedPeriod == null)
                        {
                            selectedPeriod = await _context.FinancialPeriods.FirstOrDefaultAsync(p => !p.IsClosed)
                                          ?? await _context.FinancialPeriods.FirstOrDefaultAsync();
                        }

                        // Created already posted, so its lines count immediately in
                        // GetCustomerAccounts. Blank DocumentNumber and Description fall back to
                        // fixed texts.
                        var newJournal = new JournalEntry
                        {
                            JournalDate = ob.DocumentDate,
                            Reference = string.IsNullOrWhiteSpace(ob.DocumentNumber) ? "OPENING" : ob.DocumentNumber,
                            Description = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance - " + dto.CustomerName : ob.Description,
                            FinancialPeriodId = selectedPeriod?.FinancialPeriodId,
                            IsPosted = true
                        };

                        // Each journal balances: the account 1230 line, which alone carries
                        // customer, currency, foreign amount and rate, is matched by an equal
                        // equity line on the opposite side.
                        if (baseAmt > 0)
                        {
                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = debtorsAccount.AccountId,
                                Debit = baseAmt,
                                CustomerAccountId = account.CustomerAccountId,
                                CurrencyId = lineCurId,
                                ForeignAmount = foreignAbs,
                                ExchangeRate = rate,
                                Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Invoice" : ob.Description
                            });

                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = equityAccount.AccountId,
                                Credit = baseAmt,
                                Narration = "Offsetting Equity"
                            });
                        }
                        else
                        {
                            // Negative amounts reverse the sides, with Math.Abs giving positive
                            // Debit and Credit values. Example: -250 debits equity 250 and credits
                            // account 1230 for the customer 250.
                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = equityAccount.AccountId,
                                Debit = Math.Abs(baseAmt),
                                Narration = "Offsetting Equity"
                            });

                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = debtorsAccount.AccountId,
                                Credit = Math.Abs(baseAmt),
                                CustomerAccountId = account.CustomerAccountId,
                                CurrencyId = lineCurId,
                                ForeignAmount = foreignAbs,
                                ExchangeRate = rate,
                                Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Credit Note/Payment" : ob.Description
                            });
                        }

                        // Each journal is tracked together with its lines and is saved by the
                        // final SaveChangesAsync.
                        _context.JournalEntries.Add(newJournal);
                    }
                }
            }
            else if (rawTotal != 0)
            {
                // Repeats the resolution done for rawTotal, so baseAmt equals the balance already
                // set on the account.
                var resolved = ResolveOpeningAmounts(dto.OpeningBalance, dto.ForeignOpeningBalance, dto.OpeningExchangeRate);
                decimal rate = resolved.rate;
                decimal foreignAbs = resolved.foreignAmount;
                decimal baseAmt = resolved.baseAmount;

                var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
                var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");
                if (equityAccount == null)
                {
                    equityAccount = new ChartOfAccount { AccountNumber = "3999", AccountName = "Opening Balance Equity", CategoryId = AccountCategory.Equity, IsGroup = false };
                    _context.ChartOfAccounts.Add(equityAccount);
                    await _context.SaveChangesAsync();
                }

                if (debtorsAccount != null)
                {
                    // Without a date, the server's local current time is used.
                    var obDate = dto.OpeningBalanceDate ?? DateTime.Now;
                    // The start bound compares the full timestamp and the end bound compares only
                    // the date, so a time later on a period's last day still matches. Unlike the
                    // list path, there is no any-period fallback, so the period id can be null.
                    var selectedPeriod = await _context.FinancialPeriods.FirstOrDefaultAsync(p => obDate >= p.StartDate && obDate.Date <= p.EndDate);
                    if (selectedPeriod == null)
                    {
                        selectedPeriod = await _context.FinancialPeriods.FirstOrDefaultAsync(p => !p.IsClosed);
                    }

                    var newJournal = new JournalEntry
                    {
                        JournalDate = obDate,
                        FinancialPeriodId = selectedPeriod?.FinancialPeriodId,
                        Reference = "OPENING",
                        Description = "Opening Balance - " + dto.CustomerName,
                        IsPosted = true
                    };

                    // Same balanced two-line pattern as the list path, using the account's default
                    // currency and the fixed narration "Initial Migration".
                    if (baseAmt > 0)
                    {
                        newJournal.Lines.Add(new JournalLine
                        {
                            AccountId = debtorsAccount.AccountId,
                            Debit = baseAmt,
                            CustomerAccountId = account.CustomerAccountId,
                            CurrencyId = defaultCurId,
                            ForeignAmount = foreignAbs,
                            ExchangeRate = rate,
                            Narration = "Initial Migration"
                        });

                        newJournal.Lines.Add(new JournalLine
                        {
                            AccountId = equityAccount.AccountId,
                            Credit = baseAmt,
                            Narration = "Offsetting Equity"
                        });
                    }
                    else
                    {
                        newJournal.Lines.Add(new JournalLine
                        {
                            AccountId = equityAccount.AccountId,
                            Debit = Math.Abs(baseAmt),
                            Narration = "Offsetting Equity"
                        });

                        newJournal.Lines.Add(new JournalLine
                        {
                            AccountId = debtorsAccount.AccountId,
                            Credit = Math.Abs(baseAmt),
                            CustomerAccountId = account.CustomerAccountId,
                            CurrencyId = defaultCurId,
                            ForeignAmount = foreignAbs,
                            ExchangeRate = rate,
                            Narration = "Initial Migration"
                        });
                    }

                    _context.JournalEntries.Add(newJournal);
                }
            }

            // Commits the account, if not already saved, and all opening journals in one call.
            await _context.SaveChangesAsync();

            // Returns 200 with the saved entity, whose key is populated after saving.
            return Ok(account);
        }

        /// <summary>
        /// PUT api/CustomerAccounts/{id}: overwrites the editable fields and, when a list is
        /// supplied, replaces the opening-balance journals and adjusts CurrentBalance by the
        /// difference.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateCustomerAccount(Guid id, [FromBody] CreateCustomerAccountDto dto)
        {
            var account = await _context.CustomerAccounts.FindAsync(id);
            if (account == null)
                return NotFound("Customer Account not found.");

            // The group is validated only when it changes. A null CustomerGroupId skips validation
            // and clears the group below.
            if (dto.CustomerGroupId.HasValue && account.CustomerGroupId != dto.CustomerGroupId)
            {
                var group = await _context.CustomerGroups.FindAsync(dto.CustomerGroupId.Value);
                if (group == null) return NotFound("Target Customer Group not found.");
                if (group.IsSuspended) return BadRequest("Cannot assign account to a suspended customer group.");
            }

            account.CustomerGroupId = dto.CustomerGroupId;
            // The currency changes only when one is supplied; null keeps the current currency.
            if (dto.DefaultCurrencyId.HasValue)
                account.DefaultCurrencyId = dto.DefaultCurrencyId;
            account.CustomerName = dto.CustomerName;
            account.AddressInformation = dto.AddressInformation;
            account.RegistrationNumber = dto.RegistrationNumber;
            account.VatNumber = dto.VatNumber;
            account.Terms = dto.Terms;
            account.CreditLimit = dto.CreditLimit;
            account.AllowDiesel = dto.AllowDiesel;
            account.FuelPriceTier = dto.FuelPriceTier;
            account.FuelMarkupAmount = dto.FuelMarkupAmount;
            account.AllowMaintenance = dto.AllowMaintenance;
            account.MaintenancePriceTier = dto.MaintenancePriceTier;

            // If opening balances are passed, update them
            if (dto.OpeningBalances != null && dto.OpeningBalances.Any())
            {
                var debtorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
                var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");
                // The equity account is created on first use. Saving here also commits the field
                // changes made above.
                if (equityAccount == null)
                {
                    equityAccount = new ChartOfAccount { AccountNumber = "3999", AccountName = "Opening Balance Equity", CategoryId = AccountCategory.Equity, IsGroup = false };
                    _context.ChartOfAccounts.Add(equityAccount);
                    await _context.SaveChangesAsync();
                }

                // Without account 1230, old opening journals are neither removed nor replaced, and
                // CurrentBalance is left unchanged.
                if (debtorsAccount != null)
                {
                    // Find existing opening balance journals linked to this customer
                    var existingJournals = await _context.JournalEntries
                        .Include(j => j.Lines)
                        .Where(j => j.Lines.Any(l => l.CustomerAccountId == id) && j.Lines.Any(l => l.AccountId == equityAccount.AccountId))
                        .ToListAsync();

                    foreach (var j in existingJournals)
                    {
                        // Only the first 1230 line for this customer in each journal is taken as
                        // that journal's balance effect.
                        var arLine = j.Lines.FirstOrDefault(l => l.CustomerAccountId == id && l.AccountId == debtorsAccount.AccountId);
                        if (arLine != null)
                        {
                            // Backing out the old effect, then adding each new base amount at the
                            // end of the loop below, leaves CurrentBalance shifted by new minus
                            // old. Example: 800 with an old 500 debit becomes 300, and a new 650
                            // item brings it to 950.
                            account.CurrentBalance -= (arLine.Debit - arLine.Credit); // Remove its base hit from balance
                        }
                        // Lines are removed explicitly along with their journal rather than
                        // relying on a cascade.
                        _context.JournalLines.RemoveRange(j.Lines);
                        _context.JournalEntries.Remove(j);
                    }
                    // Commits the removals and field changes before the replacement journals are
                    // built.
                    await _context.SaveChangesAsync();

                    // Apply newly provided ones
                    foreach (var ob in dto.OpeningBalances!)
                    {
                        var resolved2 = ResolveOpeningAmounts(ob.Amount, ob.ForeignAmount, ob.ExchangeRate);
                        decimal baseAmt = resolved2.baseAmount;
                        decimal foreignAbs = resolved2.foreignAmount;
                        decimal rate = resolved2.rate;
                        if (baseAmt == 0) continue;

                        // Uses the account's currency as it stands after the optional update
                        // above, possibly null.
                        var lineCurId = ob.CurrencyId ?? account.DefaultCurrencyId;

                        // Same four-step period resolution as in create.
                        var selectedPeriod = ob.FinancialPeriodId != Guid.Empty
                            ? await _context.FinancialPeriods.FindAsync(ob.FinancialPeriodId)
                            : null;

                        if (selectedPeriod == null)
                        {
                            selectedPeriod = await _context.FinancialPeriods.FirstOrDefaultAsync(p => ob.DocumentDate >= p.StartDate && ob.DocumentDate <= p.EndDate);
                        }
                        if (selectedPeriod == null)
                        {
                            selectedPeriod = await _context.FinancialPeriods.FirstOrDefaultAsync(p => !p.IsClosed)
                                          ?? await _context.FinancialPeriods.FirstOrDefaultAsync();
                        }

                        // Replacement journals follow the same posted, balanced layout as create,
                        // so the next update can find and remove them again.
                        var newJournal = new JournalEntry
                        {
                            JournalDate = ob.DocumentDate,
                            Reference = string.IsNullOrWhiteSpace(ob.DocumentNumber) ? "OPENING" : ob.DocumentNumber,
                            Description = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance - " + dto.CustomerName : ob.Description,
                            FinancialPeriodId = selectedPeriod?.FinancialPeriodId,
                            IsPosted = true
                        };

                        if (baseAmt > 0)
                        {
                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = debtorsAccount.AccountId,
                                Debit = baseAmt,
                                CustomerAccountId = account.CustomerAccountId,
                                CurrencyId = lineCurId,
                                ForeignAmount = foreignAbs,
                                ExchangeRate = rate,
                                Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Invoice" : ob.Description
                            });

                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = equityAccount.AccountId,
                                Credit = baseAmt,
                                Narration = "Offsetting Equity"
                            });
                        }
                        else
                        {
                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = equityAccount.AccountId,
                                Debit = Math.Abs(baseAmt),
                                Narration = "Offsetting Equity"
                            });

                            newJournal.Lines.Add(new JournalLine
                            {
                                AccountId = debtorsAccount.AccountId,
                                Credit = Math.Abs(baseAmt),
                                CustomerAccountId = account.CustomerAccountId,
                                CurrencyId = lineCurId,
                                ForeignAmount = foreignAbs,
                                ExchangeRate = rate,
                                Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Credit Note/Payment" : ob.Description
                            });
                        }

                        _context.JournalEntries.Add(newJournal);
                        // Zero items were skipped above, so only journalled amounts reach the
                        // balance.
                        account.CurrentBalance += baseAmt;
                    }
                }
            }

            // Saves the replacement journals and the adjusted balance, or just the field edits
            // when no list was supplied.
            await _context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// PUT api/CustomerAccounts/{id}/suspend: each call flips the flag, so repeating a call
        /// undoes it. The response reports the resulting state.
        /// </summary>
        [HttpPut("{id}/suspend")]
        public async Task<IActionResult> ToggleSuspendCustomerAccount(Guid id)
        {
            var account = await _context.CustomerAccounts.FindAsync(id);
            if (account == null)
                return NotFound("Customer Account not found.");

            account.IsSuspended = !account.IsSuspended;
            await _context.SaveChangesAsync();

            string status = account.IsSuspended ? "suspended" : "unsuspended";
            return Ok(new { Message = $"Account {account.CustomerName} {status}.", IsSuspended = account.IsSuspended });
        }

        /// <summary>
        /// Body for AddEmail; only a non-blank address is required.
        /// </summary>
        public class CreateEmailDto
        {
            public string EmailAddress { get; set; } = string.Empty;
        }

        /// <summary>
        /// Body for AddContact; both fields must be non-blank.
        /// </summary>
        public class CreateContactDto
        {
            public string ContactName { get; set; } = string.Empty;
            public string ContactNumber { get; set; } = string.Empty;
        }

        /// <summary>
        /// POST api/CustomerAccounts/{id}/emails: the account must exist; the address is stored as
        /// sent, with no format check beyond rejecting blanks.
        /// </summary>
        [HttpPost("{id}/emails")]
        public async Task<ActionResult<CustomerEmail>> AddEmail(Guid id, [FromBody] CreateEmailDto dto)
        {
            var account = await _context.CustomerAccounts.FindAsync(id);
            if (account == null) return NotFound("Customer Account not found.");

            if (string.IsNullOrWhiteSpace(dto.EmailAddress))
                return BadRequest("Email address is required.");

            var email = new CustomerEmail
            {
                CustomerAccountId = id,
                EmailAddress = dto.EmailAddress
            };

            _context.CustomerEmails.Add(email);
            await _context.SaveChangesAsync();

            return Ok(email);
        }

        /// <summary>
        /// DELETE api/CustomerAccounts/{id}/emails/{emailId}: filtering on both ids means an email
        /// belonging to another account returns 404 instead of being deleted.
        /// </summary>
        [HttpDelete("{id}/emails/{emailId}")]
        public async Task<IActionResult> DeleteEmail(Guid id, Guid emailId)
        {
            var email = await _context.CustomerEmails.FirstOrDefaultAsync(e => e.EmailId == emailId && e.CustomerAccountId == id);
            if (email == null) return NotFound("Email not found on this account.");

            _context.CustomerEmails.Remove(email);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// GET api/CustomerAccounts/{id}/contacts: an unknown account returns 404, while a known
        /// account with no contacts returns an empty list.
        /// </summary>
        [HttpGet("{id}/contacts")]
        public async Task<ActionResult<IEnumerable<CustomerContact>>> GetContacts(Guid id)
        {
            var account = await _context.CustomerAccounts.FindAsync(id);
            if (account == null) return NotFound("Customer Account not found.");

            var contacts = await _context.CustomerContacts
                .Where(c => c.CustomerAccountId == id)
                .ToListAsync();

            return contacts;
        }

        /// <summary>
        /// POST api/CustomerAccounts/{id}/contacts: the account must exist and both name and number
        /// must be non-blank before the contact is stored.
        /// </summary>
        [HttpPost("{id}/contacts")]
        public async Task<ActionResult<CustomerContact>> AddContact(Guid id, [FromBody] CreateContactDto dto)
        {
            var account = await _context.CustomerAccounts.FindAsync(id);
            if (account == null) return NotFound("Customer Account not found.");

            if (string.IsNullOrWhiteSpace(dto.ContactName) || string.IsNullOrWhiteSpace(dto.ContactNumber))
                return BadRequest("Contact name and contact number are required.");

            var contact = new CustomerContact
            {
                CustomerAccountId = id,
                ContactName = dto.ContactName,
                ContactNumber = dto.ContactNumber
            };

            _context.CustomerContacts.Add(contact);
            await _context.SaveChangesAsync();

            return Ok(contact);
        }

        /// <summary>
        /// DELETE api/CustomerAccounts/{id}/contacts/{contactId}: like DeleteEmail, both ids must
        /// match, so contacts on other accounts cannot be removed through this route.
        /// </summary>
        [HttpDelete("{id}/contacts/{contactId}")]
        public async Task<IActionResult> DeleteContact(Guid id, Guid contactId)
        {
            var contact = await _context.CustomerContacts.FirstOrDefaultAsync(c => c.ContactId == contactId && c.CustomerAccountId == id);
            if (contact == null) return NotFound("Contact not found on this account.");

            _context.CustomerContacts.Remove(contact);
            await _context.SaveChangesAsync();

            return NoContent();
        }
    }
}
