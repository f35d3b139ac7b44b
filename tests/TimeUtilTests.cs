/*
 * Tests TimeUtil string and double conversions, strict Between, PeriodUtil natural period
 * boundaries, and UpdateIntervalManager throttling by id. The full string form keeps sub-second
 * ticks and round-trips under another culture. The compact form keeps whole seconds only. Text
 * that does not parse gives DateTime.MinValue. Period helpers find the next minute, hour, day,
 * Monday, month or year boundary, and say whether two times lie on different sides of one.
 */
using System;
using System.Globalization;
using NetMessageCommon;
using Xunit;

public class TimeUtilTests
{
    [Fact]
    public void TimeStringsRoundTripAndBadTextGivesMinValue()
    {
        // The extra 1234567 ticks, 0.1234567 s, check that the full string keeps sub-second
        // precision.
        DateTime time = new DateTime(2024, 2, 29, 23, 59, 58).AddTicks(1234567);

        Assert.Equal(time, TimeUtil.StringToDateTime(TimeUtil.DateTimeToString(time)));
        Assert.Equal("20240229235958", TimeUtil.DateTimeToCompactString(time));
        // The compact form has no sub-second part, so it parses back to the whole second.
        Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 58), TimeUtil.CompactStringToDateTime("20240229235958"));
        Assert.Equal(DateTime.MinValue, TimeUtil.StringToDateTime("not a time"));
        Assert.Equal(DateTime.MinValue, TimeUtil.CompactStringToDateTime("2024-02-29"));
        // The double form is checked only to within 1 ms.
        Assert.Equal(time, TimeUtil.Double2DateTime(TimeUtil.DateTime2Double(time)), TimeSpan.FromMilliseconds(1));

        CultureInfo saved = CultureInfo.CurrentCulture;
        // A culture with other separators must not change the round trip.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(time, TimeUtil.StringToDateTime(TimeUtil.DateTimeToString(time)));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void BetweenIsStrict()
    {
        Assert.True(TimeUtil.Between(10, 20, 15));
        Assert.False(TimeUtil.Between(10, 20, 10));
        Assert.False(TimeUtil.Between(10, 20, 20));
        Assert.False(TimeUtil.Between(10, 20, 25));
        // Both ends are excluded, and reversed bounds never match.
        Assert.False(TimeUtil.Between(20, 10, 15));
    }

    [Fact]
    public void NextNaturePeriodStartsAtTheNextBoundary()
    {
        DateTime last = new DateTime(2024, 1, 31, 10, 20, 30); // a Wednesday

        Assert.Equal(new DateTime(2024, 1, 31, 10, 21, 0), PeriodUtil.GetNextNaturePeriodTime(last, PeriodType.Minute));
        Assert.Equal(new DateTime(2024, 1, 31, 11, 0, 0), PeriodUtil.GetNextNaturePeriodTime(last, PeriodType.Hour));
        Assert.Equal(new DateTime(2024, 2, 1), PeriodUtil.GetNextNaturePeriodTime(last, PeriodType.Daily));
        // Weekly periods start on Monday at midnight. From a Wednesday the next one is the coming
        // Monday, and from a Monday morning it is the Monday after.
        Assert.Equal(new DateTime(2024, 2, 5), PeriodUtil.GetNextNaturePeriodTime(last, PeriodType.Weekly));
        Assert.Equal(new DateTime(2024, 2, 12), PeriodUtil.GetNextNaturePeriodTime(new DateTime(2024, 2, 5, 10, 0, 0), PeriodType.Weekly));
        Assert.Equal(new DateTime(2024, 2, 1), PeriodUtil.GetNextNaturePeriodTime(last, PeriodType.Monthly));
        Assert.Equal(new DateTime(2025, 1, 1), PeriodUtil.GetNextNaturePeriodTime(last, PeriodType.Year));
        // Forever has no next boundary, so it gives DateTime.MaxValue.
        Assert.Equal(DateTime.MaxValue, PeriodUtil.GetNextNaturePeriodTime(last, PeriodType.Forever));
    }

    [Fact]
    public void NewNaturePeriodOnlyAcrossABoundary()
    {
        DateTime last = new DateTime(2024, 1, 31, 23, 59, 10);

        Assert.True(PeriodUtil.IsNewNaturePeriod(new DateTime(2024, 2, 1, 0, 0, 5), last, PeriodType.Daily));
        // Both times fall in the same minute.
        Assert.False(PeriodUtil.IsNewNaturePeriod(new DateTime(2024, 1, 31, 23, 59, 50), last, PeriodType.Minute));
        Assert.True(PeriodUtil.IsNewNaturePeriod(new DateTime(2024, 2, 1, 0, 0, 5), last, PeriodType.Monthly));
        // Forever never starts a new period, however far apart the times are.
        Assert.False(PeriodUtil.IsNewNaturePeriod(new DateTime(2999, 1, 1), last, PeriodType.Forever));
    }

    [Fact]
    public void CanUpdateOnlyForANewIdOrAfterTheInterval()
    {
        UpdateIntervalManager manager = new UpdateIntervalManager();
        DateTime start = new DateTime(2024, 1, 1, 12, 0, 0);

        // The first call for an id passes, and a different id is tracked on its own. Exactly 1000
        // ms later passes again, which makes that call the new base, so 1500 ms is only 500 ms
        // after it and fails.
        Assert.True(manager.CanUpdate(1, 1000, start));
        Assert.False(manager.CanUpdate(1, 1000, start.AddMilliseconds(500)));
        Assert.True(manager.CanUpdate(2, 1000, start.AddMilliseconds(500)));
        Assert.True(manager.CanUpdate(1, 1000, start.AddMilliseconds(1000)));
        Assert.False(manager.CanUpdate(1, 1000, start.AddMilliseconds(1500)));
    }
}
