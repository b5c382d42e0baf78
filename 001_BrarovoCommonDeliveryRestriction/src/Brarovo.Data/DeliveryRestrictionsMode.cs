namespace Brarovo.Data
{
    /// <summary>
    /// How delivery zones are found: not used, from manually defined street lists, or from zones
    /// drawn on the map and found by geocoding.
    /// </summary>
    public sealed class DeliveryRestrictionsMode
    {
        public static readonly DeliveryRestrictionsMode DO_NOT_USE = new DeliveryRestrictionsMode("DO_NOT_USE");
        public static readonly DeliveryRestrictionsMode MANUALLY_DEFINED = new DeliveryRestrictionsMode("MANUALLY_DEFINED");
        public static readonly DeliveryRestrictionsMode FROM_MAP = new DeliveryRestrictionsMode("FROM_MAP");

        private DeliveryRestrictionsMode(string value)
        {
            _Value = value;
        }

        public string _Value { get; }
    }
}
