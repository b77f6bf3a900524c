/*
 * Serves an authorized REST API over the chart of accounts. It lists every account with its
 * category, parent, currency and CSV template, and flags whether any journal line uses it. It also
 * creates and updates posting accounts and groups, seeds a default set, deletes unused leaf
 * accounts and links CSV import templates. Every action works through the one injected
 * CompanyDbContext, so changes made by an action are tracked there and written by that action's
 * SaveChangesAsync calls. Creating an account with a non-zero opening balance can also post a
 * balanced two-line journal against account 3999, and creates that equity account first if it is
 * missing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller; relative routes start at "api/GLAccounts",
    /// because the [controller] token drops the Controller suffix.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class GLAccountsController : ControllerBase
    {
        /// <summary>
        /// The one context used by every action; entities loaded through it stay tracked, so
        /// setting their properties and calling SaveChangesAsync is enough to update them.
        /// </summary>
        private readonly CompanyDbContext _context;

        public GLAccountsController(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Three routes reach this list: "api/GLAccounts" plus two routes whose leading slash makes
        /// them absolute, so they ignore the controller prefix.
        /// </summary>
        [HttpGet]
        [HttpGet("/api/ChartOfAccounts")]
        [HttpGet("/ChartOfAccounts")]
        public async Task<ActionResult<IEnumerable<object>>> GetAccounts()
        {
            // The Include calls load the related rows in the same query, so the projection below
            // can read Category, ParentAccount, Currency and CsvImportTemplate in memory; the list
            // is sorted by name first and by number only to break ties.
            var accounts = await _context.ChartOfAccounts
                .Include(a => a.Category)
                .Include(a => a.ParentAccount)
                .Include(a => a.Currency)
                .Include(a => a.CsvImportTemplate)
                .OrderBy(a => a.AccountName).ThenBy(a => a.AccountNumber)
                .ToListAsync();

            // Every account id referenced by any journal line is fetched once into memory; the
            // projection then calls Contains on this list for each account, so the work grows with
            // accounts times used ids.
            var usedAccountIds = await _context.JournalLines
                .Select(l => l.AccountId)
                .Distinct()
                .ToListAsync();

            // Only the listed fields of each related row are returned, not full entities. An
            // account with no currency gets null CurrencyCode and CurrencySymbol and
            // IsHomeCurrency = true.
            var result = accounts.Select(a => new
            {
                a.AccountId,
                a.AccountNumber,
                a.AccountName,
                a.CategoryId,
                Category = a.Category == null ? null : new { a.Category.CategoryId, a.Category.CategoryName, a.Category.IsBalanceSheet },
                a.ParentAccountId,
                ParentAccount = a.ParentAccount == null ? null : new { a.ParentAccount.AccountId, a.ParentAccount.AccountNumber, a.ParentAccount.AccountName },
                a.IsGroup,
                a.Description,
                a.IsActive,
                a.RequiresTaxCode,
                a.CurrencyId,
                CurrencyCode = a.Currency?.Code,
                CurrencySymbol = a.Currency?.Symbol,
                IsHomeCurrency = a.Currency == null || a.Currency.IsHome,
                a.IsBankAccount,
                a.CsvImportTemplateId,
                CsvImportTemplate = a.CsvImportTemplate == null ? null : new 
                { 
                    a.CsvImportTemplate.TemplateId, 
                    a.CsvImportTemplate.Name, 
                    a.CsvImportTemplate.Delimiter, 
                    a.CsvImportTemplate.HeaderRowIndex 
                },
                HasTransactions = usedAccountIds.Contains(a.AccountId)
            });

            return Ok(result);
        }

        [HttpPost]
        public async Task<ActionResult<ChartOfAccount>> CreateAccount([FromBody] CreateAccountDto dto)
        {
            // The number must be unique across all accounts, including groups, because CreateGroup
            // checks the same column; the comparison is exact on the stored string.
            var exists = await _context.ChartOfAccounts.AnyAsync(a => a.AccountNumber == dto.AccountNumber);
            if (exists)
            {
                return BadRequest($"Account number {dto.AccountNumber} already exists.");
            }

            // A new account is always a posting account (IsGroup false) and always active;
            // dto.IsActive is only read by UpdateAccount.
            var account = new ChartOfAccount
            {
                AccountNumber = dto.AccountNumber,
                AccountName = dto.AccountName,
                CategoryId = dto.CategoryId,
                ParentAccountId = dto.ParentAccountId,
                CurrencyId = dto.CurrencyId,
                RequiresTaxCode = dto.RequiresTaxCode,
                IsBankAccount = dto.IsBankAccount,
                IsGroup = false,
                IsActive = true
            };

            // The journal lines built below read account.AccountId before the final save, so they
            // depend on the key already being set on the tracked entity.
            _context.ChartOfAccounts.Add(account);

            // Handle Opening Balances
            var rate = (dto.OpeningExchangeRate != null && dto.OpeningExchangeRate > 0) ? dto.OpeningExchangeRate.Value : 1.0m;
            // With no foreign amount given, the "foreign" amount shown on the journal line falls
            // back to the base OpeningBalance.
            var foreignAmt = dto.ForeignOpeningBalance ?? dto.OpeningBalance;
            // The base amount is converted only when a foreign amount, a currency and a rate other
            // than 1 are all present. Example: ForeignOpeningBalance 100, rate 18.5 gives 1850.00.
            // If the rate is omitted or not positive it becomes 1, and OpeningBalance is used
            // unchanged. Math.Round without a mode rounds halves to even, so 0.125 becomes 0.12.
            var baseOpening = (dto.ForeignOpeningBalance != null && dto.CurrencyId != null && rate != 1.0m) 
                              ? Math.Round(dto.ForeignOpeningBalance.Value * rate, 2) 
                              : dto.OpeningBalance;

            // A zero base amount creates no journal at all, even when a foreign amount was
            // supplied.
            if (baseOpening != 0)
            {
                // Find or Create Opening Balance Equity Account
                var equityAccount = await _context.ChartOfAccounts
                    .FirstOrDefaultAsync(a => a.AccountNumber == "3999");
                    
                // Saving here also writes the new account added above, because both sit in the
                // same context; the account then stays stored even if a later step fails.
                if (equityAccount == null)
                {
                    // The equity account is created without a parent and as a posting account, so
                    // journal lines can be posted to it.
                    equityAccount = new ChartOfAccount
                    {
                        AccountNumber = "3999",
                        AccountName = "Opening Balance Equity",
                        CategoryId = AccountCategory.Equity,
                        IsGroup = false
                    };
                    _context.ChartOfAccounts.Add(equityAccount);
                    await _context.SaveChangesAsync();
                }

                // With no date supplied, the journal is dated with the server's local current
                // time.
                var obDate = dto.OpeningBalanceDate ?? DateTime.Now;
                // StartDate is compared with the full timestamp but EndDate only with its date
                // part, so a time late on the period's last day still matches. If no period
                // contains the date, any open period is taken in whatever order the database
                // returns it. If there is none, the journal gets a null FinancialPeriodId.
                var period = await _context.FinancialPeriods.FirstOrDefaultAsync(p => p.StartDate <= obDate && p.EndDate >= obDate.Date)
                            ?? await _context.FinancialPeriods.FirstOrDefaultAsync(p => !p.IsClosed);
                
                // The journal is marked posted when it is created, with no separate posting step.
                var journal = new JournalEntry
                {
                    JournalDate = obDate,
                    FinancialPeriodId = period?.FinancialPeriodId,
                    Reference = "OPENING",
                    Description = $"Opening Balance - {dto.AccountName}",
                    IsPosted = true
                };

                // A journal is added only when the category exists and is a balance-sheet
                // category; otherwise the account is saved and the opening amount is not recorded.
                var acctCategory = await _context.AccountCategories.FindAsync(dto.CategoryId);
                if (acctCategory != null && acctCategory.IsBalanceSheet)
                {
                    // Debit-normal categories are ids below 200, id 601, or any category whose
                    // name contains "asset" in any letter case; every other balance-sheet category
                    // is treated as credit-normal.
                    bool isDebitNormal = dto.CategoryId < 200 || dto.CategoryId == 601 || 
                                        (acctCategory.CategoryName != null && acctCategory.CategoryName.ToLower().Contains("asset"));
                    
                    var baseAmt = Math.Abs(baseOpening);
                    var foreignAmtAbs = Math.Abs(foreignAmt);

                    // Example: a debit-normal account with +500 is debited 500. A credit-normal
                    // account with +500 is credited 500, and with -500 it is debited 500. The
                    // amounts on the lines are always the absolute value.
                    bool isDebit = (isDebitNormal && baseOpening > 0) || (!isDebitNormal && baseOpening < 0);
                    
                    // Both branches add one debit and one credit of the same baseAmt, so the
                    // journal balances. Only the new account's line carries the currency, the
                    // foreign amount and the rate; the equity line is in base currency only.
                    if (isDebit)
                    {
                        // Debit balance: Dr Acct, Cr OBE
                        journal.Lines.Add(new JournalLine { 
                            AccountId = account.AccountId, 
                            CurrencyId = dto.CurrencyId, 
                            ForeignAmount = foreignAmtAbs,
                            ExchangeRate = rate,
                            Debit = baseAmt, 
                            Narration = "Initial Migration" 
                        });
                        journal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Credit = baseAmt, Narration = "Offsetting Equity" });
                    }
                    else
                    {
                        // Credit balance: Dr OBE, Cr Acct
                        journal.Lines.Add(new JournalLine { AccountId = equityAccount.AccountId, Debit = baseAmt, Narration = "Offsetting Equity" });
                        journal.Lines.Add(new JournalLine { 
                            AccountId = account.AccountId, 
                            CurrencyId = dto.CurrencyId, 
                            ForeignAmount = foreignAmtAbs,
                            ExchangeRate = rate,
                            Credit = baseAmt, 
                            Narration = "Initial Migration" 
                        });
                    }
                    // The journal is tracked only in this branch, so for a non-balance-sheet
                    // category the JournalEntry object built above is never stored.
                    _context.JournalEntries.Add(journal);
                }
            }

            // This single save writes the new account and its opening journal together, unless
            // account 3999 had to be created earlier.
            await _context.SaveChangesAsync();
            return Ok(account);
        }

        [HttpPut("{id}")]
        public async Task<ActionResult<ChartOfAccount>> UpdateAccount(Guid id, [FromBody] CreateAccountDto dto)
        {
            // Groups are answered as not found, so this endpoint only edits posting accounts.
            var account = await _context.ChartOfAccounts.FindAsync(id);
            if (account == null || account.IsGroup)
            {
                return NotFound("Posting account not found.");
            }

            // Only these fields are copied: the account number and every opening-balance field in
            // the dto are ignored on update.
            account.AccountName = dto.AccountName;
            account.CategoryId = dto.CategoryId;
            account.ParentAccountId = dto.ParentAccountId;
            account.CurrencyId = dto.CurrencyId;
            account.RequiresTaxCode = dto.RequiresTaxCode;
            account.IsActive = dto.IsActive;
            account.IsBankAccount = dto.IsBankAccount;

            await _context.SaveChangesAsync();
            return Ok(account);
        }

        /// <summary>
        /// Returns the group entities themselves with their category, sorted by name and then by
        /// number.
        /// </summary>
        [HttpGet("groups")]
        public async Task<ActionResult<IEnumerable<ChartOfAccount>>> GetGroups()
        {
            var groups = await _context.ChartOfAccounts
                .Where(a => a.IsGroup)
                .Include(a => a.Category)
                .OrderBy(a => a.AccountName).ThenBy(a => a.AccountNumber)
                .ToListAsync();
            return Ok(groups);
        }

        [HttpGet("categories")]
        public async Task<ActionResult<IEnumerable<AccountCategory>>> GetCategories()
        {
            // Returns every category row, unfiltered and in database order.
            var categories = await _context.AccountCategories.ToListAsync();
            return Ok(categories);
        }

        [HttpPost("groups")]
        public async Task<ActionResult<ChartOfAccount>> CreateGroup([FromBody] CreateGroupDto dto)
        {
            // This is the same uniqueness rule as CreateAccount, so group and posting account
            // numbers share one namespace.
            var exists = await _context.ChartOfAccounts.AnyAsync(a => a.AccountNumber == dto.AccountNumber);
            if (exists)
            {
                return BadRequest($"Account number {dto.AccountNumber} already exists.");
            }

            // A new group is always active and has no currency, tax or bank settings.
            var group = new ChartOfAccount
            {
                AccountNumber = dto.AccountNumber,
                AccountName = dto.AccountName,
                CategoryId = dto.CategoryId,
                ParentAccountId = dto.ParentAccountId,
                IsGroup = true,
                IsActive = true
            };

            _context.ChartOfAccounts.Add(group);
            await _context.SaveChangesAsync();
            return Ok(group);
        }

        [HttpPut("groups/{id}")]
        public async Task<ActionResult<ChartOfAccount>> UpdateGroup(Guid id, [FromBody] CreateGroupDto dto)
        {
            var group = await _context.ChartOfAccounts.FindAsync(id);
            // Posting accounts are answered as not found, so this endpoint only edits groups.
            if (group == null || !group.IsGroup)
            {
                return NotFound("Group not found.");
            }

            // The check compares only the direct parent with the group's own id; the number itself
            // is not changed by this update.
            if (dto.ParentAccountId == id)
            {
                return BadRequest("A group cannot be its own parent.");
            }

            group.AccountName = dto.AccountName;
            group.CategoryId = dto.CategoryId;
            group.ParentAccountId = dto.ParentAccountId;
            group.IsActive = dto.IsActive;

            await _context.SaveChangesAsync();
            return Ok(group);
        }

        [HttpPost("generate-defaults")]
        public async Task<IActionResult> GenerateDefaults()
        {
            // 1. Create Main Groups
            var accounts = new List<ChartOfAccount>();
            
            // Runs a synchronous query for each call and queues the entity only when its number is
            // not yet stored. Existing groups fetched below pass through here and are skipped, so
            // repeated calls add nothing twice.
            void AddGroup(ChartOfAccount a)
            {
                if (!_context.ChartOfAccounts.Any(existing => existing.AccountNumber == a.AccountNumber))
                {
                    accounts.Add(a);
                }
            }

            // An existing 1000 account is reused; otherwise a new group is built. Children point
            // to it through the ParentAccount navigation, so the link is resolved when the batch
            // is saved.
            var assetGroup = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1000") ?? new ChartOfAccount { AccountNumber = "1000", AccountName = "Assets", CategoryId = AccountCategory.NonCurrentAsset, IsGroup = true };
            AddGroup(assetGroup);

            // The 1100 group is not kept in a variable, because no default sub-account below uses
            // it as a parent.
            AddGroup(new ChartOfAccount { AccountNumber = "1100", AccountName = "Non-Current Assets", ParentAccount = assetGroup, CategoryId = AccountCategory.NonCurrentAsset, IsGroup = true });
            var currentAssets = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1200") ?? new ChartOfAccount { AccountNumber = "1200", AccountName = "Current Assets", ParentAccount = assetGroup, CategoryId = AccountCategory.CurrentAsset, IsGroup = true };
            AddGroup(currentAssets);

            var liabilityGroup = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2000") ?? new ChartOfAccount { AccountNumber = "2000", AccountName = "Liabilities", CategoryId = AccountCategory.CurrentLiability, IsGroup = true };
            AddGroup(liabilityGroup);

            var equityGroup = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "3000") ?? new ChartOfAccount { AccountNumber = "3000", AccountName = "Equity", CategoryId = AccountCategory.Equity, IsGroup = true };
            AddGroup(equityGroup);

            var revenueGroup = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "4000") ?? new ChartOfAccount { AccountNumber = "4000", AccountName = "Revenue", CategoryId = AccountCategory.Revenue, IsGroup = true };
            AddGroup(revenueGroup);

            var costGroup = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "5000") ?? new ChartOfAccount { AccountNumber = "5000", AccountName = "Cost of Sales", CategoryId = AccountCategory.CostOfSales, IsGroup = true };
            AddGroup(costGroup);

            var expenseGroup = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "6000") ?? new ChartOfAccount { AccountNumber = "6000", AccountName = "Operating Expenses", CategoryId = AccountCategory.Expense, IsGroup = true };
            AddGroup(expenseGroup);

            // The main groups are saved before the sub-accounts are built, because those read
            // ParentAccountId from currentAssets, liabilityGroup, equityGroup, revenueGroup and
            // expenseGroup.
            if (accounts.Any())
            {
                _context.ChartOfAccounts.AddRange(accounts);
                await _context.SaveChangesAsync();
            }

            // 2. Create Common Subgroups
            var subGroups = new List<ChartOfAccount>
            {
                new ChartOfAccount { AccountNumber = "1210", AccountName = "Bank Account", ParentAccountId = currentAssets.AccountId, CategoryId = AccountCategory.CurrentAsset, IsBankAccount = true },
                new ChartOfAccount { AccountNumber = "1220", AccountName = "Petty Cash", ParentAccountId = currentAssets.AccountId, CategoryId = AccountCategory.CurrentAsset },
                new ChartOfAccount { AccountNumber = "1230", AccountName = "Accounts Receivable", ParentAccountId = currentAssets.AccountId, CategoryId = AccountCategory.CurrentAsset },
                new ChartOfAccount { AccountNumber = "1250", AccountName = "Inventory on Hand", ParentAccountId = currentAssets.AccountId, CategoryId = AccountCategory.CurrentAsset },
                new ChartOfAccount { AccountNumber = "2500", AccountName = "Accounts Payable", ParentAccountId = liabilityGroup.AccountId, CategoryId = AccountCategory.CurrentLiability },
                new ChartOfAccount { AccountNumber = "2600", AccountName = "VAT Payable", ParentAccountId = liabilityGroup.AccountId, CategoryId = AccountCategory.CurrentLiability, RequiresTaxCode = true },
                new ChartOfAccount { AccountNumber = "3100", AccountName = "Share Capital", ParentAccountId = equityGroup.AccountId, CategoryId = AccountCategory.Equity },
                new ChartOfAccount { AccountNumber = "3900", AccountName = "Retained Earnings", ParentAccountId = equityGroup.AccountId, CategoryId = AccountCategory.Equity },
                new ChartOfAccount { AccountNumber = "4100", AccountName = "Sales", ParentAccountId = revenueGroup.AccountId, CategoryId = AccountCategory.Revenue, RequiresTaxCode = true },
                new ChartOfAccount { AccountNumber = "6100", AccountName = "Salaries and Wages", ParentAccountId = expenseGroup.AccountId, CategoryId = AccountCategory.Expense },
                new ChartOfAccount { AccountNumber = "6200", AccountName = "Rent Expense", ParentAccountId = expenseGroup.AccountId, CategoryId = AccountCategory.Expense },
                new ChartOfAccount { AccountNumber = "6300", AccountName = "Electricity and Water", ParentAccountId = expenseGroup.AccountId, CategoryId = AccountCategory.Expense },
                new ChartOfAccount { AccountNumber = "6400", AccountName = "Bank Charges", ParentAccountId = expenseGroup.AccountId, CategoryId = AccountCategory.Expense }
            };

            // Each default is checked against the database on its own, so on a rerun only the
            // missing numbers are inserted, and existing accounts with those numbers are left as
            // they are.
            var toAdd = subGroups.Where(da => !_context.ChartOfAccounts.Any(a => a.AccountNumber == da.AccountNumber)).ToList();
            if (toAdd.Any())
            {
                _context.ChartOfAccounts.AddRange(toAdd);
                await _context.SaveChangesAsync();
            }

            // The same success message is returned even when nothing new was added.
            return Ok(new { message = "Standard South African Chart of Accounts generated successfully." });
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteAccount(Guid id)
        {
            // Groups and posting accounts are both deleted through this action.
            var account = await _context.ChartOfAccounts.FindAsync(id);
            if (account == null) return NotFound("Account not found.");

            // 1. Check if account has transactions
            var hasTransactions = await _context.JournalLines.AnyAsync(l => l.AccountId == id);
            // Any journal line referencing the account blocks deletion; the message points to
            // suspending the account, which is done by setting IsActive to false through
            // UpdateAccount.
            if (hasTransactions)
            {
                return BadRequest("Cannot delete account because it has been used in transactions. You can suspend it instead.");
            }

            // 2. Check if it's a group with child accounts
            var hasChildren = await _context.ChartOfAccounts.AnyAsync(a => a.ParentAccountId == id);
            // Only direct children are checked; a group can be deleted once it has no child
            // accounts left.
            if (hasChildren)
            {
                return BadRequest("Cannot delete account because it is a parent group for other accounts.");
            }

            _context.ChartOfAccounts.Remove(account);
            await _context.SaveChangesAsync();

            return Ok(new { message = "Account deleted successfully." });
        }

        [HttpPut("{id}/link-csv-template")]
        public async Task<IActionResult> LinkCsvTemplate(Guid id, [FromBody] LinkTemplateRequest request)
        {
            var account = await _context.ChartOfAccounts.FindAsync(id);
            if (account == null) return NotFound("Account not found.");

            // A null TemplateId unlinks the account from any template; the value is stored as
            // given.
            account.CsvImportTemplateId = request.TemplateId;
            await _context.SaveChangesAsync();

            return Ok(new { message = "CSV Template updated for account.", accountId = id, templateId = request.TemplateId });
        }

        /// <summary>
        /// Shared by CreateAccount and UpdateAccount. OpeningBalance is in base currency,
        /// ForeignOpeningBalance is in the account's currency, and OpeningExchangeRate converts
        /// foreign to base. These three fields and OpeningBalanceDate are read only on create.
        /// </summary>
        public class CreateAccountDto
        {
            public string AccountNumber { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public int CategoryId { get; set; }
            public Guid? ParentAccountId { get; set; }
            public Guid? CurrencyId { get; set; }
            public bool IsActive { get; set; } = true;
            public bool RequiresTaxCode { get; set; }
            public decimal OpeningBalance { get; set; } = 0;
            public decimal? ForeignOpeningBalance { get; set; } = null;
            public decimal? OpeningExchangeRate { get; set; } = null;
            public DateTime? OpeningBalanceDate { get; set; } = null;
            public bool IsBankAccount { get; set; } = false;
        }

        /// <summary>
        /// Shared by CreateGroup and UpdateGroup; IsActive is read only on update, because a new
        /// group is always active, and AccountNumber only on create.
        /// </summary>
        public class CreateGroupDto
        {
            public string AccountNumber { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public int CategoryId { get; set; }
            public Guid? ParentAccountId { get; set; }
            public bool IsActive { get; set; } = true;
        }

        /// <summary>
        /// Body for linking a template; the nullable id allows an existing link to be cleared.
        /// </summary>
        public class LinkTemplateRequest
        {
            public Guid? TemplateId { get; set; }
        }
    }
}
