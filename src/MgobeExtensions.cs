using com.unity.mgobe;

namespace MapperUtilities
{
    public static class MgobeExtensions
    {
        // 房间类型以版本号开头，如 "7;jielong"
        public static int GetRoomVersion(this RoomInfo roomInfo)
        {
            var type = roomInfo.Type ?? "";
            int end = 0;
            while (end < type.Length && char.IsDigit(type[end])) end++;
            return end > 0 && int.TryParse(type.Substring(0, end), out var version) ? version : 0;
        }
    }
}
