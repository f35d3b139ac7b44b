/*
 * Lengths of time, numbered 0 to 6, from Minute up to Forever.
 */
namespace NetMessageCommon
{
    public enum PeriodType
    {
        Minute = 0,
        Hour = 1,
        Daily = 2,
        Weekly = 3,
        Monthly = 4,
        Year = 5,
        Forever = 6,
    }
}
