/*
 * Read-only view of a restaurant's delivery settings: the restriction items, the manually defined
 * zones, the mode that picks how zones are found, switches for geocoding and the external
 * assignation service, UseSame… flags alongside Default… values, and the product and order-type
 * lists tied to delivery cost.
 */
using System;
using System.Collections.Generic;
using Brarovo.Data;

namespace Brarovo.Common.Services.DeliveryServices.Restrictions
{
    /// <summary>
    /// A restaurant's delivery settings, handed in by the library's caller.
    /// </summary>
    public interface IDeliveryRestrictions
    {
        IEnumerable<IDeliveryRestrictionItem> Restrictions { get; }

        IEnumerable<IDeliveryZone> DeliveryZones { get; }

        /// <summary>
        /// One of the three shared DeliveryRestrictionsMode instances; that class has a private
        /// constructor, so compare by reference.
        /// </summary>
        DeliveryRestrictionsMode ZonesMode { get; }

        string DeliveryGeocodeServiceType { get; }

        bool UseExternalAssignationService { get; }

        bool RejectOnGeocodingError { get; }

        bool RequireExactAddressForGeocoding { get; }

        bool TrustLastCheck { get; }

        bool UseSameDeliveryDuration { get; }

        long DefaultDeliveryDurationInMinutes { get; }

        bool UseSameMinSum { get; }

        decimal? DefaultMinSum { get; }

        bool UseSameWorkTimeInterval { get; }

        DayTime DefaultFrom { get; }

        DayTime DefaultTo { get; }

        bool UseSameRestrictionsOnAllWeek { get; }

        bool AddDeliveryServiceCost { get; }

        bool UseSameDeliveryServiceProduct { get; }

        Guid? DefaultDeliveryServiceProductId { get; }

        IEnumerable<Guid> DeliveryCostProductIds { get; }

        IEnumerable<Guid> OrderTypesToAddDeliveryServiceCost { get; }
    }
}
