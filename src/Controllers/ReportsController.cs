/*
 * Serves accounting reports and a few sub-ledger actions over HTTP under api/Reports, to
 * authenticated callers only. Each action binds route, query or body values and hands them to one
 * of six injected services, wrapping the service's result in 200 OK. The controller reads the
 * database itself in just two actions: to widen a trial-balance period selection into a contiguous
 * range, and to find cash accounts and period bounds for the cash-balance report. Some actions
 * catch any exception and return its message as 400 Bad Request; the others leave exceptions to
 * the framework. The two allocation listings reshape service results into anonymous objects that
 * read navigation properties.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services.Accounting;
using Microsoft.AspNetCore.Authorization;
using Talnomex.Backend.Models;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Controllers;

/// <summary>
/// The class-level Authorize applies to every action here, since none carries an override; the
/// route template resolves to api/Reports because the controller name drops its suffix.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class ReportsController : ControllerBase
{
    /// <summary>
    /// These references are set once in the constructor and never reassigned; MVC controllers are
    /// created per request, so they live only for that request.
    /// </summary>
    private readonly GlReportingService _reportingService;
    private readonly CustomerReportingService _customerReporting;
    private readonly SupplierReportingService _supplierReporting;
    private readonly VatComplianceService _vatCompliance;
    private readonly InventoryReconciliationService _inventoryRecon;
    private readonly DebtServiceReportingService _debtServiceReporting;
    /// <summary>
    /// Used only for read queries, all with AsNoTracking, so this controller never writes through
    /// the context or tracks entities.
    /// </summary>
    private readonly CompanyDbContext _context;

    /// <summary>
    /// Every dependency is resolved from the container; if any service is not registered,
    /// activation of the controller fails before an action runs.
    /// </summary>
    public ReportsController(
        GlReportingService reportingService, 
        CustomerReportingService customerReporting, 
        SupplierReportingService supplierReporting,
        VatComplianceService vatCompliance,
        InventoryReconciliationService inventoryRecon,
        DebtServiceReportingService debtServiceReporting,
        CompanyDbContext context)
    {
        _reportingService = reportingService;
        _customerReporting = customerReporting;
        _supplierReporting = supplierReporting;
        _vatCompliance = vatCompliance;
        _inventoryRecon = inventoryRecon;
        _debtServiceReporting = debtServiceReporting;
        _context = context;
    }

    /// <summary>
    /// Combines an explicit list of period ids with optional from/to ids, then widens any selection
    /// of two or more known periods into every period lying between them.
    /// </summary>
    [HttpGet("trial-balance")]
    public async Task<ActionResult<List<TrialBalanceRow>>> GetTrialBalance(
        [FromQuery] Guid[] periodIds, 
        [FromQuery] Guid? fromPeriodId = null,
        [FromQuery] Guid? toPeriodId = null,
        [FromQuery] bool suppressZero = false)
    {
        // Collects ids from all three parameters into one list so that a list, a from/to pair, or
        // a mix of them are handled the same way.
        var ids = new List<Guid>();
        if (periodIds != null && periodIds.Length > 0)
        {
            ids.AddRange(periodIds);
        }

        if (fromPeriodId.HasValue) ids.Add(fromPeriodId.Value);
        if (toPeriodId.HasValue) ids.Add(toPeriodId.Value);

        // Deduplicate
        var distinctIds = ids.Distinct().ToArray();

        // A single id or an empty selection skips widening and goes to the service unchanged.
        if (distinctIds.Length > 1)
        {
            // Only the requested periods that exist are loaded; sorting by start date makes the
            // first and last entries the earliest and latest selected periods.
            var periods = await _context.FinancialPeriods
                .AsNoTracking()
                .Where(p => distinctIds.Contains(p.FinancialPeriodId))
                .OrderBy(p => p.StartDate)
                .ToListAsync();

            // If fewer than two ids match stored periods, the original ids, including unknown
            // ones, are passed on as given.
            if (periods.Count > 1)
            {
                var minStart = periods.First().StartDate;
                // Takes the end date of the period with the latest start, not the largest end date
                // among those selected.
                var maxEnd = periods.Last().EndDate;

                // Replaces the selection with every period fully inside the range, ordered by
                // start. Example: selecting January and March yields January, February and March;
                // a period that starts inside the range but ends after it is left out.
                distinctIds = await _context.FinancialPeriods
                    .AsNoTracking()
                    .Where(p => p.StartDate >= minStart && p.EndDate <= maxEnd)
                    .OrderBy(p => p.StartDate)
                    .Select(p => p.FinancialPeriodId)
                    .ToArrayAsync();
            }
        }

        // suppressZero is passed through untouched; the controller does not filter rows itself.
        var trialBalance = await _reportingService.GetTrialBalanceAsync(distinctIds, suppressZero);
        return Ok(trialBalance);
    }

    /// <summary>
    /// Unlike the trial balance, the period ids go to the service exactly as bound, with no
    /// widening into a range.
    /// </summary>
    [HttpGet("balance-sheet")]
    public async Task<ActionResult<List<TrialBalanceRow>>> GetBalanceSheet([FromQuery] Guid[] periodIds)
    {
        var balanceSheet = await _reportingService.GetBalanceSheetAsync(periodIds);
        return Ok(balanceSheet);
    }

    [HttpGet("vat201")]
    public async Task<ActionResult<Vat201Data>> GetVat201([FromQuery] Guid[] periodIds)
    {
        var data = await _reportingService.GetVat201Async(periodIds, null);
        return Ok(data);
    }

    /// <summary>
    /// Every filter is optional; callers may send period ids, a date range, a submission id, or any
    /// mix.
    /// </summary>
    [HttpGet("vat-detail")]
    public async Task<ActionResult<VatDetailReportDto>> GetVatDetail(
        [FromQuery] Guid[]? periodIds,
        [FromQuery] DateTime? startDate,
        [FromQuery] DateTime? endDate,
        [FromQuery] Guid? submissionId)
    {
        // A missing period list becomes an empty array so the service never receives null for it;
        // note the service takes the submission id before the two dates.
        var report = await _reportingService.GetVatDetailAsync(periodIds ?? Array.Empty<Guid>(), submissionId, startDate, endDate);
        return Ok(report);
    }

    /// <summary>
    /// upTo is a non-nullable DateTime with no BindRequired, so a request that omits it binds
    /// DateTime.MinValue rather than failing validation.
    /// </summary>
    [HttpGet("vat/unsubmitted")]
    public async Task<IActionResult> GetUnsubmittedVat([FromQuery] DateTime upTo)
    {
        var lines = await _vatCompliance.GetUnsubmittedVatLinesAsync(upTo);
        return Ok(lines);
    }

    /// <summary>
    /// Exceptions from finalizing are not caught here, unlike the allocation actions, so they reach
    /// the framework's error handling instead of becoming a 400.
    /// </summary>
    [HttpPost("vat/finalize")]
    public async Task<IActionResult> FinalizeVat([FromBody] FinalizeVatRequest request)
    {
        var submission = await _vatCompliance.FinalizeSubmissionAsync(request.Name, request.Start, request.End);
        return Ok(submission);
    }

    [HttpGet("vat/submission/{id}/details")]
    public async Task<IActionResult> GetVatSubmissionDetails(Guid id)
    {
        var lines = await _vatCompliance.GetVatLinesBySubmissionIdAsync(id);
        return Ok(lines);
    }

    /// <summary>
    /// The type segment is forwarded as raw text; any check of its value happens in the service.
    /// </summary>
    [HttpGet("subledger/unallocated/{type}")]
    public async Task<IActionResult> GetUnallocatedSubLedgerEntries(string type)
    {
        var result = await _reportingService.GetUnallocatedEntriesAsync(type);
        return Ok(result);
    }

    [HttpGet("purchases/accruals")]
    public async Task<IActionResult> GetGrnAccruals()
    {
        var result = await _reportingService.GetGrnAccrualsAsync();
        return Ok(result);
    }

    /// <summary>
    /// start and end are non-nullable, so an omitted value binds as DateTime.MinValue.
    /// </summary>
    [HttpGet("sales/analysis")]
    public async Task<IActionResult> GetSalesAnalysis(
        [FromQuery] DateTime start, 
        [FromQuery] DateTime end)
    {
        var result = await _reportingService.GetSalesAnalysisAsync(start, end);
        return Ok(result);
    }

    [HttpGet("profit-loss/{periodId}")]
    public async Task<ActionResult<List<PnLRow>>> GetProfitLoss(Guid periodId)
    {
        var result = await _reportingService.GetProfitLossAsync(periodId);
        return Ok(result);
    }

    [HttpGet("gl-detail")]
    public async Task<ActionResult<List<GlDetailLine>>> GetGlDetail(
        [FromQuery] Guid? accountId, 
        [FromQuery] DateTime startDate, 
        [FromQuery] DateTime endDate)
    {
        var result = await _reportingService.GetGlDetailAsync(accountId, startDate, endDate);
        return Ok(result);
    }

    [HttpGet("general-ledger")]
    public async Task<ActionResult<List<GlLedgerReport>>> GetGeneralLedger(
        [FromQuery] DateTime startDate, 
        [FromQuery] DateTime endDate)
    {
        var result = await _reportingService.GetGeneralLedgerReportAsync(startDate, endDate);
        return Ok(result);
    }

    /// <summary>
    /// All filters are optional and forwarded in the service's order: dates first, then period,
    /// then transaction type.
    /// </summary>
    [HttpGet("transaction-totals")]
    public async Task<ActionResult<TransactionTotalsReportDto>> GetTransactionTotals(
        [FromQuery] string transactionType,
        [FromQuery] Guid? periodId,
        [FromQuery] DateTime? fromDate,
        [FromQuery] DateTime? toDate)
    {
        // Any exception, whatever its cause, becomes a 400 whose body is the exception message.
        try
        {
            var result = await _reportingService.GetTransactionTotalsReportAsync(fromDate, toDate, periodId, transactionType);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpGet("cash-balance")]
    public async Task<ActionResult<List<GlDetailLine>>> GetCashBalance([FromQuery] Guid[] periodIds)
    {
        // Each cash account's detail, with its own opening and running balance, from the first
        // selected period's start to the last one's end; with no periods, over all dates.
        var periods = await _context.FinancialPeriods.AsNoTracking().Where(p => periodIds.Contains(p.FinancialPeriodId)).ToListAsync();
        // Period ids that match no stored period are dropped, so a list of only unknown ids
        // behaves like an empty one and covers all dates.
        var cashAccounts = new List<GlDetailLine>();
        // The whole chart of accounts is loaded first and filtered in memory, because the
        // classifier is a plain method applied after ToListAsync; accounts are visited in
        // account-number order and each one's detail is awaited before the next.
        foreach (var account in (await _context.ChartOfAccounts.AsNoTracking().ToListAsync()).Where(CashMovementClassifier.IsLiquidAccount).OrderBy(a => a.AccountNumber))
            cashAccounts.AddRange(await _reportingService.GetGlDetailAsync(account.AccountId,
                periods.Any() ? periods.Min(p => p.StartDate) : DateTime.MinValue, periods.Any() ? periods.Max(p => p.EndDate) : DateTime.MaxValue));
        // The result is one flat list in which each account's rows follow the previous account's
        // rows; it is not grouped or totalled here.
        return Ok(cashAccounts);
    }

    [HttpGet("cash-flow/{periodId}")]
    public async Task<ActionResult<CashFlowStatement>> GetCashFlow(Guid periodId)
    {
        try
        {
            var result = await _reportingService.GetCashFlowStatementAsync(periodId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// trendPeriods defaults to 6 and is passed on unchecked, so zero or negative values reach the
    /// service as sent.
    /// </summary>
    [HttpGet("dscr/{periodId}")]
    public async Task<ActionResult<DscrReportDto>> GetDscrReport(
        Guid periodId,
        [FromQuery] int trendPeriods = 6)
    {
        try
        {
            var result = await _debtServiceReporting.GetDscrReportAsync(periodId, trendPeriods);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpGet("operational-cash-flow/{periodId}")]
    public async Task<ActionResult<OperationalCashFlowReportDto>> GetOperationalCashFlow(Guid periodId)
    {
        try
        {
            var result = await _debtServiceReporting.GetOperationalCashFlowAsync(periodId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// periodId is optional; when omitted, null goes to the service.
    /// </summary>
    [HttpGet("reconciliation/{type}")]
    public async Task<ActionResult<ControlAccountReconciliation>> GetReconciliation(
        string type, 
        [FromQuery] Guid? periodId = null)
    {
        try
        {
            var result = await _reportingService.GetControlAccountReconciliationAsync(type, periodId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpGet("project-profitability/summary")]
    public async Task<IActionResult> GetProjectsProfitabilitySummary([FromQuery] Guid[] periodIds)
    {
        var result = await _reportingService.GetProjectReportAsync(periodIds);
        return Ok(result);
    }

    /// <summary>
    /// projectId may be null; the service receives it as is together with the period ids.
    /// </summary>
    [HttpGet("project-profitability/detail")]
    public async Task<IActionResult> GetProjectProfitabilityDetail([FromQuery] Guid? projectId, [FromQuery] Guid[] periodIds)
    {
        var result = await _reportingService.GetPnLReportAsync(periodIds, projectId);
        return Ok(result);
    }

    [HttpGet("projects/summary")]
    public async Task<ActionResult<List<ProjectReportSummaryDto>>> GetProjectsReportSummary(
        [FromQuery] string status = "all",
        [FromQuery] Guid[]? periodIds = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        var result = await _reportingService.GetProjectSummaryReportAsync(status, periodIds, startDate, endDate);
        return Ok(result);
    }

    [HttpGet("projects/{projectId}/detail")]
    public async Task<ActionResult<ProjectDetailReportDto>> GetProjectFullDetail(
        Guid projectId,
        [FromQuery] Guid[]? periodIds = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        // Calls the overload keyed by a single project id; a null result means no such project and
        // is answered with 404.
        var result = await _reportingService.GetProjectReportAsync(projectId, startDate, endDate, periodIds);
        if (result == null) return NotFound("Project not found.");
        return Ok(result);
    }

    [HttpGet("projects/comparative")]
    public async Task<ActionResult<ProjectComparativeReportDto>> GetProjectComparativeReport(
        [FromQuery] string status = "all",
        [FromQuery] Guid[]? periodIds = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null)
    {
        // The service takes period ids before status, the reverse of this action's parameter
        // order.
        var result = await _reportingService.GetProjectComparativeReportAsync(periodIds, status, startDate, endDate);
        return Ok(result);
    }
    [HttpGet("customer/age-analysis")]
    public async Task<ActionResult<AgeAnalysisReport>> GetCustomerAgeAnalysis(
        [FromQuery] Guid? periodId,
        [FromQuery] Guid? customerGroupId,
        [FromQuery] bool includeZeroBalances = false,
        [FromQuery] bool useAccountCurrency = false)
    {
        var result = await _customerReporting.GetAgeAnalysisAsync(periodId, customerGroupId, includeZeroBalances, useAccountCurrency);
        return Ok(result);
    }

    /// <summary>
    /// start and end carry no binding attribute and are not route segments, so the ApiController
    /// conventions bind them from the query string. Statements default to account currency, unlike
    /// age analysis and ledger details.
    /// </summary>
    [HttpGet("customer/statement/{customerId}")]
    public async Task<ActionResult<StatementReport>> GetCustomerStatement(
        Guid customerId,
        DateTime start,
        DateTime end,
        [FromQuery] bool includeZeroBalances = false,
        [FromQuery] bool useAccountCurrency = true)
    {
        var result = await _customerReporting.GetStatementAsync(customerId, start, end, includeZeroBalances, useAccountCurrency);
        return Ok(result);
    }

    /// <summary>
    /// Same service call as the route-based statement, but the customer id is optional here and
    /// null is passed on for the service to handle.
    /// </summary>
    [HttpGet("customer/statement")]
    public async Task<ActionResult<StatementReport>> GetCustomerStatementQuery(
        [FromQuery] Guid? customerId,
        [FromQuery] DateTime start,
        [FromQuery] DateTime end,
        [FromQuery] bool includeZeroBalances = false,
        [FromQuery] bool useAccountCurrency = true)
    {
        var result = await _customerReporting.GetStatementAsync(customerId, start, end, includeZeroBalances, useAccountCurrency);
        return Ok(result);
    }

    [HttpGet("customer/ledger-details")]
    public async Task<ActionResult<CustomerLedgerReport>> GetCustomerLedgerDetails(
        [FromQuery] Guid? customerId,
        [FromQuery] DateTime start,
        [FromQuery] DateTime end,
        [FromQuery] bool useAccountCurrency = false)
    {
        var result = await _customerReporting.GetLedgerDetailsAsync(customerId, start, end, useAccountCurrency);
        return Ok(result);
    }

    [HttpGet("customer/ledger-details/{customerId}")]
    public async Task<ActionResult<CustomerLedgerReport>> GetCustomerLedgerDetailsById(
        Guid customerId,
        [FromQuery] DateTime start,
        [FromQuery] DateTime end,
        [FromQuery] bool useAccountCurrency = false)
    {
        var result = await _customerReporting.GetLedgerDetailsAsync(customerId, start, end, useAccountCurrency);
        return Ok(result);
    }

    [HttpGet("customer/invoices")]
    public async Task<ActionResult<CustomerInvoiceReportDto>> GetCustomerInvoices(
        [FromQuery] Guid? periodId,
        [FromQuery] Guid? customerId = null,
        [FromQuery] string? status = null)
    {
        var result = await _customerReporting.GetCustomerInvoicesReportAsync(periodId, customerId, status);
        return Ok(result);
    }

    [HttpGet("customer/allocation-candidates/{customerId}")]
    public async Task<ActionResult<List<AllocationCandidate>>> GetCustomerAllocationCandidates(Guid customerId)
    {
        var result = await _customerReporting.GetAllocationCandidatesAsync(customerId);
        return Ok(result);
    }

    /// <summary>
    /// The request has no FromBody attribute; the ApiController conventions bind a complex type
    /// from the body. Any failure during allocation is returned as a 400 with the exception
    /// message.
    /// </summary>
    [HttpPost("customer/allocate")]
    public async Task<IActionResult> AllocateCustomerTransactions(CreateAllocationRequest request)
    {
        try
        {
            await _customerReporting.AllocateTransactionsAsync(request);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Shapes allocations into anonymous objects. The navigations Currency, SourceLine, TargetLine
    /// and their Journal are read directly, so the service must return them loaded or the
    /// projection will fail; a line without a currency (home) leaves its code and symbol out.
    /// </summary>
    [HttpGet("customer/allocations/{customerId}")]
    public async Task<IActionResult> GetCustomerAllocations(Guid customerId)
    {
        var allocations = await _customerReporting.GetAllocationsAsync(customerId);
        // Example: with ForeignAmount 0 and Amount 500, InvoiceAmount is 500; a line with Debit 0
        // and Credit 250 reports Amount -250, so credits appear as negatives. Narration falls back
        // to the journal description only when null, not when empty.
        var result = allocations.Select(a => new
        {
            a.AllocationId,
            a.DateAllocated,
            a.Amount,
            InvoiceAmount = a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount,
            a.Currency.Code,
            a.Currency.Symbol,
            a.Currency.IsHome,
            a.TargetExchangeRate,
            a.SourceExchangeRate,
            a.RealizedFxGainLoss,
            a.Notes,
            SourceLine = new
            {
                TransactionId = a.SourceLineId,
                Reference = a.SourceLine.Journal.Reference,
                Narration = a.SourceLine.Narration ?? a.SourceLine.Journal.Description,
                Amount = a.SourceLine.Debit > 0 ? a.SourceLine.Debit : -a.SourceLine.Credit,
                Currency = a.SourceLine.Currency?.Code,
                Symbol = a.SourceLine.Currency?.Symbol
            },
            TargetLine = new
            {
                TransactionId = a.TargetLineId,
                Reference = a.TargetLine.Journal.Reference,
                Narration = a.TargetLine.Narration ?? a.TargetLine.Journal.Description,
                Amount = a.TargetLine.Debit > 0 ? a.TargetLine.Debit : -a.TargetLine.Credit,
                Currency = a.TargetLine.Currency?.Code,
                Symbol = a.TargetLine.Currency?.Symbol
            }
        });
        // Select is deferred, so the projection runs while the response is serialized; a missing
        // navigation therefore fails during output rather than inside this method.
        return Ok(result);
    }

    /// <summary>
    /// Errors from removing the allocation are returned as a 400 carrying the exception message.
    /// </summary>
    [HttpDelete("customer/unallocate/{allocationId}")]
    public async Task<IActionResult> UnallocateCustomerTransaction(Guid allocationId)
    {
        try
        {
            await _customerReporting.UnallocateTransactionAsync(allocationId);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Mirrors the customer age analysis, with a supplier group filter and the same defaults.
    /// </summary>
    [HttpGet("supplier/age-analysis")]
    public async Task<ActionResult<AgeAnalysisReport>> GetSupplierAgeAnalysis(
        [FromQuery] Guid? periodId,
        [FromQuery] Guid? supplierGroupId,
        [FromQuery] bool includeZeroBalances = false,
        [FromQuery] bool useAccountCurrency = false)
    {
        var result = await _supplierReporting.GetAgeAnalysisAsync(periodId, supplierGroupId, includeZeroBalances, useAccountCurrency);
        return Ok(result);
    }

    /// <summary>
    /// As with customer statements, start and end are read from the query by convention and account
    /// currency is the default.
    /// </summary>
    [HttpGet("supplier/remittance/{supplierId}")]
    public async Task<ActionResult<StatementReport>> GetSupplierRemittance(
        Guid supplierId,
        DateTime start,
        DateTime end,
        [FromQuery] bool includeZeroBalances = false,
        [FromQuery] bool useAccountCurrency = true)
    {
        var result = await _supplierReporting.GetRemittanceAsync(supplierId, start, end, includeZeroBalances, useAccountCurrency);
        return Ok(result);
    }

    /// <summary>
    /// Supplier id is optional here; null goes to the same remittance call used by the route-based
    /// action.
    /// </summary>
    [HttpGet("supplier/remittance")]
    public async Task<ActionResult<StatementReport>> GetSupplierRemittanceQuery(
        [FromQuery] Guid? supplierId,
        [FromQuery] DateTime start,
        [FromQuery] DateTime end,
        [FromQuery] bool includeZeroBalances = false,
        [FromQuery] bool useAccountCurrency = true)
    {
        var result = await _supplierReporting.GetRemittanceAsync(supplierId, start, end, includeZeroBalances, useAccountCurrency);
        return Ok(result);
    }

    [HttpGet("supplier/ledger-details")]
    public async Task<ActionResult<SupplierLedgerReport>> GetSupplierLedgerDetails(
        [FromQuery] Guid? supplierId,
        [FromQuery] DateTime start,
        [FromQuery] DateTime end,
        [FromQuery] bool useAccountCurrency = false)
    {
        var result = await _supplierReporting.GetLedgerDetailsAsync(supplierId, start, end, useAccountCurrency);
        return Ok(result);
    }

    [HttpGet("supplier/ledger-details/{supplierId}")]
    public async Task<ActionResult<SupplierLedgerReport>> GetSupplierLedgerDetailsById(
        Guid supplierId,
        [FromQuery] DateTime start,
        [FromQuery] DateTime end,
        [FromQuery] bool useAccountCurrency = false)
    {
        var result = await _supplierReporting.GetLedgerDetailsAsync(supplierId, start, end, useAccountCurrency);
        return Ok(result);
    }

    [HttpGet("supplier/invoices")]
    public async Task<ActionResult<SupplierInvoiceReportDto>> GetSupplierInvoices(
        [FromQuery] Guid? periodId,
        [FromQuery] Guid? supplierId = null,
        [FromQuery] string? status = null)
    {
        var result = await _supplierReporting.GetSupplierInvoicesReportAsync(periodId, supplierId, status);
        return Ok(result);
    }

    [HttpGet("supplier/allocation-candidates/{supplierId}")]
    public async Task<ActionResult<List<AllocationCandidate>>> GetSupplierAllocationCandidates(Guid supplierId)
    {
        var result = await _supplierReporting.GetAllocationCandidatesAsync(supplierId);
        return Ok(result);
    }

    /// <summary>
    /// Same contract as the customer allocation: body-bound request, any exception returned as a
    /// 400 with its message.
    /// </summary>
    [HttpPost("supplier/allocate")]
    public async Task<IActionResult> AllocateSupplierTransactions(CreateAllocationRequest request)
    {
        try
        {
            await _supplierReporting.AllocateTransactionsAsync(request);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Same shape and the same requirement for loaded Currency, SourceLine, TargetLine and Journal
    /// navigations as the customer listing; the foreign-or-home figure is named PaymentAmount here.
    /// </summary>
    [HttpGet("supplier/allocations/{supplierId}")]
    public async Task<IActionResult> GetSupplierAllocations(Guid supplierId)
    {
        var allocations = await _supplierReporting.GetAllocationsAsync(supplierId);
        // A positive ForeignAmount is preferred, otherwise the home Amount is shown; line amounts
        // are signed as debit positive, credit negative.
        var result = allocations.Select(a => new
        {
            a.AllocationId,
            a.DateAllocated,
            a.Amount,
            PaymentAmount = a.ForeignAmount > 0 ? a.ForeignAmount : a.Amount,
            a.Currency.Code,
            a.Currency.Symbol,
            a.Currency.IsHome,
            a.TargetExchangeRate,
            a.SourceExchangeRate,
            a.RealizedFxGainLoss,
            a.Notes,
            SourceLine = new
            {
                TransactionId = a.SourceLineId,
                Reference = a.SourceLine.Journal.Reference,
                Narration = a.SourceLine.Narration ?? a.SourceLine.Journal.Description,
                Amount = a.SourceLine.Debit > 0 ? a.SourceLine.Debit : -a.SourceLine.Credit,
                Currency = a.SourceLine.Currency?.Code,
                Symbol = a.SourceLine.Currency?.Symbol
            },
            TargetLine = new
            {
                TransactionId = a.TargetLineId,
                Reference = a.TargetLine.Journal.Reference,
                Narration = a.TargetLine.Narration ?? a.TargetLine.Journal.Description,
                Amount = a.TargetLine.Debit > 0 ? a.TargetLine.Debit : -a.TargetLine.Credit,
                Currency = a.TargetLine.Currency?.Code,
                Symbol = a.TargetLine.Currency?.Symbol
            }
        });
        return Ok(result);
    }

    /// <summary>
    /// Failures while removing a supplier allocation come back as a 400 with the exception message.
    /// </summary>
    [HttpDelete("supplier/unallocate/{allocationId}")]
    public async Task<IActionResult> UnallocateSupplierTransaction(Guid allocationId)
    {
        try
        {
            await _supplierReporting.UnallocateTransactionAsync(allocationId);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Any exception from building the report is reduced to its message in a 400 response.
    /// </summary>
    [HttpGet("management-report/{periodId}")]
    public async Task<ActionResult<List<ManagementReportRow>>> GetManagementReport(Guid periodId)
    {
        try
        {
            var result = await _reportingService.GetManagementReportAsync(periodId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Takes no filters; the whole reconciliation is produced in one call and any failure becomes a
    /// 400 with the message.
    /// </summary>
    [HttpGet("inventory-reconciliation")]
    public async Task<ActionResult<List<InventoryReconciliationRow>>> GetInventoryReconciliation()
    {
        try
        {
            var result = await _inventoryRecon.GetReconciliationReportAsync();
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Body for VAT finalization; Name starts as an empty string, so a body without it reaches the
    /// service as empty text rather than null, while missing Start or End bind as
    /// DateTime.MinValue.
    /// </summary>
    public class FinalizeVatRequest
    {
        public string Name { get; set; } = string.Empty;
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
