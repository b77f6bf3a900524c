using System;

namespace Talnomex.Backend.Models;

/// <summary>
/// One allocation of a cash book line to a customer or supplier document, kept in
/// CashBankTransactionLine.AllocationsJson. TargetLineId names the journal line directly; InvoiceId
/// names the document (or, failing that, is tried as a journal line id).
/// </summary>
public class CashBankLineAllocation
{
    public Guid InvoiceId { get; set; }

    public Guid TargetLineId { get; set; }

    public decimal Amount { get; set; }

    public decimal ForeignAmount { get; set; }
}
