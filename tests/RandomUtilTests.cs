/*
 * Tests RandomUtil. The bounded Random includes both ends. The pool overload draws each id of a
 * range once and then returns ConstantUtil.IntInvalid. AddByRandomOrder copies a list in shuffled
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class RandomUtilTests
{
    [Fact]
    public void RandomStaysWithinBothBounds()
    {
        HashSet<int> seen = new HashSet<int>();
        // Three hundred draws over three values make a missing value practically impossible, so
        // all of 3, 4 and 5 must appear.
        for (int i = 0; i < 300; i++)
        {
            int value = RandomUtil.Random(3, 5);
            Assert.InRange(value, 3, 5);
            seen.Add(value);
        }
        Assert.Equal(new[] { 3, 4, 5 }, seen.OrderBy(v => v));
    }

    [Fact]
    public void PoolDrawGivesEveryIdOnceThenInvalid()
    {
        // The pool starts null. The first draw fills it, and it is carried by ref between draws.
        List<RandomUtil.RandomHit> pool = null;
        List<int> drawn = new List<int>();
        for (int i = 0; i < 6; i++)
        {
            drawn.Add(RandomUtil.Random(10, 15, ref pool));
        }

        Assert.Equal(Enumerable.Range(10, 6), drawn.OrderBy(v => v));
        Assert.Equal(ConstantUtil.IntInvalid, RandomUtil.Random(10, 15, ref pool));
        List<RandomUtil.RandomHit> none = null;
        // A negative lower bound gives IntInvalid.
        Assert.Equal(ConstantUtil.IntInvalid, RandomUtil.Random(-1, 3, ref none));
    }

    [Fact]
    public void AddByRandomOrderGivesAPermutation()
    {
        List<int> original = new List<int>() { 4, 8, 15, 16, 23, 42 };
        List<int> result = new List<int>();

        RandomUtil.AddByRandomOrder(original, result);

        Assert.Equal(original, result.OrderBy(v => v));
    }
}
