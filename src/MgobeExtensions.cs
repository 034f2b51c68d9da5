/*
 * Reads the number at the start of a room's Type; a null Type, no leading digits or a too-large
 * number gives 0, while "12abc" gives 12.
 */
using System.Linq;
using com.unity.mgobe;

namespace MapperUtilities
{
    public static class MgobeExtensions
    {
        // 房间类型以版本号开头，如 "7;jielong"
        public static int GetRoomVersion(this RoomInfo roomInfo)
        {
            var digits = new string((roomInfo.Type ?? "").TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out var version) ? version : 0;
        }
    }
}
