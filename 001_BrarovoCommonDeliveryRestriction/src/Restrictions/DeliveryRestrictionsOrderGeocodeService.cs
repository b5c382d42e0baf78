/*
 * Wraps the server's geocoding call so callers see only this library's exceptions. The
 * availability delegate is asked first, then the call is made synchronously with the stored
 * timeout. Service failures whose inner exception is a WebException become
 * ServiceConnectionException, and other service failures become ServiceException.
 */
using Brarovo.Common.DeliveryRestrictions.Models.Exceptions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;
using System;
using System.Net;

namespace Brarovo.Common.DeliveryRestrictions.Restrictions
{
    /// <summary>
    /// Asks the server's geocoding service for the delivery zones of an address or a point.
    /// </summary>
    public class DeliveryRestrictionsOrderGeocodeService : IDeliveryOrderGeocodeService
    {
        private readonly TimeSpan geocodingTimeout;

        [NotNull]
        private readonly Func<bool> isServerAvailable;

        public DeliveryRestrictionsOrderGeocodeService(TimeSpan geocodingTimeout, [NotNull] Func<bool> isServerAvailable)
        {
            this.geocodingTimeout = geocodingTimeout;
            // Rejecting null here lets FindDeliveryZones call the delegate without a check.
            this.isServerAvailable = isServerAvailable ?? throw new ArgumentNullException(nameof(isServerAvailable));
        }

        /// <summary>
        /// Throws ServiceConnectionException when the server is unavailable or unreachable, and
        /// ServiceException when the service fails.
        /// </summary>
        public DeliveryGeocodeResponse FindDeliveryZones(string address, DeliveryZonePoint point, Guid? deliveryId, Guid? orderId)
        {
            // No call is attempted when the delegate reports the server unavailable.
            if (!isServerAvailable())
                throw new ServiceConnectionException("Server is not available.");

            try
            {
                return ServiceClientFactory.DeliveryOrderGeocodeService.FindDeliveryZones(address, point, deliveryId, orderId).CallSync(geocodingTimeout);
            }
            catch (BrarovoServiceException ex) when (ex.InnerException is WebException)
            {
                // An inner WebException means the server was unreachable, so it is reported like
                // the failed availability check.
                throw new ServiceConnectionException(ex.Message, ex);
            }
            catch (BrarovoServiceException ex)
            {
                // Exceptions of other types pass through unwrapped.
                throw new ServiceException(ex.Message, ex);
            }
        }
    }
}
