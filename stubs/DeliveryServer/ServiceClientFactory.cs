// STAND-IN for the product's server, reached through ServiceClientFactory: its external
// assignation service and its geocoding service. It runs in-process; its answers come from the
// addresses the caller gives it with AddAddress (their point, zones and terminal), an unknown
// address is "not found", and with IsReachable false every call throws BrarovoServiceException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Brarovo.Data;

namespace Brarovo.Framework.Common
{
    public static class ServiceClientFactory
    {
        private static readonly List<ServerAddress> Addresses = new List<ServerAddress>();

        public static DeliveryExternalAssignationServiceClient DeliveryExternalAssignationService { get; } = new DeliveryExternalAssignationServiceClient();

        public static DeliveryOrderGeocodeServiceClient DeliveryOrderGeocodeService { get; } = new DeliveryOrderGeocodeServiceClient();

        public static bool IsReachable { get; set; } = true;

        public static bool IsExternalAssignationEnabled { get; set; }

        /// <summary>
        /// Makes the server know an address: where it is, the zones that hold it, and the terminal
        /// that the assignation service gives it, with its delivery duration.
        /// </summary>
        public static void AddAddress(string raw, decimal latitude, decimal longitude, Guid? deliveryTerminalId, long deliveryDurationInMinutes, params string[] zones)
        {
            lock (Addresses)
                Addresses.Add(new ServerAddress((Addresses.Count + 1).ToString(), raw, latitude, longitude, deliveryTerminalId, deliveryDurationInMinutes, zones));
        }

        /// <summary>
        /// Forgets every address and makes the server reachable, with assignation disabled.
        /// </summary>
        public static void Reset()
        {
            lock (Addresses)
                Addresses.Clear();
            IsReachable = true;
            IsExternalAssignationEnabled = false;
        }

        /// <summary>
        /// The address by its text, ignoring case, or else by its point.
        /// </summary>
        internal static ServerAddress Find(string raw, DeliveryZonePoint point)
        {
            lock (Addresses)
                return string.IsNullOrWhiteSpace(raw)
                           ? Addresses.FirstOrDefault(a => point != null && a.Latitude == point.Latitude && a.Longitude == point.Longitude)
                           : Addresses.FirstOrDefault(a => string.Equals(a.Raw, raw.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class DeliveryExternalAssignationServiceClient
    {
        internal DeliveryExternalAssignationServiceClient()
        {
        }

        public ServiceCall<bool> IsEnabled()
        {
            return new ServiceCall<bool>(() => ServiceClientFactory.IsExternalAssignationEnabled);
        }

        /// <summary>
        /// Gives the order the terminal of its address; when verifying, allows it only for that
        /// terminal.
        /// </summary>
        public ServiceCall<AssignationResponse> AssignDeliveryToTerminal(AssignationRequest request)
        {
            return new ServiceCall<AssignationResponse>(() =>
            {
                var address = ServiceClientFactory.Find(request.Address?.Raw, null);
                if (address?.DeliveryTerminalId == null)
                    return new AssignationResponse(false, "No terminal delivers to this address.", 0, null, address?.Id, address?.Latitude, address?.Longitude);
                var isAllowed = !request.ForVerifying || request.SelectedDeliveryTerminalId == address.DeliveryTerminalId;
                return new AssignationResponse(isAllowed, isAllowed ? null : "The selected terminal does not deliver to this address.",
                                               address.DeliveryDurationInMinutes, address.DeliveryTerminalId, address.Id, address.Latitude, address.Longitude);
            });
        }
    }

    public sealed class DeliveryOrderGeocodeServiceClient
    {
        internal DeliveryOrderGeocodeServiceClient()
        {
        }

        public ServiceCall<DeliveryGeocodeResponse> FindDeliveryZones(string address, DeliveryZonePoint point, Guid? deliveryId, Guid? orderId)
        {
            return new ServiceCall<DeliveryGeocodeResponse>(() =>
            {
                if (string.IsNullOrWhiteSpace(address) && point == null)
                    throw new BrarovoServiceException("Nothing to geocode: neither an address nor a point is given.");
                var found = ServiceClientFactory.Find(address, point);
                return found == null
                           ? new DeliveryGeocodeResponse(new string[0], null, null, addressNotFoundError: true)
                           : new DeliveryGeocodeResponse(found.Zones, found.Latitude, found.Longitude);
            });
        }
    }

    /// <summary>
    /// A call to the server, made when CallSync is called. The in-process server answers at once,
    /// so the timeout is never reached.
    /// </summary>
    public sealed class ServiceCall<T>
    {
        private readonly Func<T> call;

        internal ServiceCall(Func<T> call)
        {
            this.call = call;
        }

        public T CallSync(TimeSpan? timeout = null)
        {
            if (!ServiceClientFactory.IsReachable)
                throw new BrarovoServiceException("The server cannot be reached.",
                                                  new WebException("Unable to connect to the server.", WebExceptionStatus.ConnectFailure));
            return call();
        }
    }

    public class BrarovoServiceException : BrarovoException
    {
        public BrarovoServiceException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    internal sealed class ServerAddress
    {
        internal ServerAddress(string id, string raw, decimal latitude, decimal longitude, Guid? deliveryTerminalId, long deliveryDurationInMinutes, string[] zones)
        {
            Id = id;
            Raw = raw;
            Latitude = latitude;
            Longitude = longitude;
            DeliveryTerminalId = deliveryTerminalId;
            DeliveryDurationInMinutes = deliveryDurationInMinutes;
            Zones = zones;
        }

        internal string Id { get; }
        internal string Raw { get; }
        internal decimal Latitude { get; }
        internal decimal Longitude { get; }
        internal Guid? DeliveryTerminalId { get; }
        internal long DeliveryDurationInMinutes { get; }
        internal string[] Zones { get; }
    }
}
