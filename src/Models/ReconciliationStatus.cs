/*
 * A reconciliation is either Open, the zero default, or Closed.
 */
namespace Talnomex.Backend.Models
{
    public enum ReconciliationStatus
    {
        Open = 0,
        Closed = 1
    }
}
