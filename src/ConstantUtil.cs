/// <summary>
/// Shared integer sentinels: -1 marks an unset id or index, and IntZero is 0.
/// </summary>
public class ConstantUtil
{
    public static readonly int IntInvalid = -1;
    public static readonly int IntZero = 0;
}
