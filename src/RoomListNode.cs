/*
 * Shows one row of the room list and decides what clicking it does. SyncRoomInfo copies a room's
 * ID, dictionary, player count and paint time into the labels and caches whether the room forbids
 * joining or is full. The click handler uses those cached flags either to refuse with an alert or
 * to ask the owning list view to join. On a non-mobile platform, holding left Alt turns the click
 * into a query that logs the room's players instead of joining.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using com.unity.mgobe;
using Newtonsoft.Json;
using WebSocketSharp;


public class RoomListNode : MonoBehaviour
{
    public RoomListView roomListView;
    public TextMeshProUGUI dictionaryNameText;
    public TextMeshProUGUI roomNameText;
    public TextMeshProUGUI roomCapacityText;
    public TextMeshProUGUI roomTimerText;
    public Image gamingMark;
    public Image disableCover;
    
    public string roomID;
    private bool isGaming;
    private bool isFull;
    
    public void SyncRoomInfo(RoomInfo roomInfo)
    {
        roomID = roomInfo.Id;    
        // An empty custom property string falls back to the default properties instead of being
        // deserialized.
        var properties = roomInfo.CustomProperties.IsNullOrEmpty() ? DrawGameRoomCustomProperties.GetDefault() : JsonConvert.DeserializeObject<DrawGameRoomCustomProperties>(roomInfo.CustomProperties);
        isGaming = roomInfo.IsForbidJoin;
        // Full means the player count equals MaxPlayers exactly, e.g. 8 players in an 8-seat room.
        isFull = roomInfo.PlayerList.Count == (int)roomInfo.MaxPlayers;

        roomNameText.text = roomInfo.Id;
        // The dictionary named default, in any letter case, is shown with a localized label
        // instead of its raw name.
        dictionaryNameText.text = properties.dictName.Equals("default", System.StringComparison.OrdinalIgnoreCase) ? "默认" : properties.dictName;
        
        var playerCount = roomInfo.PlayerList.Count;
        roomCapacityText.text = $"{playerCount}/{roomInfo.MaxPlayers}";
        // An empty room that forbids joining is shown as closing, with the cover on and no gaming
        // mark; in every other case the cover is off and the gaming mark follows IsForbidJoin.
        if (playerCount == 0 && roomInfo.IsForbidJoin)
        {
            roomTimerText.text = "房间关闭中";
            disableCover.enabled = true;
            gamingMark.enabled = false;
        }
        else
        {
            roomTimerText.text = $"{properties.paintTime}<size=32>秒</size>";
            disableCover.enabled = false;
            gamingMark.enabled = roomInfo.IsForbidJoin;
        }
    }
    
    public void OnSelfButtonClicked()
    {
        // Left Alt on desktop bypasses the join checks entirely and only logs details, then
        // returns.
        if (!Application.isMobilePlatform && Input.GetKey(KeyCode.LeftAlt))
        {
            var room = new Room(null);
            room.InitRoom(roomID);
            // The callback runs when the detail request answers; only code 0 is logged, and other
            // codes are dropped silently.
            room.GetRoomDetail(r =>
            {
                if (r.Code == 0)
                {
                    var subRoomInfo = (r.Data as GetRoomByRoomIdRsp).RoomInfo;
                    // Cleared first so earlier content in the builder does not end up in this log.
                    GlobalStringBuilder.Clear();
                    GlobalStringBuilder.AppendLine("房间ID" + subRoomInfo.Name);
                    GlobalStringBuilder.AppendLine($"房间人数{subRoomInfo.PlayerList.Count}/{subRoomInfo.MaxPlayers}");
                    GlobalStringBuilder.AppendLine("玩家信息如下");
                    var owner = subRoomInfo.Owner;
                    foreach (var playerInfo in subRoomInfo.PlayerList)
                    {
                        var isOwner = playerInfo.Id == owner;
                        GlobalStringBuilder.AppendLine($"ID = {playerInfo.Id}, Name = {playerInfo.Name}, IsOnline = {playerInfo.IsPlayerOnline()}, Owner = {isOwner}");
                    }
                    
                    Debug.Log(GlobalStringBuilder.ToString());
                }
            });
            return;
        }
        
        // Gaming is checked before full, so a room that is both shows only the in-game alert.
        if (isGaming)
        {
            SimpleAlertView.Show(2, "不能加入正在游戏中的房间", false);
            return;
        }
        
        if (isFull)
        {
            SimpleAlertView.Show(2, "不能加入已经满员的房间", false);
            return;
        }
        
        roomListView.TryJoinRoom(roomID); 
    }
}
