/*
 * Carries one verdict on an order, built only through the static factories because the constructor
 * is private; each factory fixes Allow, Error and DeliveryDurationInMinutes and fills in the
 * optional fields its case needs. An allow result may name a restriction item and its terminal, a
 * terminal with geocoded address data, or neither, and only in that last case is the duration also
 * copied into DefaultTerminalDeliveryDurationInMinutes. Location and the request hash stay
 * settable after creation.
 */
using System;
using Brarovo.Common.Services.DeliveryServices.Restrictions;

namespace Brarovo.Data
{
    /// <summary>
    /// Whether an order may be delivered: allowed, with the terminal or item that takes it and an
    /// optional warning, or rejected with the reason.
    /// </summary>
    public class CheckConditionResult
    {
        private CheckConditionResult(bool allow, string error, long deliveryDurationInMinutes)
        {
            Allow = allow;
            Error = error;
            DeliveryDurationInMinutes = deliveryDurationInMinutes;
        }

        public bool Allow { get; }

        public string Error { get; }

        public string Attention { get; private set; }

        public IDeliveryRestrictionItem AllowedItem { get; private set; }

        public Guid? DeliveryTerminalId { get; private set; }

        public long DeliveryDurationInMinutes { get; }

        /// <summary>
        /// The duration of an allowed order that no terminal was chosen for.
        /// </summary>
        public long? DefaultTerminalDeliveryDurationInMinutes { get; private set; }

        public string AddressExternalId { get; private set; }

        public OrderLocation Location { get; set; }

        public string DeliveryRestrictionsRequestHash { get; set; }

        public static CheckConditionResult CreateAllow()
        {
            // Allow with no terminal, attention or duration;
            // DefaultTerminalDeliveryDurationInMinutes becomes 0, not null.
            return CreateAllow(0);
        }

        public static CheckConditionResult CreateAllow(long deliveryDurationInMinutes, string attention = null)
        {
            return new CheckConditionResult(true, null, deliveryDurationInMinutes)
            {
                Attention = attention,
                DefaultTerminalDeliveryDurationInMinutes = deliveryDurationInMinutes
            };
        }

        /// <summary>
        /// Reads the terminal from item, so item must not be null;
        /// DefaultTerminalDeliveryDurationInMinutes stays null here.
        /// </summary>
        public static CheckConditionResult CreateAllow(IDeliveryRestrictionItem item, long deliveryDurationInMinutes)
        {
            return new CheckConditionResult(true, null, deliveryDurationInMinutes)
            {
                AllowedItem = item,
                DeliveryTerminalId = item.DeliveryTerminalId
            };
        }

        public static CheckConditionResult CreateAllow(Guid? deliveryTerminalId, long deliveryDurationInMinutes, string addressExternalId, OrderLocation location)
        {
            return new CheckConditionResult(true, null, deliveryDurationInMinutes)
            {
                DeliveryTerminalId = deliveryTerminalId,
                AddressExternalId = addressExternalId,
                Location = location
            };
        }

        /// <summary>
        /// A rejection still carries a duration and, when given, the address id and location;
        /// AllowedItem, DeliveryTerminalId and Attention stay null.
        /// </summary>
        public static CheckConditionResult Reject(string error, long deliveryDurationInMinutes, string addressExternalId = null, OrderLocation location = null)
        {
            return new CheckConditionResult(false, error, deliveryDurationInMinutes)
            {
                AddressExternalId = addressExternalId,
                Location = location
            };
        }
    }
}
