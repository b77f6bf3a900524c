/*
 * Defines the request and view shapes for weekly timesheets. A save request carries each
 * employee's daily hours, and the view returns a period with its dates and employees.
 * DailyHoursInputDto is used in both directions. The employee view computes hour totals, full days
 * worked and the travel allowance from its Days list and rates on every read, so those values
 * always match the current data.
 */
namespace Talnomex.Backend.Models
{
    public class DailyHoursInputDto
    {
        public DateTime WorkDate { get; set; }

        public decimal NormalHours { get; set; }

        public decimal Overtime15Hours { get; set; }

        public decimal Overtime20Hours { get; set; }

        /// <summary>
        /// If null, application auto-detects from hours.
        /// </summary>
        public bool? IsFullDayOverride { get; set; }

        /// <summary>
        /// Reading IsFullDay gives false when no override is set. Writing it always sets a non-null
        /// override, so assigning it, even to false, turns off auto-detection for that day in
        /// FullDaysWorked.
        /// </summary>
        public bool IsFullDay
        {
            get => IsFullDayOverride ?? false;
            set => IsFullDayOverride = value;
        }

        public DailyHoursInputDto()
        {
        }
    }

    public class EmployeeHoursInput
    {
        public Guid PayrollEmployeeId { get; set; }

        /// <summary>
        /// These rates are nullable, so a missing rate can be told apart from a rate of zero.
        /// </summary>
        public decimal? HourlyRate { get; set; }
        public decimal? WeeklyRate { get; set; }

        /// <summary>
        /// Optional duplicated totals from client.
        /// </summary>
        public decimal NormalHours { get; set; }
        public decimal Overtime15 { get; set; }
        public decimal Overtime20 { get; set; }

        /// <summary>
        /// Optional override for travel/full-day allowance.
        /// If null, backend should auto-detect from Days.
        /// </summary>
        public int? FullDaysWorked { get; set; }
        /// <summary>
        /// This is nullable, so a missing amount can be told apart from an amount of zero.
        /// </summary>
        public decimal? TravelAllowanceAmount { get; set; }

        /// <summary>
        /// Used if FullDaysWorked is not supplied.
        /// </summary>
        public decimal DailyTravelRate { get; set; } = 500.00m;
        public List<DailyHoursInputDto> Days { get; set; } = new();
    }

    public class WeeklyTimesheetSaveRequest
    {
        public bool Finalize { get; set; }

        /// <summary>
        /// This rate defaults to 500.00 when the client does not send one.
        /// </summary>
        public decimal DefaultDailyTravelRate { get; set; } = 500.00m;

        public List<EmployeeHoursInput> Employees { get; set; } = new();
    }

    public class WeeklyTimesheetEmployeeViewDto
    {
        public Guid PayrollEmployeeId { get; set; }

        public string EmployeeCode { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string Frequency { get; set; } = "Weekly";

        public decimal HourlyRate { get; set; }
        public decimal WeeklyRate { get; set; }
        public decimal BasicSalary { get; set; }

        public decimal StandardDailyHours { get; set; } = 8m;
        public decimal StandardWeeklyHours { get; set; } = 40m;
        public decimal StandardMonthlyHours { get; set; } = 173.33m;

        public decimal DailyTravelRate { get; set; } = 500.00m;

        public List<DailyHoursInputDto> Days { get; set; } = new();

        /// <summary>
        /// The null-conditional operator makes a null Days list give zero instead of throwing an
        /// exception.
        /// </summary>
        public decimal TotalNormalHours => Days?.Sum(d => d.NormalHours) ?? 0m;

        public decimal TotalOvertime15Hours => Days?.Sum(d => d.Overtime15Hours) ?? 0m;

        public decimal TotalOvertime20Hours => Days?.Sum(d => d.Overtime20Hours) ?? 0m;

        /// <summary>
        /// A day's explicit override wins when it is set. Otherwise the day counts when NormalHours
        /// reaches StandardDailyHours, with a fallback of 8 when that standard is zero or negative.
        /// For example, with a standard of 8, days of 8 hours, 7.5 hours, and 4 hours with an
        /// override of true give 2 full days.
        /// </summary>
        public int FullDaysWorked =>
            Days?.Count(d =>
                d.IsFullDayOverride ??
                (StandardDailyHours > 0
                    ? d.NormalHours >= StandardDailyHours
                    : d.NormalHours >= 8m)) ?? 0;

        /// <summary>
        /// For example, 3 full days at 500.00 gives 1500.00. Rounding to 2 places only changes the
        /// result when the rate has more decimal places than that.
        /// </summary>
        public decimal TravelAllowanceAmount =>
            Math.Round(FullDaysWorked * DailyTravelRate, 2);
    }

    public class WeeklyTimesheetPeriodViewDto
    {
        public int PeriodId { get; set; }

        public string PeriodName { get; set; } = string.Empty;
        public string Frequency { get; set; } = "Weekly";

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime PaymentDate { get; set; }

        public bool IsProcessed { get; set; }

        public bool IsJournalPosted { get; set; }
        public bool IsNetJournalPosted { get; set; }
        public bool IsTaxJournalPosted { get; set; }

        public bool HasSavedTimesheet { get; set; }

        public decimal DefaultDailyTravelRate { get; set; } = 500.00m;

        public List<DateTime> Dates { get; set; } = new();

        public List<WeeklyTimesheetEmployeeViewDto> Employees { get; set; } = new();
    }
}
