/*
 * Finds the journal line that posted an invoice to a customer's or supplier's control account,
 * with its journal loaded. It first matches journal references against the invoice number, then
 * falls back to the party's posted transaction document and that document's journal. Null means
 * neither path matched.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Logistics
{
    public partial class LogisticsImportService
    {
        private async Task<JournalLine?> ResolveJournalLineAsync(
            Guid controlGlAccountId,
            bool isCustomer, Guid partyAccountId,
            string? linkedInvNo, CancellationToken cancellationToken)
        {
            // A null or blank invoice number returns null before any query runs; every comparison
            // below uses this trimmed, lowercased value.
            var invLower = linkedInvNo?.Trim().ToLower() ?? string.Empty;
            if (string.IsNullOrEmpty(invLower)) return null;

            // A reference matches exactly or as the number plus a hyphen, so "inv100" matches
            // "INV100-2" but not "INV1000"; customer lines must be debits, supplier lines credits,
            // and the earliest journal date wins.
            var jl = await _context.JournalLines.Include(l => l.Journal)
                .Where(l => l.AccountId == controlGlAccountId &&
                           (isCustomer ? l.CustomerAccountId == partyAccountId : l.SupplierAccountId == partyAccountId) &&
                           (isCustomer ? l.Debit > 0 : l.Credit > 0) &&
                           l.Journal != null &&
                           (l.Journal.Reference.ToLower() == invLower ||
                            l.Journal.Reference.ToLower().StartsWith(invLower + "-")))
                .OrderBy(l => l.Journal.JournalDate)
                .FirstOrDefaultAsync(cancellationToken);

            if (jl == null)
            {
                if (isCustomer)
                {
                    // Takes the first unordered document with this number that has a posted
                    // journal.
                    var custDoc = await _context.CustomerTransactions
                        .FirstOrDefaultAsync(t => t.DocumentNumber.ToLower() == invLower && t.CustomerAccountId == partyAccountId && t.PostedJournalId.HasValue, cancellationToken);
                    if (custDoc != null)
                    {
                        // Within that journal, this seeks the customer's debit line on the control
                        // account, which can still be null.
                        jl = await _context.JournalLines.Include(l => l.Journal)
                            .FirstOrDefaultAsync(l => l.JournalId == custDoc.PostedJournalId!.Value && l.AccountId == controlGlAccountId && l.CustomerAccountId == partyAccountId && l.Debit > 0, cancellationToken);
                    }
                }
                else
                {
                    var suppDoc = await _context.SupplierTransactions
                        .FirstOrDefaultAsync(t => t.DocumentNumber.ToLower() == invLower && t.SupplierAccountId == partyAccountId && t.PostedJournalId.HasValue, cancellationToken);
                    if (suppDoc != null)
                    {
                        // Mirrors the customer lookup but requires a credit line.
                        jl = await _context.JournalLines.Include(l => l.Journal)
                            .FirstOrDefaultAsync(l => l.JournalId == suppDoc.PostedJournalId!.Value && l.AccountId == controlGlAccountId && l.SupplierAccountId == partyAccountId && l.Credit > 0, cancellationToken);
                    }
                }
            }
            return jl;
        }
    }
}
