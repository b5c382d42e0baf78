/*
 * Exercises CommonDeliveryRestrictionService against the fakes. It covers CheckIfDeliveryAllowed
 * and GetAllowedRestrictions under manual zones, map zones, plain department rules and external
 * assignation, plus the hash, address-format, house-range, date, minimum-sum and logging helpers.
 * ServiceClientFactory plays the geocoding and assignation server: tests add addresses to it and
 * flip IsReachable or IsExternalAssignationEnabled. Most tests change one request or restrictions
 * object between calls, then assert on the error texts, terminals and durations that come back.
 */
using System;
using System.Linq;
using Brarovo.Common.DeliveryRestrictions.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Xunit;
using static Brarovo.Tests.Fixture;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Tests
{
    public class DeliveryRestrictionsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every one. Tests change
        /// static state here and in ServiceClientFactory, so the assembly turns off parallel runs
        /// to keep one test's settings out of another's.
        /// </summary>
        public DeliveryRestrictionsTests()
        {
            ServiceClientFactory.Reset();
            // The stand-in server knows one address, in the North zone.
            ServiceClientFactory.AddAddress("Moscow, Tverskaya, 7", 55.7652m, 37.6041m, North, 40, "North");
            // Passing null drops any delegate an earlier test installed. The later tests show that
            // a delegate returning false makes the server count as unavailable.
            CommonDeliveryRestrictionService.InitializeCustom(null);
        }

        [Fact]
        public void CheckIfDeliveryAllowed_ByManualZone_GivesTheZonesTerminalAndTheRequestHash()
        {
            // House 60 lies in South's range of 51 to 200, so the test expects South's terminal
            // and its 50 minutes. The result must also carry the hash of this same request.
            var request = Order(Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED), house: "60");

            var result = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(request);

            Assert.True(result.Allow);
            Assert.Equal(South, result.DeliveryTerminalId);
            Assert.Equal(50, result.DeliveryDurationInMinutes);
            Assert.Equal(request.CalculateHash(), result.DeliveryRestrictionsRequestHash);
        }

        [Fact]
        public void CalculateHash_IsEqualForEqualInputsAndChangesWithAnyInput()
        {
            // Two separately built but equal requests must hash alike. Each of the three variants
            // below changes one input: the sum, the selected terminal, or the first item's minimum
            // sum.
            var hash = Order(Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED)).CalculateHash();
            Assert.Equal(hash, Order(Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED)).CalculateHash());

            var changedSum = Order(Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED), sum: 901);
            var changedTerminal = Order(Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED));
            changedTerminal.DeliveryTerminalId = North;
            var changedItem = Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED);
            ((Item)changedItem.Restrictions.First()).MinSum = 501;
            Assert.DoesNotContain(hash, new[] { changedSum.CalculateHash(), changedTerminal.CalculateHash(), Order(changedItem).CalculateHash() });
        }

        [Fact]
        public void CheckIfDeliveryAllowed_ManualZone_RejectsUncoveredAddressAndChecksTheItemsRules()
        {
            var restrictions = Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED);
            // With AddDeliveryServiceCost on, the rejection of an uncovered address gets a second
            // line about the delivery cost, joined by Environment.NewLine.
            restrictions.AddDeliveryServiceCost = true;

            var uncovered = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, "Moscow, Lenina, 201", "201"));
            // House 12 is a North address, and 400 is below North's minimum of 500.
            var smallSum = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, sum: 400));
            // 22:30 is past the 22:00 close of North, the zone of the default house.
            var afterHours = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, hour: 22.5));
            // South works 09:00-02:00: 01:00 after its 50 minutes is inside, past midnight.
            var pastMidnight = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, house: "60", hour: 25));

            Assert.Equal("The address Moscow, Lenina, 201 is not covered by any delivery zone." + Environment.NewLine + "The delivery cost cannot be applied.", uncovered.Error);
            Assert.Equal("The order sum is less than the minimum of 500.", smallSum.Error);
            Assert.Equal("The delivery time is outside the working hours of the delivery terminal.", afterHours.Error);
            Assert.True(pastMidnight.Allow);
        }

        [Fact]
        public void CheckIfDeliveryAllowed_CommonRulesRejectSumWeekdayAndHours()
        {
            // DO_NOT_USE ignores the zones, so only the common settings decide. The sum of 900
            // fails a common minimum of 1000, and a null minimum lets it through.
            var restrictions = Zoned(DeliveryRestrictionsMode.DO_NOT_USE);
            restrictions.UseSameMinSum = true;
            restrictions.DefaultMinSum = 1000;
            Assert.Equal("The order sum is less than the minimum of 1000.", CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions)).Error);
            restrictions.DefaultMinSum = null;
            Assert.True(CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions)).Allow);

            restrictions.UseSameMinSum = false;
            restrictions.UseSameWorkTimeInterval = true;
            // 22:00 to 02:00 wraps past midnight. The default noon order is refused, while hour
            // 24.5, Tuesday 00:30, is allowed.
            restrictions.DefaultFrom = new DayTime(22 * 60);
            restrictions.DefaultTo = new DayTime(2 * 60);
            Assert.Equal("Delivery is made only from 22:00 to 02:00.", CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions)).Error);
            Assert.True(CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, hour: 24.5)).Allow);

            // Monday is bit 0: a map of Tuesday to Sunday rejects a Monday order.
            var manual = Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED);
            ((Item)manual.Restrictions.First()).WeekMap = 126;
            Assert.Equal("Delivery is not made on this day of the week.", CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(manual)).Error);
        }

        [Fact]
        public void CheckIfDeliveryAllowed_WithoutZones_TakesTheDepartmentsItemsByPriority()
        {
            // No zones are set, so items are picked by department and priority. The priority-0
            // item belongs to another department, and the test expects South rather than the
            // higher-priority North, whose minimum of 2000 the sum of 900 misses.
            var restrictions = new DeliveryRestrictions
            {
                Restrictions = new[]
                {
                    new Item { DeliveryTerminalId = South, Priority = 2 },
                    new Item { DeliveryTerminalId = North, Priority = 1, MinSum = 2000 },
                    new Item { DepartmentId = Guid.NewGuid(), Priority = 0 }
                }
            };
            var order = Order(restrictions);

            Assert.Equal(South, CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(order).DeliveryTerminalId);
            // Once the order selects North, North's minimum applies and rejects the order.
            order.DeliveryTerminalId = North;
            Assert.Equal("The order sum is less than the minimum of 2000.", CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(order).Error);
            // A department that no item names leaves no terminal at all.
            order.DepartmentId = Guid.NewGuid();
            Assert.Equal("No suitable delivery terminal is found", CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(order).Error);
        }

        [Fact]
        public void CheckIfDeliveryAllowed_ByMapZone_AsksTheGeocodingServer()
        {
            // Tverskaya 7 is the one address the server knows, in the North zone with coordinates
            // 55.7652 and 37.6041. Any other raw address comes back as incorrect.
            var restrictions = Zoned(DeliveryRestrictionsMode.FROM_MAP);

            var found = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, "Moscow, Tverskaya, 7"));
            var unknown = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, "Moscow, Nowhere, 1"));

            Assert.Equal(North, found.DeliveryTerminalId);
            Assert.Equal(55.7652, found.Location.Latitude);
            Assert.Equal("The address Moscow, Nowhere, 1 is incorrect.", unknown.Error);
        }

        [Fact]
        public void CheckIfDeliveryAllowed_ByMapZone_LostServerAllowsWithWarningAndFailedGeocodingRejectsOnlyWhenSet()
        {
            var restrictions = Zoned(DeliveryRestrictionsMode.FROM_MAP);
            // Neither an address nor a point: the geocoding service fails.
            var nothingToGeocode = Order(restrictions, address: null);

            // By default a failed geocoding still allows the order. RejectOnGeocodingError turns
            // it into a rejection, and the null address leaves an empty gap in the message.
            Assert.True(CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(nothingToGeocode).Allow);
            restrictions.RejectOnGeocodingError = true;
            Assert.Equal("The address  could not be geocoded.", CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(nothingToGeocode).Error);

            // A lost server is reached two ways: an unreachable server, and a custom delegate
            // returning false. Both must allow the order with the same attention text.
            ServiceClientFactory.IsReachable = false;
            var unreachable = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, "Moscow, Tverskaya, 7"));
            ServiceClientFactory.IsReachable = true;
            CommonDeliveryRestrictionService.InitializeCustom(() => false);
            var unavailable = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(restrictions, "Moscow, Tverskaya, 7"));

            foreach (var result in new[] { unreachable, unavailable })
            {
                Assert.True(result.Allow);
                Assert.Equal("Communication with the server is lost: the delivery zone was not checked.", result.Attention);
            }
        }

        [Fact]
        public void CheckIfDeliveryAllowed_ThroughExternalAssignation_VerifiesTheSelectedTerminal()
        {
            // No zones or items are set, so only the external assignation service, played by the
            // server, decides.
            var restrictions = new DeliveryRestrictions { UseExternalAssignationService = true };
            var order = Order(restrictions, "Moscow, Tverskaya, 7");

            // With no terminal selected, the order is allowed with the default 60 minutes.
            // Selecting North, the server's terminal for this address, gives its 40 minutes,
            // external id and point, while South is refused.
            var notSelected = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(order);
            order.DeliveryTerminalId = North;
            var verified = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(order);
            order.DeliveryTerminalId = South;
            var other = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(order);
            ServiceClientFactory.IsReachable = false;
            var unreachable = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(order);

            Assert.True(notSelected.Allow);
            Assert.Equal(60, notSelected.DeliveryDurationInMinutes);
            Assert.True(verified.Allow);
            Assert.Equal(40, verified.DeliveryDurationInMinutes);
            Assert.Equal("1", verified.AddressExternalId);
            Assert.Equal(37.6041, verified.Location.Longitude);
            Assert.Equal("The selected terminal does not deliver to this address.", other.Error);
            Assert.Equal("The external delivery assignation service failed.", unreachable.Error);
        }

        [Fact]
        public void CheckIfDeliveryAllowed_DisabledOrMissingRestrictions()
        {
            // A sum of 1 would fail North's minimum of 500, so DisableCheckRestrictions is what
            // allows this order.
            var disabled = Order(Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED), sum: 1);
            disabled.DisableCheckRestrictions = true;
            // With restrictions null, IsReplicationConfigured plus an override gives a 30-minute
            // result. The same null restrictions without those settings make the call throw
            // NullReferenceException.
            var missing = Order(null);
            missing.IsReplicationConfigured = true;
            missing.OverrideTerminalDeliveryDurationInMinutes = 30;

            Assert.True(CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(disabled).Allow);
            Assert.Equal(30, CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(missing).DeliveryDurationInMinutes);
            Assert.Throws<NullReferenceException>(() => CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(Order(null)));
        }

        [Fact]
        public void GetAllowedRestrictions_GivesTerminalsInAscendingPriorityWithTheirDurations()
        {
            // The priority-0 item sorts first, but the test expects its minimum of 5000 to keep it
            // out at a sum of 900. That leaves North, then South.
            var restrictions = new DeliveryRestrictions
            {
                Restrictions = new[]
                {
                    new Item { DeliveryTerminalId = South, Priority = 2, DeliveryDurationInMinutes = 50 },
                    new Item { DeliveryTerminalId = North, Priority = 1, DeliveryDurationInMinutes = 45 },
                    new Item { Priority = 0, MinSum = 5000 }
                }
            };
            var order = Order(restrictions);

            var items = CommonDeliveryRestrictionService.GetAllowedRestrictions(order).AllowedItems;

            Assert.Equal(new Guid?[] { North, South }, items.Select(i => i.DeliveryTerminalId));
            Assert.Equal(new long[] { 45, 50 }, items.Select(i => i.DeliveryDurationInMinutes));
            // Each step changes where the duration comes from. UseSameDeliveryDuration gives the
            // default 60, a non-courier order gives the self-service 15, and an override of 5 wins
            // over both.
            restrictions.UseSameDeliveryDuration = true;
            Assert.Equal(60, CommonDeliveryRestrictionService.GetAllowedRestrictions(order).AllowedItems[0].DeliveryDurationInMinutes);
            order.IsCourierDelivery = false;
            Assert.Equal(15, CommonDeliveryRestrictionService.GetAllowedRestrictions(order).AllowedItems[0].DeliveryDurationInMinutes);
            order.OverrideTerminalDeliveryDurationInMinutes = 5;
            Assert.Equal(5, CommonDeliveryRestrictionService.GetAllowedRestrictions(order).AllowedItems[0].DeliveryDurationInMinutes);
        }

        [Fact]
        public void GetAllowedRestrictions_GivesTheRejectReason()
        {
            var manual = Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED);
            var map = Zoned(DeliveryRestrictionsMode.FROM_MAP);
            var missing = Order(null);
            missing.IsReplicationConfigured = true;

            // House 300 is outside both zones' ranges, so no terminal serves it.
            Assert.Equal("No delivery terminal serves the delivery zone of this address.", CommonDeliveryRestrictionService.GetAllowedRestrictions(Order(manual, house: "300")).Error);
            Assert.Equal("The address Moscow, Nowhere, 1 is incorrect.", CommonDeliveryRestrictionService.GetAllowedRestrictions(Order(map, "Moscow, Nowhere, 1")).Error);
            // With restrictions null, IsReplicationConfigured turns the outcome into a request to
            // replicate.
            Assert.Equal("Delivery restrictions are not here yet. Make a replication to get them.", CommonDeliveryRestrictionService.GetAllowedRestrictions(missing).Error);
            ServiceClientFactory.IsReachable = false;
            Assert.Equal("Communication with the server is lost: the delivery zone was not checked.",
                         CommonDeliveryRestrictionService.GetAllowedRestrictions(Order(map, "Moscow, Tverskaya, 7")).Error);
            // Clearing every item's zone under manual mode makes the call throw BrarovoException
            // rather than return an error.
            manual.Restrictions.Cast<Item>().ToList().ForEach(i => i.Zone = null);
            Assert.Throws<BrarovoException>(() => CommonDeliveryRestrictionService.GetAllowedRestrictions(Order(manual)));
        }

        [Fact]
        public void GetAllowedRestrictions_ThroughExternalAssignation()
        {
            var restrictions = new DeliveryRestrictions { UseExternalAssignationService = true };

            // The known address yields a single allowed item, North with 40 minutes, plus its
            // point. An unknown address is refused with two messages joined by
            // Environment.NewLine.
            var found = CommonDeliveryRestrictionService.GetAllowedRestrictions(Order(restrictions, "Moscow, Tverskaya, 7"));
            var unknown = CommonDeliveryRestrictionService.GetAllowedRestrictions(Order(restrictions, "Moscow, Nowhere, 1"));

            Assert.Equal(North, found.AllowedItems.Single().DeliveryTerminalId);
            Assert.Equal(40, found.AllowedItems.Single().DeliveryDurationInMinutes);
            Assert.Equal(55.7652, found.Location.Latitude);
            Assert.False(unknown.IsAllowed);
            Assert.Equal("No delivery terminal serves the delivery zone of this address." + Environment.NewLine + "No terminal delivers to this address.", unknown.Error);
        }

        [Fact]
        public void GetAddressForGeocoding_UsesTheCustomFormatOrFallsBack()
        {
            // Placeholders index the arguments in order: city, street, house, building, index. A
            // format naming {5}, which is past them, gets the default comma form, and a null
            // format with a blank building drops the building.
            Assert.Equal("190000 Moscow Lenina 12/2", CommonDeliveryRestrictionService.GetAddressForGeocoding("Moscow", "Lenina", "12", "2", "190000", "{4} {0} {1} {2}/{3}"));
            Assert.Equal("Moscow, Lenina, 12, building 2", CommonDeliveryRestrictionService.GetAddressForGeocoding("Moscow", "Lenina", "12", "2", "190000", "{5}"));
            Assert.Equal("Moscow, Lenina, 12", CommonDeliveryRestrictionService.GetAddressForGeocoding("Moscow", "Lenina", "12", " ", "190000", null));
        }

        [Fact]
        public void IsExternalAssignationEnabled_IsTheServersAnswerCachedAfterTheFirst()
        {
            // The first call takes the server's answer and keeps it, so flipping the server to
            // false changes nothing. After a delegate returning false is installed, the answer is
            // false even though the server says true.
            ServiceClientFactory.IsExternalAssignationEnabled = true;
            Assert.True(CommonDeliveryRestrictionService.IsExternalAssignationEnabled());
            ServiceClientFactory.IsExternalAssignationEnabled = false;
            Assert.True(CommonDeliveryRestrictionService.IsExternalAssignationEnabled());

            CommonDeliveryRestrictionService.InitializeCustom(() => false);
            ServiceClientFactory.IsExternalAssignationEnabled = true;
            Assert.False(CommonDeliveryRestrictionService.IsExternalAssignationEnabled());
        }

        /// <summary>
        /// Every case uses the listed numbers 12A and 3 with the bounds 10 to 20. SPECIFIC_NUMBERS
        /// refuses 12, which is not listed exactly, and unlimited ALL accepts A1. Bounded ALL
        /// refuses 21 and A1, unlimited EVEN refuses odd 99, and ODD refuses 9 below the bounds.
        /// </summary>
        [Theory]
        [InlineData(HousesRangeType.SPECIFIC_NUMBERS, false, "12A", true)]
        [InlineData(HousesRangeType.SPECIFIC_NUMBERS, false, "12", false)]
        [InlineData(HousesRangeType.ALL, true, "A1", true)]
        [InlineData(HousesRangeType.ALL, false, "12A", true)]
        [InlineData(HousesRangeType.ALL, false, "21", false)]
        [InlineData(HousesRangeType.ALL, false, "A1", false)]
        [InlineData(HousesRangeType.EVEN, false, "12", true)]
        [InlineData(HousesRangeType.EVEN, true, "99", false)]
        [InlineData(HousesRangeType.ODD, true, "99", true)]
        [InlineData(HousesRangeType.ODD, false, "9", false)]
        public void HousesRangeIncludes(HousesRangeType type, bool isUnlimitedRange, string house, bool expected)
        {
            Assert.Equal(expected, CommonDeliveryRestrictionService.HousesRangeIncludes(type, new[] { "12A", "3" }, isUnlimitedRange, 10, 20, house));
        }

        [Fact]
        public void PublicHelpers_FitToDateCheckMinSumAndRestrict()
        {
            var restrictions = new DeliveryRestrictions();
            // WeekMap 2 is bit 1, Tuesday alone, and the hours run from 10:00 (600 minutes) to 0.
            var item = new Item { DeliveryTerminalId = North, WeekMap = 2, From = new DayTime(600), To = new DayTime(0), MinSum = 500 };

            // 00:30 less 60 minutes is Monday 23:30: Tuesday's bit does not fit it.
            Assert.False(restrictions.FitToDate(item, Monday.AddDays(1).AddMinutes(30), 60).Allow);
            // Tuesday 23:00 less 60 minutes is 22:00, a Tuesday time inside the hours.
            Assert.True(restrictions.FitToDate(item, Monday.AddDays(1).AddHours(23), 60).Allow);
            restrictions.UseSameRestrictionsOnAllWeek = true;
            // UseSameRestrictionsOnAllWeek makes the weekday bit stop mattering, so the earlier
            // refusal now passes.
            Assert.True(restrictions.FitToDate(item, Monday.AddDays(1).AddMinutes(30), 60).Allow);
            // 400 is below the item's 500, and it is refused only when the third argument is true.
            // A null minimum lets 400 through.
            Assert.False(restrictions.CheckMinSum(item, 400, true, 60).Allow);
            Assert.True(restrictions.CheckMinSum(item, 400, false, 60).Allow);
            Assert.True(restrictions.CheckMinSum(new Item { MinSum = null }, 400, true, 60).Allow);

            // A null terminal or the item's own terminal passes and another terminal fails. An
            // item with no terminal takes any, and another department fails whatever the terminal.
            Assert.True(item.Restrict(Department, null));
            Assert.True(item.Restrict(Department, North));
            Assert.False(item.Restrict(Department, South));
            Assert.True(new Item().Restrict(Department, South));
            Assert.False(item.Restrict(Guid.NewGuid(), North));
            // The request's Restrict keeps only the items that suit its selected terminal South,
            // so North's item is dropped.
            var request = Order(restrictions);
            request.DeliveryTerminalId = South;
            Assert.Empty(request.Restrict(new[] { item }));
        }

        [Fact]
        public void LoggingHelper_SummarizesRequestResultAndRestrictionsOnOneLine()
        {
            // The ids are set so the log lines can be matched against them. All three summaries
            // must stay on a single line, with null values printed as empty.
            var request = Order(Zoned(DeliveryRestrictionsMode.MANUALLY_DEFINED));
            request.DeliveryId = Guid.NewGuid();
            request.OrderId = Guid.NewGuid();
            var result = CommonDeliveryRestrictionService.CheckIfDeliveryAllowed(request);

            var lines = new[] { request.ToFullLogString(), result.ToFullLogString(), request.DeliveryRestrictions.ToLogString() };

            Assert.Contains($"DeliveryId : {request.DeliveryId}, OrderId : {request.OrderId}, DeliveryTerminalId: ,", lines[0]);
            Assert.Contains("DeliveryAddress: Raw: Moscow, Lenina, 12, City: , Street: ,", lines[0]);
            Assert.Contains($"Allow: True, Error: , Attention: , AllowedItem: North, DeliveryDurationInMinutes: 45, ", lines[1]);
            Assert.Contains($"DeliveryRestrictionsRequestHash: {request.CalculateHash()}, AddressExternalId: , DeliveryTerminalId: {North}, ", lines[1]);
            Assert.Contains("ZonesMode: MANUALLY_DEFINED, ", lines[2]);
            Assert.Contains("DeliveryZones: [Name: North, IsDeleted: False; Name: South, IsDeleted: False]", lines[2]);
            Assert.All(lines, line => Assert.DoesNotContain("\n", line));
        }
    }
}
