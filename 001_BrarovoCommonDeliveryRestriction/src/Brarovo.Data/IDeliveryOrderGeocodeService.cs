using System;

namespace Brarovo.Data
{
    public interface IDeliveryOrderGeocodeService
    {
        /// <summary>
        /// The zones that hold the address, or the point where one is given.
        /// </summary>
        DeliveryGeocodeResponse FindDeliveryZones(string address, DeliveryZonePoint point, Guid? deliveryId, Guid? orderId);
    }
}
