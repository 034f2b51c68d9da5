/*
 * Shows and hides a view by animating its CanvasGroup alpha in unscaled time, activating the
 * object before a fade-in and deactivating it after a fade-out. Each FadeIn or FadeOut bumps a
 * shared counter, and the Fade loop stops once a newer fade has started, so the latest call wins
 * and older iterators exit without touching flags or alpha.
 */
using System.Collections;
using UnityEngine;

// 可淡入淡出的界面；FadeIn/FadeOut 是普通迭代器，可在任意对象的协程中运行（未激活的对象无法自己启动协程）
public class FadeableView : MonoBehaviour
{
    public CanvasGroup canvasGroup;
    public bool isFadingIn;
    public bool isFadingOut;

    // 新的淡入淡出开始后，旧的自动放弃
    private int fadeId;

    public virtual IEnumerator FadeIn(float delay, float duration, bool restoreEventSystem = true)
    {
        // Keeping the id lets later checks tell whether a newer fade has taken over.
        var id = ++fadeId;
        isFadingIn = true;
        isFadingOut = false;
        if (!gameObject.activeSelf)
        {
            // An inactive view starts from transparent; an active one fades from its current
            // alpha, so an interrupted fade-out reverses smoothly.
            canvasGroup.alpha = 0;
        }
        canvasGroup.interactable = false;
        gameObject.SetActive(true);
        yield return Fade(id, delay, duration, 1);
        if (id != fadeId) yield break;
        isFadingIn = false;
        if (restoreEventSystem)
        {
            canvasGroup.interactable = true;
        }
    }

    public virtual IEnumerator FadeOut(float delay, float duration, bool disableEventSystem = true)
    {
        var id = ++fadeId;
        isFadingOut = true;
        isFadingIn = false;
        if (disableEventSystem)
        {
            canvasGroup.interactable = false;
        }
        // Already hidden, so there is nothing to animate; only the flag is cleared.
        if (!gameObject.activeSelf)
        {
            isFadingOut = false;
            yield break;
        }
        yield return Fade(id, delay, duration, 0);
        if (id != fadeId) yield break;
        isFadingOut = false;
        gameObject.SetActive(false);
    }

    private IEnumerator Fade(int id, float delay, float duration, float to)
    {
        for (float t = 0; t < delay && id == fadeId; t += Time.unscaledDeltaTime)
        {
            yield return null;
        }
        // Lerps from the current alpha; e.g. from 0.4 to 1 over 0.25 s, alpha is 0.7 at t = 0.125.
        var from = canvasGroup.alpha;
        for (float t = 0; t < duration && id == fadeId; t += Time.unscaledDeltaTime)
        {
            canvasGroup.alpha = Mathf.Lerp(from, to, t / duration);
            yield return null;
        }
        if (id == fadeId)
        {
            canvasGroup.alpha = to;
        }
    }

    public virtual IEnumerator OnMyStateChanged(GameStateJson state)
    {
        yield break;
    }
}
