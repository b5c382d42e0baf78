/*
 * The external assignation service's verdict and location data; only IsAllowed and RejectCause
 * have public setters, the rest is fixed by the constructor.
 */
using System;

namespace Brarovo.Data
{
    /// <summary>
    /// The external assignation service's answer: the terminal that takes the order, or why none.
    /// </summary>
    public class AssignationResponse
    {
        public AssignationResponse(bool isAllowed, string rejectCause, long deliveryDurationInMinutes, Guid? deliveryTerminalId,
                                   string addressId, decimal? latitude, decimal? longitude)
        {
            IsAllowed = isAllowed;
            RejectCause = rejectCause;
            DeliveryDurationInMinutes = deliveryDurationInMinutes;
            DeliveryTerminalId = deliveryTerminalId;
            AddressId = addressId;
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Settable, unlike the terminal, duration and coordinates, so the verdict can be changed
        /// after the answer is built; change RejectCause with it.
        /// </summary>
        public bool IsAllowed { get; set; }

        public string RejectCause { get; set; }

        public long DeliveryDurationInMinutes { get; }

        public Guid? DeliveryTerminalId { get; }

        public string AddressId { get; }

        public decimal? Latitude { get; }

        public decimal? Longitude { get; }
    }
}
