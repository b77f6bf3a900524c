/*
 * Declares operations that render documents and reports as PDF byte arrays, each returned
 * asynchronously. Sales and purchase documents, payslips and leave history are keyed by Guid,
 * while payroll reports take an integer period id. The company leave report takes an optional
 * start and end date.
 */
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talnomex.Backend.Services.Accounting
{
    public interface IPdfService
    {
        Task<byte[]> GenerateSalesDocumentPdfAsync(Guid documentId);
        Task<byte[]> GeneratePurchaseDocumentPdfAsync(Guid documentId);
        Task<byte[]> GeneratePayslipPdfAsync(Guid payslipId);
        /// <summary>
        /// Unlike GeneratePayslipPdfAsync, this receives an employee object instead of a stored
        /// payslip id.
        /// </summary>
        Task<byte[]> GenerateDraftPayslipPdfAsync(PayrollEmployee employee);
        Task<byte[]> GenerateLeaveHistoryPdfAsync(Guid employeeId);
        Task<byte[]> GenerateCompanyLeaveReportPdfAsync(DateTime? startDate, DateTime? endDate);
        Task<byte[]> GeneratePayRegisterPdfAsync(int periodId);
        Task<byte[]> GenerateEmployeeVariancePdfAsync(int periodId);
        Task<byte[]> GenerateLoanSummaryPdfAsync(int periodId);
        Task<byte[]> GenerateRetirementFundingReportPdfAsync(int periodId);
        Task<byte[]> GenerateYearToDateDetailPdfAsync(int periodId);
        Task<byte[]> GenerateMedicalAidReportPdfAsync(int periodId);
        Task<byte[]> GenerateNettPayListPdfAsync(int periodId);
        Task<byte[]> GenerateEmp201ReturnPdfAsync(int periodId);
        Task<byte[]> GenerateTaxReconciliationPdfAsync(int periodId);
        Task<byte[]> GenerateWeeklyTimesheetPdfAsync(int periodId);
        /// <summary>
        /// The customer statement and the supplier remittance both take prebuilt StatementReport
        /// data along with the date range, and their customer or supplier id may be null.
        /// </summary>
        Task<byte[]> GenerateStatementPdfAsync(Guid? customerId, DateTime start, DateTime end, StatementReport statementData);
        Task<byte[]> GenerateRemittancePdfAsync(Guid? supplierId, DateTime start, DateTime end, StatementReport remittanceData);
    }
}
