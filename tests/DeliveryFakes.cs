/*
 * Builds the delivery-restriction inputs the tests hand to the library: settable implementations
 * of its restriction, item, zone, address and house-range interfaces, plus a Fixture of shared ids
 * and factory methods. The defaults let a bare object pass. An item belongs to Fixture.Department,
 * works every day and has no minimum sum, and a zone address lies on Fixture.Street, the street of
 * every Order. Zoned wires two zones to two terminals, and Order wraps any restrictions in a
 * courier request that a test then changes field by field.
 */
using System;
using System.Collections.Generic;
using Brarovo.Common.DeliveryRestrictions.Restrictions;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;

namespace Brarovo.Tests
{
    // The library's caller hands these in; the tests build them.
    internal class DeliveryRestrictions : IDeliveryRestrictions
    {
        /// <summary>
        /// Empty rather than null by default, so a test that sets no items or zones still hands in
        /// enumerable collections.
        /// </summary>
        public IEnumerable<IDeliveryRestrictionItem> Restrictions { get; set; } = new Item[0];
        public IEnumerable<IDeliveryZone> DeliveryZones { get; set; } = new Zone[0];
        public DeliveryRestrictionsMode ZonesMode { get; set; } = DeliveryRestrictionsMode.DO_NOT_USE;
        public string DeliveryGeocodeServiceType { get; set; }
        public bool UseExternalAssignationService { get; set; }
        public bool RejectOnGeocodingError { get; set; }
        public bool RequireExactAddressForGeocoding { get; set; }
        public bool TrustLastCheck { get; set; }
        public bool UseSameDeliveryDuration { get; set; }
        /// <summary>
        /// 60 is the duration the tests expect when UseSameDeliveryDuration is set, or when
        /// external assignation runs with no terminal selected.
        /// </summary>
        public long DefaultDeliveryDurationInMinutes { get; set; } = 60;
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

    internal class Item : IDeliveryRestrictionItem
    {
        /// <summary>
        /// This is the department every Order carries, so an item matches the request unless a test
        /// gives it another id.
        /// </summary>
        public Guid? DepartmentId { get; set; } = Fixture.Department;
        public Guid? DeliveryTerminalId { get; set; }
        public string Zone { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// 127 sets the seven low bits, one per weekday, so the item works every day. Clearing bit
        /// 0 gives 126, which drops Monday.
        /// </summary>
        public int WeekMap { get; set; } = 127;
        public DayTime From { get; set; }
        public DayTime To { get; set; }
        /// <summary>
        /// Zero rather than null, so there is no minimum unless a test sets one above the Order
        /// default of 900.
        /// </summary>
        public decimal? MinSum { get; set; } = 0;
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
        /// <summary>
        /// This is the same street as Order's address, so only the house number decides whether a
        /// zone covers an order.
        /// </summary>
        public Guid StreetId { get; set; } = Fixture.Street;
        public string Index { get; set; }
        public IHousesRange Houses { get; set; }
    }

    internal class Houses : IHousesRange
    {
        public HousesRangeType Type { get; set; } = HousesRangeType.ALL;
        public IEnumerable<string> SpecificNumbers { get; set; } = new string[0];
        public bool IsUnlimitedRange { get; set; }
        public int StartingNumber { get; set; }
        public int MaxNumber { get; set; }
    }

    internal static class Fixture
    {
        /// <summary>
        /// The ids are new on each run, and the tests only compare them with each other.
        /// </summary>
        public static readonly Guid Department = Guid.NewGuid();
        public static readonly Guid Street = Guid.NewGuid();
        public static readonly Guid North = Guid.NewGuid();
        public static readonly Guid South = Guid.NewGuid();

        /// <summary>
        /// Monday, 2026-12-14.
        /// </summary>
        public static readonly DateTime Monday = new DateTime(2026, 12, 14);

        /// <summary>
        /// North serves houses 1-50 from 10:00 to 22:00 from 500, South houses 51-200 from 09:00
        /// to 02:00 from 300.
        /// </summary>
        public static DeliveryRestrictions Zoned(DeliveryRestrictionsMode mode)
        {
            // Order's default house 12 falls in North, and its sum of 900 clears both minimums,
            // while house 60 moves an order to South. South's To of 120 minutes is below its From
            // of 540, so its hours wrap past midnight.
            return new DeliveryRestrictions
            {
                ZonesMode = mode,
                DeliveryZones = new[]
                {
                    Zone("North", 1, 50),
                    Zone("South", 51, 200)
                },
                Restrictions = new[]
                {
                    new Item { DeliveryTerminalId = North, Zone = "North", Priority = 1, From = new DayTime(600), To = new DayTime(1320), MinSum = 500, DeliveryDurationInMinutes = 45 },
                    new Item { DeliveryTerminalId = South, Zone = "South", Priority = 2, From = new DayTime(540), To = new DayTime(120), MinSum = 300, DeliveryDurationInMinutes = 50 }
                }
            };
        }

        private static Zone Zone(string name, int startingNumber, int maxNumber)
        {
            var houses = new Houses { StartingNumber = startingNumber, MaxNumber = maxNumber };
            return new Zone { Name = name, Addresses = new[] { new ZoneAddress { Houses = houses } } };
        }

        /// <summary>
        /// hour is added to Monday midnight in fractional hours: 22.5 gives 22:30, and 25 gives
        /// Tuesday 01:00.
        /// </summary>
        public static DeliveryCheckRestrictionsRequest Order(IDeliveryRestrictions restrictions, string address = "Moscow, Lenina, 12", string house = "12",
                                                            double hour = 12, decimal sum = 900)
        {
            // With IsCourierDelivery turned off, the tests expect SelfServiceDeliveryDuration of
            // 15 as the duration.
            return new DeliveryCheckRestrictionsRequest
            {
                DepartmentId = Department,
                IsCourierDelivery = true,
                DeliveryDate = Monday.AddHours(hour),
                DeliverySum = sum,
                SelfServiceDeliveryDuration = 15,
                DeliveryAddress = new AssignationAddress { Raw = address, StreetId = Street, House = house },
                OrderItems = new AssignationOrderItem[0],
                DeliveryRestrictions = restrictions
            };
        }
    }
}
