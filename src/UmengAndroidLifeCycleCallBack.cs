/*
 * Keeps itself alive across scene loads and forwards app pause, resume and quit to the matching
 * Umeng analytics calls.
 */
using UnityEngine;

/// <summary>
/// 处理回调生命周期，在生命周期SDK内部调用统计数据
/// </summary>
public class UmengAndroidLifeCycleCallBack : MonoBehaviour
{
    void Awake()
    {
        // Without this, a scene change would destroy the component and later pause or quit events
        // would not reach Umeng.
        DontDestroyOnLoad(transform.gameObject);
    }

    void OnApplicationPause(bool isPause)
    {
        if (isPause) //进入后台
        {
            Umeng.Analytics.onPause();
        }
        else //进入前台
        {
            Umeng.Analytics.onResume();
        }
    }

    void OnApplicationQuit()
    {
        Umeng.Analytics.onKillProcess();
    }
}
