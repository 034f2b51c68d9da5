/*
 * Reads online state from the common network field and readiness from the IsReady bit of the
 * custom status mask.
 */
using com.unity.mgobe;

public static class PlayerInfoExtensions
{
    public static bool IsPlayerOnline(this PlayerInfo player) => player.CommonNetworkState != NetworkState.CommonOffline;

    public static bool IsReady(this PlayerInfo player) => ((UserSharedBooleanMask)player.CustomPlayerStatus)[UserSharedBooleanType.IsReady];
}
