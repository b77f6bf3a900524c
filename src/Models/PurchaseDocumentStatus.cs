/*
 * Purchase document states with implicit values from zero, so moving a member renumbers those
 * after it.
 */
using System;

namespace Talnomex.Backend.Models
{
    public enum PurchaseDocumentStatus
    {
        Draft,
        Open,
        Posted,
        Paid,
        Void,
        Cancelled,
        Converted,
        PartiallyPaid
    }
}
