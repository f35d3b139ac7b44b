/*
 * Draws random integers from a System.Random seeded by a new Guid. It offers a single draw over an
 * inclusive range, draws without replacement tracked by RandomHit flags, and a shuffle of an id
 * list. The draw-without-replacement overload keeps its state in a RandomHit list that the caller
 * owns, so the caller passes the same list back on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class RandomUtil
{
    public class RandomHit
    {
        public int originalId = -1;
        public bool hasHit = false; // 是否被随机到，会随Random()过程修改。
    }

    /// <summary>
    /// 随机获得min到max区间的整数,结果也包含min到max
    /// 该方法每次调用都会以新的Guid作为随机种子，故每次调用都能获得新的随机数
    /// </summary>
    public static int Random(int min, int max)
    {
        byte[] buffer = Guid.NewGuid().ToByteArray();
        // The first four bytes of a new Guid seed a fresh Random, so calls made close together do
        // not share a time-based seed.
        int seed = BitConverter.ToInt32(buffer, 0);

        Random r = new Random(seed);
        // Next excludes its upper bound, hence max + 1; Random(1, 6) returns a value from 1 to 6.
        return r.Next(min, max + 1);
    }

    /// <summary>
    /// 在一定范围内的id里，每次获得范围随机的结果，直到遍历所有id
    /// 用于从牌堆里取牌.取牌用exceptedHits审核是否取过，返回一个实际从牌堆取出的牌
    /// </summary>
    /// <param name="min"></param>
    /// <param name="max"></param>
    /// <param name="exceptedHits"></param>
    /// <returns></returns>
    public static int Random(int min, int max, ref List<RandomHit> exceptedHits)
    {
        if (min < 0)
        {
            return ConstantUtil.IntInvalid;
        }

        if (exceptedHits == null)
        {
            // The list is built only when null; later calls reuse it through ref and ignore min
            // and max.
            exceptedHits = new List<RandomHit>();
            for (int i = min; i <= max; i++)
            {
                RandomHit hit = new RandomHit();
                hit.originalId = i;
                exceptedHits.Add(hit);
            }
        }

        int totalCount = exceptedHits.Count(p => p.hasHit == false);
        if (totalCount == 0)
        {
            return ConstantUtil.IntInvalid;
        }

        int getValue = RandomUtil.Random(0, totalCount - 1);

        // getValue is a rank among the entries not yet hit; with ids 3 to 5 and id 4 already
        // taken, rank 1 picks 5.
        RandomHit picked = exceptedHits.Where(p => p.hasHit == false).ElementAt(getValue);
        picked.hasHit = true;               // hasHit标志避免随机的时候重复随道同一个数

        int result = picked.originalId;     // 从未被取过的牌中按序号取出，列表的index不一定等于实际的value.
        return result;
    }

    /// <summary>
    /// 在originalIds选数形成resultIds，只是循环种子不一样
    /// </summary>
    /// <param name="originalIds"></param>
    /// <param name="resultIds"></param>
    public static void AddByRandomOrder(List<int> originalIds, List<int> resultIds)
    {
        List<RandomHit> hits = new List<RandomHit>();
        foreach (int id in originalIds)
        {
            RandomHit hit = new RandomHit();
            hit.originalId = id;
            hits.Add(hit);
        }
        
        Random r = new Random(BitConverter.ToInt32(Guid.NewGuid().ToByteArray(), 0));
        for (int i = 0; i < hits.Count; ++i)
        {
            // value is a rank among the hits.Count - i entries not yet taken; the inner loop
            // counts down over those entries and stops at the entry where value reaches -1.
            int value = r.Next(0, hits.Count - i);
            int index = 0;
            for ( int j = 0; j < hits.Count; ++ j)
            {
                if (hits[j].hasHit == false)
                {
                    --value;
                    if (value == -1)
                    {
                        break;
                    }
                }
                ++index;
            }
            hits[index].hasHit = true;
            // Appends to resultIds without clearing it; a duplicate in originalIds appears once
            // for each time it occurs.
            resultIds.Add(hits[index].originalId);
        }
    }
}
