/*
 * Builds two restriction sets that differ only in zone mode, registers one address with the
 * in-process server, and sends five courier orders through CommonDeliveryRestrictionService,
 * printing each short result. The static ids tie the pieces together: the department id in every
 * request matches both restriction items, and the north terminal id is also the terminal the
 * server gives the registered address. Each request is built fresh, so the checks share only the
 * server's address list and the service setup made at the start of Main.
 */
using System;
using System.Collections.Generic;
using Brarovo.Common.DeliveryRestrictions.Restrictions;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Common;

namespace DeliveryRestrictionsExample
{
    /// <summary>
    /// Checks a few orders of one restaurant with two delivery terminals and prints each result.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// New at each run; they need only agree within one process, since restrictions, requests
        /// and server addresses all read these same fields.
        /// </summary>
        private static readonly Guid Department = Guid.NewGuid();
        private static readonly Guid NorthTerminal = Guid.NewGuid();
        private static readonly Guid SouthTerminal = Guid.NewGuid();
        private static readonly Guid LeninaStreet = Guid.NewGuid();

        private static void Main()
        {
            // The stand-in server geocodes this one address into the North zone.
            ServiceClientFactory.AddAddress("Moscow, Tverskaya, 7", 55.7652m, 37.6041m, NorthTerminal, 40, "North");
            CommonDeliveryRestrictionService.InitializeCustom(() => true);

            var manual = CreateRestrictions(DeliveryRestrictionsMode.MANUALLY_DEFINED);
            var map = CreateRestrictions(DeliveryRestrictionsMode.FROM_MAP);
            // Each check adds hours to this midnight, e.g. AddHours(23.5) gives 23:30 of that day
            // and AddHours(12) gives noon.
            var monday = new DateTime(2026, 12, 14);

            Check("Manual zone, 12:00, 900", manual, "Moscow, Lenina, 12", monday.AddHours(12), 900);
            // Same order as the first check but with a sum of 100, below the North item's MinSum
            // of 500; the 900 orders are above it.
            Check("Manual zone, sum too small", manual, "Moscow, Lenina, 12", monday.AddHours(12), 100);
            // 23:30 lies after 22:00, the hour the North item's To is built from (22 * 60), while
            // noon lies between its From and To.
            Check("Manual zone, 23:30, after hours", manual, "Moscow, Lenina, 12", monday.AddHours(23.5), 900);
            // Only this text was registered; Find matches it trimmed and ignoring case, so
            // geocoding gives its point and the North zone.
            Check("Map zone through geocoding", map, "Moscow, Tverskaya, 7", monday.AddHours(13), 900);
            // This text was never registered, so Find returns null and the geocoding call answers
            // with addressNotFoundError set and no zones.
            Check("Map zone, unknown address", map, "Moscow, Nowhere, 1", monday.AddHours(13), 900);
        }

        private static void Check(string title, IDeliveryRestrictions restrictions, string address, DateTime deliveryDate, decimal sum)
        {
            // House is the text after the last space, e.g. a raw text ending in ", 12" gives "12";
            // with no space, LastIndexOf gives -1 and the whole text becomes House. Every request
            // carries the same StreetId, whatever the raw text says.
            var request = new DeliveryCheckRestrictionsRequest
            {
                DepartmentId = Department,
                IsCourierDelivery = true,
                DeliveryDate = deliveryDate,
                DeliverySum = sum,
                DeliveryAddress = new AssignationAddress { Raw = address, StreetId = LeninaStreet, House = address.Substring(address.LastIndexOf(' ') + 1) },
                DeliveryRestrictions = restrictions
            };
            var result = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(request);
            Console.WriteLine(title + ":");
            Console.WriteLine("  " + result.ToShortLogString());
        }

        /// <summary>
        /// Both zones lie on the same street and split it by house number, 1 to 50 for North and 51
        /// to 200 for South, so house 12 is in North's range. Each restriction item ties one zone
        /// to one terminal with its own hours, minimum sum and duration; the items give 45 and 50
        /// minutes against the default of 60. The South item's To (2 * 60) is smaller than its From
        /// (9 * 60).
        /// </summary>
        private static IDeliveryRestrictions CreateRestrictions(DeliveryRestrictionsMode mode)
        {
            return new DeliveryRestrictions
            {
                ZonesMode = mode,
                DefaultDeliveryDurationInMinutes = 60,
                DeliveryZones = new[]
                {
                    new Zone { Name = "North", Addresses = new[] { new ZoneAddress { StreetId = LeninaStreet, Houses = new HousesRange { Type = HousesRangeType.ALL, StartingNumber = 1, MaxNumber = 50 } } } },
                    new Zone { Name = "South", Addresses = new[] { new ZoneAddress { StreetId = LeninaStreet, Houses = new HousesRange { Type = HousesRangeType.ALL, StartingNumber = 51, MaxNumber = 200 } } } }
                },
                Restrictions = new[]
                {
                    new RestrictionItem { DepartmentId = Department, DeliveryTerminalId = NorthTerminal, Zone = "North", Priority = 1, WeekMap = 127, From = new DayTime(10 * 60), To = new DayTime(22 * 60), MinSum = 500, DeliveryDurationInMinutes = 45 },
                    new RestrictionItem { DepartmentId = Department, DeliveryTerminalId = SouthTerminal, Zone = "South", Priority = 2, WeekMap = 127, From = new DayTime(9 * 60), To = new DayTime(2 * 60), MinSum = 300, DeliveryDurationInMinutes = 50 }
                }
            };
        }
    }

    /// <summary>
    /// A settable property bag; whatever the example leaves unset keeps its default, so flags are
    /// false and strings, lists, product ids, DefaultMinSum and the geocode service type are null.
    /// </summary>
    internal class DeliveryRestrictions : IDeliveryRestrictions
    {
        public IEnumerable<IDeliveryRestrictionItem> Restrictions { get; set; }
        public IEnumerable<IDeliveryZone> DeliveryZones { get; set; }
        public DeliveryRestrictionsMode ZonesMode { get; set; }
        public string DeliveryGeocodeServiceType { get; set; }
        public bool UseExternalAssignationService { get; set; }
        public bool RejectOnGeocodingError { get; set; }
        public bool RequireExactAddressForGeocoding { get; set; }
        public bool TrustLastCheck { get; set; }
        public bool UseSameDeliveryDuration { get; set; }
        public long DefaultDeliveryDurationInMinutes { get; set; }
        public bool UseSameMinSum { get; set; }
        public decimal? DefaultMinSum { get; set; }
        public bool UseSameWorkTimeInterval { get; set; }
        public DayTime DefaultFrom { get; set; }
        public DayTime DefaultTo { get; set; }
        public bool UseSameRestrictionsOnAllWeek { get; set; }
        public bool AddDeliveryServiceCost { get; set; }
        public bool UseSameDeliveryServiceProduct { get; set; }
        public Guid? DefaultDeliveryServiceProductId { get; set; }
        public IEnumerable<Guid> DeliveryCostProductIds { get; set; }
        public IEnumerable<Guid> OrderTypesToAddDeliveryServiceCost { get; set; }
    }

    internal class RestrictionItem : IDeliveryRestrictionItem
    {
        public Guid? DepartmentId { get; set; }
        public Guid? DeliveryTerminalId { get; set; }
        public string Zone { get; set; }
        public int Priority { get; set; }
        public int WeekMap { get; set; }
        public DayTime From { get; set; }
        public DayTime To { get; set; }
        public decimal? MinSum { get; set; }
        public long DeliveryDurationInMinutes { get; set; }
        public Guid? DeliveryServiceProductId { get; set; }
    }

    internal class Zone : IDeliveryZone
    {
        public string Name { get; set; }
        public bool IsDeleted { get; set; }
        public IEnumerable<IDeliveryZoneAddress> Addresses { get; set; }
    }

    internal class ZoneAddress : IDeliveryZoneAddress
    {
        public Guid StreetId { get; set; }
        public string Index { get; set; }
        public IHousesRange Houses { get; set; }
    }

    internal class HousesRange : IHousesRange
    {
        public HousesRangeType Type { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null; the example's ranges set only Type,
        /// StartingNumber and MaxNumber.
        /// </summary>
        public IEnumerable<string> SpecificNumbers { get; set; } = new string[0];
        public bool IsUnlimitedRange { get; set; }
        public int StartingNumber { get; set; }
        public int MaxNumber { get; set; }
    }
}
