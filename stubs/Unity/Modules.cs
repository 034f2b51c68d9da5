// Stand-in for small Unity modules: UnityEngine.Events/EventSystems/Pool/Serialization/Rendering/Android, Unity.Collections.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }

    // Only PointerEventData's constructor names it.
    public class EventSystem { }
}

namespace UnityEngine.Pool
{
    // Release clears the collection and keeps it for the next Get.
    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly Stack<TCollection> free = new();
        public static TCollection Get() => free.Count > 0 ? free.Pop() : new TCollection();
        public static void Release(TCollection toRelease) { toRelease.Clear(); free.Push(toRelease); }
    }
}

namespace UnityEngine.Serialization
{
    // Only the namespace is used (GameStateController's using).
    public sealed class FormerlySerializedAsAttribute : Attribute { }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Setting renderFrameInterval here only stores the number, while in Unity it makes the player
    /// render only every that many frames.
    /// </summary>
    public static class OnDemandRendering { public static int renderFrameInterval { get; set; } = 1; }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm }
    public enum TextureCreationFlags { None }
}

namespace UnityEngine.Android
{
    public static class AndroidDevice
    {
        /// <summary>
        /// SetSustainedPerformanceMode here only logs the call, while Unity's version switches the
        /// Android device's sustained performance mode.
        /// </summary>
        public static void SetSustainedPerformanceMode(bool enabled) => Debug.Write($"[AndroidDevice] SetSustainedPerformanceMode({enabled})");
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        public NativeArray(int length, Allocator allocator) => items = new T[length];
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Length => items.Length;
        public bool IsCreated => items != null;
        public void Dispose() => items = null;
    }

    public static class ListExtensions
    {
        public static void RemoveAtSwapBack<T>(this List<T> list, int index)
        {
            list[index] = list[^1];
            list.RemoveAt(list.Count - 1);
        }
    }
}
