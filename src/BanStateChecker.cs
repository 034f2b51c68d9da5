/*
 * Once the game is ready, asks the backend at intervals whether the current platform user is
 * banned. If the user is banned, it shows a dialog whose button quits the game and leaves any
 * current room. Update starts Check every autoCheckDuration seconds of level time. The static
 * isChecking flag and lastCheckedTime are shared by all instances and by direct callers of the
 * static Check, so checks do not overlap. While the game is not ready, lastCheckedTime follows the
 * clock, so the first check comes autoCheckDuration seconds after readiness.
 */
using System;
using System.Collections;
using com.m3839.sdk;
using com.m3839.sdk.bean;
using com.unity.mgobe;
using UnityEngine;
using UnityEngine.UI;

public class BanStateChecker : MonoBehaviour
{
    /// <summary>
    /// Static, so it guards across every BanStateChecker and every outside caller of Check.
    /// </summary>
    private static bool isChecking;
    private static double lastCheckedTime;
    public float autoCheckDuration;
    public ErrorDialog errorDialog;

    public GameStateController stateController;
    
    public ScrollRect rect;
    /// <summary>
    /// Scrolls the view; 0 is the bottom and 1 the top.
    /// </summary>
    public void SetVertical(float normPos)
    {
        rect.verticalNormalizedPosition = normPos;
    }

    void Update()
    {
        if (stateController.GameReady)
        {
            // Example: with autoCheckDuration 60 and the game becoming ready at t=10,
            // lastCheckedTime is about 10, so Check starts once t passes 70. StartCoroutine runs
            // Check up to its first yield at once, so isChecking is already true on the next
            // frame.
            if (Time.timeSinceLevelLoadAsDouble - lastCheckedTime > autoCheckDuration && !isChecking) //在没有查Ban的时候自动查Ban
            {
                StartCoroutine(Check(errorDialog));
            }
        }
        else
        {
            lastCheckedTime = Time.timeSinceLevelLoadAsDouble;
        }
    }

    public static IEnumerator Check(ErrorDialog dialog)
    {
        isChecking = true;
        // In the editor nothing is queried; the coroutine only clears the flag and resets the
        // timer.
        if (!Application.isEditor)
        {
            HykbUser user = HykbPlatform.getUser();
            // With no logged-in user nothing is queried.
            if (user != null)
            {
                string str;
                // At most three queries: a -1 result waits 8 unscaled seconds and tries again, and
                // a 0 result or a ban ends the loop.
                for (int i = 0; i < 3; i++)
                {
                    
                    // Reset on every attempt; if the GetBan callback never assigns it, it stays 0
                    // and is treated as not banned.
                    long resultBanTick = 0;
                    yield return TcbUtil.GetBan(user.getUserId(), delegate(long banTick) { resultBanTick = banTick; });
                    if (resultBanTick == -1) //查询错误
                    {
                        yield return new WaitForSecondsRealtime(8);
                        continue;
                    }
                    if (resultBanTick == 0) 
                    {
                        Debug.Log("封号检查通过");
                        break;
                    }
                    else if (resultBanTick>0) //已被封禁
                    {
                        // The ban value is Unix milliseconds: for example, 86,400,000 ms becomes
                        // 864,000,000,000 ticks, plus the epoch ticks, which is one day after the
                        // epoch in UTC.
                        DateTime banTime = new DateTime(
                            resultBanTick * TimeSpan.TicksPerMillisecond + Constants.TickFrom1970, DateTimeKind.Utc);

                        // If local conversion or formatting throws, the message leaves out the
                        // unban date and the exception is logged.
                        try
                        {
                            DateTime banLocalTime = banTime.ToLocalTime();
                            str = "您的账号已被封停<br>解封日期为" +
                                    banLocalTime.ToString(System.Globalization.CultureInfo.CurrentCulture);
                        }
                        catch (Exception e)
                        {
                            str = "您的账号已被封停";
                            Debug.LogException(e);
                        }
                        
                        // The dialog handler quits the application whatever answer it gets;
                        // leaving the room then continues in this same coroutine.
                        dialog.Show(str,null,"关闭游戏",delegate(bool yes) { Application.Quit(); },null);
                        
                        if (NetworkManager.TryGetCurrentRoom(out _))
                        {
                            yield return NetworkManager.LeaveRoom();
                        }
                        break;
                    }
                }
            }
        }
        // Reached on every path, including the editor and no-user cases, so Update waits a fresh
        // autoCheckDuration before the next check.
        isChecking = false;

        lastCheckedTime = Time.timeSinceLevelLoadAsDouble;
    }
}
