/*
 * Exposes authenticated HTTP endpoints for supplier accounts. They list suppliers with related
 * data and a computed foreign-currency balance, create and update accounts, toggle suspension, and
 * manage each account's emails and contacts. Opening balances pass from the request DTOs through
 * ResolveOpeningAmounts, which fixes the base amount, the absolute foreign amount and the rate.
 * Create and update then post one balanced two-line journal per non-zero balance, between the
 * account numbered 2100 and an equity account numbered 3999 that is created when missing. The
 * stored CurrentBalance is kept equal to the sum of those base amounts, and the listing reads the
 * same posted lines back to total foreign balances.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller, and routes sit under api/SupplierAccounts.
    /// ApiController infers body binding and returns 400 automatically when model binding fails.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class SupplierAccountsController : ControllerBase
    {
        /// <summary>
        /// Every action reads and writes through this context. Staged additions and edits reach the
        /// database only when SaveChangesAsync is called, so an earlier save inside an action also
        /// commits whatever was staged before it.
        /// </summary>
        private readonly CompanyDbContext _context;

        public SupplierAccountsController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<SupplierAccount>>> GetSupplierAccounts()
        {
            // Loads every supplier in one query with its group, currency, emails, contacts and
            // expense account, sorted by name. ForeignCurrentBalance is filled in afterwards in
            // memory.
            var accounts = await _context.SupplierAccounts
                .Include(s => s.SupplierGroup)
                .Include(s => s.DefaultCurrency)
                .Include(s => s.Emails)
                .Include(s => s.Contacts)
                .Include(s => s.DefaultExpenseAccount)
                .OrderBy(s => s.SupplierName)
                .ToListAsync();

            // Populate ForeignCurrentBalance for foreign-currency accounts
            var foreignSuppIds = accounts
                .Where(a => a.DefaultCurrency != null && !a.DefaultCurrency.IsHome)
                .Select(a => a.SupplierAccountId)
                .ToList();

            // Only suppliers whose default currency is loaded and is not the home currency get a
            // foreign balance. Suppliers with no default currency are left out, and when no
            // supplier qualifies the extra queries are skipped.
            if (foreignSuppIds.Any())
            {
                // The balance is read from lines on the account numbered 2100. If no such account
                // exists, no foreign balances are set and the list is returned as loaded.
                var creditorsControl = await _context.ChartOfAccounts
                    .FirstOrDefaultAsync(a => a.AccountNumber == "2100");

                if (creditorsControl != null)
                {
                    // Pulls only posted lines on that account that are tagged to one of the
                    // foreign suppliers, excluding FX adjustment lines. It projects just the
                    // supplier id and amounts, so the summing below runs in memory.
                    var foreignLines = await _context.JournalLines
                        .Include(l => l.Journal)
                        .Where(l => l.AccountId == creditorsControl.AccountId
                                 && l.SupplierAccountId != null
                                 && foreignSuppIds.Contains(l.SupplierAccountId.Value)
                                 && !l.IsFxAdjustment
                                 && l.Journal != null && l.Journal.IsPosted)
                        .Select(l => new
                        {
                            SupplierAccountId = l.SupplierAccountId!.Value,
                            l.ForeignAmount,
                            l.Debit,
                            l.Credit
                        })
                        .ToListAsync();

                    // Sums per supplier, with credits increasing and debits decreasing what is
                    // owed, then rounds to 2dp. Example: a credit of 1850 with foreign 100 and a
                    // debit of 370 with foreign 20 give 100 − 20 = 80.00.
                    var balanceBySupp = foreignLines
                        .GroupBy(l => l.SupplierAccountId)
                        .ToDictionary(
                            g => g.Key,
                            g => Math.Round(g.Sum(l =>
                            {
                                // A line with no positive foreign amount falls back to the larger
                                // of its debit and credit, so that home-valued amount is summed as
                                // if it were foreign.
                                var fAmt = l.ForeignAmount > 0 ? l.ForeignAmount : Math.Max(l.Debit, l.Credit);
                                // Direction comes from the Credit column because the foreign
                                // amount is stored unsigned on journal lines.
                                return l.Credit > 0 ? fAmt : -fAmt;
                            }), 2));

                    foreach (var acc in accounts)
                    {
                        // Suppliers with no matching lines keep whatever ForeignCurrentBalance
                        // they were loaded with.
                        if (balanceBySupp.TryGetValue(acc.SupplierAccountId, out var fBal))
                            acc.ForeignCurrentBalance = fBal;
                    }
                }
            }

            return accounts;
        }

        /// <summary>
        /// Holds one opening-balance document in a create or update request. Amount is the signed
        /// base amount: positive credits the supplier and negative debits it. ForeignAmount and
        /// ExchangeRate are optional and are resolved by ResolveOpeningAmounts.
        /// </summary>
        public class OpeningBalanceDto
        {
            public string DocumentNumber { get; set; } = string.Empty;
            public DateTime DocumentDate { get; set; }
            /// <summary>
            /// Guid.Empty means no period was chosen. The period is then looked up by DocumentDate,
            /// then by the first open period, then by any period.
            /// </summary>
            public Guid FinancialPeriodId { get; set; }
            public string? Description { get; set; }
            public decimal Amount { get; set; }
            /// <summary>
            /// When this is null, the journal line takes the supplier's default currency instead.
            /// </summary>
            public Guid? CurrencyId { get; set; }
            public decimal? ForeignAmount { get; set; }
            public decimal? ExchangeRate { get; set; }
        }

        /// <summary>
        /// Request body shared by create and update. The flat OpeningBalance,
        /// ForeignOpeningBalance, OpeningExchangeRate and OpeningBalanceDate fields are read only
        /// by create, and only when OpeningBalances is null or empty.
        /// </summary>
        public class CreateSupplierAccountDto
        {
            /// <summary>
            /// Update always copies this value, so sending null detaches the account from its
            /// group.
            /// </summary>
            public Guid? SupplierGroupId { get; set; }
            /// <summary>
            /// On create, null falls back to the home currency. On update, null leaves the stored
            /// currency unchanged.
            /// </summary>
            public Guid? DefaultCurrencyId { get; set; }
            public string SupplierName { get; set; } = string.Empty;
            public string? AddressInformation { get; set; }
            public string? RegistrationNumber { get; set; }
            public string? VatNumber { get; set; }
            public int Terms { get; set; }
            public decimal CreditLimit { get; set; }
            public string? TelephoneNumber { get; set; }
            public Guid? DefaultExpenseAccountId { get; set; }
            public bool SubjectToWithholdingTax { get; set; }
            public decimal WithholdingTaxRate { get; set; }
            // Payment details
            public string? BankName { get; set; }
            public string? BranchName { get; set; }
            public string? BranchCode { get; set; }
            public string? AccountNumber { get; set; }
            public string? AccountType { get; set; }
            public string? AccountHolderName { get; set; }
            public decimal OpeningBalance { get; set; }
            public decimal? ForeignOpeningBalance { get; set; }
            public decimal? OpeningExchangeRate { get; set; }
            public DateTime? OpeningBalanceDate { get; set; }
            /// <summary>
            /// When this list has entries, create ignores the flat opening fields entirely, and
            /// update uses the list to rebuild the opening journals.
            /// </summary>
            public List<OpeningBalanceDto>? OpeningBalances { get; set; }
        }

        /// <summary>
        /// Resolves the authoritative amounts from a set of user-supplied
        /// opening-balance parameters. Three cases:
        ///   1. Foreign amount supplied → base = foreign × rate, rounded to 2dp.
        ///      A supplied base amount of the same sign within 0.05 of that value
        ///      is used instead (rounded to 2dp).
        ///   2. Base amount only + non-home rate supplied → derive foreign ≈ base / rate
        ///      for display. Not authoritative on its own.
        ///   3. Base amount only, no rate → home currency; foreign = base.
        /// </summary>
        private static (decimal AuthoritativeBase, decimal AbsForeignForJournal, decimal EffectiveRate)
            ResolveOpeningAmounts(decimal rawBaseAmount, decimal? foreignAmount, decimal? exchangeRate)
        {
            // Rates are rounded to 6dp, and a missing, zero or negative rate becomes 1. The rest
            // of the method treats a rate of 1 as home currency, so a supplied rate of exactly 1
            // behaves like no rate at all.
            var effectiveRate = (exchangeRate.HasValue && exchangeRate.Value > 0)
                ? Math.Round(exchangeRate.Value, 6)
                : 1m;

            decimal authoritativeBase;
            decimal absForeign;

            // Case 1, where a non-zero foreign amount drives the base. Example: foreign 100 at
            // rate 18.5 gives 1850.00; with rate 1 the base is simply the foreign amount rounded
            // to 2dp.
            if (foreignAmount.HasValue && foreignAmount.Value != 0)
            {
                var reDerived = effectiveRate != 1m
                    ? Math.Round(foreignAmount.Value * effectiveRate, 2)
                    : Math.Round(foreignAmount.Value, 2);

                // If caller supplied a base amount that's within the drift tolerance (0.05),
                // keep the caller's base amount. This avoids a cross-currency mismatch
                // caused by a 0.01 div/mul rounding difference.
                if (rawBaseAmount != 0 &&
                    Math.Sign(rawBaseAmount) == Math.Sign(foreignAmount.Value) &&
                    Math.Abs(rawBaseAmount - reDerived) <= 0.05m)
                {
                    // Example: with 1850.00 re-derived, a supplied 1850.03 is kept. A supplied
                    // 1850.10, which is off by 0.10, or −1850.03, which has the opposite sign,
                    // falls back to 1850.00.
                    reDerived = Math.Round(rawBaseAmount, 2);
                }

                authoritativeBase = reDerived;
                // The journal stores the foreign amount unsigned, and the debit or credit side
                // carries the direction.
                absForeign = Math.Abs(foreignAmount.Value);
            }
            else
            {
                // Cases 2 and 3, where the base amount stands as given. Example: base 1850 at rate
                // 18.5 gives foreign 100.00, and base −500 with no rate gives foreign 500.
                authoritativeBase = Math.Round(rawBaseAmount, 2);
                absForeign = effectiveRate != 1m && rawBaseAmount != 0
                    ? Math.Round(Math.Abs(rawBaseAmount) / effectiveRate, 2)
                    : Math.Abs(rawBaseAmount);
            }

            // The method is pure, so resolving one line twice gives identical amounts. Create
            // relies on this when it resolves each line once to total the balance and again to
            // post the journal.
            return (authoritativeBase, absForeign, effectiveRate);
        }

        [HttpPost]
        public async Task<ActionResult<SupplierAccount>> CreateSupplierAccount([FromBody] CreateSupplierAccountDto dto)
        {
            // A supplied group must exist and must not be suspended. Omitting the group creates an
            // ungrouped supplier.
            if (dto.SupplierGroupId != null)
            {
                var group = await _context.SupplierGroups.FindAsync(dto.SupplierGroupId.Value);
                if (group == null) return NotFound("Supplier Group not found.");
                if (group.IsSuspended) return BadRequest("Cannot assign account to a suspended supplier group.");
            }

            // If no currency is flagged as home and none is supplied, the account gets a null
            // default currency.
            var homeCurrency = await _context.Currencies.FirstOrDefaultAsync(c => c.IsHome);
            
            var defaultCurId = dto.DefaultCurrencyId ?? homeCurrency?.CurrencyId;

            decimal calculatedTotal = 0;
            // calculatedTotal becomes the initial CurrentBalance. Example: lines of 1000, −200 and
            // 0 give 800; the zero line adds nothing and is also skipped when journals are posted.
            if (dto.OpeningBalances != null && dto.OpeningBalances.Any())
            {
                // Each line is resolved via ResolveOpeningAmounts so the stored
                // SupplierAccount.CurrentBalance matches the amounts posted to the journals.
                calculatedTotal = dto.OpeningBalances.Sum(ob =>
                    ResolveOpeningAmounts(ob.Amount, ob.ForeignAmount, ob.ExchangeRate).AuthoritativeBase);
            }
            else
            {
                // Without a list, the flat fields are resolved the same way. When they are all
                // zero or absent the total is 0, and no journal is posted below.
                calculatedTotal = ResolveOpeningAmounts(dto.OpeningBalance, dto.ForeignOpeningBalance, dto.OpeningExchangeRate).AuthoritativeBase;
            }

            // Bank detail strings are trimmed, and blank ones are stored as null. A new account
            // always starts unsuspended.
            var account = new SupplierAccount
            {
                SupplierGroupId = dto.SupplierGroupId,
                DefaultCurrencyId = defaultCurId,
                SupplierName = dto.SupplierName,
                AddressInformation = dto.AddressInformation,
                RegistrationNumber = dto.RegistrationNumber,
                VatNumber = dto.VatNumber,
                Terms = dto.Terms,
                CreditLimit = dto.CreditLimit,
                TelephoneNumber = dto.TelephoneNumber,
                DefaultExpenseAccountId = dto.DefaultExpenseAccountId,
                SubjectToWithholdingTax = dto.SubjectToWithholdingTax,
                WithholdingTaxRate = dto.WithholdingTaxRate,
                // Payment details
                BankName          = string.IsNullOrWhiteSpace(dto.BankName)          ? null : dto.BankName.Trim(),
                BranchName        = string.IsNullOrWhiteSpace(dto.BranchName)        ? null : dto.BranchName.Trim(),
                BranchCode        = string.IsNullOrWhiteSpace(dto.BranchCode)        ? null : dto.BranchCode.Trim(),
                AccountNumber     = string.IsNullOrWhiteSpace(dto.AccountNumber)     ? null : dto.AccountNumber.Trim(),
                AccountType       = string.IsNullOrWhiteSpace(dto.AccountType)       ? null : dto.AccountType.Trim(),
                AccountHolderName = string.IsNullOrWhiteSpace(dto.AccountHolderName) ? null : dto.AccountHolderName.Trim(),
                IsSuspended = false,
                CurrentBalance = calculatedTotal
            };

            // The account is only staged here. It is written either by the equity-account save
            // below or by the final save.
            _context.SupplierAccounts.Add(account);

            if (dto.OpeningBalances != null && dto.OpeningBalances.Any())
            {
                // Journals post between the account numbered 2100 and the equity account numbered
                // 3999. If 2100 is missing, no journals are written, but CurrentBalance still
                // holds calculatedTotal.
                var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
                var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");

                // When the equity account is absent it is created and saved at once. That save
                // also writes the supplier account staged above.
                if (equityAccount == null)
                {
                    equityAccount = new ChartOfAccount { AccountNumber = "3999", AccountName = "Opening Balance Equity", CategoryId = AccountCategory.Equity, IsGroup = false };
                    _context.ChartOfAccounts.Add(equityAccount);
                    await _context.SaveChangesAsync();
                }

                if (creditorsAccount != null)
                {
                    foreach (var ob in dto.OpeningBalances)
                    {
                        var resolved = ResolveOpeningAmounts(ob.Amount, ob.ForeignAmount, ob.ExchangeRate);
                        var baseAmt = resolved.AuthoritativeBase;
                        var foreignAbs = resolved.AbsForeignForJournal;
                        var rate = resolved.EffectiveRate;
                        // A zero line produces no journal, which matches its zero share of
                        // calculatedTotal.
                        if (baseAmt == 0) continue;

                        // A line's own currency takes priority over the account default.
                        var lineCurId = ob.CurrencyId ?? defaultCurId;

                        FinancialPeriod? period = null;
                        // The period lookup falls back in order: the chosen period, the first
                        // period containing DocumentDate, the first open period, then any period.
                        // If no periods exist at all, FinancialPeriodId is left null.
                        if (ob.FinancialPeriodId != Guid.Empty)
                        {
                            period = await _context.FinancialPeriods.FindAsync(ob.FinancialPeriodId);
                        }
                        if (period == null)
                        {
                            period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => ob.DocumentDate >= p.StartDate && ob.DocumentDate <= p.EndDate);
                        }
                        if (period == null)
                        {
                            period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => !p.IsClosed) ?? await _context.FinancialPeriods.FirstOrDefaultAsync();
                        }

                        // Each opening balance gets its own posted journal. A blank document
                        // number becomes OPENING, and a blank description is replaced by one
                        // naming the supplier.
                        var journal = new JournalEntry
                        {
                            JournalDate = ob.DocumentDate,
                            Reference = string.IsNullOrWhiteSpace(ob.DocumentNumber) ? "OPENING" : ob.DocumentNumber,
                            Description = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance - " + dto.SupplierName : ob.Description,
                            FinancialPeriodId = period?.FinancialPeriodId,
                            IsPosted = true
                        };
                        
                        // A positive base debits equity and credits the creditors account, which
                        // raises what is owed; a negative base swaps both sides and uses its
                        // absolute value. Only the creditors line carries the supplier, currency,
                        // foreign amount and rate, and these are what the listing reads back.
                        if (baseAmt > 0)
                        {
                            journal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Debit = baseAmt, Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Invoice" : ob.Description });
                            journal.Lines.Add(new JournalLine { AccountId = creditorsAccount.AccountId, Credit = baseAmt, SupplierAccountId = account.SupplierAccountId, CurrencyId = lineCurId, ForeignAmount = foreignAbs, ExchangeRate = rate, Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Invoice" : ob.Description });
                        }
                        else
                        {
                            journal.Lines.Add(new JournalLine { AccountId = creditorsAccount.AccountId, Debit = Math.Abs(baseAmt), SupplierAccountId = account.SupplierAccountId, CurrencyId = lineCurId, ForeignAmount = foreignAbs, ExchangeRate = rate, Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Debit Note/Payment" : ob.Description });
                            journal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Credit = Math.Abs(baseAmt), Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Offsetting Equity" : ob.Description });
                        }
                        _context.JournalEntries.Add(journal);
                    }
                }
            }
            else if (calculatedTotal != 0)
            {
                // The flat fields are resolved again, and because the helper is pure the base
                // equals calculatedTotal.
                var resolved = ResolveOpeningAmounts(dto.OpeningBalance, dto.ForeignOpeningBalance, dto.OpeningExchangeRate);
                var baseAmt = resolved.AuthoritativeBase;
                var foreignAbs = resolved.AbsForeignForJournal;
                var rate = resolved.EffectiveRate;
                // Uses the same 2100 and 3999 lookup, with the same on-demand creation of the
                // equity account, as the list branch.
                var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
                var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");
                if (equityAccount == null)
                {
                    equityAccount = new ChartOfAccount { AccountNumber = "3999", AccountName = "Opening Balance Equity", CategoryId = AccountCategory.Equity, IsGroup = false };
                    _context.ChartOfAccounts.Add(equityAccount);
                    await _context.SaveChangesAsync();
                }
                if (creditorsAccount != null)
                {
                    // With no date supplied, the journal is dated to the server's local current
                    // time. This period search has only two steps, so when no period matches the
                    // date and none is open, FinancialPeriodId stays null.
                    var obDate = dto.OpeningBalanceDate ?? DateTime.Now;
                    var period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => obDate >= p.StartDate && obDate.Date <= p.EndDate);
                    if (period == null)
                        period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => !p.IsClosed);

                    // Follows the same direction rule as the list branch, with a fixed Initial
                    // Migration narration and the account's default currency on the creditors
                    // line.
                    if (baseAmt > 0)
                    {
                        var openingJournal = new JournalEntry
                        {
                            JournalDate = obDate,
                            FinancialPeriodId = period?.FinancialPeriodId,
                            Reference = "OPENING",
                            Description = "Opening Balance - " + dto.SupplierName,
                            IsPosted = true
                        };
                        openingJournal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Debit = baseAmt, Narration = "Initial Migration" });
                        openingJournal.Lines.Add(new JournalLine { AccountId = creditorsAccount.AccountId, Credit = baseAmt, SupplierAccountId = account.SupplierAccountId, CurrencyId = defaultCurId, ForeignAmount = foreignAbs, ExchangeRate = rate, Narration = "Initial Migration" });
                        _context.JournalEntries.Add(openingJournal);
                    }
                    else
                    {
                        var openingJournal = new JournalEntry
                        {
                            JournalDate = obDate,
                            FinancialPeriodId = period?.FinancialPeriodId,
                            Reference = "OPENING",
                            Description = "Opening Balance - " + dto.SupplierName,
                            IsPosted = true
                        };
                        openingJournal.Lines.Add(new JournalLine { AccountId = creditorsAccount.AccountId, Debit = Math.Abs(baseAmt), SupplierAccountId = account.SupplierAccountId, CurrencyId = defaultCurId, ForeignAmount = foreignAbs, ExchangeRate = rate, Narration = "Initial Migration" });
                        openingJournal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Credit = Math.Abs(baseAmt), Narration = "Offsetting Equity" });
                        _context.JournalEntries.Add(openingJournal);
                    }
                }
            }

            // Commits the account and any staged journals. The response is the created account
            // with its stored CurrentBalance.
            await _context.SaveChangesAsync();
            return Ok(account);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateSupplierAccount(Guid id, [FromBody] CreateSupplierAccountDto dto)
        {
            // Only the account row is loaded, and this action leaves emails and contacts
            // untouched.
            var account = await _context.SupplierAccounts.FindAsync(id);
            if (account == null) return NotFound("Supplier Account not found.");

            // The group is re-validated only when it changes, so an account can stay in a group
            // that has since been suspended.
            if (dto.SupplierGroupId != null && account.SupplierGroupId != dto.SupplierGroupId)
            {
                var group = await _context.SupplierGroups.FindAsync(dto.SupplierGroupId.Value);
                if (group == null) return NotFound("Target Supplier Group not found.");
                if (group.IsSuspended) return BadRequest("Cannot assign account to a suspended supplier group.");
            }

            // The remaining fields are overwritten from the body, so the client must send the full
            // record; omitted fields take the DTO defaults.
            account.SupplierGroupId = dto.SupplierGroupId;
            if (dto.DefaultCurrencyId != null)
            {
                account.DefaultCurrencyId = dto.DefaultCurrencyId;
            }
            account.SupplierName = dto.SupplierName;
            account.AddressInformation = dto.AddressInformation;
            account.RegistrationNumber = dto.RegistrationNumber;
            account.VatNumber = dto.VatNumber;
            account.Terms = dto.Terms;
            account.CreditLimit = dto.CreditLimit;
            account.TelephoneNumber = dto.TelephoneNumber;
            account.DefaultExpenseAccountId = dto.DefaultExpenseAccountId;
            account.SubjectToWithholdingTax = dto.SubjectToWithholdingTax;
            account.WithholdingTaxRate = dto.WithholdingTaxRate;
            // Bank details follow the same trim-or-null rule as create.
            account.BankName          = string.IsNullOrWhiteSpace(dto.BankName)          ? null : dto.BankName.Trim();
            account.BranchName        = string.IsNullOrWhiteSpace(dto.BranchName)        ? null : dto.BranchName.Trim();
            account.BranchCode        = string.IsNullOrWhiteSpace(dto.BranchCode)        ? null : dto.BranchCode.Trim();
            account.AccountNumber     = string.IsNullOrWhiteSpace(dto.AccountNumber)     ? null : dto.AccountNumber.Trim();
            account.AccountType       = string.IsNullOrWhiteSpace(dto.AccountType)       ? null : dto.AccountType.Trim();
            account.AccountHolderName = string.IsNullOrWhiteSpace(dto.AccountHolderName) ? null : dto.AccountHolderName.Trim();

            // Opening balances are rebuilt only when the list has entries. A null or empty list
            // leaves existing journals and CurrentBalance untouched, and the flat opening fields
            // are never read here.
            if (dto.OpeningBalances != null && dto.OpeningBalances.Any())
            {
                var creditorsAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");
                var equityAccount = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3999");

                if (equityAccount == null)
                {
                    equityAccount = new ChartOfAccount { AccountNumber = "3999", AccountName = "Opening Balance Equity", CategoryId = AccountCategory.Equity, IsGroup = false };
                    _context.ChartOfAccounts.Add(equityAccount);
                    await _context.SaveChangesAsync();
                }

                if (creditorsAccount != null)
                {
                    // Any journal that has a line for this supplier and a line on the equity
                    // account is treated as an opening-balance journal.
                    var existingOBs = await _context.JournalEntries
                        .Include(j => j.Lines)
                        .Where(j => j.Lines.Any(l => l.SupplierAccountId == id) && j.Lines.Any(l => l.AccountId == equityAccount.AccountId))
                        .ToListAsync();

                    // Each old creditors line is backed out of CurrentBalance before deletion.
                    // Example: a balance of 1200 with an old opening credit of 500 drops to 700,
                    // and the new lines are then added to that.
                    foreach (var eob in existingOBs)
                    {
                        var line = eob.Lines.FirstOrDefault(l => l.SupplierAccountId == id && l.AccountId == creditorsAccount.AccountId);
                        if (line != null)
                        {
                            account.CurrentBalance -= (line.Credit - line.Debit); 
                        }
                    }
                    
                    // Lines are removed explicitly along with their journals. The save then
                    // commits the deletions before any new journals are staged.
                    foreach (var eob in existingOBs)
                    {
                        _context.JournalLines.RemoveRange(eob.Lines);
                        _context.JournalEntries.Remove(eob);
                    }
                    await _context.SaveChangesAsync();

                    foreach (var ob in dto.OpeningBalances)
                    {
                        // Resolve through the shared helper — identical logic to CreateSupplierAccount —
                        // so account.CurrentBalance below matches the amounts posted to the journals.
                        var resolved = ResolveOpeningAmounts(ob.Amount, ob.ForeignAmount, ob.ExchangeRate);
                        var baseAmt = resolved.AuthoritativeBase;
                        var foreignAbs = resolved.AbsForeignForJournal;
                        var rate = resolved.EffectiveRate;
                        if (baseAmt == 0) continue;

                        // Falls back to the account's default currency as it stands after the
                        // update above.
                        var lineCurId = ob.CurrencyId ?? account.DefaultCurrencyId;

                        // Uses the same four-step period fallback as create.
                        FinancialPeriod? period = null;
                        if (ob.FinancialPeriodId != Guid.Empty)
                        {
                            period = await _context.FinancialPeriods.FindAsync(ob.FinancialPeriodId);
                        }
                        if (period == null)
                        {
                            period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => ob.DocumentDate >= p.StartDate && ob.DocumentDate <= p.EndDate);
                        }
                        if (period == null)
                        {
                            period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => !p.IsClosed) ?? await _context.FinancialPeriods.FirstOrDefaultAsync();
                        }

                        var journal = new JournalEntry
                        {
                            JournalDate = ob.DocumentDate,
                            Reference = string.IsNullOrWhiteSpace(ob.DocumentNumber) ? "OPENING" : ob.DocumentNumber,
                            Description = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance - " + dto.SupplierName : ob.Description,
                            FinancialPeriodId = period?.FinancialPeriodId,
                            IsPosted = true
                        };
                        
                        // Uses the same posting direction as create: a positive base credits the
                        // creditors account and a negative base debits it.
                        if (baseAmt > 0)
                        {
                            journal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Debit = baseAmt, Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Invoice" : ob.Description });
                            journal.Lines.Add(new JournalLine { AccountId = creditorsAccount.AccountId, Credit = baseAmt, SupplierAccountId = account.SupplierAccountId, CurrencyId = lineCurId, ForeignAmount = foreignAbs, ExchangeRate = rate, Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Invoice" : ob.Description });
                        }
                        else
                        {
                            journal.Lines.Add(new JournalLine { AccountId = creditorsAccount.AccountId, Debit = Math.Abs(baseAmt), SupplierAccountId = account.SupplierAccountId, CurrencyId = lineCurId, ForeignAmount = foreignAbs, ExchangeRate = rate, Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Opening Balance Debit Note/Payment" : ob.Description });
                            journal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Credit = Math.Abs(baseAmt), Narration = string.IsNullOrWhiteSpace(ob.Description) ? "Offsetting Equity" : ob.Description });
                        }
                        _context.JournalEntries.Add(journal);
                        
                        // Unlike create, the balance is adjusted only for each journal actually
                        // posted. A zero line changes nothing, and if 2100 is missing the balance
                        // is left as it was. Example: new lines of 300 and −50 turn 700 into 950.
                        account.CurrentBalance += baseAmt;
                    }
                }
            }

            // Commits the field edits, the new journals and the balance in one save. The deletions
            // were already committed by the earlier save.
            await _context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPut("{id}/suspend")]
        public async Task<IActionResult> ToggleSuspendSupplierAccount(Guid id)
        {
            var account = await _context.SupplierAccounts.FindAsync(id);
            if (account == null) return NotFound("Supplier Account not found.");

            // Each call flips the flag, so two calls restore the original state. The response
            // reports the new state.
            account.IsSuspended = !account.IsSuspended;
            await _context.SaveChangesAsync();

            string action = account.IsSuspended ? "suspended" : "unsuspended";
            return Ok(new { Message = $"Account {account.SupplierName} {action}.", IsSuspended = account.IsSuspended });
        }

        public class CreateEmailDto
        {
            public string EmailAddress { get; set; } = string.Empty;
        }

        [HttpPost("{id}/emails")]
        public async Task<ActionResult<SupplierEmail>> AddEmail(Guid id, [FromBody] CreateEmailDto dto)
        {
            var account = await _context.SupplierAccounts.FindAsync(id);
            if (account == null) return NotFound("Supplier Account not found.");

            // The address is only checked for being non-blank, and it is stored untrimmed.
            if (string.IsNullOrWhiteSpace(dto.EmailAddress)) return BadRequest("Email address is required.");

            var email = new SupplierEmail
            {
                SupplierAccountId = id,
                EmailAddress = dto.EmailAddress
            };

            _context.SupplierEmails.Add(email);
            await _context.SaveChangesAsync();

            return Ok(email);
        }

        [HttpDelete("{id}/emails/{emailId}")]
        public async Task<IActionResult> DeleteEmail(Guid id, Guid emailId)
        {
            // Matching on both ids means an email that belongs to another supplier returns 404
            // rather than being deleted.
            var email = await _context.SupplierEmails
                .FirstOrDefaultAsync(e => e.EmailId == emailId && e.SupplierAccountId == id);

            if (email == null) return NotFound("Email not found on this account.");

            _context.SupplierEmails.Remove(email);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        [HttpGet("{id}/contacts")]
        public async Task<ActionResult<IEnumerable<SupplierContact>>> GetContacts(Guid id)
        {
            // Checking the account first separates an unknown supplier, which gets 404, from a
            // supplier with no contacts, which gets an empty list.
            var account = await _context.SupplierAccounts.FindAsync(id);
            if (account == null) return NotFound("Supplier Account not found.");

            var contacts = await _context.SupplierContacts
                .Where(c => c.SupplierAccountId == id)
                .ToListAsync();

            return contacts;
        }

        public class CreateContactDto
        {
            public string ContactName { get; set; } = string.Empty;
            public string ContactNumber { get; set; } = string.Empty;
        }

        [HttpPost("{id}/contacts")]
        public async Task<ActionResult<SupplierContact>> AddContact(Guid id, [FromBody] CreateContactDto dto)
        {
            var account = await _context.SupplierAccounts.FindAsync(id);
            if (account == null) return NotFound("Supplier Account not found.");

            // Both fields must be non-blank, and the values are stored as sent.
            if (string.IsNullOrWhiteSpace(dto.ContactName) || string.IsNullOrWhiteSpace(dto.ContactNumber))
                return BadRequest("Contact name and contact number are required.");

            var contact = new SupplierContact
            {
                SupplierAccountId = id,
                ContactName = dto.ContactName,
                ContactNumber = dto.ContactNumber
            };

            _context.SupplierContacts.Add(contact);
            await _context.SaveChangesAsync();

            return Ok(contact);
        }

        [HttpDelete("{id}/contacts/{contactId}")]
        public async Task<IActionResult> DeleteContact(Guid id, Guid contactId)
        {
            // Scoped to the supplier in the same way as email deletion, so a contact belonging to
            // another supplier returns 404.
            var contact = await _context.SupplierContacts
                .FirstOrDefaultAsync(c => c.ContactId == contactId && c.SupplierAccountId == id);

            if (contact == null) return NotFound("Contact not found on this account.");

            _context.SupplierContacts.Remove(contact);
            await _context.SaveChangesAsync();

            return NoContent();
        }
    }
}
