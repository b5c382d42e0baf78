/*
 * Two coordinate pairs: OrderLocation in double for an order's position, DeliveryZonePoint in
 * decimal for the point handed to geocoding; neither changes after construction.
 */
namespace Brarovo.Data
{
    public class OrderLocation
    {
        public OrderLocation(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    public class DeliveryZonePoint
    {
        public DeliveryZonePoint(decimal latitude, decimal longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public decimal Latitude { get; }

        public decimal Longitude { get; }
    }
}
