namespace Talnomex.Backend.Services.Payroll
{
    // ── Parsed leave data model ───────────────────────────────────────────────────

    public class VipParsedLeaveRow
    {
        public string LeaveType { get; set; } = string.Empty;   // "Annual", "Accumulated", "Sick", etc.
        public string RawLabel { get; set; } = string.Empty;   // raw VIP label e.g. "Annual Leave"
        public decimal DaysInCycle { get; set; }   // days entitled this leave year
        public decimal TakenInCycle { get; set; }   // days already consumed in the past
        public decimal DueAtStart { get; set; }   // balance at start of this pay period
        public decimal AccruedThisPeriod { get; set; }   // days accrued in this pay period
        public decimal TakenThisPeriod { get; set; }   // days taken in this pay period
        public decimal DueAtEnd { get; set; }   // closing balance

        /// <summary>Total days taken = cycle takes + this period takes.</summary>
        public decimal TotalTaken => TakenInCycle + TakenThisPeriod;
    }

    public class VipParsedLeaveEmployee
    {
        public string CompanyCode { get; set; } = string.Empty;
        public string CompanyHeader { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string PayPoint { get; set; } = string.Empty;
        public string EmployeeCode { get; set; } = string.Empty;
        public string RawName { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string Initials { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public DateTime? PeriodEndingDate { get; set; }

        /// <summary>
        /// Key = leave type short code e.g. "Annual", "Sick", "Accumulated".
        /// </summary>
        public Dictionary<string, VipParsedLeaveRow> LeaveRows { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Combines the company code with the employee code, so the same employee code under two
        /// companies yields two distinct keys, e.g. "A1:1001" and "B2:1001". A blank or whitespace
        /// company code falls back to the bare employee code.
        /// </summary>
        public string RowKey
            => string.IsNullOrWhiteSpace(CompanyCode)
                ? EmployeeCode
                : $"{CompanyCode}:{EmployeeCode}";

        // ── Convenience accessors ─────────────────────────────────────────────────

        public VipParsedLeaveRow GetRowOrDefault(string leaveType)
        {
            // Lookup ignores case because LeaveRows is built with OrdinalIgnoreCase, so "annual"
            // finds the "Annual" row.
            if (LeaveRows.TryGetValue(leaveType, out var row))
                return row;
            // A missing leave type yields a fresh all-zero row that is not stored in LeaveRows, so
            // callers can read figures without null checks and repeated calls return new
            // instances.
            return new VipParsedLeaveRow { LeaveType = leaveType, RawLabel = leaveType };
        }
    }

    // ── Options & dialog models ───────────────────────────────────────────────────

    public class VipLeaveImportOptions
    {
        /// <summary>
        /// When true, the Accumulated balance is added on top of the Annual entitlement.
        /// So effective Annual = Annual.DueAtEnd + Accumulated.DueAtEnd.
        /// </summary>
        public bool IncludeAccumulatedLeave { get; set; } = false;
        /// <summary>
        /// Holds RowKey values, which take the "company:employeeCode" form, or the bare employee
        /// code when the company code is blank.
        /// </summary>
        public List<string>? SelectedRowKeys { get; set; }
        /// <summary>When true, the import also reconciles individual taken-leave records on the employee.</summary>
        public bool SyncTakenLeaveRecords { get; set; } = true;
    }
    public class VipLeaveEmployeePreviewDto
    {
        public string RowKey { get; set; } = string.Empty;       // company:employeeCode
        public string CompanyCode { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string PayPoint { get; set; } = string.Empty;
        public string EmployeeCode { get; set; } = string.Empty;
        public string PdfFullName { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string Initials { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public DateTime? PeriodEndingDate { get; set; }

        // System employee — resolved during preview
        public bool ExistsInDatabase { get; set; }
        public Guid? ExistingEmployeeId { get; set; }
        public string SystemFullName { get; set; } = string.Empty;
        public string SystemEmployeeCode { get; set; } = string.Empty;
        public string SystemPayFrequency { get; set; } = string.Empty;
        public string? SkipReason { get; set; }

        // ── Current system values (What's Changing) ──────────────────────────────
        public decimal SystemCurrentAnnualBalance { get; set; }
        /// <summary>
        /// An integer, unlike the parsed day figures, which are decimal and can carry fractional
        /// days.
        /// </summary>
        public int SystemCurrentAnnualEntitlement { get; set; }
        public decimal SystemCurrentSickEntitlement { get; set; }
        public decimal SystemCurrentFamilyEntitlement { get; set; }

        // ── Annual block ──────────────────────────────────────────────────────────
        public decimal AnnualDaysInCycle { get; set; }
        public decimal AnnualTakenInCycle { get; set; }
        public decimal AnnualDueAtStart { get; set; }
        public decimal AnnualAccruedThisPeriod { get; set; }
        public decimal AnnualTakenThisPeriod { get; set; }
        /// <summary>
        /// Expected to match VipParsedLeaveRow.TotalTaken for the Annual row, i.e. TakenInCycle +
        /// TakenThisPeriod, e.g. 6 + 1.5 = 7.5.
        /// </summary>
        public decimal AnnualTotalTaken { get; set; }
        public decimal AnnualDueAtEnd { get; set; }

        // ── Accumulated block ─────────────────────────────────────────────────────
        public decimal AccLeaveTaken { get; set; }
        public decimal AccLeaveDueAtStart { get; set; }
        public decimal AccLeaveDueAtEnd { get; set; }

        // ── Resolved effective balance that will be written to the employee ───────
        /// <summary>
        /// What will be set as AnnualLeaveBalance on the employee record.
        /// = AnnualDueAtEnd, or AnnualDueAtEnd + AccLeaveDueAtEnd when
        ///   IncludeAccumulatedLeave = true.
        /// </summary>
        public decimal EffectiveNewAnnualBalance { get; set; }

        // ── Other leave types ─────────────────────────────────────────────────────
        public decimal SickDaysInCycle { get; set; }
        public decimal SickTotalTaken { get; set; }
        public decimal SickDueAtEnd { get; set; }

        public decimal FamilyDaysInCycle { get; set; }
        public decimal FamilyTotalTaken { get; set; }
        public decimal FamilyDueAtEnd { get; set; }

        public decimal MaternityTotalTaken { get; set; }
        public decimal UnpaidTotalTaken { get; set; }

        // ── Row action ────────────────────────────────────────────────────────────
        /// <summary>"Update" = apply, "Skip" = not on system.</summary>
        public string Action { get; set; } = "Skip";
        /// <summary>
        /// Starts empty rather than null, so callers can append or enumerate without a null check.
        /// </summary>
        public List<string> UpdatedFieldsSummary { get; set; } = new List<string>();
    }

    public class VipLeavePreviewResult
    {
        /// <summary>
        /// Counts every employee parsed from the PDFs, whether or not a matching system employee
        /// was found.
        /// </summary>
        public int TotalInPdf { get; set; }
        public int MatchedOnSystemCount { get; set; }
        public int SkippedNotOnSystemCount { get; set; }
        /// <summary>
        /// Sums AnnualDueAtEnd across the preview rows; it includes the accumulated balance only
        /// through TotalAccLeaveDueAtEnd, which is kept separately.
        /// </summary>
        public decimal TotalAnnualDueAtEnd { get; set; }
        public decimal TotalAccLeaveDueAtEnd { get; set; }
        public decimal TotalAnnualTaken { get; set; }
        public decimal TotalSickTaken { get; set; }
        public List<VipLeaveEmployeePreviewDto> Employees { get; set; } = new();
        /// <summary>
        /// Logs and Warnings start as empty lists, so a preview with nothing to report still
        /// serialises them as empty arrays rather than null.
        /// </summary>
        public List<string> Logs { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
    }

    public class VipLeaveCommitResult
    {
        /// <summary>
        /// Reported alongside EmployeesUpdated and EmployeesSkippedNotOnSystem, so all three come
        /// from a single parse of the uploaded files.
        /// </summary>
        public int TotalParsedInPdf { get; set; }
        public int EmployeesUpdated { get; set; }
        public int EmployeesSkippedNotOnSystem { get; set; }
        /// <summary>
        /// Counts individual taken-leave records reconciled, which is separate from the number of
        /// employees updated; it is expected to stay zero when SyncTakenLeaveRecords is false.
        /// </summary>
        public int LeaveRecordsSynced { get; set; }
        public List<string> Logs { get; set; } = new();
    }
}
