/*
 * Stores the room's id, type and current UTC ticks as JSON under the PlayerPrefs key room_cache,
 * replacing any earlier entry.
 */
using System;
using com.unity.mgobe;
using Newtonsoft.Json;
using UnityEngine;

// 记录玩家最近回到的房间
public static class RoomDataPersistentCache
{
    public static void InsertCurrentRoomIntoCache(Room room)
    {
        var info = room.RoomInfo;
        PlayerPrefs.SetString("room_cache", JsonConvert.SerializeObject(new { info.Id, info.Type, Time = DateTime.UtcNow.Ticks }));
        PlayerPrefs.Save();
    }
}
