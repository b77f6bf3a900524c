using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Services.Reporting;

namespace Talnomex.Backend.Controllers;

/// <summary>
/// Every analytics route requires an authenticated caller; no endpoint here overrides the
/// class-level Authorize.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AnalyticsController : ControllerBase
{
    /// <summary>
    /// All figures come from the reporting service; this controller only maps routes to service
    /// calls and wraps nothing except DSO and DPO.
    /// </summary>
    private readonly AnalyticsService _analyticsService;

    public AnalyticsController(AnalyticsService analyticsService)
    {
        _analyticsService = analyticsService;
    }

    /// <summary>
    /// Advanced AR Forecasting (6-month cash projection weighting statistical open invoices + active online orders)
    /// </summary>
    [HttpGet("AR/CashFlowForecast")]
    public async Task<IActionResult> GetArCashFlowForecast()
    {
        // The service result is returned as-is, so the response shape is whatever the service
        // object serializes to.
        return Ok(await _analyticsService.GetArCashFlowForecastAsync());
    }

    /// <summary>
    /// Calculates Days Sales Outstanding (DSO) across parameterized fiscal months
    /// </summary>
    [HttpGet("AR/DSO")]
    public async Task<IActionResult> GetDso()
    {
        // DSO is wrapped in an object with a "data" property, unlike most routes here; clients
        // reading DSO must unwrap it.
        return Ok(new { data = await _analyticsService.GetCurrentDsoAsync() });
    }

    /// <summary>
    /// Identifies top 10 most profitable customers based on gross revenue and margin percentages
    /// </summary>
    [HttpGet("AR/CustomerProfitability")]
    public async Task<IActionResult> GetCustomerProfitability()
    {
        return Ok(await _analyticsService.GetCustomerProfitabilityAsync());
    }

    /// <summary>
    /// Returns real-time credit limit exposure and alert thresholds for top open balances
    /// </summary>
    [HttpGet("AR/CreditExposure")]
    public async Task<IActionResult> GetCreditExposure()
    {
        return Ok(await _analyticsService.GetCreditExposureAsync());
    }

    /// <summary>
    /// Calculates bad debts provisioning reserves based on aging buckets
    /// </summary>
    [HttpGet("AR/BadDebtProvisioning")]
    public async Task<IActionResult> GetBadDebtProvisioning()
    {
        return Ok(await _analyticsService.GetBadDebtProvisioningAsync());
    }

    /// <summary>
    /// Calculates total sales performance by salesperson (Quotations vs. Orders vs. Invoices)
    /// </summary>
    [HttpGet("AR/SalesBySalesperson")]
    public async Task<IActionResult> GetSalesBySalesperson()
    {
        return Ok(await _analyticsService.GetSalesBySalespersonAsync());
    }

    /// <summary>
    /// Lists top-selling customers by transaction value
    /// </summary>
    [HttpGet("AR/TopCustomers")]
    public async Task<IActionResult> GetTopCustomers()
    {
        return Ok(await _analyticsService.GetTopCustomersAsync());
    }

    /// <summary>
    /// Advanced AP Analytics: Get intelligent payment scheduling suggestions with due date priority
    /// </summary>
    [HttpGet("AP/SuggestedPayments")]
    public async Task<IActionResult> GetSuggestedPayments()
    {
        return Ok(await _analyticsService.GetSuggestedPaymentsAsync());
    }

    /// <summary>
    /// Calculates committed costs across open Purchase Orders (staged/in-progress) to forecast upcoming expenses
    /// </summary>
    [HttpGet("AP/OpenPoCommitments")]
    public async Task<IActionResult> GetOpenPoCommitments()
    {
        return Ok(await _analyticsService.GetOpenPoCommitmentsAsync());
    }

    /// <summary>
    /// Returns supplier spend volume distribution, ROI %, and Pareto classification (A/B/C tiers)
    /// </summary>
    [HttpGet("AP/SupplierSpend")]
    public async Task<IActionResult> GetSupplierSpendAnalysis()
    {
        return Ok(await _analyticsService.GetTopSpendersByTransactionsAsync());
    }

    /// <summary>
    /// Calculates vendor performance scoring using timely payment compliance and invoice-PO-GRN 3-way match pass/fail success rates
    /// </summary>
    [HttpGet("AP/VendorPerformance")]
    public async Task<IActionResult> GetVendorPerformance()
    {
        return Ok(await _analyticsService.GetVendorPerformanceAsync());
    }

    /// <summary>
    /// Calculates Days Payable Outstanding (DPO) across parameterized fiscal months
    /// </summary>
    [HttpGet("AP/DPO")]
    public async Task<IActionResult> GetDpo()
    {
        // Same "data" wrapper as DSO, so DSO and DPO responses share a shape that differs from the
        // other AP routes.
        return Ok(new { data = await _analyticsService.CalculateDPOAsync() });
    }

    /// <summary>
    /// Withholding tax compliance report (RA 8424)
    /// </summary>
    [HttpGet("AP/WithholdingTax")]
    public async Task<IActionResult> GetWithholdingTaxReport()
    {
        return Ok(await _analyticsService.GetWithholdingTaxExposureAsync());
    }

    /// <summary>
    /// Get 12-month income, expenses, and net income trends
    /// </summary>
    [HttpGet("Trends12Month")]
    public async Task<IActionResult> GetTwelveMonthTrends(
        [FromQuery] Guid? endPeriodId = null,
        [FromQuery] DateTime? endDate = null)
    {
        // Both filters are optional and passed through unchanged; choosing between a period id and
        // a date, or a default when both are null, is left to the service.
        return Ok(await _analyticsService.GetTwelveMonthTrendAsync(endPeriodId, endDate));
    }

    /// <summary>
    /// Get monthly and EOM forecast for sales and net income
    /// </summary>
    [HttpGet("MonthlyForecast")]
    public async Task<IActionResult> GetMonthlyForecast(
        [FromQuery] Guid? periodId = null,
        [FromQuery] int? asOfDay = null)
    {
        // A null asOfDay is forwarded as null, and any range check on the day value belongs to the
        // service.
        return Ok(await _analyticsService.GetPnlAnalyticsAsync(periodId, asOfDay));
    }

    /// <summary>
    /// Get financial year indexed forecasting profiles (Liquid Income, Opex, Asset Wealth, Yield progression)
    /// </summary>
    [HttpGet("FinancialForecast")]
    public async Task<IActionResult> GetFinancialForecast(
        [FromQuery] Guid? financialYearId = null)
    {
        // A missing financialYearId reaches the service as null; this route does no defaulting of
        // its own.
        return Ok(await _analyticsService.GetFinancialYearForecastReportAsync(financialYearId));
    }

    /// <summary>
    /// Get financial year indexed cash flow projection streams (Operating, Investing, Financing)
    /// </summary>
    [HttpGet("CashFlowForecast")]
    public async Task<IActionResult> GetCashFlowForecast(
        [FromQuery] Guid? financialYearId = null)
    {
        // Shares the optional financialYearId contract with the forecast route above, so both
        // should be changed together.
        return Ok(await _analyticsService.GetFinancialYearCashFlowAutofillAsync(financialYearId));
    }
}
