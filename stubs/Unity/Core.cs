// Stand-in for the UnityEngine core (objects, hierarchy, messages, coroutines, Time) plus the host-side Frames loop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine;

public class Object
{
    /// <summary>
    /// Members of a destroyed object still work here and give stale or default values, whereas
    /// Unity throws MissingReferenceException from most of them.
    /// </summary>
    internal bool dead;
    public virtual string name { get; set; }
    static bool Live(Object o) => o is not null && !o.dead;
    public static implicit operator bool(Object o) => Live(o);
    // Like Unity: a destroyed object equals null.
    public static bool operator ==(Object a, Object b) => Live(a) || Live(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object x ? this == x : o is null && dead;
    public override int GetHashCode() => base.GetHashCode();
    /// <summary>
    /// Uses the short type name, so a GameObject prints as 'Cube (GameObject)', where Unity uses
    /// the full name, 'Cube (UnityEngine.GameObject)'.
    /// </summary>
    public override string ToString() => $"{name} ({GetType().Name})";

    /// <summary>
    /// Destruction happens at once, inside this call: OnDisable and OnDestroy run before it returns
    /// and the object equals null right after, whereas Unity defers it until after the current
    /// frame's Update loop. Destroying a Transform is silently ignored here, where Unity logs an
    /// error instead.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject g) g.Kill();
        else if (obj is Component c and not Transform) { if (c) c.gameObject.Remove(c); }
        else if (obj is not null and not Transform) obj.dead = true;
    }

    // No scene is ever unloaded here: every object already lives until destroyed.
    public static void DontDestroyOnLoad(Object target) { }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> comps = new();
    bool self = true, was = true;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        comps.Add(new RectTransform { gameObject = this });
        all.Add(this);
    }

    public Transform transform => (Transform)comps[0];
    public bool activeSelf => self;
    public bool activeInHierarchy => self && !dead && (transform.p is null || transform.p.gameObject.activeInHierarchy);
    public void SetActive(bool value) { if (self != value) { self = value; Refresh(); } }

    // Sends Awake/OnEnable or OnDisable down the tree when activeInHierarchy changed.
    internal void Refresh()
    {
        bool a = activeInHierarchy;
        if (a == was) return;
        was = a;
        foreach (var c in comps.ToArray()) if (c is Behaviour b) { if (a) b.Activate(); else b.Deactivate(); }
        foreach (var k in transform.kids.ToArray()) k.gameObject.Refresh();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    // Every object's transform is a RectTransform here; asking for one returns it.
    public Component AddComponent(Type type)
    {
        Frames.Own();
        if (typeof(Transform).IsAssignableFrom(type)) return transform;
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        comps.Add(c);
        if (c is Behaviour b) { Behaviour.all.Add(b); b.Activate(); }
        return c;
    }

    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => Tree(includeInactive).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).OfType<T>().ToArray();
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Tree(includeInactive).OfType<T>()); }
    IEnumerable<Component> Tree(bool inactive) => inactive || activeInHierarchy
        ? comps.Concat(transform.kids.SelectMany(k => k.gameObject.Tree(inactive))) : Enumerable.Empty<Component>();

    internal void Remove(Component c) { (c as Behaviour)?.Gone(); comps.Remove(c); c.dead = true; }

    internal void Kill()
    {
        if (dead) return;
        foreach (var k in transform.kids.ToArray()) k.gameObject.Kill();
        foreach (var c in comps.Skip(1).ToArray()) Remove(c);
        transform.p?.kids.Remove(transform);
        transform.dead = dead = true;
        all.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(false, results);
}

// Positions follow the parents' offsets and scales; there are no rotations.
public class Transform : Component
{
    internal Transform p;
    internal readonly List<Transform> kids = new();
    public Vector3 localPosition, localScale = Vector3.one;
    public Transform parent => p;
    public int childCount => kids.Count;
    /// <summary>
    /// An index out of range throws the list's ArgumentOutOfRangeException, where Unity throws a
    /// UnityException saying the child is out of bounds.
    /// </summary>
    public Transform GetChild(int index) => kids[index];
    public void SetAsLastSibling() { p?.kids.Remove(this); p?.kids.Add(this); }

    // Local values are kept whatever worldPositionStays says.
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        p?.kids.Remove(this);
        (p = parent)?.kids.Add(this);
        gameObject.Refresh();
    }

    public Vector3 lossyScale => p is null ? localScale : Vector3.Scale(p.lossyScale, localScale);
    public Vector3 position => p is null ? localPosition : p.TransformPoint(localPosition);
    public Vector3 TransformPoint(Vector3 v) => position + Vector3.Scale(lossyScale, v);
}

public class Behaviour : Component
{
    internal static readonly List<Behaviour> all = new();
    static readonly Dictionary<(Type, string), MethodInfo> found = new();
    bool on = true;
    internal bool awoken, started, live;
    public bool isActiveAndEnabled => live;
    public bool enabled { get => on; set { if (on == value) return; on = value; if (value) Activate(); else Off(); } }

    internal void Activate()
    {
        if (dead || !gameObject.activeInHierarchy) return;
        if (!awoken) { awoken = true; Send("Awake"); }
        if (on && !live && !dead && gameObject.activeInHierarchy) { live = true; Send("OnEnable"); }
    }

    void Off() { if (live) { live = false; Send("OnDisable"); } }
    // Deactivation (unlike disabling) also stops the coroutines.
    internal void Deactivate() { Off(); (this as MonoBehaviour)?.StopAllCoroutines(); }
    internal void Gone() { Deactivate(); if (awoken) Send("OnDestroy"); all.Remove(this); }

    // Calls a message method (any access, here or in a base class); exceptions are logged.
    internal object Send(string message, object arg = null)
    {
        var key = (GetType(), message);
        if (!found.TryGetValue(key, out var m))
        {
            for (var t = key.Item1; m == null && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == message && x.GetParameters().Length <= 1);
            found[key] = m;
        }
        try { return m?.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg }); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
    }
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        Frames.Own();
        if (gameObject.activeInHierarchy) return Coroutine.Start(this, routine);
        Debug.LogError($"Coroutine couldn't be started: '{name}' is inactive");
        return null;
    }
    public void StopAllCoroutines() { foreach (var c in Coroutine.running.ToArray()) if (c.owner == this) c.Stop(); }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Only constructs the object, with no Awake or OnEnable sent as Unity's CreateInstance does,
    /// and Destroy later sends it no OnDestroy either.
    /// </summary>
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
}

// A stack of nested IEnumerators: a yielded one runs at once, the outer goes on in the frame it ends.
public sealed class Coroutine
{
    internal static readonly List<Coroutine> running = new();
    internal MonoBehaviour owner;
    readonly Stack<IEnumerator> stack = new();
    bool done, waiting;
    int frame;
    Action onDone;

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine { owner = owner };
        c.stack.Push(routine);
        running.Add(c);
        c.Run(); // to the first yield at once
        return c;
    }

    void Run()
    {
        frame = Time.frameCount;
        while (!done)
        {
            var top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); Stop(); return; }
            if (done) return;
            if (!more) { stack.Pop(); if (stack.Count == 0) Stop(); continue; }
            switch (top.Current)
            {
                case IEnumerator e: stack.Push(e); break;
                case Coroutine c when !c.done:
                    waiting = true;
                    c.onDone += () => { waiting = false; if (!done) Run(); };
                    return;
                case Coroutine: break;
                default: return; // null and the rest: next frame
            }
        }
    }

    internal void Stop()
    {
        if (done) return;
        done = true;
        stack.Clear();
        onDone?.Invoke();
    }

    internal static void Tick() { foreach (var c in running.ToArray()) if (!c.done && !c.waiting && c.frame != Time.frameCount) c.Run(); running.RemoveAll(c => c.done); }
}

// The wait starts when the coroutine first yields it.
public sealed class WaitForSecondsRealtime(float time) : IEnumerator
{
    double end = -1;
    public bool MoveNext() => Time.t < (end < 0 ? end = Time.t + time : end);
    public object Current => null;
    /// <summary>
    /// Empty here, and end is never cleared, so yielding the same instance a second time finishes
    /// at once, whereas Unity's version clears its end time when the wait ends, so an instance can
    /// be yielded again.
    /// </summary>
    public void Reset() { }
}

// Every clock is the stepped frame clock.
public static class Time
{
    internal static double t;
    internal static float dt;
    internal static int frameCount;
    public static float unscaledDeltaTime => dt;
    public static double timeSinceLevelLoadAsDouble => t;
    public static double realtimeSinceStartupAsDouble => t;
}

// Host side (not Unity's): runs frames like the player loop.
public static class Frames
{
    public static bool RealTime;
    static readonly ConcurrentQueue<(SendOrPostCallback d, object s)> posted = new();
    static readonly Context ctx = new();
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double due;

    // Post()ed callbacks run on the stepping thread at the start of the next Step.
    sealed class Context : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
        public override SynchronizationContext CreateCopy() => this;
    }

    internal static void Own() { if (SynchronizationContext.Current != ctx) SynchronizationContext.SetSynchronizationContext(ctx); }

    public static void Step()
    {
        // Application.targetFrameRate paces the frames as in Unity's player; unset, about 60 a second
        var dt = 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
        Own();
        Time.frameCount++;
        Time.dt = dt;
        Time.t += dt;
        Input.NewFrame();
        for (int n = posted.Count; n > 0 && posted.TryDequeue(out var w); n--)
            try { w.d(w.s); } catch (Exception e) { Debug.LogException(e); }
        var bs = Behaviour.all.ToArray();
        foreach (var b in bs)
            if (b.live && !b.started)
            {
                b.started = true;
                if (b.Send("Start") is IEnumerator e) ((MonoBehaviour)b).StartCoroutine(e);
            }
        foreach (var b in bs) if (b.live && b.started) b.Send("Update");
        Coroutine.Tick();
        DG.Tweening.DOTween.Tick(dt);
        if (!RealTime) return;
        var now = clock.Elapsed.TotalSeconds;
        due = Math.Max(due + dt, now);
        Thread.Sleep(TimeSpan.FromSeconds(due - now));
    }

    // Steps through the given game seconds.
    public static void RunFor(float seconds)
    {
        var end = Time.t + seconds - 1e-4;
        for (int i = 1; Time.t < end; i++)
        {
            Step();
            if (i % 4 == 0) Thread.Sleep(1); // lets network replies arrive
        }
    }

    // E.g. OnApplicationFocus(bool), OnApplicationPause(bool), OnApplicationQuit() to every enabled behaviour.
    public static void SendApplicationMessage(string name, object arg = null) { foreach (var b in Behaviour.all.ToArray()) if (b.live) b.Send(name, arg); }

    // Destroys every object and clears the engine's clocks, queues and caches.
    public static void Reset()
    {
        foreach (var g in GameObject.all.ToArray()) if (g.transform.p is null) g.Kill();
        GameObject.all.Clear(); Behaviour.all.Clear(); Coroutine.running.Clear(); DG.Tweening.DOTween.tweens.Clear();
        posted.Clear();
        Resources.cache.Clear();
        (Time.t, Time.dt, Time.frameCount, due) = (0, 0, 0, 0);
        Input.Clear();
        (Application.quitRequested, Application.targetFrameRate) = (false, -1);
        (PlayerPrefs.prefs, SystemInfo.id, GUIUtility.systemCopyBuffer, RenderTexture.active) = (null, null, null, null);
        Rendering.OnDemandRendering.renderFrameInterval = 1;
    }
}
