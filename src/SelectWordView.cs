/*
 * Word-choice dialog with a countdown. Show stores the server-side start time and duration, labels
 * the buttons with the offered words and fades in; Update then redraws the timer every frame from
 * the server clock. The first button press sets the player's WordChosen flag, sends the chosen
 * index to the server and shows the waiting view; later presses are ignored until the next Show.
 */
using System.Collections;
using com.unity.mgobe;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

public class SelectWordView : FadeableView
{
    public PaintView paintView;
    public DialogMasks mask;
    public UserWaitingView waitingView;
    public Image circle;
    public TextMeshProUGUI timerText;
    public Button[] buttons;

    public TextMeshProUGUI[] buttonText;
    
    private DateTime createTime;
    private float totalDuration;

    private void OnEnable()
    {
        mask.RequireMask();
    }

    private void OnDisable()
    {
        mask.ReleaseMask();
    }

    private bool haveChosen;
    
    public IEnumerator Show(string[] selections, DateTime createTimeUTC, float duration)
    {
        haveChosen = false;
        createTime = createTimeUTC;
        totalDuration = duration;
        UpdateTimer(true);
        // Words beyond the button count are dropped, and surplus buttons keep their old text.
        for(var i = 0; i < Mathf.Min(buttonText.Length, selections.Length); i++)
        {
            buttonText[i].text = selections[i];
        }
        
        if (!isFadingIn)
        {
            yield return FadeIn(0f , 0.25f , true);
        }
    }

    public IEnumerator Hide()
    {
        waitingView.Hide();
        if (!isFadingOut && this.gameObject.activeSelf)
        {
            yield return FadeOut(0f, 0.25f , true);
        }
    }

    private void Update()
    {
        UpdateTimer(false);
    }

    private void UpdateTimer(bool forceUpdate)
    {
        // Elapsed time is clamped to 0..duration, so both the ring and the number stay in range:
        // with 30 s total and 12.4 s elapsed, the fill is 17.6 / 30 ≈ 0.59 and the label reads 18.
        var elapsedSeconds = (float)(NetworkManager.GetCurrentServerUTC() - createTime).TotalSeconds;
        elapsedSeconds = Mathf.Clamp(elapsedSeconds, 0, totalDuration);
        
        var offset = totalDuration - elapsedSeconds;
        var intValue = Mathf.RoundToInt(offset);
        var str = intValue.ToString();
        
        circle.fillAmount = offset / totalDuration;
        
        // The text is reassigned only when the rounded number changes, unless Show forces it.
        if (forceUpdate || timerText.text != str)
        {
            timerText.text = str;
        }
    }
    
    public void OnChooseClicked(int index)
    {
        if (!haveChosen)
        {
            haveChosen = true;
            if (NetworkManager.TryGetMyPlayerInfo(out var selfPlayerInfo))
            {
                // The player's current shared flags are read, one flag is set, and the whole mask
                // is sent back before the choice itself is sent.
                var mask = (UserSharedBooleanMask)selfPlayerInfo.CustomPlayerStatus;
                mask[UserSharedBooleanType.WordChosen] = true;
                StartCoroutine(NetworkManager.ChangePlayerProperties(mask, true));
                StartCoroutine(NetworkManager.SendToServer(NetworkCommand.PlayerChooseWord.Get(index), 1));
                waitingView.Show(UserSharedBooleanType.WordChosen);
            }
        }
    }
}
