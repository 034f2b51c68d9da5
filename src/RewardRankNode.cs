/*
 * Fills one ranking row with a player's generated head, name and cup count. When the player info
 * is null it shows an empty head and a placeholder name instead.
 */
using TMPro;
using UnityEngine;
using com.unity.mgobe;
using Newtonsoft.Json;

public class RewardRankNode : MonoBehaviour
{
    public RandomSample head;
    public TextMeshProUGUI cupText;
    public TextMeshProUGUI nameText;

    public void SyncPlayerInfo(PlayerInfo info, int cupCount)
    {
        if (info == null)
        {
            head.Empty();
            cupText.text = $"x{cupCount}";
            nameText.text = "未知玩家";
        }
        else
        {
            // The head seed is read from the JSON custom profile, so the same seed always
            // regenerates the same character.
            var headSeed = JsonConvert.DeserializeObject<UserProperties>(info.CustomProfile).userIconSeed;
            head.GenerateCharacter(headSeed);
            nameText.text = UserInfo.GetPlayerName(info);
            cupText.text = $"x{cupCount}";
        }
    }
}
