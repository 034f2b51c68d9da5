/*
 * Game-wide constants: version, room size, room match modes, the random dictionary's display name
 * and the Unix epoch in ticks. The mode strings start with gameVersion, so rooms created by
 * different versions carry different modes.
 */
using System;

public static class Constants
{
    /// <summary>
    /// 游戏版本
    /// </summary>
    public const int gameVersion = 7;
    /// <summary>
    /// 默认新建房间的人数
    /// </summary>
    public const int DefaultNewRoomCapacity = 8;
    /// <summary>
    /// 公开房间的类型参数，用在创建房间时可以以此进行房间范围匹配
    /// </summary>
    public static readonly string PublicGameMode = gameVersion.ToString() + ";jielong";
    /// <summary>
    /// 私人房间的类型参数，用在创建房间时可以以此进行房间范围匹配
    /// </summary>
    public static readonly string PrivateGameMode = gameVersion.ToString() + ";jielong;p";

    /// <summary>
    /// 随机词库名称，为了一些原因直接写死在代码里
    /// </summary>
    public static readonly string DefaultDictDisplayName = "随机词库";
    
    /// <summary>
    /// Ticks of midnight UTC at the Unix epoch; adding milliseconds times TicksPerMillisecond turns
    /// Unix milliseconds into a DateTime, as BanStateChecker does.
    /// </summary>
    public static readonly long TickFrom1970  = new DateTime(1970, 1, 1,0,0,0,DateTimeKind.Utc).Ticks;
}
