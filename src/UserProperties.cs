// 玩家资料，以JSON存放在PlayerInfo.CustomProfile
public class UserProperties
{
    public int userIconSeed;
    /// <summary>
    /// Null when UserInfo.GetProperty is called with withHYKBID false.
    /// </summary>
    public string hykbID;
}
