/*
 * Plain data shapes for employee self-service requests and responses: a password-reset email, a
 * leave application, a manager's decision, and a leave summary that groups per-type balances into
 * buckets.
 */
namespace Talnomex.Backend.Controllers;

public class EssForgotPasswordRequest
{
    public string Email { get; set; } = string.Empty;
}

public class EssLeaveSubmitForm
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsHalfDay { get; set; } = false;
    public string HalfDayPeriod { get; set; }
    public string Comment { get; set; }
    public string ContactDuringLeave { get; set; }
    public string HandoverNotes { get; set; }
    /// <summary>
    /// Defaults to "Annual", so a request that leaves the type out is treated as annual leave.
    /// </summary>
    public string LeaveType { get; set; } = "Annual";
}

public class EssHodDecisionRequest
{
    public bool Approved { get; set; }
    public string ManagerComment { get; set; }
}

public class EssLeaveSummaryDto
{
    /// <summary>
    /// The three buckets start as empty objects, so a freshly built summary never holds null
    /// buckets.
    /// </summary>
    public LeaveBucketDto Annual { get; set; } = new LeaveBucketDto();
    public LeaveBucketDto Sick { get; set; } = new LeaveBucketDto();
    public LeaveBucketDto FamilyResponsibility { get; set; } = new LeaveBucketDto();
    /// <summary>
    /// Study and unpaid leave carry only a taken total, with no bucket of balances.
    /// </summary>
    public decimal StudyTaken { get; set; }
    public decimal UnpaidTaken { get; set; }
}

public class LeaveBucketDto
{
    public string LeaveType { get; set; } = string.Empty;
    public decimal Entitlement { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal AccruedToDate { get; set; }
    public decimal ApprovedTaken { get; set; }
    public decimal PendingDays { get; set; }
    public decimal AvailableBalance { get; set; }
    public decimal AvailableAfterPending { get; set; }
}
