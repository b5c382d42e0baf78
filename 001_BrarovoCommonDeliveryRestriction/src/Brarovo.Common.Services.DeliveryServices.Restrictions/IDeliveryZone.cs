using System;
using System.Collections.Generic;

namespace Brarovo.Common.Services.DeliveryServices.Restrictions
{
    /// <summary>
    /// A manually defined zone: the streets, and their houses, that it covers.
    /// </summary>
    public interface IDeliveryZone
    {
        string Name { get; }

        bool IsDeleted { get; }

        IEnumerable<IDeliveryZoneAddress> Addresses { get; }
    }

    public interface IDeliveryZoneAddress
    {
        Guid StreetId { get; }

        string Index { get; }

        IHousesRange Houses { get; }
    }
}
