// 房间自定义属性，以JSON存放在RoomInfo.CustomProperties
public class DrawGameRoomCustomProperties
{
    public string dictName;
    // 作画时间（秒）
    public int paintTime;
    // 轮数
    public int loop;
    // 接龙长度
    public int maxRound;

    /// <summary>
    /// Each call builds a new instance, so changing the returned object leaves later defaults
    /// untouched.
    /// </summary>
    public static DrawGameRoomCustomProperties GetDefault()
    {
        return new DrawGameRoomCustomProperties { dictName = "Default", paintTime = 60, loop = 1, maxRound = 8 };
    }
}
