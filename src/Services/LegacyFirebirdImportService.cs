/*
 * Defines the data shapes for moving balances and documents from a legacy Firebird database into
 * the ERP. A request picks the source database, the date range and which stages run. A preview
 * response reports what would be removed, created, matched and skipped, with per-account
 * opening-balance summaries and GL mapping rows nested inside. An execute response reports what
 * was done, ending with control-account and trial-balance totals next to subledger totals, plus a
 * log list. Every string and collection starts non-null.
 */
using System;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services
{
    public class LegacyFirebirdImportRequest
    {
        /// <summary>
        /// Defaults to an absolute local drive path, so callers on any other machine must supply
        /// their own.
        /// </summary>
        public string DatabasePath { get; set; } = @"C:\Users\jdoe\Nextcloud\Documents\Sylabex Data\data\sts\TRANSACTIONS.HD";
        /// <summary>
        /// Both range ends default to fixed dates, so a request that omits them runs on that range
        /// rather than failing.
        /// </summary>
        public DateTime FromDate { get; set; } = new DateTime(2026, 3, 1);
        public DateTime ToDate { get; set; } = new DateTime(2026, 5, 31);
        /// <summary>
        /// All three stage switches default to true, so a request that sets none of them removes
        /// existing opening balances, imports pre-range balances and imports in-range transactions.
        /// </summary>
        public bool RemoveExistingOpeningBalances { get; set; } = true;
        public bool ImportPrePeriodOpeningBalances { get; set; } = true;
        public bool ImportPeriodTransactions { get; set; } = true;
    }

    public class LegacyOpeningBalanceItemPreview
    {
        public string LegacyCode { get; set; } = string.Empty;
        public string LegacyName { get; set; } = string.Empty;
        /// <summary>
        /// MatchedErpName keeps its empty default unless set, so a new account may carry no name
        /// here.
        /// </summary>
        public bool IsNewAccount { get; set; }
        public string MatchedErpName { get; set; } = string.Empty;
        public int OpenItemCount { get; set; }
        /// <summary>
        /// Net of the open items counted above for this one legacy account.
        /// </summary>
        public decimal NetBalance { get; set; }
    }

    public class LegacyAccountMappingPreview
    {
        public string LegacyCode { get; set; } = string.Empty;
        public string LegacyDescription { get; set; } = string.Empty;
        public string TargetCodeOrName { get; set; } = string.Empty;
        /// <summary>
        /// TargetCodeOrName may hold either a code or a name, and WillAutoCreate marks targets the
        /// import will make rather than match.
        /// </summary>
        public bool WillAutoCreate { get; set; }
    }

    public class LegacyFirebirdPreviewResponse
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int StartPeriod { get; set; }
        public int EndPeriod { get; set; }
        public DateTime OpeningBalanceCutoffDate { get; set; }

        // Existing balances to remove
        public int ExistingCustomerObJournalCount { get; set; }
        public decimal ExistingCustomerObNetAmount { get; set; }
        public int ExistingSupplierObJournalCount { get; set; }
        public decimal ExistingSupplierObNetAmount { get; set; }
        /// <summary>
        /// Bank opening-balance journals are counted apart because they are kept, unlike the
        /// customer and supplier ones above.
        /// </summary>
        public int PreservedBankObJournalCount { get; set; }
        public int PostImportAllocationsToRelinkCount { get; set; }

        // Opening Balance Preview
        public int PreImportCustomerCount { get; set; }
        public int PreImportCustomerOpenItemCount { get; set; }
        public decimal PreImportCustomerTotalNet { get; set; }
        public int PreImportSupplierCount { get; set; }
        public int PreImportSupplierOpenItemCount { get; set; }
        public decimal PreImportSupplierTotalNet { get; set; }

        // Importable Documents in range
        public int CustomerInvoicesCount { get; set; }
        public decimal CustomerInvoicesTotal { get; set; }
        public int CustomerCreditNotesCount { get; set; }
        public decimal CustomerCreditNotesTotal { get; set; }
        public int CustomerDebitNotesCount { get; set; }
        public decimal CustomerDebitNotesTotal { get; set; }
        public int CustomerReceiptsCount { get; set; }
        public decimal CustomerReceiptsTotal { get; set; }

        public int SupplierInvoicesCount { get; set; }
        public decimal SupplierInvoicesTotal { get; set; }
        public int SupplierCreditNotesCount { get; set; }
        public decimal SupplierCreditNotesTotal { get; set; }
        public int SupplierDebitNotesCount { get; set; }
        public decimal SupplierDebitNotesTotal { get; set; }
        public int SupplierPaymentsCount { get; set; }
        public decimal SupplierPaymentsTotal { get; set; }

        public int CashbookTransactionsCount { get; set; }
        public decimal CashbookTransactionsTotal { get; set; }
        public int GeneralJournalsCount { get; set; }
        public decimal GeneralJournalsTotal { get; set; }
        public int ReconciledBankGlLinesCount { get; set; }
        public decimal ReconciledBankGlLinesNet { get; set; }
        /// <summary>
        /// Documents already present are counted here instead of in the totals above.
        /// </summary>
        public int AlreadyExistingDocumentsSkippedCount { get; set; }

        /// <summary>
        /// Projected control balances at the end of the range, for comparison with the final
        /// figures the execute response returns.
        /// </summary>
        public decimal ExpectedDebtorsClosingAtToDate { get; set; }
        public decimal ExpectedCreditorsClosingAtToDate { get; set; }

        // GL Account Mappings Preview
        public int MatchedCustomersCount { get; set; }
        public int NewCustomersToCreateCount { get; set; }
        public int MatchedSuppliersCount { get; set; }
        public int NewSuppliersToCreateCount { get; set; }
        public int MatchedGlAccountsCount { get; set; }
        public int NewGlAccountsToCreateCount { get; set; }

        public List<LegacyOpeningBalanceItemPreview> PreImportCustomerSummaries { get; set; } = new();
        public List<LegacyOpeningBalanceItemPreview> PreImportSupplierSummaries { get; set; } = new();
        public List<LegacyAccountMappingPreview> GlAccountMappings { get; set; } = new();

        /// <summary>
        /// The request carries one path, but two resolved paths are reported: one for transaction
        /// data and one for master data.
        /// </summary>
        public string ResolvedTransactionsDbPath { get; set; } = string.Empty;
        public string ResolvedMastersDbPath { get; set; } = string.Empty;
    }

    public class LegacyFirebirdExecuteResponse
    {
        /// <summary>
        /// Success and Message give the outcome, and Logs collects step-by-step messages.
        /// </summary>
        public bool Success { get; set; }
        public int RemovedOpeningBalanceJournals { get; set; }
        public int CreatedCustomerOpeningBalanceJournals { get; set; }
        public decimal CreatedCustomerOpeningBalanceNet { get; set; }
        public int CreatedSupplierOpeningBalanceJournals { get; set; }
        public decimal CreatedSupplierOpeningBalanceNet { get; set; }

        public int ImportedCustomerDocuments { get; set; }
        public int ImportedSupplierDocuments { get; set; }
        public int ImportedCashbookTransactions { get; set; }
        public int ImportedGeneralJournals { get; set; }
        public int AppliedAllocations { get; set; }
        public int ReconciledBankLinesCount { get; set; }

        /// <summary>
        /// Each control total sits beside its subledger total, and trial-balance debits beside
        /// credits, so a caller can check that each pair agrees.
        /// </summary>
        public decimal FinalGlDebtorsControl { get; set; }
        public decimal FinalCustomerSubledgerTotal { get; set; }
        public decimal FinalGlCreditorsControl { get; set; }
        public decimal FinalSupplierSubledgerTotal { get; set; }
        public decimal FinalTrialBalanceDebits { get; set; }
        public decimal FinalTrialBalanceCredits { get; set; }

        public string Message { get; set; } = string.Empty;
        public List<string> Logs { get; set; } = new();
    }
}
