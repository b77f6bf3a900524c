/*
 * Serves REST endpoints that list, fetch, create, edit, post and delete general-ledger journal
 * entries. Create and update first normalise each line's exchange rate and foreign amount. They
 * then require the debit and credit totals, rounded to two decimals, to be equal and non-zero, and
 * assign the financial period whose date range contains the journal date, refusing closed periods.
 * Posting, either at creation or through the post endpoint, adds each line on the debtors or
 * creditors control account to the linked customer or supplier balance, and these balances are
 * saved in the same SaveChanges as the journal. Posted journals are rejected by the edit, post and
 * delete endpoints.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class JournalsController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public JournalsController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<JournalEntry>>> GetJournals()
        {
            // Lines load twice so that each line brings both its account and its currency, and the
            // newest journal date comes first.
            return await _context.JournalEntries
                .Include(j => j.Lines)
                    .ThenInclude(l => l.Account)
                .Include(j => j.Lines)
                    .ThenInclude(l => l.Currency)
                .Include(j => j.FinancialPeriod)
                .OrderByDescending(j => j.JournalDate)
                .ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<JournalEntry>> GetJournal(Guid id)
        {
            var journal = await _context.JournalEntries
                .Include(j => j.Lines)
                    .ThenInclude(l => l.Account)
                .Include(j => j.Lines)
                    .ThenInclude(l => l.Currency)
                .Include(j => j.FinancialPeriod)
                .FirstOrDefaultAsync(j => j.JournalId == id);

            if (journal == null) return NotFound();
            return journal;
        }

        [HttpPost]
        public async Task<ActionResult<JournalEntry>> CreateJournal(JournalEntry journal)
        {
            // This runs before the totals are taken, and it changes the incoming lines in place.
            // The balance check below uses only the base-currency Debit and Credit values.
            NormalizeMultiCurrencyLines(journal.Lines);

            // Rounding happens before the comparison, so debits of 100.004 and credits of 100.001
            // both become 100.00 and count as balanced.
            decimal totalDebit = Math.Round(journal.Lines.Sum(l => l.Debit), 2);
            decimal totalCredit = Math.Round(journal.Lines.Sum(l => l.Credit), 2);

            if (totalDebit != totalCredit)
            {
                return BadRequest($"Journal does not balance in base currency ({totalDebit:N2} vs {totalCredit:N2}). Total Debits must equal Total Credits.");
            }
            // Debits already equal credits at this point, so checking one total covers both; a
            // journal with no lines also sums to zero.
            if (totalDebit == 0)
            {
                return BadRequest("Journal cannot be empty or zero.");
            }

            // The period bounds are inclusive at both ends; if periods overlapped, the first row
            // the query returns is used.
            var period = await _context.FinancialPeriods
                .FirstOrDefaultAsync(p => p.StartDate <= journal.JournalDate && p.EndDate >= journal.JournalDate);

            if (period == null)
            {
                return BadRequest("No financial period found for the selected date.");
            }
            if (period.IsGlClosed)
            {
                return BadRequest("The General Ledger for this financial period is closed. You cannot capture journals in a closed period.");
            }

            // Any period id sent by the client is replaced by the one found from the date.
            journal.FinancialPeriodId = period.FinancialPeriodId;

            if (string.IsNullOrEmpty(journal.Reference))
            {
                // GetNextNumber saves the incremented counter itself before the journal is added.
                // The number is therefore committed even if the journal save below fails.
                journal.Reference = await GetNextNumber("GL_JOURNAL");
            }

            journal.CreatedAt = DateTime.UtcNow;
            _context.JournalEntries.Add(journal);

            if (journal.IsPosted)
            {
                // Balances change on tracked entities before the single SaveChanges, so they
                // persist together with the new journal.
                await SyncSubLedgerControlBalancesAsync(journal.Lines);
            }

            await _context.SaveChangesAsync();
            return CreatedAtAction(nameof(GetJournal), new { id = journal.JournalId }, journal);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateJournal(Guid id, JournalEntry updatedJournal)
        {
            // The existing lines must be loaded so that RemoveRange below can delete them.
            var journal = await _context.JournalEntries
                .Include(j => j.Lines)
                .FirstOrDefaultAsync(j => j.JournalId == id);

            if (journal == null) return NotFound("Journal not found.");

            if (journal.IsPosted)
            {
                return BadRequest("Cannot edit a posted journal.");
            }

            NormalizeMultiCurrencyLines(updatedJournal.Lines);

            decimal totalDebit = Math.Round(updatedJournal.Lines.Sum(l => l.Debit), 2);
            decimal totalCredit = Math.Round(updatedJournal.Lines.Sum(l => l.Credit), 2);

            if (totalDebit != totalCredit)
                return BadRequest("Journal does not balance.");
            if (totalDebit == 0)
                return BadRequest("Journal cannot be empty.");

            var period = await _context.FinancialPeriods
                .FirstOrDefaultAsync(p => p.StartDate <= updatedJournal.JournalDate && p.EndDate >= updatedJournal.JournalDate);

            if (period == null || period.IsGlClosed)
            {
                return BadRequest("Invalid or closed financial period for this date.");
            }

            // Only the date, description and period are copied to the header; Reference and
            // IsPosted keep their stored values.
            journal.JournalDate = updatedJournal.JournalDate;
            journal.Description = updatedJournal.Description;
            journal.FinancialPeriodId = period.FinancialPeriodId;

            // The old lines are deleted and the incoming ones are rebuilt field by field, so no
            // field outside this list is carried over from the request.
            _context.JournalLines.RemoveRange(journal.Lines);
            foreach (var l in updatedJournal.Lines)
            {
                journal.Lines.Add(new JournalLine
                {
                    AccountId = l.AccountId,
                    Debit = l.Debit,
                    Credit = l.Credit,
                    Narration = l.Narration,
                    CurrencyId = l.CurrencyId,
                    ForeignAmount = l.ForeignAmount,
                    ExchangeRate = l.ExchangeRate <= 0 ? 1 : l.ExchangeRate,
                    CustomerAccountId = l.CustomerAccountId,
                    SupplierAccountId = l.SupplierAccountId,
                    VatRateId = l.VatRateId,
                    VatAmount = l.VatAmount,
                    ProjectId = l.ProjectId,
                    CostCenterId = l.CostCenterId
                });
            }

            await _context.SaveChangesAsync();
            return Ok(journal);
        }

        [HttpPost("{id}/post")]
        public async Task<IActionResult> PostJournal(Guid id)
        {
            var journal = await _context.JournalEntries
                .Include(j => j.Lines)
                .FirstOrDefaultAsync(j => j.JournalId == id);

            if (journal == null) return NotFound();

            if (journal.IsPosted)
            {
                return BadRequest("Journal is already posted.");
            }

            // The period comes from the id stored on the journal, not from a fresh search by date,
            // so the journal is checked against the period it was saved under.
            var period = await _context.FinancialPeriods.FindAsync(journal.FinancialPeriodId);
            if (period == null || period.IsGlClosed)
            {
                return BadRequest("Financial period is closed. Cannot post journal.");
            }

            // The flag and the balance changes go out in the same SaveChanges.
            journal.IsPosted = true;

            await SyncSubLedgerControlBalancesAsync(journal.Lines);

            await _context.SaveChangesAsync();
            return Ok(new { Message = "Journal posted successfully." });
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> VoidJournal(Guid id)
        {
            // Lines are not loaded here; the database deletes them with the journal. Attachments
            // have no delete rule, so they are removed below.
            var journal = await _context.JournalEntries.FindAsync(id);
            if (journal == null) return NotFound();

            if (journal.IsPosted)
            {
                return BadRequest("Cannot delete/void a posted journal.");
            }

            _context.TransactionAttachments.RemoveRange(await _context.TransactionAttachments.Where(a => a.JournalEntryId == id).ToListAsync());
            _context.JournalEntries.Remove(journal);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Rates of zero or below become 1. A line with no foreign amount but a positive debit or
        /// credit takes the larger of the two divided by the rate. For example, a debit of 185 at
        /// rate 18.5 gives 10.00. At rate 1 the value is copied without rounding.
        /// </summary>
        private static void NormalizeMultiCurrencyLines(ICollection<JournalLine> lines)
        {
            foreach (var line in lines)
            {
                if (line.ExchangeRate <= 0)
                {
                    line.ExchangeRate = 1;
                }

                if (line.ForeignAmount == 0)
                {
                    if (line.Debit > 0 || line.Credit > 0)
                    {
                        decimal rawValue = Math.Max(line.Debit, line.Credit);
                        line.ForeignAmount = line.ExchangeRate != 1
                            ? Math.Round(rawValue / line.ExchangeRate, 2)
                            : rawValue;
                    }
                }
            }
        }

        private async Task SyncSubLedgerControlBalancesAsync(ICollection<JournalLine> lines)
        {
            // The control accounts are found by account number; if one is missing, lines for that
            // side are ignored.
            var debtorsControl = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "1230");
            var creditorsControl = await _context.ChartOfAccounts.FirstOrDefaultAsync(a => a.AccountNumber == "2100");

            foreach (var line in lines)
            {
                // A line on the control account without a customer id, or whose customer is not
                // found, changes no balance.
                if (debtorsControl != null && line.AccountId == debtorsControl.AccountId)
                {
                    if (line.CustomerAccountId.HasValue)
                    {
                        var cust = await _context.CustomerAccounts.FindAsync(line.CustomerAccountId.Value);
                        if (cust != null)
                        {
                            // Customer balances move with the debit side: a 500 debit adds 500,
                            // and a 200 credit subtracts 200.
                            cust.CurrentBalance += (line.Debit - line.Credit);
                        }
                    }
                }
                if (creditorsControl != null && line.AccountId == creditorsControl.AccountId)
                {
                    if (line.SupplierAccountId.HasValue)
                    {
                        var supp = await _context.SupplierAccounts.FindAsync(line.SupplierAccountId.Value);
                        if (supp != null)
                        {
                            // Supplier balances move the opposite way: a 300 credit adds 300, and
                            // a 300 debit subtracts it.
                            supp.CurrentBalance += (line.Credit - line.Debit);
                        }
                    }
                }
            }
        }

        private async Task<string> GetNextNumber(string moduleKey)
        {
            var seq = await _context.NumberingSequences.FindAsync(moduleKey);
            // When no sequence row exists, the reference is "REF-" followed by the first 8
            // characters of a new GUID, and no counter changes.
            if (seq == null) return "REF-" + Guid.NewGuid().ToString().Substring(0, 8);

            seq.LastNumber++;
            // Prefix "JNL-", last number 41 and padding 5 give "JNL-00042"; numbers longer than
            // the padding are not cut.
            string formattedNumber = seq.Prefix + seq.LastNumber.ToString().PadLeft(seq.Padding, '0');

            // This saves at once, so it also commits any other changes already tracked by the
            // context.
            await _context.SaveChangesAsync();
            return formattedNumber;
        }
    }
}
