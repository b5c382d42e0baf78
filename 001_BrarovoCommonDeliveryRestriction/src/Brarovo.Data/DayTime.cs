using System;

namespace Brarovo.Data
{
    /// <summary>
    /// A time of day in minutes since midnight.
    /// </summary>
    public class DayTime
    {
        public DayTime(int minutes)
        {
            Minutes = minutes;
        }

        public int Minutes { get; }

        public TimeSpan ToTimeSpan()
        {
            return TimeSpan.FromMinutes(Minutes);
        }

        public override string ToString()
        {
            return ToTimeSpan().ToString(@"hh\:mm");
        }
    }

    public static class DayOfWeekExtensions
    {
        /// <summary>
        /// The bit of a weekday in WeekMap: Monday is bit 0, Sunday bit 6.
        /// </summary>
        public static int GetDayOfWeekNumber(this DayOfWeek dayOfWeek)
        {
            return ((int)dayOfWeek + 6) % 7;
        }
    }
}
