/*
 * Decides whether a calendar boundary (the next minute, hour, day, Monday, month or year) has been
 * passed since a given time. GetNextNaturePeriodTime finds the first boundary after last.
 * IsNewNaturePeriod then asks TimeUtil.Between whether that boundary falls between last and now,
 * with all three compared as doubles.
 */
using System;
using NetMessageCommon;

public class PeriodUtil
{
    /// <summary>
    /// 是否是自然周期的开始
    /// </summary>
    public static bool IsNewNaturePeriod(System.DateTime now, System.DateTime last, PeriodType periodType)
    {
        DateTime nextNaturePeriodTime = GetNextNaturePeriodTime(last, periodType);
        // A MaxValue boundary (Forever) is never reached, and it has no double that turns back
        // into a DateTime.
        if (nextNaturePeriodTime == DateTime.MaxValue)
        {
            return false;
        }
        if (TimeUtil.Between(TimeUtil.DateTime2Double(last), TimeUtil.DateTime2Double(now), TimeUtil.DateTime2Double(nextNaturePeriodTime)))
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// 获得下次自然周期的时间
    /// </summary>
    public static DateTime GetNextNaturePeriodTime(DateTime last, PeriodType periodType)
    {
        DateTime resultTime = DateTime.MaxValue;
        DateTime tempTime;
        switch (periodType)
        {
            case PeriodType.Minute:
                tempTime = last.AddMinutes(1);
                // Adds one unit and truncates the smaller fields, so 10:05:30 gives 10:06:00, and
                // an hour period starting from 10:05 gives 11:00.
                resultTime = new DateTime(tempTime.Year, tempTime.Month, tempTime.Day, tempTime.Hour, tempTime.Minute, 0, 0);
                break;
            case PeriodType.Hour:
                tempTime = last.AddHours(1);
                resultTime = new DateTime(tempTime.Year, tempTime.Month, tempTime.Day, tempTime.Hour, 0, 0, 0);
                break;
            case PeriodType.Daily:
                tempTime = last.AddDays(1);
                resultTime = new DateTime(tempTime.Year, tempTime.Month, tempTime.Day, 0, 0, 0, 0);
                break;
            case PeriodType.Weekly:
                tempTime = last;
                // Advances at least one day, so a Monday gives the Monday seven days later at
                // midnight, while a Sunday gives the next day.
                do
                {
                    tempTime = tempTime.AddDays(1);
                }
                while (tempTime.DayOfWeek != DayOfWeek.Monday);
                resultTime = new DateTime(tempTime.Year, tempTime.Month, tempTime.Day, 0, 0, 0, 0);
                break;
            case PeriodType.Monthly:
                tempTime = last.AddMonths(1);
                // Only the year and month of the shifted time are used, so any day in a month
                // gives the 1st of the following month at midnight.
                resultTime = new DateTime(tempTime.Year, tempTime.Month, 1, 0, 0, 0, 0);
                break;
            case PeriodType.Year:
                tempTime = last.AddYears(1);
                resultTime = new DateTime(tempTime.Year, 1, 1, 0, 0, 0, 0);
                break;
            case PeriodType.Forever:
                // Forever, like any value not listed in the switch, keeps MaxValue, which
                // IsNewNaturePeriod treats as never reached.
                resultTime = DateTime.MaxValue;
                break;
        }

        // The DateTimes built here have Kind Unspecified, whatever the Kind of last.
        return resultTime;
    }
}
