/*
 * Posts a payroll period's payslips to the general ledger as one journal entry, either in full or
 * as one of two sections, "netsalaries" or "statutory". PostPayrollJournalAsync first checks the
 * payroll period, the section name, the financial period and the posted flags. It then loads the
 * payslips with each employee's deductions, benefits and loans, and resolves GL accounts from the
 * mapping table or from default accounts that it creates on demand. Debits and credits are summed
 * per account, written as journal lines, and the period's posted flags are updated. Everything
 * except newly created default accounts is saved in one final SaveChanges call.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Payroll
{
    public class PayrollJournalService
    {
        /// <summary>
        /// Shared by both helpers, so an account created by GetOrCreateAccountAsync is saved by
        /// that method's own SaveChanges, before the journal is saved.
        /// </summary>
        private readonly CompanyDbContext _context;

        public PayrollJournalService(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Posts the monthly payroll liability and expense journal.
        /// </summary>
        public async Task<Guid> PostPayrollJournalAsync(int periodId, string? section = null, DateTime? postingDate = null, Guid? financialPeriodId = null)
        {
            // 1. Fetch Payroll Period
            var payrollPeriod = await _context.PayrollPeriods.FindAsync(periodId);
            // This check runs before the section and financial-period checks.
            if (payrollPeriod == null) throw new Exception("Period not found");

            // Normalises the section, so " NetSalaries " becomes "netsalaries"; a section of only
            // spaces trims to "" and counts as a full posting.
            section = section?.Trim().ToLower();
            if (!string.IsNullOrEmpty(section) && section != "netsalaries" && section != "statutory")
                throw new Exception($"Unknown payroll journal section '{section}'.");
            // An explicit posting date takes precedence over the period's payment date and also
            // drives the date-range lookup of the financial period.
            var targetDate = postingDate ?? payrollPeriod.PaymentDate;

            // 2. Resolve Financial Period
            FinancialPeriod? activeFinPeriod = null;
            // Guid.Empty is treated the same as no id and falls through to the date-range search.
            if (financialPeriodId.HasValue && financialPeriodId.Value != Guid.Empty)
            {
                activeFinPeriod = await _context.FinancialPeriods.FindAsync(financialPeriodId.Value);
            }
            else
            {
                // Fallback: Find period based on the target date
                activeFinPeriod = await _context.FinancialPeriods
                    .FirstOrDefaultAsync(x => targetDate >= x.StartDate && targetDate <= x.EndDate);
            }

            if (activeFinPeriod == null)
                throw new Exception("No matching Financial Period found.");

            // Any one of the three flags blocks posting. This method sets IsPayrollClosed itself
            // once both sections are posted, so later postings into that financial period stop
            // here.
            if (activeFinPeriod.IsGlClosed || activeFinPeriod.IsPayrollClosed || activeFinPeriod.IsClosed)
                throw new Exception($"Cannot post payroll: Financial Period '{activeFinPeriod.PeriodName}' is CLOSED.");

            // 3. Check Posting Status
            if (section == "netsalaries" && payrollPeriod.IsNetJournalPosted)
                throw new Exception("Net Salaries section has already been posted for this period.");
            // The two section guards are independent, so net salaries and statutory can be posted
            // in either order. Each can be posted only once.
            if (section == "statutory" && payrollPeriod.IsTaxJournalPosted)
                throw new Exception("Statutory Contributions section has already been posted for this period.");
            // The full-posting guard rejects the request if either section, or the whole journal,
            // has already been posted.
            if (string.IsNullOrEmpty(section) && (payrollPeriod.IsJournalPosted || payrollPeriod.IsNetJournalPosted || payrollPeriod.IsTaxJournalPosted))
                throw new Exception("Payroll journal has already been posted for this period.");

            // 4. Fetch Data
            var payslips = await _context.Payslips
                .Include(p => p.PayrollEmployee)
                    .ThenInclude(e => e.Deductions)
                .Include(p => p.PayrollEmployee)
                    .ThenInclude(e => e.Benefits)
                .Include(p => p.PayrollEmployee)
                    .ThenInclude(e => e.Loans)
                .Where(p => p.PeriodId == periodId)
                .ToListAsync();

            // An empty period is rejected before accounts are resolved, so no default accounts are
            // created for it.
            if (!payslips.Any()) throw new Exception("No payslips found for this period.");

            // 5. Fetch Mappings & Resolve Accounts
            var mappings = await _context.PayrollAccountMappings.ToDictionaryAsync(m => m.MappingKey, m => m.AccountId);

            // A mapping-table entry wins. Otherwise the default account is looked up by number and
            // created if absent; catId is passed through unchanged as the new account's category.
            async Task<Guid> ResolveAcc(string key, string defNum, string defName, int catId) {
                if (mappings.TryGetValue(key, out var id)) return id;
                var acc = await GetOrCreateAccountAsync(defNum, defName, catId);
                return acc.AccountId;
            }

            // All eight accounts are resolved on every call, whatever the section, so defaults can
            // be created even for accounts the chosen section never posts to.
            var salaryExpAcc = await ResolveAcc("SalaryExpense", "7100", "Salaries & Wages Expense", 604);
            var bankAcc      = await ResolveAcc("NetPay", "1000", "Cash at Bank", 601);
            var sarsAcc      = await ResolveAcc("SARS", "2250", "SARS Control Account", 602);
            var uifAcc       = await ResolveAcc("UIF", "2251", "SARS UIF Control Account", 602);
            var sdlAcc       = await ResolveAcc("SDL", "2252", "SARS SDL Control Account", 602);
            var pensionAcc   = await ResolveAcc("Pension", "2260", "Pension Fund Control", 602);
            var medicalAcc   = await ResolveAcc("Medical", "2270", "Medical Aid Control", 602);
            var loanAsset    = await ResolveAcc("Loan", "1300", "Employee Loans Asset", 601);

            // 6. Build Journal
            string targetLabel = string.IsNullOrEmpty(section) ? "" : $"-{section.ToUpper()}";
            // The section names were already validated, so any other value here means a full
            // posting.
            string headerDesc  = section == "netsalaries" ? "Net Salaries & Deductions" : 
                                 section == "statutory" ? "Statutory Contributions" : "Full Posting";

            // Reference example: periodId 12 with section "statutory" gives
            // "PAYROLL-12-STATUTORY"; a full posting gives "PAYROLL-12".
            var journal = new JournalEntry
            {
                JournalDate = targetDate,
                Reference = $"PAYROLL-{periodId}{targetLabel}",
                Description = $"Payroll Posting - {headerDesc}: {payrollPeriod.PeriodName}",
                IsPosted = true,
                FinancialPeriodId = activeFinPeriod.FinancialPeriodId
            };

            // Use a line accumulator to group by account
            var lines = new Dictionary<Guid, (decimal Dr, decimal Cr, string Narr)>();
            // Sums amounts per account and skips Guid.Empty. The narration of the last call wins:
            // two slips with NetPay 15000 each leave one bank line crediting 30000, carrying the
            // second call's narration.
            void AddLine(Guid accId, decimal dr, decimal cr, string narr) {
                if (accId == Guid.Empty) return;
                if (lines.TryGetValue(accId, out var existing))
                    lines[accId] = (existing.Dr + dr, existing.Cr + cr, narr);
                else
                    lines[accId] = (dr, cr, narr);
            }

            foreach (var slip in payslips)
            {
                var emp = slip.PayrollEmployee;
                // A per-employee expense account overrides the resolved salary expense account for
                // all of that employee's expense debits.
                var empExpAcc = emp.SalaryExpenseAccountId ?? salaryExpAcc;

                if (string.IsNullOrEmpty(section) || section == "netsalaries")
                {
                    // Expense
                    if (string.IsNullOrEmpty(section))
                    {
                        // A full posting debits the whole gross amount here.
                        AddLine(empExpAcc, slip.GrossEarnings, 0, "Basic Salaries & Allowances");
                    }
                    else
                    {
                        // Split gross for net salaries: Net Portion only
                        decimal netPortion = slip.GrossEarnings - slip.PAYE - slip.UIF;
                        // Example: gross 20000, PAYE 3000 and UIF 177.12 debit 16822.88 here. The
                        // statutory section later debits the PAYE and UIF portions.
                        AddLine(empExpAcc, netPortion, 0, "Basic Salaries & Allowances (Net Portion)");
                    }

                    // Net Pay (Bank Credit)
                    AddLine(bankAcc, 0, slip.NetPay, "Net Salary Disbursement");

                    // Deductions
                    foreach (var deduction in emp.Deductions)
                    {
                        // Try to use the specific GL Account linked to this deduction
                        var accId = deduction.GLAccountId ?? (deduction.Type == DeductionType.PensionFund ? pensionAcc : (deduction.Type == DeductionType.MedicalAid ? medicalAcc : pensionAcc));

                        // The deduction's own GL account is used first. Failing that, MedicalAid
                        // goes to the medical control account and every other type goes to the
                        // pension control account. The employee amount is credited there.
                        AddLine(accId, 0, deduction.Amount, $"{deduction.DeductionName} (Employee)");

                        // A positive employer share is credited to the same liability and debited
                        // to the employee's expense account.
                        if (deduction.EmployerAmount > 0)
                        {
                            AddLine(accId, 0, deduction.EmployerAmount, $"{deduction.DeductionName} (Employer)");
                            AddLine(empExpAcc, deduction.EmployerAmount, 0, $"ER Contribution: {deduction.DeductionName}");
                        }
                    }

                    // Loans
                    foreach (var emp_loan in emp.Loans.Where(l => l.IsActive))
                    {
                        // Only active loans are included. The monthly repayment is credited
                        // against the loan asset, or against the loan's own GL account if it has
                        // one.
                        var accId = emp_loan.GLAccountId ?? loanAsset;
                        AddLine(accId, 0, emp_loan.MonthlyRepayment, $"Loan Repayment: {emp_loan.LoanReference}");
                    }
                }

                if (string.IsNullOrEmpty(section) || section == "statutory")
                {
                    // PAYE is credited to the SARS control account in both the full and statutory
                    // modes.
                    AddLine(sarsAcc, 0, slip.PAYE, "SARS PAYE");
                    
                    // If split, we need to debit the other half of PAYE and UIF from the total expense
                    if (!string.IsNullOrEmpty(section))
                    {
                        // Only in section mode: this debits the PAYE portion that the net-salaries
                        // section left out of the expense.
                        AddLine(empExpAcc, slip.PAYE, 0, "Basic Salaries (PAYE Portion)");
                    }

                    // Both EE and ER portions
                    decimal totalUifLiability = (slip.UIF * 2);
                    // The liability covers both shares by doubling the slip's UIF: 177.12 becomes
                    // 354.24. The employer half is debited to expense on the next line.
                    AddLine(uifAcc, 0, totalUifLiability, "SARS UIF (EE + ER)");
                    AddLine(empExpAcc, slip.UIF, 0, "Employer UIF Contribution");

                    if (!string.IsNullOrEmpty(section))
                    {
                        // Only in section mode: this adds the employee UIF portion that the
                        // net-salaries section left out of the expense.
                        AddLine(empExpAcc, slip.UIF, 0, "Basic Salaries (UIF Portion)");
                    }

                    // SDL is both a liability credit and an expense debit for the same amount.
                    AddLine(sdlAcc, 0, slip.SDL, "SARS SDL");
                    AddLine(empExpAcc, slip.SDL, 0, "Employer SDL Contribution");
                }
            }

            foreach (var line in lines)
            {
                // Only add lines that actually have a value
                if (line.Value.Dr != 0 || line.Value.Cr != 0)
                {
                    // Accounts whose debit and credit totals are both zero are dropped. An account
                    // with both totals nonzero keeps them on a single line rather than netting
                    // them.
                    journal.Lines.Add(new JournalLine {
                        AccountId = line.Key,
                        Debit = line.Value.Dr,
                        Credit = line.Value.Cr,
                        Narration = line.Value.Narr
                    });
                }
            }

            // Only tracked here. Nothing about the journal is persisted until the SaveChanges call
            // at the end.
            _context.JournalEntries.Add(journal);

            // 7. Update PayrollPeriod Status
            if (section == "netsalaries")
            {
                // A net-salaries posting records its journal only in the net slots.
                payrollPeriod.IsNetJournalPosted = true;
                payrollPeriod.NetJournalId = journal.JournalId;
            }
            else if (section == "statutory")
            {
                // A statutory posting records its journal only in the tax slots.
                payrollPeriod.IsTaxJournalPosted = true;
                payrollPeriod.TaxJournalId = journal.JournalId;
            }
            else // full
            {
                // A full posting fills both slots with the same journal, which the overall-flag
                // check below then relies on.
                payrollPeriod.IsNetJournalPosted = true;
                payrollPeriod.NetJournalId = journal.JournalId;
                payrollPeriod.IsTaxJournalPosted = true;
                payrollPeriod.TaxJournalId = journal.JournalId;
            }

            // "Overall Payroll Journal" flag is only set if ALL sections are posted.
            if (payrollPeriod.IsNetJournalPosted && payrollPeriod.IsTaxJournalPosted)
            {
                // JournalId points to whichever posting completed the pair, either the full
                // journal or the second section's journal.
                payrollPeriod.IsJournalPosted = true;
                payrollPeriod.JournalId = journal.JournalId;
                // Automatically close Payroll GL once fully posted
                activeFinPeriod.IsPayrollClosed = true;
            }

            // The journal, its lines, the payroll flags and the financial-period flag are all
            // saved by this one call.
            await _context.SaveChangesAsync();

            return journal.JournalId;
        }

        /// <summary>
        /// Matches an existing account by account number only. A new account gets a fresh Guid, is
        /// marked active and is saved immediately.
        /// </summary>
        private async Task<ChartOfAccount> GetOrCreateAccountAsync(string number, string name, int categoryId)
        {
            var acc = await _context.ChartOfAccounts
                .FirstOrDefaultAsync(a => a.AccountNumber == number);

            if (acc == null)
            {
                acc = new ChartOfAccount
                {
                    AccountId = Guid.NewGuid(),
                    AccountNumber = number,
                    AccountName = name,
                    CategoryId = categoryId,
                    IsActive = true
                };
                _context.ChartOfAccounts.Add(acc);
                await _context.SaveChangesAsync();
            }

            return acc;
        }

        /// <summary>
        /// Uses the same date-range match as the fallback search in PostPayrollJournalAsync.
        /// </summary>
        private async Task<Guid> GetGlPeriodIdForDateAsync(DateTime date)
        {
            var period = await _context.FinancialPeriods
                .FirstOrDefaultAsync(x => date >= x.StartDate && date <= x.EndDate);
            
            // Returns Guid.Empty when no financial period covers the date.
            return period?.FinancialPeriodId ?? Guid.Empty;
        }
    }
}
