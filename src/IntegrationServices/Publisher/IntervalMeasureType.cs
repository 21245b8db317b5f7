/*
 * Units of time in which an interval can be measured.
 */
namespace Brarovo.Integration.Publisher
{
    public enum IntervalMeasureType
    {
        Second = 0,
        Minute = 1,
        Hour = 2,
        Day = 3,
        Month = 4,
        Year = 5
    }
}
