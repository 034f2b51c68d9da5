// Stand-in for the MGOBE SDK's data types (com.unity.mgobe): rooms, players, broadcasts, shaped by the game's callers.
using System;
using Google.Protobuf.Collections;

namespace com.unity.mgobe
{
    public enum NetworkState { CommonOnline, CommonOffline, RelayOnline, RelayOffline }

    public class PlayerInfo
    {
        public string Id, Name, CustomProfile;
        public ulong CustomPlayerStatus;
        public NetworkState CommonNetworkState;
    }

    public class RoomInfo
    {
        public string Id, Name, Type, Owner, CustomProperties;
        public RepeatedField<PlayerInfo> PlayerList = new();
        public uint MaxPlayers;
        public bool IsPrivate, IsForbidJoin;
    }

    // null = leave unchanged
    public class ChangeRoomReq
    {
        public string Name, Owner, CustomProperties;
        public bool? IsPrivate, IsForbidJoin;
    }

    public class ResponseEvent
    {
        public int Code;
        public object Data; // typed per call
    }

    public class GetRoomByRoomIdRsp { public RoomInfo RoomInfo; }
    public class RoomListRsp { public RoomInfo[] RoomList; public int Total; }

    public class JoinRoomBst { public string JoinPlayerId; public RoomInfo RoomInfo; }
    public class LeaveRoomBst { public string LeavePlayerId; public RoomInfo RoomInfo; }
    public class RemovePlayerBst { public string RemovePlayerId; public RoomInfo RoomInfo; }
    public class ChangeRoomBst { public RoomInfo RoomInfo; }
    public class ChangeCustomPlayerStatusBst { public ulong CustomPlayerStatus; public RoomInfo RoomInfo; }
    public class ChangePlayerNetworkStateBst { public string ChangePlayerId; public NetworkState NetworkState; public RoomInfo RoomInfo; }
    public class RecvFromGameSvrBst { public string RoomId; public string Data; }
    public class RecvFromClientBst { public string SendPlayerId; public string Msg; }

    public class Room
    {
        public RoomInfo RoomInfo { get; private set; }

        public Room(RoomInfo roomInfo) { RoomInfo = roomInfo; }

        public void InitRoom(string id) { RoomInfo = new RoomInfo { Id = id }; }

        // asks the server through MgobeClient.Default; r.Data is a GetRoomByRoomIdRsp
        public void GetRoomDetail(Action<ResponseEvent> callback)
        {
            MgobeClient.Default.GetRoomById(RoomInfo.Id, r =>
            {
                if (r.Code == 0) RoomInfo = ((GetRoomByRoomIdRsp)r.Data).RoomInfo;
                callback(r);
            });
        }
    }
}
