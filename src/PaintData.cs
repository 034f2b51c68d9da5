/*
 * Holds one chunk of a drawing in three native arrays: per-line material and point count, per-line
 * width and RGBA, and all points laid end to end. It is filled from LineRenderers (LoadFromLines)
 * or from JSON (FromJson), and written out as JSON (ToJson) or back onto LineRenderers (SetLine).
 * No point offsets are stored, so every reader walks the lines in order, summing point counts. The
 * owner must call Dispose to free the arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Unity.Collections;
using UnityEngine;

// 画作的一块：若干条线的点、宽度、颜色、材质序号
// JSON: [{"m":材质,"w":"宽度","c":"r,g,b,a","p":"x,y,z;x,y,z"}]，浮点数按字符串保存以便精确还原
public struct PaintData : IDisposable
{
    // 每条线两个：材质序号、点数
    private NativeArray<int> lineInfo;
    // 每条线五个：宽度、r、g、b、a
    private NativeArray<float> lineStyle;
    private NativeArray<Vector3> points;

    private class LineJson
    {
        public int m;
        public string w;
        public string c;
        public string p;
    }

    /// <summary>
    /// "R" with the invariant culture gives text that parses back to the same float, e.g. 0.1f as
    /// "0.1", whatever the device locale.
    /// </summary>
    private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Points are joined with ';' and coordinates with ','; points (1,2,0) and (3,4,0) give
    /// "1,2,0;3,4,0".
    /// </summary>
    private static LineJson MakeLine(int material, float width, Color color, int count, Func<int, Vector3> point)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            var v = point(i);
            if (i > 0) sb.Append(';');
            sb.Append(F(v.x)).Append(',').Append(F(v.y)).Append(',').Append(F(v.z));
        }
        return new LineJson { m = material, w = F(width), c = $"{F(color.r)},{F(color.g)},{F(color.b)},{F(color.a)}", p = sb.ToString() };
    }

    /// <summary>
    /// The fields are overwritten and old arrays are not freed here, so Dispose before loading the
    /// same instance again.
    /// </summary>
    private void Allocate(int lineCount, int pointCount, Allocator allocator)
    {
        lineInfo = new NativeArray<int>(lineCount * 2, allocator);
        lineStyle = new NativeArray<float>(lineCount * 5, allocator);
        points = new NativeArray<Vector3>(pointCount, allocator);
    }

    private void SetStyle(int line, float width, Color color)
    {
        lineStyle[line * 5] = width;
        lineStyle[line * 5 + 1] = color.r;
        lineStyle[line * 5 + 2] = color.g;
        lineStyle[line * 5 + 3] = color.b;
        lineStyle[line * 5 + 4] = color.a;
    }

    private Color GetColor(int line) => new Color(lineStyle[line * 5 + 1], lineStyle[line * 5 + 2], lineStyle[line * 5 + 3], lineStyle[line * 5 + 4]);

    // 这条线序列化后的字节数（含分隔逗号）
    public int EstimateLineDataSize(LineRenderer line)
    {
        // Material is fixed at 0 and only start width and color are used, as in LoadFromLines; the
        // +1 is the comma between array entries.
        var json = JsonConvert.SerializeObject(MakeLine(0, line.startWidth, line.startColor, line.positionCount, line.GetPosition));
        return Encoding.UTF8.GetByteCount(json) + 1;
    }

    // 读取lines[start]起的count条线
    public void LoadFromLines(Dictionary<Material, int> materialIndex, List<LineRenderer> lines, int start, int count, Allocator allocator)
    {
        int total = 0;
        // A first pass sums point counts so points is sized once; lines of 3 and 5 points allocate
        // 8.
        for (int i = start; i < start + count; i++) total += lines[i].positionCount;
        Allocate(count, total, allocator);
        int k = 0;
        for (int i = 0; i < count; i++)
        {
            var line = lines[start + i];
            var material = line.sharedMaterial;
            // -1 marks a line whose material is missing or not in the map, and SetLine then finds
            // no match for it.
            lineInfo[i * 2] = material != null && materialIndex.TryGetValue(material, out var index) ? index : -1;
            lineInfo[i * 2 + 1] = line.positionCount;
            SetStyle(i, line.startWidth, line.startColor);
            for (int j = 0; j < line.positionCount; j++) points[k++] = line.GetPosition(j);
        }
    }

    public string ToJson()
    {
        var result = new LineJson[GetRequiredLineCount()];
        // Lambdas in a struct cannot capture this, so points is copied to a local that refers to
        // the same native buffer.
        var pts = points;
        int k = 0;
        for (int i = 0; i < result.Length; i++)
        {
            // first is a new local each iteration, so each lambda keeps its own line's offset
            // while k moves on.
            int first = k;
            k += lineInfo[i * 2 + 1];
            result[i] = MakeLine(lineInfo[i * 2], lineStyle[i * 5], GetColor(i), lineInfo[i * 2 + 1], j => pts[first + j]);
        }
        return JsonConvert.SerializeObject(result);
    }

    // null 为空画作
    public void FromJson(string json, Allocator allocator)
    {
        // A null argument and the JSON literal null both give zero lines.
        var lines = (json == null ? null : JsonConvert.DeserializeObject<LineJson[]>(json)) ?? Array.Empty<LineJson>();
        var parsed = new string[lines.Length][];
        int total = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            // An empty or missing p gives a line with zero points rather than one empty entry.
            parsed[i] = string.IsNullOrEmpty(lines[i].p) ? Array.Empty<string>() : lines[i].p.Split(';');
            total += parsed[i].Length;
        }
        Allocate(lines.Length, total, allocator);
        int k = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            lineInfo[i * 2] = lines[i].m;
            lineInfo[i * 2 + 1] = parsed[i].Length;
            // Needs at least four comma-separated parts, read as r, g, b, a.
            var c = lines[i].c.Split(',');
            SetStyle(i, P(lines[i].w), new Color(P(c[0]), P(c[1]), P(c[2]), P(c[3])));
            foreach (var point in parsed[i])
            {
                var v = point.Split(',');
                points[k++] = new Vector3(P(v[0]), P(v[1]), P(v[2]));
            }
        }
    }

    /// <summary>
    /// A default, never-loaded instance reports zero lines, which is why its ToJson is "[]".
    /// </summary>
    public int GetRequiredLineCount() => lineInfo.IsCreated ? lineInfo.Length / 2 : 0;

    // 把各条线还原到给定的LineRenderer中
    public void SetLine(Dictionary<Material, int> materialIndex, List<LineRenderer> lines)
    {
        int k = 0;
        // lines must hold at least as many renderers as this chunk has lines; points are read in
        // the order they were stored.
        for (int i = 0; i < GetRequiredLineCount(); i++)
        {
            var line = lines[i];
            int count = lineInfo[i * 2 + 1];
            line.positionCount = count;
            for (int j = 0; j < count; j++) line.SetPosition(j, points[k++]);
            line.startWidth = line.endWidth = lineStyle[i * 5];
            line.startColor = line.endColor = GetColor(i);
            // Reverse lookup over the map: an index with no entry, including -1, leaves the
            // renderer's previous material in place.
            foreach (var pair in materialIndex)
            {
                if (pair.Value == lineInfo[i * 2]) line.sharedMaterial = pair.Key;
            }
        }
    }

    public void Dispose()
    {
        // The IsCreated checks let a default instance be disposed without error.
        if (lineInfo.IsCreated) lineInfo.Dispose();
        if (lineStyle.IsCreated) lineStyle.Dispose();
        if (points.IsCreated) points.Dispose();
    }
}
