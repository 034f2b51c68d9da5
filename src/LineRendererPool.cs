/*
 * Recycles LineRenderers: Get pops a released one or creates a new one under root, and Release
 * pushes it back without resetting or deactivating it.
 */
using System.Collections.Generic;
using UnityEngine;

// 还原画作用的线条池，线条挂在root下（截图相机拍得到的位置）
public class LineRendererPool : MonoBehaviour
{
    public Transform root;

    private readonly Stack<LineRenderer> pool = new Stack<LineRenderer>();

    public LineRenderer Get()
    {
        if (pool.Count > 0)
        {
            return pool.Pop();
        }
        var go = new GameObject("PenLine");
        go.transform.SetParent(root, false);
        return go.AddComponent<LineRenderer>();
    }

    public void Release(LineRenderer line)
    {
        pool.Push(line);
    }
}
