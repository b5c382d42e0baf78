/*
 * Exposes the delivery restriction service through static methods, each forwarding to one lazily
 * built DeliveryRestrictionService. The static constructor installs a default factory, so the
 * methods work without any setup. InitializeCustom swaps in a new Lazy whose factory receives the
 * caller's server-availability check, and the service is built on the first call after that. Both
 * helper services made in CreateInstance share the ten-second GeocodingTimeout and the same
 * availability delegate.
 */
using System;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Common.DeliveryRestrictions.Restrictions
{
    public static class CommonDeliveryRestrictionService
    {
        public static readonly TimeSpan GeocodingTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Replaced on every InitializeCustom call. An instance built from the previous Lazy is no
        /// longer reached, and the next access builds a fresh service from the new factory.
        /// </summary>
        private static  Lazy<DeliveryRestrictionService> deliveryRestrictionServiceInstance;

        private static  DeliveryRestrictionService Instance => deliveryRestrictionServiceInstance.Value;

        static CommonDeliveryRestrictionService()
        {
            InitializeCustom(null);
        }

        public static void InitializeCustom(
            [CanBeNull] Func<bool> isServerAvailable)
        {
            // The factory runs only when Instance is first read. A check passed here therefore
            // takes effect as long as no call reaches Instance between this assignment and that
            // first read.
            deliveryRestrictionServiceInstance = new Lazy<DeliveryRestrictionService>(() =>
                                                                                      {
                                                                                          // A null check becomes one that always reports the
                                                                                          // server as available.
                                                                                          isServerAvailable = isServerAvailable ?? (() => true);
                                                                                          return CreateInstance(isServerAvailable);
                                                                                      });
        }

        [NotNull]
        public static string GetAddressForGeocoding(
            [NotNull] string cityName,
            [NotNull] string streetName,
            [NotNull] string house,
            [CanBeNull] string building,
            [NotNull] string index,
            [CanBeNull] string geocodeFormat)
        {
            return Instance.GetAddressForGeocoding(cityName, streetName, house, building, index, geocodeFormat);
        }

        public static bool IsExternalAssignationEnabled()
        {
            return Instance.IsExternalAssignationEnabled();
        }

        public static CheckConditionResult CheckIfDeliveryAllowed(DeliveryCheckRestrictionsRequest request)
        {
            return Instance.CheckIfDeliveryAllowed(request);
        }

        public static DeliveryRestrictionsResponse GetAllowedRestrictions(DeliveryRestrictionsRequest request)
        {
            return Instance.GetAllowedRestrictions(request);
        }

        public static bool HousesRangeIncludes(HousesRangeType type, System.Collections.Generic.IEnumerable<string> specificNumbers, bool isUnlimitedRange, int startingNumber, int maxNumber, string houseNumber)
        {
            return Instance.HousesRangeIncludes(type, specificNumbers, isUnlimitedRange, startingNumber, maxNumber, houseNumber);
        }

        private static DeliveryRestrictionService CreateInstance(Func<bool> isServerAvailable)
        {
            // Both services get the same timeout and availability delegate, so one
            // InitializeCustom call configures them together.
            var externalAssignationService = new DeliveryRestrictionsExternalAssignationService(GeocodingTimeout, isServerAvailable);
            var deliveryRestrictionsOrderGeocodeService = new DeliveryRestrictionsOrderGeocodeService(GeocodingTimeout, isServerAvailable);
            return new DeliveryRestrictionService(externalAssignationService, deliveryRestrictionsOrderGeocodeService);
        }
    }
}
