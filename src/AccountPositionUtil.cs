/*
 * Static helpers that read, compare, copy, set and clear AccountPosition values: a room server id,
 * a table index, a seat index, an in-use flag and a target game Guid carried in network messages.
 * The setters first mark a position in use and then recompute the flag through IsInUse, so
 * all-invalid coordinates leave it unused. UnUse resets every field to ConstantUtil.IntInvalid and
 * null. IsPointToSeat builds on IsInUse, and callers compare positions either in full (Equals) or
 * by coordinates alone (PositionEquals).
 */
using System;
using System.Linq;

using NetMessageCommon;

/// <summary>
/// AccountPosition的操作类，头文件格式一直改变，放这个类里，作为访问的接口
/// </summary>

/// <summary>
/// 该类全静态，用于网络消息里的账户位置管理，AccountPosition
/// </summary>
public class AccountPositionUtil
{
    public static String ConvertToString(AccountPosition a)
    {
        // Only the three coordinates are printed and inUse and targetGameGuid are left out, so the
        // result looks like R=2,T=5,S=1.
        return String.Format("R={0},T={1},S={2}", a.roomServerId, a.tableIndex, a.seatIndex);
    }

    /// <summary>
    /// 是否相等
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static bool Equals(AccountPosition a, AccountPosition b)
    {
        // Unlike PositionEquals, the inUse flag must match too; targetGameGuid is not compared
        // here, because EqualsGameGuid handles it.
        return ((a.inUse == b.inUse) && (a.roomServerId == b.roomServerId) && (a.tableIndex == b.tableIndex) && (a.seatIndex == b.seatIndex));
    }

    /// <summary>
    /// 只判断位置是否对应
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static bool PositionEquals(AccountPosition a, AccountPosition b)
    {
        return ((a.roomServerId == b.roomServerId) && (a.tableIndex == b.tableIndex) && (a.seatIndex == b.seatIndex));
    }

    public static bool EqualsGameGuid(AccountPosition a, AccountPosition b)
    {
        // Two null Guids count as equal; a null on a's side only gives false, and in every other
        // case the result is a.targetGameGuid.Equals(b.targetGameGuid).
        if ((a.targetGameGuid == null) && (b.targetGameGuid == null))
        {
            return true;
        }
        if (a.targetGameGuid == null)
        {
            return false;
        }

        return a.targetGameGuid.Equals(b.targetGameGuid);
    }

    /// <summary>
    /// 复制
    /// </summary>
    public static void CopyTo(AccountPosition from, AccountPosition to)
    {
        // Overwrites every field of an existing instance, including the Guid reference.
        to.inUse = from.inUse;
        to.roomServerId = from.roomServerId;
        to.tableIndex = from.tableIndex;
        to.seatIndex = from.seatIndex;
        to.targetGameGuid = from.targetGameGuid;
    }
    public static AccountPosition CopyTo(AccountPosition from)
    {
        // Returns a new instance holding the same five field values instead of changing an
        // existing one.
        return new AccountPosition() { inUse = from.inUse, roomServerId = from.roomServerId, tableIndex = from.tableIndex, seatIndex = from.seatIndex, targetGameGuid = from.targetGameGuid };
    }

    /// <summary>
    /// 复制
    /// </summary>
    public static void PositionCopyTo(AccountPosition from, AccountPosition to)
    {
        // Copies the same five fields as CopyTo, inUse and targetGameGuid included.
        to.inUse = from.inUse;
        to.roomServerId = from.roomServerId;
        to.tableIndex = from.tableIndex;
        to.seatIndex = from.seatIndex;
        to.targetGameGuid = from.targetGameGuid;
    }
    public static AccountPosition PositionCopyTo(AccountPosition from)
    {
        return new AccountPosition() { inUse = from.inUse, roomServerId = from.roomServerId, tableIndex = from.tableIndex, seatIndex = from.seatIndex, targetGameGuid = from.targetGameGuid };
    }

    /// <summary>
    /// 是否在用
    /// </summary>
    public static bool IsInUse(AccountPosition pos)
    {
        if (pos.inUse == false)
        {
            return false;
        }
        // A position is unused when the flag is off or when all three coordinates are IntInvalid;
        // one valid coordinate is enough, so R=3,T=-1,S=-1 counts as in use.
        if (pos.roomServerId == ConstantUtil.IntInvalid && pos.tableIndex == ConstantUtil.IntInvalid && pos.seatIndex == ConstantUtil.IntInvalid)
        {
            return false;
        }
        return true;
    }
    public static bool IsPointToSeat(AccountPosition pos)
    {
        if (IsInUse(pos) == false)
        {
            return false;
        }
        // Pointing to a seat needs both table and seat set; R=3,T=4,S=-1 is in use but does not
        // point to a seat.
        if (pos.tableIndex == ConstantUtil.IntInvalid || pos.seatIndex == ConstantUtil.IntInvalid)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// 构造
    /// </summary>
    public static AccountPosition BuildPosition(int roomServerId, int tableIndex, int seatIndex)
    {
        AccountPosition pos = new AccountPosition();
        // SetPosition decides inUse, so BuildPosition(-1,-1,-1) returns a position that is not in
        // use.
        SetPosition(pos, roomServerId, tableIndex, seatIndex);
        return pos;
    }

    /// <summary>
    /// 设置
    /// </summary>
    public static void SetPosition(AccountPosition pos, int roomServerId, int tableIndex, int seatIndex)
    {
        pos.inUse = true;
        pos.roomServerId = roomServerId;
        pos.tableIndex = tableIndex;
        pos.seatIndex = seatIndex;
        // The flag is set to true first and then recomputed, so it ends false only when all three
        // values are IntInvalid.
        pos.inUse = IsInUse(pos);
    }
    public static void SetPositionOnlyTableSeat(AccountPosition pos, int tableIndex, int seatIndex)
    {
        // roomServerId keeps its current value, and the recomputed flag uses it together with the
        // new table and seat.
        pos.inUse = true;
        pos.tableIndex = tableIndex;
        pos.seatIndex = seatIndex;
        pos.inUse = IsInUse(pos);
    }

    /// <summary>
    /// 清空
    /// </summary>
    public static void UnUse(AccountPosition pos)
    {
        // After this, IsInUse and IsPointToSeat return false and the Guid is dropped.
        pos.inUse = false;
        pos.roomServerId = ConstantUtil.IntInvalid;
        pos.tableIndex = ConstantUtil.IntInvalid;
        pos.seatIndex = ConstantUtil.IntInvalid;
        pos.targetGameGuid = null;
    }
}
