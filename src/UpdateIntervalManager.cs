/*
 * Throttles periodic work for each integer id by remembering the time of that id's last allowed
 * update.
 */
using System;

/// <summary>
/// intervalTime的单位是毫秒.
/// </summary>
public class UpdateIntervalManager : RegisterManager<int, DateTime>
{
    /// <summary>
    /// 会直接更新注册时间
    /// 本类逻辑中，没有某个id，就认为这个id是新增id，而已被注册的id，算法上会认为是正常计时的id
    /// 没有被注册的id，也就是新id，会以now作为新的注册时间，并返回true.
    /// 已经被注册的id，会计算是否有超过interval的update，有的话会相应更新注册时间，并返回true.否则返回false 
    /// </summary>
    /// <param name="id"></param>
    /// <param name="intervalTime"></param>
    /// <param name="now"></param>
    /// <returns></returns>
    public bool CanUpdate(int id, int intervalTime, DateTime now)
    {
        if (HasKey(id) == false)
        {
            Register(id, now);
            return true;
        }
        else
        {
            // Seconds are scaled to milliseconds to compare with intervalTime. With intervalTime
            // 2000, a 3-second gap passes and restarts the timing from now, while a 1-second gap
            // keeps the old time.
            if (TimeUtil.TimeSpanInSecond(GetByKey(id), now) * 1000 >= intervalTime)
            {
                m_registed[id] = now;
                return true;
            }
        }

        return false;
    }
}
