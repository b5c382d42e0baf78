/*
 * An order line and its modifiers, each with an id, product name and amount, as carried by
 * AssignationRequest and DeliveryRestrictionsRequest.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Data
{
    public class AssignationOrderItem
    {
        public Guid Id { get; set; }

        public string Product { get; set; }

        public decimal Amount { get; set; }

        public IEnumerable<AssignationOrderItemModifier> Modifiers { get; set; }
    }

    public class AssignationOrderItemModifier
    {
        public Guid Id { get; set; }

        public string Product { get; set; }

        public decimal Amount { get; set; }
    }
}
