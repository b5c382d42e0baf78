/*
 * Decides whether a restriction item applies to a given department and an optional delivery
 * terminal.
 */
using System;
using Brarovo.Common.Services.DeliveryServices.Restrictions;

namespace Brarovo.Common.DeliveryRestrictions.Restrictions
{
    public static class DeliveryRestrictionItemExtentions
    {
        public static bool Restrict(this IDeliveryRestrictionItem item, Guid departmentId, Guid? deliveryTerminalId)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            // Without a terminal, only the department must match. An item with no department
            // counts as Guid.Empty, so it matches only an empty departmentId.
            if (!deliveryTerminalId.HasValue)
            {
                return item.DepartmentId.GetValueOrDefault().Equals(departmentId);
            }
            // With a terminal, an item bound to no terminal applies to every terminal of its
            // department.
            return item.DepartmentId.GetValueOrDefault() == departmentId
                   && (!item.DeliveryTerminalId.HasValue || item.DeliveryTerminalId.Value.Equals(deliveryTerminalId));
        }
    }
}
