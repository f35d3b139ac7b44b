/*
 * xUnit tests for AccountPositionUtil: building a position, setting or clearing it, the two kinds
 * of equality, comparing game guids with nulls, and both forms of copying.
 */
using NetMessageCommon;
using Xunit;

public class AccountPositionUtilTests
{
    [Fact]
    public void BuiltPositionIsInUseAndPointsToItsSeat()
    {
        AccountPosition pos = AccountPositionUtil.BuildPosition(3, 4, 5);

        Assert.True(pos.inUse);
        Assert.True(AccountPositionUtil.IsInUse(pos));
        Assert.True(AccountPositionUtil.IsPointToSeat(pos));
        Assert.Equal("R=3,T=4,S=5", AccountPositionUtil.ConvertToString(pos));

        // A room server of -1 leaves the position in use, but it then no longer points to a seat.
        AccountPositionUtil.SetPositionOnlyTableSeat(pos, -1, 2);
        Assert.True(AccountPositionUtil.IsInUse(pos));
        Assert.False(AccountPositionUtil.IsPointToSeat(pos));
    }

    [Fact]
    public void AllMinusOneAndUnUseLeaveThePositionUnused()
    {
        AccountPosition pos = AccountPositionUtil.BuildPosition(3, 4, 5);
        // Setting all three parts to -1 clears inUse as well.
        AccountPositionUtil.SetPosition(pos, -1, -1, -1);
        Assert.False(pos.inUse);
        Assert.False(AccountPositionUtil.IsPointToSeat(pos));

        AccountPosition used = AccountPositionUtil.BuildPosition(1, 2, 3);
        used.targetGameGuid = "g";
        AccountPositionUtil.UnUse(used);
        Assert.False(AccountPositionUtil.IsInUse(used));
        Assert.Null(used.targetGameGuid);
        // A position cleared by UnUse equals one set to all -1, so the two ways of clearing agree.
        Assert.True(AccountPositionUtil.Equals(pos, used));
    }

    [Fact]
    public void EqualsWeighsInUseWherePositionEqualsDoesNot()
    {
        AccountPosition a = AccountPositionUtil.BuildPosition(1, 2, 3);
        AccountPosition b = AccountPositionUtil.BuildPosition(1, 2, 3);
        // Same indexes but a different inUse: Equals compares inUse, while PositionEquals ignores
        // it and only the seat change below makes it false.
        b.inUse = false;

        Assert.False(AccountPositionUtil.Equals(a, b));
        Assert.True(AccountPositionUtil.PositionEquals(a, b));
        b.seatIndex = 4;
        Assert.False(AccountPositionUtil.PositionEquals(a, b));
    }

    [Fact]
    public void GameGuidsCompareWithNullsAndCopyCarriesEveryField()
    {
        AccountPosition a = AccountPositionUtil.BuildPosition(1, 2, 3);
        AccountPosition b = AccountPositionUtil.BuildPosition(1, 2, 3);
        // Two null guids count as equal, and a set guid against a null one is unequal in either
        // argument order.
        Assert.True(AccountPositionUtil.EqualsGameGuid(a, b));
        a.targetGameGuid = "g1";
        Assert.False(AccountPositionUtil.EqualsGameGuid(a, b));
        Assert.False(AccountPositionUtil.EqualsGameGuid(b, a));

        AccountPositionUtil.CopyTo(a, b);
        Assert.True(AccountPositionUtil.Equals(a, b));
        Assert.True(AccountPositionUtil.EqualsGameGuid(a, b));
        // The one-argument CopyTo returns a new object rather than a reference to the source.
        AccountPosition c = AccountPositionUtil.CopyTo(a);
        Assert.NotSame(a, c);
        Assert.True(AccountPositionUtil.Equals(a, c) && AccountPositionUtil.EqualsGameGuid(a, c));
    }
}
