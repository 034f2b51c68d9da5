/*
 * Fills the fixed list of rank nodes from the state's cup totals, highest first, and hides nodes
 * left over.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

// 结算排名：按奖杯数从多到少显示每名玩家，已离开的玩家显示为未知
public class RewardRankView : FadeableView
{
    public List<RewardRankNode> nodes;

    public override IEnumerator OnMyStateChanged(GameStateJson state)
    {
        // Null Cups hides every node; players beyond the node count are not shown.
        var ranks = (state.Cups ?? new Dictionary<string, int>()).OrderByDescending(kv => kv.Value).ToList();
        for (var i = 0; i < nodes.Count; i++)
        {
            nodes[i].gameObject.SetActive(i < ranks.Count);
            if (i < ranks.Count)
            {
                nodes[i].SyncPlayerInfo(UserInfo.FindPlayer(ranks[i].Key), ranks[i].Value);
            }
        }
        yield break;
    }
}
