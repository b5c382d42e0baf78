/*
 * Which houses of a street a zone address covers: a range type with listed numbers or numeric
 * bounds.
 */
using System.Collections.Generic;
using Brarovo.Data;

namespace Brarovo.Common.Services.DeliveryServices.Restrictions
{
    public interface IHousesRange
    {
        HousesRangeType Type { get; }

        IEnumerable<string> SpecificNumbers { get; }

        bool IsUnlimitedRange { get; }

        int StartingNumber { get; }

        int MaxNumber { get; }
    }
}
