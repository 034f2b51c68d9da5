// Stand-in for UnityEngine's renderer side: textures, sprites, materials, line and sprite renderers, cameras, canvases, RectTransform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine;

public class Texture : Object
{
    Color[] px;
    protected Texture(int width, int height) { this.width = width; this.height = height; }
    public int width { get; }
    public int height { get; }
    internal Color[] pixels => px ??= new Color[width * height];
    internal Color Get(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    internal void Set(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height) : base(width, height) { }
    public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags) : base(width, height) { }
    public Color GetPixel(int x, int y) => Get(x, y);
    public void SetPixel(int x, int y, Color color) => Set(x, y, color);
    // Copies from RenderTexture.active.
    public void ReadPixels(Rect source, int destX, int destY)
    {
        for (int y = 0; RenderTexture.active != null && y < source.height; y++)
            for (int x = 0; x < source.width; x++) Set(destX + x, destY + y, RenderTexture.active.Get((int)source.x + x, (int)source.y + y));
    }
    // Nothing to upload: the kept pixels are what Camera.Render and readers use.
    public void Apply() { }
    // Not JPEG: a plain binary PPM (P6) of the pixels, top row first.
    public byte[] EncodeToJPG(int quality = 75) => Encoding.ASCII.GetBytes($"P6\n{width} {height}\n255\n").Concat(
        from y in Enumerable.Range(0, height) from x in Enumerable.Range(0, width)
        let c = (Color32)Get(x, height - 1 - y) from b in new[] { c.r, c.g, c.b } select b).ToArray();
}

public class RenderTexture : Texture
{
    public static RenderTexture active;
    public GraphicsFormat graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
    // What the last Camera.Render drew: each line's world positions, colour, width and material.
    public readonly List<(Vector3[] positions, Color color, float width, Material material)> renderedLines = new();
    public RenderTexture(int width, int height, int depth) : base(width, height) { }
}

public class Sprite : Object { }

public class Material : Object { }

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
}

public class SpriteRenderer : Renderer
{
    public Sprite sprite;
}

public class LineRenderer : Renderer
{
    internal Vector3[] pts = { };
    public float startWidth = 1, endWidth = 1;
    public Color startColor = Color.white, endColor = Color.white;
    public int positionCount { get => pts.Length; set => Array.Resize(ref pts, value); }
    public void SetPosition(int index, Vector3 position) => pts[index] = position;
    public Vector3 GetPosition(int index) => pts[index];
    public void SetPositions(Vector3[] positions) => Array.Copy(positions, pts, Math.Min(positions.Length, pts.Length));
}

public class Camera : Behaviour
{
    public RenderTexture targetTexture;

    // Draws the enabled sprite and line renderers of active objects into targetTexture: a sprite
    // fills it white, a line marks its world points (orthographic size 5, centred on the camera).
    public void Render()
    {
        var rt = targetTexture;
        if (rt == null) return;
        Array.Fill(rt.pixels, Color.clear);
        rt.renderedLines.Clear();
        float u = rt.height / 10f;
        var c = transform.position;
        foreach (var r in GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Renderer>()).Where(r => r.enabled).ToList())
            if (r is SpriteRenderer { sprite: not null }) Array.Fill(rt.pixels, Color.white);
            else if (r is LineRenderer { positionCount: > 0 } l)
            {
                var w = l.pts.ToArray();
                rt.renderedLines.Add((w, l.startColor, l.startWidth, l.sharedMaterial));
                foreach (var p in w) rt.Set((int)((p.x - c.x) * u + rt.width / 2f), (int)((p.y - c.y) * u + rt.height / 2f), l.startColor);
            }
    }
}

public class Canvas : Behaviour { }

public class CanvasGroup : Behaviour
{
    public float alpha = 1;
    public bool interactable = true;
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta = new(100, 100);
    // The pivot is the centre: the rect spans sizeDelta around the local origin.
    public Rect rect => new(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
}

public static class RectTransformUtility
{
    // Screen space is world space here; the camera plays no part.
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
    {
        localPoint = screenPoint - (Vector2)rect.position;
        return true;
    }
}
