/*
 * Decides whether a delivery order can be accepted and which delivery terminals may serve it.
 * GetAllowedRestrictions returns the matching terminals in ascending priority with their delivery
 * durations, and CheckIfDeliveryAllowed checks a request against its selected terminal and stamps
 * the result with the request hash. Both paths either hand the request to the external assignation
 * service or run local checks. The local checks test the common minimum sum and date first, then
 * match restriction items to the address through manually defined zones or the geocoding service,
 * and then filter items through the validator's date and minimum-sum checks. The only mutable
 * state is the cached flag telling whether external assignation is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Brarovo.Common.DeliveryRestrictions.Models.Exceptions;
using Brarovo.Common.DeliveryRestrictions.Properties;
using Brarovo.Common.DeliveryRestrictions.Restrictions;
using Brarovo.Common.Services.DeliveryServices.Restrictions;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;

namespace Brarovo.Common.DeliveryRestrictions {
    /// <summary>
    /// Сервис ограничения доставок по зонам доставки
    /// </summary>
    internal class DeliveryRestrictionService {
        [NotNull]
        private readonly ILog log = LogFactory.Instance.GetLogger(typeof (DeliveryRestrictionService));

        /// <summary>
        /// Called from IsExternalAssignationEnabled and from both external paths: listing allowed
        /// terminals and checking a request.
        /// </summary>
        [NotNull]
        private readonly IDeliveryExternalAssignationService deliveryExternalAssignationService;

        /// <summary>
        /// Called only from GetRestrictionsForMap, when zones cannot be resolved from manually
        /// defined addresses.
        /// </summary>
        [NotNull]
        private readonly IDeliveryOrderGeocodeService deliveryOrderGeocodeService;

        /// <summary>
        /// Created by this instance in the constructor; it supplies the date check, the minimum-sum
        /// check and the mapping from zone names to restriction items.
        /// </summary>
        [NotNull]
        private readonly DeliveryRestrictionsValidator validator;

        /// <summary>
        /// Stays null until the external service answers once; a failed call leaves it null, so the
        /// next call asks again.
        /// </summary>
        private bool? isExternalAssignationEnabled;

        /// <summary>
        /// Both services are required and are checked at construction, so later methods use them
        /// without null checks.
        /// </summary>
        internal DeliveryRestrictionService([NotNull] IDeliveryExternalAssignationService deliveryExternalAssignationService,
                                            [NotNull] IDeliveryOrderGeocodeService deliveryOrderGeocodeService) {
            this.deliveryExternalAssignationService = deliveryExternalAssignationService ?? throw new ArgumentNullException(nameof(deliveryExternalAssignationService));
            this.deliveryOrderGeocodeService = deliveryOrderGeocodeService ?? throw new ArgumentNullException(nameof(deliveryOrderGeocodeService));
            validator = new DeliveryRestrictionsValidator();
        }

        /// <summary>
        /// Placeholders in a custom format are {0} city, {1} street, {2} house, {3} building and
        /// {4} index. For example, "{1} {2}, {0}" gives "street house, city". A format that
        /// string.Format rejects, such as one using {5}, is logged and the resource fallback is
        /// used instead.
        /// </summary>
        [NotNull]
        internal string GetAddressForGeocoding([NotNull] string cityName,
                                               [NotNull] string streetName,
                                               [NotNull] string house,
                                               [CanBeNull] string building,
                                               [NotNull] string index,
                                               [CanBeNull] string geocodeFormat) {
            if (!string.IsNullOrEmpty(geocodeFormat)) {
                try {
                    return string.Format(
                        geocodeFormat,
                        cityName,
                        streetName,
                        house,
                        building,
                        index);
                } catch (FormatException ex) {
                    // The log entry carries the rejected format string as its message, so the bad
                    // setting can be identified.
                    log.Error(geocodeFormat, ex);
                }
            }
            // The fallback formats never use the index. A building that is null, empty or
            // whitespace selects the format without a building.
            return string.IsNullOrWhiteSpace(building)
                       ? string.Format(
                           Resources.DeliveryRegionsMapAddressWithoutBuildingGeocodingFormat,
                           cityName,
                           streetName,
                           house)
                       : string.Format(
                           Resources.DeliveryRegionsMapAddressWithBuildingGeocodingFormat,
                           cityName,
                           streetName,
                           house,
                           building);
        }

        /// <summary>
        /// The hash is computed from the request after the check, so the caller can tell which
        /// request state the result belongs to.
        /// </summary>
        [NotNull]
        internal CheckConditionResult CheckIfDeliveryAllowed([NotNull] DeliveryCheckRestrictionsRequest request) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var result = CheckIfDeliveryAllowedInternal(request);
            result.DeliveryRestrictionsRequestHash = request.CalculateHash();
            return result;
        }

        /// <summary>
        /// Only a successful answer is cached, for the lifetime of this instance. A
        /// ServiceConnectionException is logged at debug level and reported as false without
        /// caching. Other exceptions reach the caller.
        /// </summary>
        internal bool IsExternalAssignationEnabled() {
            if (isExternalAssignationEnabled.HasValue)
                return isExternalAssignationEnabled.Value;

            try {
                isExternalAssignationEnabled = deliveryExternalAssignationService.IsEnabled();
                return isExternalAssignationEnabled.Value;
            } catch (ServiceConnectionException ex) {
                log.Debug("Couldn't get whether delivery assignation service is available: " + ex);
            }
            return false;
        }

        /// <summary>
        /// The filter is deferred and runs only when the sequence is enumerated. Callers
        /// materialise it with AddRange or ToList, and each item's own Restrict decides whether it
        /// fits the department and optional terminal.
        /// </summary>
        internal IEnumerable<IDeliveryRestrictionItem> Restrict(Guid departmentId, Guid? deliveryTerminalId, [NotNull] IEnumerable<IDeliveryRestrictionItem> items) {
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            return items.Where(i => i.Restrict(departmentId, deliveryTerminalId));
        }

        /// <summary>
        /// Checks run in a fixed order: missing restrictions, external mode, zone sanity, common
        /// sum and date rules, item lookup, and then the result flags. Each early return skips all
        /// later checks.
        /// </summary>
        [NotNull]
        internal DeliveryRestrictionsResponse GetAllowedRestrictions([NotNull] DeliveryRestrictionsRequest request) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var deliveryRestrictions = request.DeliveryRestrictions;

            // With replication configured, a missing restrictions set is a normal state and is
            // reported as a rejection asking for replication. Without replication it is treated as
            // an error.
            if (deliveryRestrictions == null && request.IsReplicationConfigured) {
                return DeliveryRestrictionsResponse.Reject(Resources.MakeReplicationForGettingDeliveryRestrictions);
            }
            if (deliveryRestrictions == null) {
                throw new NullReferenceException("Delivery restrictions is required.");
            }

            // External mode skips every local check, including the common minimum sum and the date
            // check.
            if (deliveryRestrictions.UseExternalAssignationService) {
                return GetAllowedRestrictionsExternally(request);
            }

            // When zones are in use, at least one item must name a zone. An empty restriction list
            // also satisfies All and therefore throws here as well.
            if (deliveryRestrictions.ZonesMode != DeliveryRestrictionsMode.DO_NOT_USE &&
                deliveryRestrictions.Restrictions.All(r => string.IsNullOrEmpty(r.Zone))) {
                throw new BrarovoException("Cannot find deliveryTerminal by address - restrictions list is empty or all items have empty zone");
            }

            // The common checks pass a null item, so only settings-level limits apply before any
            // terminal is considered.
            var commonRestrictionsCheckResult = CheckCommonRestrictions(request);
            if (!commonRestrictionsCheckResult.Allow) {
                return DeliveryRestrictionsResponse.Reject(commonRestrictionsCheckResult.Error, location: commonRestrictionsCheckResult.Location);
            }

            var foundRestrictions = GetAllowedRestrictionsInternal(request);

            // A geocoding service error rejects only when RejectOnGeocodingError is set. Otherwise
            // it falls through with an empty Found list and ends in the final branch with
            // CannotFindDeliveryTerminalByDeliveryZone, because ConnectionError is false in that
            // case.
            if (foundRestrictions.GeocodeServiceError && deliveryRestrictions.RejectOnGeocodingError) {
                return DeliveryRestrictionsResponse.Reject(
                    string.Format(Resources.GeocodingError, request.DeliveryAddress),
                    location: foundRestrictions.Location);
            } else if (foundRestrictions.AddressNotFoundError) {
                return DeliveryRestrictionsResponse.Reject(string.Format(
                    Resources.AddressIsIncorrect,
                    request.DeliveryAddress),
                    location: foundRestrictions.Location);
            } else if (foundRestrictions.Found.Any()) {
                // используем массив, чтобы сохранить порядок восходящих приоритетов, т.к. это важно
                var availableDeliveryTerminalIds = foundRestrictions.Found.OrderBy(x => x.Priority).Select(x => new AllowedItemWithDuration(
                    x.DeliveryTerminalId,
                    x.DepartmentId,
                    CalculateDeliveryDuration(request, x),
                    x.Priority)).ToArray();
                // Each terminal carries its own duration from CalculateDeliveryDuration. For
                // example, priorities 3, 1 and 2 are returned in the order 1, 2, 3.
                return DeliveryRestrictionsResponse.Allow(availableDeliveryTerminalIds, foundRestrictions.Location);
            } else {
                // ConnectionError is set only when the geocoding call failed with a connection
                // error, so the user gets a connection warning instead of a zone message.
                return DeliveryRestrictionsResponse.Reject(
                    foundRestrictions.ConnectionError ? Resources.CommunicationWithServerLostAttention : Resources.CannotFindDeliveryTerminalByDeliveryZone,
                    location: foundRestrictions.Location);
            }
        }

        /// <summary>
        /// SPECIFIC_NUMBERS compares whole strings exactly. Every other type uses the leading
        /// digits only: "12A" and "12/3" both count as 12, while "A12" has no leading digits and
        /// never matches. For example, ODD with the range 1–15 accepts "13/2" but rejects "17" and
        /// "14".
        /// </summary>
        internal bool HousesRangeIncludes(HousesRangeType type, [NotNull] IEnumerable<string> specificNumbers,
                                          bool isUnlimitedRange, int startingNumber, int maxNumber, [NotNull] string houseNumber) {
            if (specificNumbers == null)
                throw new ArgumentNullException(nameof(specificNumbers));
            if (houseNumber == null)
                throw new ArgumentNullException(nameof(houseNumber));

            if (type == HousesRangeType.SPECIFIC_NUMBERS)
                return specificNumbers.Any(sn => sn.Equals(houseNumber));

            // ALL with a limited range falls through to the bounds check below.
            if (type == HousesRangeType.ALL && isUnlimitedRange)
                return true;

            //Найдем первое число
            var firstNumberSymbols = houseNumber.TakeWhile(char.IsDigit).ToArray();
            var firstNumberString = new string(firstNumberSymbols);

            int firstNumber;
            // An empty digit prefix, or one too long for an Int32, makes the house fail every
            // range-based type.
            if (!Int32.TryParse(firstNumberString, out firstNumber))
                return false;

            // Both bounds are inclusive. An unlimited range ignores startingNumber and maxNumber
            // entirely.
            bool isOutsideBounds = !isUnlimitedRange && (firstNumber < startingNumber || firstNumber > maxNumber);

            // The parsed number has no sign, so % 2 is 0 or 1. Types other than EVEN and ODD pass
            // on the bounds check alone.
            return !isOutsideBounds &&
                   ((type == HousesRangeType.EVEN && firstNumber % 2 == 0) ||
                    (type == HousesRangeType.ODD && firstNumber % 2 == 1) ||
                    (type != HousesRangeType.EVEN && type != HousesRangeType.ODD));
        }

        /// <summary>
        /// Precedence runs from the override, to the self-service duration for pickup, to the
        /// item's own duration, to the default. For example, a courier order with
        /// UseSameDeliveryDuration off, an item duration of 45 and a default of 60 gets 45 for that
        /// item and 60 when no item is given. The override is returned even when
        /// DeliveryRestrictions is null.
        /// </summary>
        private long CalculateDeliveryDuration([NotNull] DeliveryRestrictionsRequest request, [CanBeNull] IDeliveryRestrictionItem allowedItem) {
            if (request.OverrideTerminalDeliveryDurationInMinutes.HasValue) {
                return request.OverrideTerminalDeliveryDurationInMinutes.Value;
            }

            if (request.DeliveryRestrictions == null) {
                throw new ArgumentNullException(nameof(request.DeliveryRestrictions));
            }

            if (!request.IsCourierDelivery) {
                return request.SelfServiceDeliveryDuration;
            }
            if (allowedItem != null && !request.DeliveryRestrictions.UseSameDeliveryDuration) {
                return allowedItem.DeliveryDurationInMinutes;
            }
            return request.DeliveryRestrictions.DefaultDeliveryDurationInMinutes;
        }

        /// <summary>
        /// For courier delivery the zone lookup result is required and supplies the location. For
        /// pickup every restriction item is considered and the location stays null.
        /// </summary>
        [NotNull]
        private CheckConditionResult CheckDeliveryByZones([NotNull] DeliveryCheckRestrictionsRequest request, [CanBeNull] FindRestrictionItemsByAddressResult foundRestrictions) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var items = new List<IDeliveryRestrictionItem>();
            OrderLocation location = null;

            if (request.IsCourierDelivery) {
                if (foundRestrictions == null) {
                    throw new ArgumentNullException(nameof(foundRestrictions));
                }
                location = foundRestrictions.Location;
                // No item is passed, so a courier order gets the override or the default duration.
                var deliveryDuration = CalculateDeliveryDuration(request, null);
                if (foundRestrictions.GeocodeServiceError) {
                    // The == true test treats missing restrictions as "do not reject", so a
                    // geocoding service failure then allows the order without choosing a terminal.
                    if (request.DeliveryRestrictions?.RejectOnGeocodingError == true) {
                        return CheckConditionResult.Reject(
                            string.Format(Resources.GeocodingError, request.DeliveryAddress),
                            deliveryDuration);
                    }
                    return CheckConditionResult.CreateAllow(deliveryDuration);
                } else if (!foundRestrictions.Found.Any()) {
                    var addressIsNotCoveredByZone = string.Format(Resources.AddressIsNotCoveredByZone, request.DeliveryAddress);
                    // The cost notice is appended only under the conditions tested in
                    // AppendDeliveryCostMessage.
                    addressIsNotCoveredByZone = AppendDeliveryCostMessage(request, addressIsNotCoveredByZone);
                    var result = CheckConditionResult.Reject(
                        addressIsNotCoveredByZone, 
                        deliveryDuration);
                    result.Location = foundRestrictions.Location;
                    return result;
                } else {
                    // Zone matches are further narrowed to the requested department and terminal
                    // before the time and sum checks.
                    items.AddRange(Restrict(request.DepartmentId, request.DeliveryTerminalId, foundRestrictions.Found));
                }
            } else {
                if(request.DeliveryRestrictions != null)
                    items.AddRange(Restrict(request.DepartmentId, request.DeliveryTerminalId, request.DeliveryRestrictions.Restrictions));
            }
            CheckConditionResult retVal = CheckSuitableRestrictions(request, items);
            // This overwrites any location in the validator result; on the pickup path it sets it
            // to null.
            retVal.Location = location;
            return retVal;
        }

        /// <summary>
        /// Items are tried in ascending priority, and the first that passes both the date and the
        /// minimum-sum check wins. With exactly one item, its own rejection is returned so the
        /// specific reason survives. With several items, failures are skipped; if all fail, or the
        /// collection is empty, a generic rejection is returned. For example, with priorities 1 and
        /// 2 where item 1 fails the minimum sum and item 2 passes, item 2 is allowed.
        /// </summary>
        [NotNull]
        private CheckConditionResult CheckSuitableRestrictions([NotNull] DeliveryCheckRestrictionsRequest request, [NotNull] ICollection<IDeliveryRestrictionItem> allowed) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (allowed == null)
                throw new ArgumentNullException(nameof(allowed));
            bool oneLeft = allowed.Count == 1;
            foreach (IDeliveryRestrictionItem item in allowed.OrderBy(ri => ri.Priority)) {
                long deliveryDuration = CalculateDeliveryDuration(request, item);
                // Without a restrictions set no date check is made, and the first item by priority
                // is allowed straight away.
                if (request.DeliveryRestrictions != null) {
                    CheckConditionResult checkTimeResult = validator.FitToDate(request.DeliveryRestrictions, item, request.DeliveryDate, deliveryDuration);
                    if (!checkTimeResult.Allow) {
                        if (oneLeft)
                            return checkTimeResult;
                        continue;
                    }
                }
                if (request.DeliveryRestrictions == null) {
                    return CheckConditionResult.CreateAllow(item, deliveryDuration);
                }
                var checkResult = validator.CheckMinSum(
                    request.DeliveryRestrictions,
                    item,
                    request.DeliverySum,
                    request.IsCourierDelivery,
                    deliveryDuration);

                if (checkResult.Allow)
                    return CheckConditionResult.CreateAllow(item, deliveryDuration);
                if (oneLeft)
                    return checkResult;
            }
            var noAllow = AppendDeliveryCostMessage(request,
                    Resources.CannotFindSuitableDeliveryTerminal);
            // The generic rejection carries the duration computed without an item.
            return CheckConditionResult.Reject(noAllow, CalculateDeliveryDuration(request, null));
        }

        /// <summary>
        /// The minimum sum is checked before the date, and the first failure is returned. Both
        /// checks pass a null item, so only the shared settings apply.
        /// </summary>
        [NotNull]
        private CheckConditionResult CheckCommonRestrictions([NotNull] DeliveryRestrictionsRequest request) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var deliveryRestrictions = request.DeliveryRestrictions ?? throw new ArgumentNullException(nameof(request.DeliveryRestrictions));
            long deliveryDuration = CalculateDeliveryDuration(request, null);

            var checkMinSumResult = validator.CheckMinSum(deliveryRestrictions, null, request.DeliverySum, request.IsCourierDelivery, deliveryDuration);
            if (!checkMinSumResult.Allow) {
                return checkMinSumResult;
            }

            return validator.FitToDate(deliveryRestrictions, null, request.DeliveryDate, deliveryDuration);
        }

        /// <summary>
        /// The zone lookup is used only for courier orders when at least one item names a zone.
        /// Otherwise every restriction item is tested, with no department or terminal filter. In
        /// both branches an item is kept only if it passes both the date and the minimum-sum
        /// checks, and both checks run for every item.
        /// </summary>
        [NotNull]
        private FindRestrictionItemsByAddressResult GetAllowedRestrictionsInternal([NotNull] DeliveryRestrictionsRequest request) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var deliveryRestrictions = request.DeliveryRestrictions ?? throw new ArgumentNullException(nameof(request.DeliveryRestrictions));

            FindRestrictionItemsByAddressResult result;
            if (request.IsCourierDelivery && deliveryRestrictions.Restrictions.Any(r => !string.IsNullOrEmpty(r.Zone))) {
                var foundItems = GetRestrictions(request, deliveryRestrictions);
                // Error flags and the location are copied from the lookup, while Found starts
                // empty and receives only the items that pass the checks.
                result = new FindRestrictionItemsByAddressResult(foundItems.GeocodeServiceError, foundItems.ConnectionError, foundItems.AddressNotFoundError)
                             {
                                 Location  = foundItems.Location
                             };
                foreach (var item in foundItems.Found) {
                    var deliveryDuration = CalculateDeliveryDuration(request, item);
                    var timeCheckResult = validator.FitToDate(deliveryRestrictions, item, request.DeliveryDate, deliveryDuration);
                    var sumCheckResult = validator.CheckMinSum(deliveryRestrictions, item, request.DeliverySum, request.IsCourierDelivery, deliveryDuration);
                    if (timeCheckResult.Allow && sumCheckResult.Allow) {
                        result.Found.Add(item);
                    }
                }
            } else {
                // This branch never sets error flags or a location, so the caller's flag tests all
                // read false.
                result = new FindRestrictionItemsByAddressResult();
                foreach (var item in deliveryRestrictions.Restrictions) {
                    var deliveryDuration = CalculateDeliveryDuration(request, item);
                    var timeCheckResult = validator.FitToDate(deliveryRestrictions, item, request.DeliveryDate, deliveryDuration);
                    var sumCheckResult = validator.CheckMinSum(deliveryRestrictions, item, request.DeliverySum, request.IsCourierDelivery, deliveryDuration);
                    if (timeCheckResult.Allow && sumCheckResult.Allow) {
                        result.Found.Add(item);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A non-null list from the address match wins. Null, for map zones or a missing address,
        /// sends the request to the geocoding service.
        /// </summary>
        [NotNull]
        private FindRestrictionItemsByAddressResult GetRestrictions([NotNull] DeliveryRestrictionsRequest request, [NotNull] IDeliveryRestrictions deliveryRestrictions) {
            var restrictions = GetRestrictionsByAddress(deliveryRestrictions, request.DeliveryAddress);
            if (restrictions != null) {
                return new FindRestrictionItemsByAddressResult(restrictions, null);
            }
            return GetRestrictionsForMap(request, deliveryRestrictions);
        }

        /// <summary>
        /// DO_NOT_USE returns every item. MANUALLY_DEFINED keeps items whose Zone names a zone with
        /// a matching address entry: the same street, an index that is blank on either side or
        /// equal, and a house inside the range. For example, zone "North" with an EVEN range 2–20
        /// on street S matches house "14" on S. Any other mode, or a null address, returns null.
        /// </summary>
        [CanBeNull]
        private IEnumerable<IDeliveryRestrictionItem> GetRestrictionsByAddress(
            [NotNull] IDeliveryRestrictions deliveryRestrictions,
            [CanBeNull] AssignationAddress address) {
            if (deliveryRestrictions.ZonesMode == DeliveryRestrictionsMode.DO_NOT_USE) {
                return deliveryRestrictions.Restrictions.ToList();
            }
            if (deliveryRestrictions.ZonesMode == DeliveryRestrictionsMode.MANUALLY_DEFINED && address != null) {
                //Формируем список доступных зон доставки для данного адреса
                var zoneNames = deliveryRestrictions.DeliveryZones.Where(dz => dz.Addresses.Any(a => {
                    // A null house is passed as an empty string, so only a SPECIFIC_NUMBERS list
                    // containing "" or an unlimited ALL range can match it.
                    var houses = a.Houses;
                    return a.StreetId == address.StreetId
                           && (string.IsNullOrWhiteSpace(a.Index)
                               || string.IsNullOrWhiteSpace(address.Index)
                               || a.Index == address.Index)
                           && HousesRangeIncludes(houses.Type, houses.SpecificNumbers, houses.IsUnlimitedRange, houses.StartingNumber, houses.MaxNumber,
                                                  address.House ?? string.Empty);
                })).Select(dz => dz.Name).ToArray();

                return deliveryRestrictions.Restrictions.Where(r => zoneNames.Contains(r.Zone)).ToArray();
            }
            return null;
        }

        /// <summary>
        /// The raw address and the optional order point, converted to decimal, go to the geocoding
        /// service. A connection failure sets only ConnectionError. Any other ServiceException is
        /// logged and sets GeocodeServiceError. Response error flags are mapped to result flags,
        /// and otherwise the returned zone names are turned into items.
        /// </summary>
        [NotNull]
        private FindRestrictionItemsByAddressResult GetRestrictionsForMap([NotNull] DeliveryRestrictionsRequest request, [NotNull] IDeliveryRestrictions deliveryRestrictions) {
            DeliveryGeocodeResponse result;
            try {
                result = deliveryOrderGeocodeService.FindDeliveryZones(
                    request.DeliveryAddress?.Raw,
                    request.OrderLocation == null
                        ? null
                        : new DeliveryZonePoint(
                            Convert.ToDecimal(request.OrderLocation.Latitude),
                            Convert.ToDecimal(request.OrderLocation.Longitude)),
                    request.DeliveryId,
                    request.OrderId);
            } catch (ServiceConnectionException) {
                return new FindRestrictionItemsByAddressResult(false, connectionError: true);
            } catch (ServiceException ex) {
                log.Error(ex.ToString());
                return new FindRestrictionItemsByAddressResult(true);
            }

            if (result.Error || result.AddressNotFoundError) {
                // result.Error becomes GeocodeServiceError, and AddressNotFoundError goes to the
                // constructor's geocodeError parameter.
                return new FindRestrictionItemsByAddressResult(result.Error, geocodeError: result.AddressNotFoundError);
            }

            var foundItems = validator.FindItemsByZones(deliveryRestrictions, result.Zones);

            // The location is built only when a latitude is present. A missing longitude then
            // becomes 0 through GetValueOrDefault.
            return new FindRestrictionItemsByAddressResult(
                foundItems,
                !result.Latitude.HasValue
                    ? null
                    : new OrderLocation(Convert.ToDouble(result.Latitude.GetValueOrDefault()), Convert.ToDouble(result.Longitude.GetValueOrDefault())));
        }

        /// <summary>
        /// The notice is added only when a delivery cost is charged, UseSameDeliveryServiceProduct
        /// is not true, and the order is a courier delivery. For example, "X" becomes "X." followed
        /// by a new line and the notice.
        /// </summary>
        [NotNull]
        private string AppendDeliveryCostMessage([NotNull] DeliveryCheckRestrictionsRequest request, [NotNull] string errorMessage) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (errorMessage == null)
                throw new ArgumentNullException(nameof(errorMessage));
            if (request?.DeliveryRestrictions?.AddDeliveryServiceCost == true && request.DeliveryRestrictions?.UseSameDeliveryServiceProduct != true && request?.IsCourierDelivery == true)
                errorMessage = errorMessage + "." + Environment.NewLine + Resources.DeliveryCostCannotBeApplied;
            return errorMessage;
        }

        /// <summary>
        /// forVerifying is false here because the service is asked to choose a terminal. Both
        /// connection and service failures reject, unlike the check path, which allows on failure.
        /// </summary>
        [NotNull]
        private DeliveryRestrictionsResponse GetAllowedRestrictionsExternally([NotNull] DeliveryRestrictionsRequest request) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var assignationRequest = ConvertRequest(request, false);

            AssignationResponse assignationResponse;
            try {
                assignationResponse = deliveryExternalAssignationService.AssignDeliveryToTerminal(assignationRequest);
            } catch (ServiceConnectionException) {
                return DeliveryRestrictionsResponse.Reject(Resources.CommunicationWithServerLostAttention);
            } catch (ServiceException) {
                return DeliveryRestrictionsResponse.Reject(Resources.DeliveryExternalAssignationServiceError);
            }

            // A response without a terminal is treated as a rejection even if the service marked
            // it allowed. An empty cause is filled in so that the rejection message always has a
            // second line.
            if (assignationResponse.DeliveryTerminalId == null) {
                assignationResponse.IsAllowed = false;
                if (string.IsNullOrEmpty(assignationResponse.RejectCause)) {
                    assignationResponse.RejectCause = Resources.CannotFindDeliveryTerminalByDeliveryZone;
                }
            }

            // The location is built from the response coordinates, and this happens whether the
            // order is allowed or rejected.
            var location = new OrderLocation(Convert.ToDouble(assignationResponse.Latitude), Convert.ToDouble(assignationResponse.Longitude));

            if (assignationResponse.IsAllowed) {
                System.Diagnostics.Debug.Assert(assignationResponse.DeliveryTerminalId != null);
                // The single entry has no department and priority 0, because the service returns
                // just one terminal.
                var availableTerminalDeliveryDurations = new List<AllowedItemWithDuration> {
                    new AllowedItemWithDuration(assignationResponse.DeliveryTerminalId, null, assignationResponse.DeliveryDurationInMinutes, 0)
                };
                return DeliveryRestrictionsResponse.Allow(availableTerminalDeliveryDurations, location);
            } else {
                return DeliveryRestrictionsResponse.Reject(Resources.CannotFindDeliveryTerminalByDeliveryZone + Environment.NewLine + assignationResponse.RejectCause, assignationResponse.AddressId, location);
            }
        }

        /// <summary>
        /// forVerifying is true here. Without a selected terminal there is nothing to verify, so
        /// the order is allowed without calling the service. Service failures still allow the order
        /// but attach a warning message.
        /// </summary>
        [NotNull]
        private CheckConditionResult CheckRestrictionsExternally([NotNull] DeliveryCheckRestrictionsRequest request) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var assignationRequest = ConvertRequest(request, true);
            if (!assignationRequest.SelectedDeliveryTerminalId.HasValue) {
                return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null));
            }
            AssignationResponse assignationResponse;
            try {
                assignationResponse = deliveryExternalAssignationService.AssignDeliveryToTerminal(assignationRequest);
            } catch (ServiceConnectionException) {
                return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null), Resources.CommunicationWithServerLostAttention);
            } catch (ServiceException) {
                return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null), Resources.DeliveryExternalAssignationServiceError);
            }

            var location = new OrderLocation(Convert.ToDouble(assignationResponse.Latitude), Convert.ToDouble(assignationResponse.Longitude));

            if (assignationResponse.IsAllowed) {
                return CheckConditionResult.CreateAllow(assignationResponse.DeliveryTerminalId, assignationResponse.DeliveryDurationInMinutes, assignationResponse.AddressId, location);
            } else {
                return CheckConditionResult.Reject(assignationResponse.RejectCause, assignationResponse.DeliveryDurationInMinutes, assignationResponse.AddressId, location);
            }
        }

        /// <summary>
        /// Only a check request carries a selected terminal; for a plain request,
        /// SelectedDeliveryTerminalId stays null.
        /// </summary>
        [NotNull]
        private AssignationRequest ConvertRequest([NotNull] DeliveryRestrictionsRequest request, bool forVerifying) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            Guid? deliveryTerminalId = null;
            if (request is DeliveryCheckRestrictionsRequest checkRequest) {
                deliveryTerminalId = checkRequest.DeliveryTerminalId;
            }
            // The slashes and colons are escaped so they appear as literal characters under every
            // culture, and zzz appends the signed hour and minute offset, such as +03:00.
            return new AssignationRequest(request.IsCourierDelivery,
                                          request.DeliveryDate.ToString("yyyy\\/MM\\/dd HH\\:mm zzz"), //"yyyy/MM/dd HH:mm K" (с учетом зоны) - не распознается java'ой (ReplicaJUT-58)
                                          request.DeliverySum,
                                          request.DiscountSum,
                                          forVerifying,
                                          request.DeliveryAddress,
                                          request.OrderItems,
                                          deliveryTerminalId);
        }

        #region CheckIfDeliveryAllowed

        /// <summary>
        /// Checks run in order: missing restrictions or disabled checks, external mode, common sum
        /// and date rules, address lookup, and then the choice between a plain item check and a
        /// zone check.
        /// </summary>
        [NotNull]
        private CheckConditionResult CheckIfDeliveryAllowedInternal([NotNull] DeliveryCheckRestrictionsRequest request) {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var deliveryRestrictions = request.DeliveryRestrictions;
            // With replication configured and no restrictions loaded, or with checks disabled, the
            // order is allowed with the default duration and no terminal.
            if ((deliveryRestrictions == null && request.IsReplicationConfigured) || request.DisableCheckRestrictions) {
                return CheckConditionResult.CreateAllow(CalculateDeliveryDuration(request, null));
            }
            if (deliveryRestrictions == null) {
                throw new NullReferenceException("Delivery restrictions is required.");
            }

            if (deliveryRestrictions.UseExternalAssignationService) {
                return CheckRestrictionsExternally(request);
            } else {
                var commonRestrictionsCheckResult = CheckCommonRestrictions(request);
                if (!commonRestrictionsCheckResult.Allow) {
                    return commonRestrictionsCheckResult;
                }

                // Pickup orders skip the address lookup. CheckDeliveryByZones accepts a null value
                // only on its pickup branch.
                var foundRestrictions = request.IsCourierDelivery ? GetRestrictions(request, deliveryRestrictions) : null;

                var connectionError = foundRestrictions != null && foundRestrictions.ConnectionError;
                // An empty restriction list leaves nothing to enforce. A geocoding connection
                // failure also allows the order, with a warning and any location known so far.
                if (!deliveryRestrictions.Restrictions.Any() || connectionError) {
                    var result = CheckConditionResult.CreateAllow(
                        CalculateDeliveryDuration(request, null),
                        connectionError ? Resources.CommunicationWithServerLostAttention : null);
                    if (foundRestrictions != null) {
                        result.Location = foundRestrictions.Location;
                    }
                    return result;
                } else if (foundRestrictions?.AddressNotFoundError == true) {
                return CheckConditionResult.Reject(
                    string.Format(
                        Resources.AddressIsIncorrect,
                        request.DeliveryAddress),
                    CalculateDeliveryDuration(request, null));
                } else if (deliveryRestrictions.Restrictions.All(r => string.IsNullOrEmpty(r.Zone))) {
                    // When no item names a zone, the address is ignored and every item is narrowed
                    // by department and terminal only.
                    return CheckSuitableRestrictions(request, Restrict(request.DepartmentId, request.DeliveryTerminalId, deliveryRestrictions.Restrictions).ToList());
                } else {
                    return CheckDeliveryByZones(request, foundRestrictions);
                }
            }
        }

        /// <summary>
        /// Carries the outcome of an address lookup between the lookup methods and their callers.
        /// The flags are fixed at construction, Location can be set later, and Found is a list
        /// owned by this object that callers may add to.
        /// </summary>
        private sealed class FindRestrictionItemsByAddressResult {
            [NotNull]
            internal IList<IDeliveryRestrictionItem> Found => found;

            internal bool GeocodeServiceError { get; }

            internal bool AddressNotFoundError { get; }

            [CanBeNull]
            internal OrderLocation Location { get; set; }

            internal bool ConnectionError { get; }

            private readonly List<IDeliveryRestrictionItem> found = new List<IDeliveryRestrictionItem>();

            /// <summary>
            /// The items are copied into the owned list, and the error flags stay false.
            /// </summary>
            internal FindRestrictionItemsByAddressResult([NotNull] IEnumerable<IDeliveryRestrictionItem> items, [CanBeNull] OrderLocation orderLocation) {
                found.AddRange(items);
                Location = orderLocation;
            }

            /// <summary>
            /// The geocodeError parameter is stored as AddressNotFoundError, and Found starts
            /// empty.
            /// </summary>
            internal FindRestrictionItemsByAddressResult(bool geocodeServiceError, bool connectionError = false, bool geocodeError = false) {
                GeocodeServiceError = geocodeServiceError;
                ConnectionError = connectionError;
                AddressNotFoundError = geocodeError;
            }

            internal FindRestrictionItemsByAddressResult() { }
        }

        #endregion // CheckIfDeliveryAllowed
    }
}
