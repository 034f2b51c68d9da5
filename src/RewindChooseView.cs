/*
 * Fills one node per id in the state's RatingPlayers and lets the local player pick one drawing.
 * OnMyStateChanged resets every toggle, waits for controller.MakeSureRewindCacheExist, then fills
 * the nodes in list order, hiding the extra nodes and marking RewardPlayerID once the stage is
 * OwnerRatingConfirmed. The toggles wired in Awake call OnNodeChosen, which accepts one pick per
 * state while canRate holds, locks every toggle and sends PlayerRate.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// 评选画作：回顾后显示每名玩家的画作，评选阶段选出一幅，房主确认后标出获奖者
public class RewindChooseView : FadeableView
{
    public GameStateController controller;
    public List<RewindChooseNode> nodes;
    public TextMeshProUGUI tipText;
    public UserWaitingView waitingView;

    private GameStateJson.GameState stage;
    private bool canRate;

    private void Awake()
    {
        for (var i = 0; i < nodes.Count; i++)
        {
            // Copies i so that each listener keeps its own index instead of the shared loop
            // variable.
            var index = i;
            nodes[i].interactionButton.onValueChanged.AddListener(isOn =>
            {
                if (isOn) OnNodeChosen(index);
            });
        }
    }

    private void OnDisable()
    {
        waitingView.Hide();
    }

    public override IEnumerator OnMyStateChanged(GameStateJson state)
    {
        stage = state.Stage;
        // Cleared before the yield, so a toggle switched on while the cache loads is turned back
        // off.
        canRate = false;
        waitingView.Hide();
        foreach (var node in nodes)
        {
            node.interactionButton.isOn = false;
        }

        // A null list counts as empty, which hides every node.
        var ids = state.RatingPlayers ?? new List<string>();
        yield return controller.MakeSureRewindCacheExist(new List<string>(ids));

        var isOwnerRating = stage == GameStateJson.GameState.OwnerRating;
        // In OwnerRating only the room owner may pick, and the other players see the waiting tip.
        canRate = stage == GameStateJson.GameState.Rating || (isOwnerRating && NetworkManager.AmIOwner());
        tipText.text = stage switch
        {
            GameStateJson.GameState.Rating => "选出你最喜欢的一幅画",
            GameStateJson.GameState.OwnerRating => canRate ? "请房主选出最佳画作" : "等待房主选出最佳画作",
            GameStateJson.GameState.OwnerRatingConfirmed => "最佳画作",
            _ => "回顾即将开始",
        };

        for (var i = 0; i < nodes.Count; i++)
        {
            if (i >= ids.Count)
            {
                nodes[i].gameObject.SetActive(false);
                continue;
            }
            var id = ids[i];
            var rt = controller.FetchRewindCache(id, out var exist);
            var isMine = NetworkManager.IsMe(id);
            nodes[i].gameObject.SetActive(true);
            // A player's own drawing is never selectable, and a texture that is absent from the
            // cache is passed as null.
            nodes[i].SetRT(id, exist ? rt : null, canRate && !isMine, isMine);
            if (stage == GameStateJson.GameState.OwnerRatingConfirmed && id == state.RewardPlayerID)
            {
                nodes[i].MarkAsReward();
            }
        }
    }

    // 节点的Toggle被选中
    public void OnNodeChosen(int index)
    {
        var toggle = nodes[index].interactionButton;
        // Turning the toggle off fires onValueChanged with false, which the Awake listener
        // ignores.
        if (!canRate || !toggle.interactable)
        {
            toggle.isOn = false;
            return;
        }
        canRate = false;
        var id = nodes[index].representingID;
        Debug.Log($"评选了玩家{id}的画作");
        foreach (var node in nodes)
        {
            if (node != nodes[index])
            {
                node.interactionButton.isOn = false;
            }
            node.interactionButton.interactable = false;
        }
        StartCoroutine(NetworkManager.SendToServer(NetworkCommand.PlayerRate.Get(id), 3));
        // Only the Rating stage sets Rated in the shared mask and shows who is still rating.
        if (stage == GameStateJson.GameState.Rating && NetworkManager.TryGetMyPlayerInfo(out var selfPlayerInfo))
        {
            var mask = (UserSharedBooleanMask)selfPlayerInfo.CustomPlayerStatus;
            mask[UserSharedBooleanType.Rated] = true;
            StartCoroutine(NetworkManager.ChangePlayerProperties(mask, true));
            waitingView.Show(UserSharedBooleanType.Rated);
        }
    }
}
