using System;
using Brarovo.Data;

namespace Brarovo.Common.Services.DeliveryServices.Restrictions
{
    /// <summary>
    /// One delivery rule: the terminal of a department that serves a zone, with its weekdays,
    /// hours, minimum sum and duration.
    /// </summary>
    public interface IDeliveryRestrictionItem
    {
        Guid? DepartmentId { get; }

        Guid? DeliveryTerminalId { get; }

        string Zone { get; }

        int Priority { get; }

        /// <summary>
        /// One bit a weekday, Monday in bit 0 (see GetDayOfWeekNumber).
        /// </summary>
        int WeekMap { get; }

        DayTime From { get; }

        DayTime To { get; }

        decimal? MinSum { get; }

        long DeliveryDurationInMinutes { get; }

        Guid? DeliveryServiceProductId { get; }
    }
}
