// 玩家共享的布尔标记，按位存放在PlayerInfo.CustomPlayerStatus
public struct UserSharedBooleanMask
{
    private ulong bits;

    public bool this[UserSharedBooleanType type]
    {
        // Each flag uses bit (int)type. For example, Rated, with value 4, is bit 16.
        get => (bits & (1UL << (int)type)) != 0;
        set
        {
            if (value) bits |= 1UL << (int)type;
            else bits &= ~(1UL << (int)type);
        }
    }

    public static implicit operator ulong(UserSharedBooleanMask mask) => mask.bits;
    /// <summary>
    /// These implicit conversions let the mask pass to and from CustomPlayerStatus as a ulong.
    /// </summary>
    public static implicit operator UserSharedBooleanMask(ulong bits) => new UserSharedBooleanMask { bits = bits };
}
