/*
 * Gives IDeliveryRestrictions extension methods for the date check and the minimum-sum check. Both
 * forward to one shared, stateless validator instance.
 */
using System;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Data;

namespace Brarovo.Common.DeliveryRestrictions.Restrictions
{
    public static class DeliveryRestrictionsExtentions
    {
        private static readonly DeliveryRestrictionsValidator Validator = new DeliveryRestrictionsValidator();

        /// <summary>
        /// The date is non-nullable here, so the validator's allow-when-no-date branch is never
        /// taken through this method.
        /// </summary>
        [NotNull]
        public static CheckConditionResult FitToDate(
            this IDeliveryRestrictions restrictions,
            [CanBeNull] IDeliveryRestrictionItem item,
            DateTime checkedDate,
            long deliveryDurationInMinutes) => Validator.FitToDate(restrictions, item, checkedDate, deliveryDurationInMinutes);

        /// <summary>
        /// The sum is always present here, so only the courier flag can skip the minimum-sum check.
        /// </summary>
        [NotNull]
        public static CheckConditionResult CheckMinSum(
            [NotNull] this IDeliveryRestrictions restrictions,
            [CanBeNull] IDeliveryRestrictionItem item,
            decimal checkedSum,
            bool isCourierDelivery,
            long deliveryDurationInMinutes) => Validator.CheckMinSum(restrictions, item, checkedSum, isCourierDelivery, deliveryDurationInMinutes);
    }
}
