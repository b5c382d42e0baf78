/*
 * Wraps the remote delivery external assignation service so callers get plain results instead of
 * exceptions. Each call first asks the injected availability delegate. When the server is
 * unavailable, it answers negatively without calling out. A BrarovoServiceException from the
 * remote call becomes the same negative answer.
 */
using Brarovo.Common.DeliveryRestrictions.Properties;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;
using System;

namespace Brarovo.Common.DeliveryRestrictions.Restrictions
{
    public class DeliveryRestrictionsExternalAssignationService: IDeliveryExternalAssignationService
    {
        private readonly log4net.ILog log = LogFactory.Instance.GetLogger(typeof(DeliveryRestrictionsExternalAssignationService));

        private readonly TimeSpan geocodingTimeout;

        [NotNull]
        private readonly Func<bool> isServerAvailable;

        public DeliveryRestrictionsExternalAssignationService(TimeSpan geocodingTimeout, [NotNull] Func<bool> isServerAvailable)
        {
            this.geocodingTimeout = geocodingTimeout;
            // Rejecting null here lets the later calls invoke the delegate without checks.
            this.isServerAvailable = isServerAvailable ?? throw new ArgumentNullException(nameof(isServerAvailable));
        }

        public bool IsEnabled()
        {
            if (!isServerAvailable())
            {
                log.Debug("Skip checking whether delivery assignation service is enable: server is not available.");
                return false;
            }

            try
            {
                // Waits synchronously, passing geocodingTimeout to CallSync.
                return ServiceClientFactory.DeliveryExternalAssignationService.IsEnabled().CallSync(geocodingTimeout);
            }
            catch (BrarovoServiceException ex)
            {
                // The error is logged and reported as disabled, so callers treat a failing service
                // the same as one that is switched off.
                log.Error("Couldn't get whether delivery assignation service is available.", ex);
                return false;
            }
        }

        /// <summary>
        /// Never throws on a BrarovoServiceException; it returns an error response instead.
        /// </summary>
        public AssignationResponse AssignDeliveryToTerminal(AssignationRequest request)
        {
            // Unlike IsEnabled, this path writes no log entry when the server is unavailable or
            // the call fails.
            if (!isServerAvailable())
                return CreateErrorResponse();
            
            try
            {
                return ServiceClientFactory.DeliveryExternalAssignationService.AssignDeliveryToTerminal(request).CallSync();
            }
            catch (BrarovoServiceException)
            {
                return CreateErrorResponse();
            }
        }

        /// <summary>
        /// Builds the response used for both failure paths. It passes false as the first argument,
        /// then the localized error text, then zero and nulls for the rest.
        /// </summary>
        internal static AssignationResponse CreateErrorResponse() =>
            new AssignationResponse(false, Resources.DeliveryExternalAssignationServiceError, 0, null, null, null, null);
    }
}
