/*
 * Replays a finished round one entry at a time. Each state change adds the next recorded choice,
 * answer or painting to the first hidden node in a fixed pool of rewind nodes, then scrolls the
 * list to the bottom. For a painting entry it first waits for the controller to cache either the
 * received paint data or a fallback, then reads that cache back to fill the node. Disabling the
 * view stops the scroll tween, restores interactability, hides every node and resets the scroll
 * position, so the next rewind starts from an empty list.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using WebSocketSharp;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RewindView : FadeableView
{
    public List<RewindNode> rewindNodes;
    public TextMeshProUGUI currentRoundText;
    public GameStateController controller;
    public ScrollRect scrollRect;

    private void OnDisable()
    {
        // Kill the tween first so a running scroll animation cannot overwrite the position reset
        // below.
        scrollRect.DOKill();   
        canvasGroup.interactable = true;
        ClearAll();
        scrollRect.verticalNormalizedPosition = 0;
    }

    public void ClearAll()
    {
        foreach (var node in rewindNodes)
        {
            node.gameObject.SetActive(false);
        }
    }
    
    public override IEnumerator OnMyStateChanged(GameStateJson state)
    {
        var thisPlayerID = state.ThisPlayerID;
        var rewindState = state.RewindingType;
        var loop = state.NowLoop;
        var totalLoop = state.TotalLoop;
        var round = state.NowRound;
        
        //处理绘画队列内容
        if (rewindState == GameStateJson.Rewinding.Paint)
        {
            // Only these three confirm states carry paint data worth caching; any other state
            // caches a fallback entry for the player instead.
            if (state.ConfirmState == GameStateJson.eConfirmState.ValueOnLine ||
                state.ConfirmState == GameStateJson.eConfirmState.ValueCopyOffLine ||
                state.ConfirmState == GameStateJson.eConfirmState.ValueCopyOnLine)
            {
                yield return controller.AddRewindPaintCache(thisPlayerID, state.Paint);
            }
            else
            {
                yield return controller.AddFallbackRewindCache(thisPlayerID);
            }
        }
        
        //处理UI节点内容
        currentRoundText.text = $"{loop}/{totalLoop}";
        // Active nodes already show earlier entries, so only the first inactive node is filled and
        // the loop breaks; if every node is active, this state adds nothing to the list.
        for (var i = 0; i < rewindNodes.Count; i++)
        {
            if(rewindNodes[i].isActiveAndEnabled) continue;
            
            if (rewindState == GameStateJson.Rewinding.Choose)
            {
                // The third argument is true for a chosen text and false for an answer; the
                // painting branch passes the question and the cached painting instead.
                rewindNodes[i].SetInfo(round, thisPlayerID, true, state.Text, state.ConfirmState);
            }else if (rewindState == GameStateJson.Rewinding.Answer)
            {
                rewindNodes[i].SetInfo(round, thisPlayerID, false, state.Answer, state.ConfirmState);
            }else if (rewindState == GameStateJson.Rewinding.Paint)
            {
                rewindNodes[i].SetInfo(round, thisPlayerID, state.Question, controller.FetchRewindCache(thisPlayerID, false), state.ConfirmState);
            }
            else
            {
                rewindNodes[i].SetInfo(round, thisPlayerID, true, "未知BUG", state.ConfirmState);
            }
            
            rewindNodes[i].gameObject.SetActive(true);
            SoundController.PlaySound(SoundController.SoundType.RewindPopup);
            break;
        }
        // A normalized y of 0 is the bottom of a ScrollRect, so this glides to the newest node
        // over 0.2 seconds after killing any earlier scroll tween.
        var normalizedPosition = scrollRect.normalizedPosition;
        normalizedPosition.y = 0;
        scrollRect.DOKill();
        scrollRect.DONormalizedPos(normalizedPosition, 0.2f);
    }
}
