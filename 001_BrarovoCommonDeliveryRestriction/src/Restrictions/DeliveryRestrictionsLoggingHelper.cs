/*
 * Formats delivery restriction requests, check results, restriction settings and their nested
 * address, order and zone objects as single-line log text. Each type has its own ToLogString
 * overload, and nested objects are printed through the overload for their type, so changing one
 * format changes it wherever that object is embedded. The Full variants start from the matching
 * Short string and append more fields. Members read through ?. print as empty text when null,
 * because concatenating a null string in C# yields an empty string. Members read without ?. must
 * be non-null.
 */
using System.Linq;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;

namespace Brarovo.Common.DeliveryRestrictions.Restrictions
{
    public static class DeliveryRestrictionsLoggingHelper
    {
        [NotNull]
        public static string ToShortLogString([NotNull] this DeliveryCheckRestrictionsRequest request)
        {
            // Covers identifiers, the date, sums, durations and flags. OrderLocation prints as
            // coordinates through the OrderLocation overload.
            return
                $"{nameof(request.DeliveryId)} : {request.DeliveryId}, " +
                $"{nameof(request.OrderId)} : {request.OrderId}, " +
                $"{nameof(request.DeliveryTerminalId)}: {request.DeliveryTerminalId}, " +
                $"{nameof(request.DisableCheckRestrictions)}: {request.DisableCheckRestrictions}, " +
                $"{nameof(request.OverrideTerminalDeliveryDurationInMinutes)}: {request.OverrideTerminalDeliveryDurationInMinutes}, " +
                $"{nameof(request.IsCourierDelivery)}: {request.IsCourierDelivery}, " +
                $"{nameof(request.DeliveryDate)}: {request.DeliveryDate}, " +
                $"{nameof(request.DeliverySum)}: {request.DeliverySum}, " +
                $"{nameof(request.OrderTypeId)}: {request.OrderTypeId}, " +
                $"{nameof(request.DiscountSum)}: {request.DiscountSum}, " +
                $"{nameof(request.SelfServiceDeliveryDuration)}: {request.SelfServiceDeliveryDuration}, " +
                "OrderLocation: " + request.OrderLocation?.ToLogString();
        }

        [NotNull]
        public static string ToFullLogString([NotNull] this DeliveryCheckRestrictionsRequest request)
        {
            // The overload resolves by argument type, so this picks the request's short string.
            // OrderItems is enumerated with no null guard, so it must be set. Each item is
            // rendered by the AssignationOrderItem overload and passed to AsText.
            return
                ToShortLogString(request) +
                $", {nameof(request.IsCallCenter)}: {request.IsCallCenter}, " +
                $"{nameof(request.DepartmentId)}: {request.DepartmentId}, " +
                $"{nameof(request.IsReplicationConfigured)}: {request.IsReplicationConfigured}, " +
                "DeliveryAddress: " + request.DeliveryAddress?.ToLogString() +
                ", OrderItems: " + request.OrderItems.Select(item => item.ToLogString()).AsText() +
                ", DeliveryRestrictions: " + request.DeliveryRestrictions?.ToLogString();
        }

        [NotNull]
        public static string ToFullLogString([NotNull] this CheckConditionResult result)
        {
            // Starts from the short result string, so Allow, the errors and the allowed zone come
            // first. It then adds the terminal, the default duration and the whole allowed item.
            return
                ToShortLogString(result) +
                $", {nameof(result.DeliveryTerminalId)}: {result.DeliveryTerminalId}, " +
                $"{nameof(result.DefaultTerminalDeliveryDurationInMinutes)}: {result.DefaultTerminalDeliveryDurationInMinutes}, " +
                "AllowedItem: " + result.AllowedItem?.ToLogString();
        }

        [NotNull]
        public static string ToShortLogString([NotNull] this CheckConditionResult result)
        {
            // Only the allowed item's zone is printed here. Its newlines become spaces so the
            // entry stays on one log line.
            return
                $"{nameof(result.Allow)}: {result.Allow}, " +
                "Error: " + result.Error +
                ", Attention: " + result.Attention +
                ", AllowedItem: " + result.AllowedItem?.Zone?.Replace('\n', ' ') +
                ", " +
                $"{nameof(result.DeliveryDurationInMinutes)}: {result.DeliveryDurationInMinutes}, " +
                "Location: " + result.Location?.ToLogString() +
                ", DeliveryRestrictionsRequestHash: " + result.DeliveryRestrictionsRequestHash +
                ", AddressExternalId: " + result.AddressExternalId;
        }

        public static string ToLogString([NotNull] this IDeliveryRestrictions restrictions)
        {
            // Dumps every restriction setting in one line. The id lists go through AsText, and the
            // zones go through the IDeliveryZone overload, each behind a null guard. ZonesMode
            // prints its _Value member.
            return
                $"{nameof(restrictions.DefaultDeliveryDurationInMinutes)}: {restrictions.DefaultDeliveryDurationInMinutes}, " +
                $"{nameof(restrictions.UseSameDeliveryDuration)}: {restrictions.UseSameDeliveryDuration}, " +
                $"{nameof(restrictions.RejectOnGeocodingError)}: {restrictions.RejectOnGeocodingError}, " +
                $"{nameof(restrictions.UseSameMinSum)}: {restrictions.UseSameMinSum}, " +
                $"{nameof(restrictions.DefaultMinSum)}: {restrictions.DefaultMinSum}, " +
                $"{nameof(restrictions.DefaultFrom)}: {restrictions.DefaultFrom}, " +
                $"{nameof(restrictions.UseSameWorkTimeInterval)}: {restrictions.UseSameWorkTimeInterval}, " +
                $"{nameof(restrictions.DefaultTo)}: {restrictions.DefaultTo}, " +
                $"{nameof(restrictions.UseSameRestrictionsOnAllWeek)}: {restrictions.UseSameRestrictionsOnAllWeek}, " +
                $"{nameof(restrictions.AddDeliveryServiceCost)}: {restrictions.AddDeliveryServiceCost}, " +
                $"{nameof(restrictions.UseSameDeliveryServiceProduct)}: {restrictions.UseSameDeliveryServiceProduct}, " +
                $"{nameof(restrictions.DefaultDeliveryServiceProductId)}: {restrictions.DefaultDeliveryServiceProductId}, " +
                $"{nameof(restrictions.UseExternalAssignationService)}: {restrictions.UseExternalAssignationService}, " +
                "DeliveryCostProductIds: " + restrictions.DeliveryCostProductIds?.AsText() +
                ", OrderTypesToAddDeliveryServiceCost: " + restrictions.OrderTypesToAddDeliveryServiceCost?.AsText() +
                ", " +
                $"{nameof(restrictions.TrustLastCheck)}: {restrictions.TrustLastCheck}, " +
                $"{nameof(restrictions.RequireExactAddressForGeocoding)}: {restrictions.RequireExactAddressForGeocoding}, " +
                "ZonesMode: " + restrictions.ZonesMode._Value +
                ", " +
                $"{nameof(restrictions.DeliveryGeocodeServiceType)}: {restrictions.DeliveryGeocodeServiceType}, " +
                "DeliveryZones: " + restrictions.DeliveryZones?.Select(zone => zone.ToLogString()).AsText();
        }

        [NotNull]
        public static string ToLogString([NotNull] this IDeliveryRestrictionItem item)
        {
            // Prints the values the validator tests (MinSum, WeekMap, From, To) together with the
            // department and terminal used by Restrict. From and To print through their own
            // ToString.
            return
                $"{nameof(item.MinSum)}: {item.MinSum}, " +
                $"{nameof(item.DeliveryTerminalId)}: {item.DeliveryTerminalId}, " +
                $"{nameof(item.DepartmentId)}: {item.DepartmentId}, " +
                "Zone: " + item.Zone + ", " +
                $"{nameof(item.WeekMap)}: {item.WeekMap}, " +
                $"{nameof(item.From)}: {item.From}, " +
                $"{nameof(item.To)}: {item.To}, " +
                $"{nameof(item.Priority)}: {item.Priority}, " +
                $"{nameof(item.DeliveryDurationInMinutes)}: {item.DeliveryDurationInMinutes}, " +
                $"{nameof(item.DeliveryServiceProductId)}: {item.DeliveryServiceProductId}";
        }

        public static string ToLogString([NotNull] this AssignationAddress address)
        {
            // Address parts that are null print as empty text after their labels.
            return
                "Raw: " + address.Raw +
                ", City: " + address.City +
                ", Street: " + address.Street +
                ", " +
                $"{nameof(address.StreetId)}: {address.StreetId}, " +
                "House: " + address.House +
                ", Building: " + address.Building +
                ", Index: " + address.Index;
        }

        public static string ToLogString([NotNull] this AssignationOrderItem orderItem)
        {
            // Modifiers is enumerated with no null guard, so it must be set. Each modifier uses
            // the AssignationOrderItemModifier overload.
            return
                $"{nameof(orderItem.Id)}: {orderItem.Id}, " +
                "Product: " + orderItem.Product +
                ", " +
                $"{nameof(orderItem.Amount)}: {orderItem.Amount}, " +
                "Modifiers: " + orderItem.Modifiers.Select(modifier => modifier.ToLogString()).AsText();
        }

        public static string ToLogString([NotNull] this OrderLocation location)
        {
            // Plain interpolation formats the coordinates with the current culture, so the decimal
            // separator depends on the process settings.
            return
                $"{nameof(location.Latitude)}: {location.Latitude}, {nameof(location.Longitude)}: {location.Longitude}";
        }

        public static string ToLogString([NotNull] this IDeliveryZone zone)
        {
            // The deletion flag is included so removed zones can be told apart from active ones in
            // the zone list.
            return "Name: " + zone.Name + ", " + $"{nameof(zone.IsDeleted)}: {zone.IsDeleted}";
        }

        public static string ToLogString([NotNull] this IHousesRange houseRange)
        {
            // Prints the same fields that HousesRangeIncludes takes as separate arguments: type,
            // specific numbers, starting number, maximum and the unlimited flag.
            return
                $"{nameof(houseRange.Type)}: {houseRange.Type}, " +
                $"{nameof(houseRange.SpecificNumbers)}: {houseRange.SpecificNumbers}, " +
                $"{nameof(houseRange.StartingNumber)}: {houseRange.StartingNumber}, " +
                $"{nameof(houseRange.MaxNumber)}: {houseRange.MaxNumber}, " +
                $"{nameof(houseRange.IsUnlimitedRange)}: {houseRange.IsUnlimitedRange}, " +
                $"{nameof(houseRange.SpecificNumbers)}: {houseRange.SpecificNumbers}";
        }

        public static string ToLogString([NotNull] this AssignationOrderItemModifier modifier)
        {
            // Same layout as the order item line, but a modifier has no nested entries.
            return
                $"{nameof(modifier.Id)}: {modifier.Id}, " +
                "Product: " + modifier.Product +
                ", " +
                $"{nameof(modifier.Amount)}: {modifier.Amount}";
        }
    }
}
