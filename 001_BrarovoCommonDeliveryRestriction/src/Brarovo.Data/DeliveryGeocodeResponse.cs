using System.Collections.Generic;

namespace Brarovo.Data
{
    /// <summary>
    /// The geocoding service's answer: the zones that hold the address and where it is, or which
    /// kind of failure happened.
    /// </summary>
    public class DeliveryGeocodeResponse
    {
        public DeliveryGeocodeResponse(ICollection<string> zones, decimal? latitude, decimal? longitude, bool error = false, bool addressNotFoundError = false)
        {
            Zones = zones;
            Latitude = latitude;
            Longitude = longitude;
            Error = error;
            AddressNotFoundError = addressNotFoundError;
        }

        public ICollection<string> Zones { get; }

        public decimal? Latitude { get; }

        public decimal? Longitude { get; }

        public bool Error { get; }

        public bool AddressNotFoundError { get; }
    }
}
