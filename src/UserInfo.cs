/*
 * Holds the local player's display name and HYKB id, and looks up players in the current room.
 * SetHYKBInfo replaces the device-based name when the user has a nickname. GetProperty serialises
 * a UserProperties that carries an icon seed, created once and kept in PlayerPrefs. GetHYKBID
 * reads that JSON back from a room player's CustomProfile.
 */
using System.Collections.Generic;
using com.m3839.sdk.bean;
using com.unity.mgobe;
using Newtonsoft.Json;
using UnityEngine;

public static class UserInfo
{
    private static string customName;
    private static string hykbID;

    public static readonly List<string> dictionarySelection = new List<string> { "Default" };

    // 没有快爆昵称时由设备号生成
    public static string userCustomName
    {
        get
        {
            if (string.IsNullOrEmpty(customName))
            {
                var device = SystemInfo.deviceUniqueIdentifier.Replace("-", "").ToUpperInvariant();
                // For example, the identifier ab-12cd-ef gives 玩家AB12, and an identifier shorter
                // than four characters is used whole.
                customName = "玩家" + device.Substring(0, System.Math.Min(4, device.Length));
            }
            return customName;
        }
    }

    public static void SetHYKBInfo(HykbUser user)
    {
        if (user == null) return;
        hykbID = user.getUserId();
        if (!string.IsNullOrEmpty(user.getNick())) customName = user.getNick();
    }

    public static string GetProperty(bool withHYKBID)
    {
        // -1 marks that no seed is stored yet. Random.Range(0, int.MaxValue) never yields a
        // negative value, so a saved seed is always kept.
        int seed = PlayerPrefs.GetInt("user_icon_seed", -1);
        if (seed < 0)
        {
            seed = Random.Range(0, int.MaxValue);
            PlayerPrefs.SetInt("user_icon_seed", seed);
            PlayerPrefs.Save();
        }
        return JsonConvert.SerializeObject(new UserProperties { userIconSeed = seed, hykbID = withHYKBID ? hykbID : null });
    }

    // 当前房间中的玩家，找不到为 null
    public static PlayerInfo FindPlayer(string playerId)
    {
        if (playerId != null && NetworkManager.TryGetCurrentRoom(out var room))
        {
            foreach (var player in room.RoomInfo.PlayerList)
            {
                if (player.Id == playerId) return player;
            }
        }
        return null;
    }

    public static string GetPlayerName(string playerId) => GetPlayerName(FindPlayer(playerId));

    public static string GetPlayerName(PlayerInfo player) => string.IsNullOrEmpty(player?.Name) ? "未知玩家" : player.Name;

    public static string GetHYKBID(string playerId)
    {
        var player = FindPlayer(playerId);
        if (string.IsNullOrEmpty(player?.CustomProfile)) return "unknown";
        // A missing player, profile or id all give unknown.
        return JsonConvert.DeserializeObject<UserProperties>(player.CustomProfile)?.hykbID ?? "unknown";
    }
}
