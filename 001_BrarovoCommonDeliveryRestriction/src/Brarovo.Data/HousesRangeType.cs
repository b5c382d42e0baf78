/*
 * Which houses a range covers: listed numbers, all, even or odd.
 */
namespace Brarovo.Data
{
    public enum HousesRangeType
    {
        SPECIFIC_NUMBERS,
        ALL,
        EVEN,
        ODD
    }
}
