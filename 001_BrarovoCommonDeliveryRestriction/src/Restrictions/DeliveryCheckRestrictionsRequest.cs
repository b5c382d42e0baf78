/*
 * Extends a restriction request with call-center, department, terminal and switch-off fields. It
 * can filter restriction items down to those matching the request's department and, when set, its
 * delivery terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Data;

namespace Brarovo.Common.DeliveryRestrictions.Restrictions
{
    public class DeliveryCheckRestrictionsRequest : DeliveryRestrictionsRequest
    {
        public bool IsCallCenter { get; set; }

        public Guid DepartmentId { get; set; }

        public Guid? DeliveryTerminalId { get; set; }

        public bool DisableCheckRestrictions { get; set; }

        public IEnumerable<IDeliveryRestrictionItem> Restrict([NotNull] IEnumerable<IDeliveryRestrictionItem> items)
        {
            // The filter is lazy and runs only when enumerated. The per-item match rule is the
            // Restrict extension.
            return items.Where(i => i.Restrict(DepartmentId, DeliveryTerminalId));
        }
    }
}
