// Stand-in for TextMeshPro (TMPro): rich texts with <link> info, input fields, link picking on a one-line layout.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public struct TMP_LinkInfo
{
    internal string id;
    internal int first, length;
    public string GetLinkID() => id;
}

public class TMP_TextInfo
{
    public TMP_LinkInfo[] linkInfo = { };
}

public class TMP_Text : Graphic
{
    static readonly Regex tag = new("<(/?)([a-zA-Z-]+)(?:=\"?([^\">]*)\"?)?>");
    string raw = "", plain = "";
    public TMP_TextInfo textInfo { get; } = new();

    // Setting the text parses it: tags are dropped (<br> is a line break) and links recorded.
    public string text
    {
        get => raw;
        set
        {
            raw = value ?? "";
            var sb = new StringBuilder();
            var links = new List<TMP_LinkInfo>();
            int at = 0;
            foreach (Match m in tag.Matches(raw))
            {
                sb.Append(raw, at, m.Index - at);
                at = m.Index + m.Length;
                var name = m.Groups[2].Value.ToLowerInvariant();
                if (name == "br") sb.Append('\n');
                else if (name == "link" && m.Groups[1].Length == 0)
                    links.Add(new TMP_LinkInfo { id = m.Groups[3].Value, first = sb.Length });
                else if (name == "link" && links.Count > 0)
                {
                    var l = links[^1];
                    l.length = sb.Length - l.first;
                    links[^1] = l;
                }
            }
            plain = sb.Append(raw, at, raw.Length - at).ToString();
            textInfo.linkInfo = links.ToArray();
        }
    }

    public string GetParsedText() => plain;
}

public class TextMeshProUGUI : TMP_Text { }

public class TMP_InputField : Selectable
{
    string t = "";
    public string text { get => t; set => t = value ?? ""; }
}

public static class TMP_TextUtilities
{
    // The text is one line starting at its transform's x, one unit per visible character.
    public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
    {
        int i = Mathf.FloorToInt(position.x - text.transform.position.x);
        return Array.FindIndex(text.textInfo.linkInfo, l => i >= l.first && i < l.first + l.length);
    }
}
