/*
 * Targets 60 fps and renders every frame while any DOTween tween is active or the screen is
 * touched. After 0.5 s of unscaled time with neither, it renders only every second frame, about 30
 * fps, while Update still runs every frame.
 */
using UnityEngine;

/// <summary>
/// Note: 帧率控制
/// 有动画或触摸操作时每帧渲染，空闲0.5秒后改为每两帧渲染一次
/// </summary>
public class FrameRateController : MonoBehaviour
{
    private float remainTime;
    
    void Awake()
    {
        Application.targetFrameRate = 60;
        UnityEngine.Rendering.OnDemandRendering.renderFrameInterval = 1;
    }

    void Update()
    {
        if (DG.Tweening.DOTween.TotalActiveTweens()>0 || Input.touchCount>0)
        {
            UnityEngine.Rendering.OnDemandRendering.renderFrameInterval = 1;
            // Every active frame restarts the 0.5 s idle window.
            remainTime = 0.5f;
        }
        else
        {
            // Unscaled time keeps the idle timer running even when Time.timeScale is 0.
            remainTime -= Time.unscaledDeltaTime;
            UnityEngine.Rendering.OnDemandRendering.renderFrameInterval = remainTime <= 0 ? 2 : 1;
        }
    }

}
