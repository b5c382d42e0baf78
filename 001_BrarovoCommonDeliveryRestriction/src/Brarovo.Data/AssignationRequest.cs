using System;
using System.Collections.Generic;

namespace Brarovo.Data
{
    /// <summary>
    /// An order as the external assignation service takes it.
    /// </summary>
    public class AssignationRequest
    {
        public AssignationRequest(bool isCourierDelivery, string deliveryDate, decimal? deliverySum, decimal? discountSum, bool forVerifying,
                                  AssignationAddress address, IEnumerable<AssignationOrderItem> orderItems, Guid? selectedDeliveryTerminalId)
        {
            IsCourierDelivery = isCourierDelivery;
            DeliveryDate = deliveryDate;
            DeliverySum = deliverySum;
            DiscountSum = discountSum;
            ForVerifying = forVerifying;
            Address = address;
            OrderItems = orderItems;
            SelectedDeliveryTerminalId = selectedDeliveryTerminalId;
        }

        public bool IsCourierDelivery { get; }

        public string DeliveryDate { get; }

        public decimal? DeliverySum { get; }

        public decimal? DiscountSum { get; }

        /// <summary>
        /// True when the selected terminal is to be verified, false when one is to be found.
        /// </summary>
        public bool ForVerifying { get; }

        public AssignationAddress Address { get; }

        public IEnumerable<AssignationOrderItem> OrderItems { get; }

        public Guid? SelectedDeliveryTerminalId { get; }
    }
}
