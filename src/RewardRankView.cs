using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.unity.mgobe;

// 结算排名：按奖杯数从多到少显示每名玩家，已离开的玩家显示为未知
public class RewardRankView : FadeableView
{
    public List<RewardRankNode> nodes;

    public override IEnumerator OnMyStateChanged(GameStateJson state)
    {
        var ranks = (state.Cups ?? new Dictionary<string, int>()).OrderByDescending(kv => kv.Value).ToList();
        NetworkManager.TryGetCurrentRoom(out var room);
        for (var i = 0; i < nodes.Count; i++)
        {
            if (i >= ranks.Count)
            {
                nodes[i].gameObject.SetActive(false);
                continue;
            }
            PlayerInfo info = null;
            if (room != null)
            {
                foreach (var player in room.RoomInfo.PlayerList)
                {
                    if (player.Id == ranks[i].Key) info = player;
                }
            }
            nodes[i].gameObject.SetActive(true);
            nodes[i].SyncPlayerInfo(info, ranks[i].Value);
        }
        yield break;
    }
}
