/*
 * Checks an order against delivery restriction settings. FindItemsByZones narrows the restriction
 * items to the order's zones, FitToDate tests the weekday and the time window, and CheckMinSum
 * tests the order sum. Each check returns a CheckConditionResult that either allows or rejects
 * with a localized message, and it carries the delivery duration along. The restriction flags
 * UseSameRestrictionsOnAllWeek, UseSameWorkTimeInterval and UseSameMinSum switch a check from the
 * per-item values to shared defaults. The class keeps no state, so one instance can serve every
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Common.DeliveryRestrictions.Properties;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Common.DeliveryRestrictions
{
    internal class DeliveryRestrictionsValidator
    {
        [NotNull]
        internal IDeliveryRestrictionItem[] FindItemsByZones(
            [NotNull] IDeliveryRestrictions restrictions,
            [NotNull] ICollection<string> zonesNames)
        {
            if (restrictions == null) throw new ArgumentNullException(nameof(restrictions));
            // Items keep their original order, and the result is an empty array when no zone
            // matches. Zone equality is whatever zonesNames.Contains uses, so case handling
            // follows the collection passed in.
            return restrictions.Restrictions.Where(r => zonesNames.Contains(r.Zone)).ToArray();
        }

        [NotNull]
        internal CheckConditionResult FitToDate(
            [NotNull] IDeliveryRestrictions restrictions,
            [CanBeNull] IDeliveryRestrictionItem item,
            DateTime? checkedDate,
            long deliveryDurationInMinutes)
        {
            if (restrictions == null) throw new ArgumentNullException(nameof(restrictions));
            // With no date there is nothing to test, so the delivery is allowed.
            if (!checkedDate.HasValue)
                return CheckConditionResult.CreateAllow();

            // The delivery is treated as a span that ends at checkedDate and starts the duration
            // earlier. The start must fall inside the window and the end must not pass it. For
            // example, checkedDate 10:30 with a 60-minute duration gives a start of 09:30.
            DateTime oldestDate = checkedDate.Value.AddMinutes(-deliveryDurationInMinutes);
            // Builds one bit per weekday to test against the item's WeekMap bit mask. The day
            // comes from the span's start, so it can be the previous day when the span crosses
            // midnight.
            int dayOfWeek = 1 << oldestDate.DayOfWeek.GetDayOfWeekNumber();

            // The week test passes when all days share the same rules, or when there is no item to
            // restrict by.
            bool fitWeek = restrictions.UseSameRestrictionsOnAllWeek ||
                           item == null ||
                           (dayOfWeek & item.WeekMap) > 0;

            if (!fitWeek)
            {
                return CheckConditionResult.Reject( Resources.DayOfTheWeekIsUnacceptable, deliveryDurationInMinutes);
            }

            if (restrictions.UseSameWorkTimeInterval)
            {
                return CheckFrom(restrictions.DefaultFrom, restrictions.DefaultTo, oldestDate) &&
                       CheckTo(restrictions.DefaultFrom, restrictions.DefaultTo, checkedDate.Value)
                           ? CheckConditionResult.CreateAllow()
                           : CheckConditionResult.Reject(
                               string.Format( Resources.DeliveryTimeIsUnacceptable,
                                   restrictions.DefaultFrom.ToTimeSpan().ToString(@"hh\:mm"),
                                   restrictions.DefaultTo.ToTimeSpan().ToString(@"hh\:mm")),
                               deliveryDurationInMinutes);
            }

            // Without an item, no per-item time window is enforced.
            return item == null ||
                   (CheckFrom(item.From, item.To, oldestDate) && CheckTo(item.From, item.To, checkedDate.Value))
                       ? CheckConditionResult.CreateAllow()
                       : CheckConditionResult.Reject( Resources.DeliveryTimeIsUnacceptableToRestrictionItem, deliveryDurationInMinutes);
        }

        /// <summary>
        /// Tests whether a start time lies in the from–to window, in whole minutes since midnight.
        /// A missing from means no lower bound. When to is later than from, the window stays within
        /// one day; otherwise it wraps past midnight. For from 22:00 (1320) and to 02:00 (120),
        /// 23:30 (1410) passes through the second clause and 12:00 (720) fails both clauses.
        /// </summary>
        private bool CheckFrom(DayTime from, DayTime to, DateTime checkedDate)
        {
            if (from == null)
                return true;
            if (to == null || to.Minutes > from.Minutes)
            {
                // Truncating drops the seconds, so 09:59:59 counts as minute 599 and fails a 10:00
                // start.
                return Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) >= from.Minutes;
            }
            return Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) <= to.Minutes ||
                   Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) >= from.Minutes;
        }

        /// <summary>
        /// Counterpart of CheckFrom for the end of the span. A to of 0 minutes (midnight) counts as
        /// no upper limit in both branches. For a window from 22:00 to 02:00, an end at 01:00 (60)
        /// passes because 60 &lt;= 120.
        /// </summary>
        private bool CheckTo(DayTime from, DayTime to, DateTime checkedDate)
        {
            if (to == null)
                return true;
            if (from == null || to.Minutes > from.Minutes)
            {
                return to.Minutes == 0 || Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) <= to.Minutes;
            }
            return to.Minutes == 0 ||
                   Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) >= from.Minutes ||
                   Math.Truncate(checkedDate.TimeOfDay.TotalMinutes) <= to.Minutes;
        }

        [NotNull]
        internal CheckConditionResult CheckMinSum(
            [NotNull] IDeliveryRestrictions restrictions,
            [CanBeNull] IDeliveryRestrictionItem item,
            decimal? checkedSum,
            bool isCourierDelivery,
            long deliveryDurationInMinutes)
        {
            // The minimum sum only applies to courier delivery with a known sum; anything else is
            // allowed.
            if (!checkedSum.HasValue || !isCourierDelivery)
            {
                return CheckConditionResult.CreateAllow();
            }
            if (restrictions.UseSameMinSum)
            {
                // A null DefaultMinSum counts as a minimum of 0.
                return checkedSum >= restrictions.DefaultMinSum.GetValueOrDefault()
                    ? CheckConditionResult.CreateAllow()
                    : CheckConditionResult.Reject(
                        string.Format(Resources.SumIsLessThenMinimum, restrictions.DefaultMinSum.GetValueOrDefault()),
                        deliveryDurationInMinutes);
            }

            // With no item, any sum is allowed. A null item.MinSum counts as 0 the same way.
            return item == null || checkedSum >= item.MinSum.GetValueOrDefault()
                ? CheckConditionResult.CreateAllow()
                : CheckConditionResult.Reject(string.Format(Resources.SumIsLessThenMinimum, item.MinSum.GetValueOrDefault()),
                    deliveryDurationInMinutes);
        }
    }
}
