// Stand-in for DOTween (DG.Tweening): tweens advanced once per Frames.Step, eased, ending at their end value.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening;

public delegate T DOGetter<out T>();
public delegate void DOSetter<in T>(T pNewValue);

/// <summary>
/// Only these two eases exist here, unlike DOTween's Ease, which has many more curves.
/// </summary>
public enum Ease { OutQuad, OutBounce }

public abstract class Tween
{
    internal object target;
    internal float duration, elapsed;
    internal Ease ease = Ease.OutQuad;
    internal bool active = true, begun;
    internal Action begin;
    internal Action<float> apply;

    public void Kill(bool complete = false) { if (active && complete) Apply(1); active = false; }

    internal void Update(float dt)
    {
        // Like DOTween's safe mode: a tween whose target was destroyed just stops.
        if (target is UnityEngine.Object o && !o) { active = false; return; }
        elapsed += dt;
        Apply(duration > 0 ? Math.Min(1, elapsed / duration) : 1);
    }

    void Apply(float p)
    {
        try
        {
            if (!begun) { begun = true; begin?.Invoke(); }
            apply(ease == Ease.OutBounce ? Bounce(p) : 1 - (1 - p) * (1 - p)); // else OutQuad, DOTween's default
            if (p >= 1) active = false;
        }
        catch (Exception e) { active = false; Debug.LogException(e); }
    }

    static float Bounce(float p)
    {
        const float n = 7.5625f, d = 2.75f;
        if (p < 1 / d) return n * p * p;
        if (p < 2 / d) return n * (p -= 1.5f / d) * p + .75f;
        if (p < 2.5f / d) return n * (p -= 2.25f / d) * p + .9375f;
        return n * (p -= 2.625f / d) * p + .984375f;
    }
}

public class Tweener : Tween { }

public static class DOTween
{
    internal static readonly List<Tween> tweens = new();

    // The start value is read when the tween begins (its first frame).
    public static Tweener To<T>(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration)
    {
        T from = default;
        return Add(duration, () => from = getter(), p => setter(Lerp(from, endValue, p)));
    }

    internal static Tweener Add(float duration, Action begin, Action<float> apply, object target = null)
    {
        tweens.Add(new Tweener { duration = duration, begin = begin, apply = apply, target = target });
        return (Tweener)tweens[^1];
    }

    /// <summary>
    /// Only a tween's target is matched, since tweens here have no ids; DOTween also matches by id.
    /// </summary>
    public static int Kill(object targetOrId, bool complete = false)
    {
        var hit = tweens.Where(t => t.active && Equals(t.target, targetOrId)).ToList();
        foreach (var t in hit) t.Kill(complete);
        return hit.Count;
    }

    public static int TotalActiveTweens() => tweens.Count(t => t.active);

    internal static void Tick(float dt)
    {
        foreach (var t in tweens.ToArray()) if (t.active) t.Update(dt);
        tweens.RemoveAll(t => !t.active);
    }

    // float, Vector2/3/4, Color: anything with + - and * float.
    static T Lerp<T>(T a, T b, float p) => (T)(a + ((dynamic)b - a) * p);
}

public static class TweenSettingsExtensions
{
    public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
    public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
}

public static class ShortcutExtensions
{
    public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
        DOTween.To(() => target.localScale, v => target.localScale = v, endValue, duration).SetTarget(target);

    // Moves to endValue in numJumps parabolic hops of height jumpPower.
    public static Tweener DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration)
    {
        // This returns one Tweener where DOTween builds a Sequence. Each hop here is a parabola
        // 4·h·f·(1−f) of the hop's own fraction f, so at f = 0.5 it peaks at 4·h·0.25 = h.
        Vector3 from = default;
        return DOTween.Add(duration, () => from = target.localPosition, p => target.localPosition =
            from + (endValue - from) * p + new Vector3(0, 4 * jumpPower * (p * numJumps % 1) * (1 - p * numJumps % 1)), target);
    }

    public static Tweener DONormalizedPos(this ScrollRect target, Vector2 endValue, float duration) =>
        DOTween.To(() => target.normalizedPosition, v => target.normalizedPosition = v, endValue, duration).SetTarget(target);

    public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
}
