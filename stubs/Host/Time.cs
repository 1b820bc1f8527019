// Stand-in for the host: day numbers and the day-start shift. A day number counts the days since
// 0001-01-01; a day starts at midnight plus the shift that the setting "day_start_shift" holds
// (a time span such as "04:00"; none by default).
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Client.Iteration
{
    public static class DayNumbers
    {
        public static int ToDayNumber(this DateTime date) => (int)(date.Date.Ticks / TimeSpan.TicksPerDay);

        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            new DateTime(date * TimeSpan.TicksPerDay, DateTimeKind.Local) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => (date + 1).AsStartDateTime(dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    using Finkit.ManicTime.Client.Iteration;
    using Finkit.ManicTime.Shared.DayStartShifting;

    public class DayStartShift
    {
        public const string SettingName = "day_start_shift";
        readonly TimeSpan _shift;

        public DayStartShift(TimeSpan shift) => _shift = shift;

        public DayStartShift(GlobalAppSettings settings)
            : this(settings.GetSnapshot().GetDayStartShift())
        {
        }

        public static implicit operator TimeSpan(DayStartShift shift) => shift._shift;

        /// <summary>The moment that ends the given day, in local time.</summary>
        public DateTimeOffset ShiftTimeStampBackwards(int date) => new DateTimeOffset(date.AsEndDateTime(_shift));
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Client.Iteration;

    public static class DayStartShiftAppSettingsExtensions
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            new DayStartShift(settings.Get<TimeSpan?>(DayStartShift.SettingName) ?? TimeSpan.Zero);
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The clock time that a shifted time stands for on the calendar.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The calendar date of a time that no shift applies to.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;

        /// <summary>The date of the day that the time falls on under the shift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int date, DayStartShift dayStartShift) => date.AsStartDateTime((TimeSpan)dayStartShift);

        public static DateTime AsEndDateTime(int date, DayStartShift dayStartShift) => date.AsEndDateTime((TimeSpan)dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class ClockTimeExtensions
    {
        /// <summary>The time as the local clock shows it.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Local ? time : time.ToLocalTime();
    }
}
