/*
 * The outcome of a restrictions check, built only by Allow or Reject since the constructor is
 * private. Allow keeps the caller's list of allowed terminals with their durations and priorities;
 * Reject leaves IsAllowed false and sets an empty array, so AllowedItems is not null after Reject.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Data
{
    /// <summary>
    /// The terminals that may take an order, in ascending priority, or the reason none may.
    /// </summary>
    public class DeliveryRestrictionsResponse
    {
        private DeliveryRestrictionsResponse()
        {
        }

        public bool IsAllowed { get; private set; }

        public IList<AllowedItemWithDuration> AllowedItems { get; private set; }

        public string Error { get; private set; }

        public string AddressExternalId { get; private set; }

        public OrderLocation Location { get; private set; }

        public static DeliveryRestrictionsResponse Allow(IList<AllowedItemWithDuration> allowedItems, OrderLocation location)
        {
            // The list is stored as given, neither copied nor sorted, so any ordering by priority
            // is up to the caller.
            return new DeliveryRestrictionsResponse { IsAllowed = true, AllowedItems = allowedItems, Location = location };
        }

        public static DeliveryRestrictionsResponse Reject(string error, string addressExternalId = null, OrderLocation location = null)
        {
            return new DeliveryRestrictionsResponse
            {
                Error = error,
                AllowedItems = new AllowedItemWithDuration[0],
                AddressExternalId = addressExternalId,
                Location = location
            };
        }
    }

    /// <summary>
    /// One allowed terminal with its department, delivery time in minutes and priority, as listed
    /// in AllowedItems.
    /// </summary>
    public class AllowedItemWithDuration
    {
        public AllowedItemWithDuration(Guid? deliveryTerminalId, Guid? departmentId, long deliveryDurationInMinutes, int priority)
        {
            DeliveryTerminalId = deliveryTerminalId;
            DepartmentId = departmentId;
            DeliveryDurationInMinutes = deliveryDurationInMinutes;
            Priority = priority;
        }

        public Guid? DeliveryTerminalId { get; }

        public Guid? DepartmentId { get; }

        public long DeliveryDurationInMinutes { get; }

        public int Priority { get; }
    }
}
