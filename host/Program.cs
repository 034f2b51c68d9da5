// The start: builds a scene, runs frames at ~60/s and takes typed lines as the player's input.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

static class Program
{
    static GameScene scene;
    static readonly ConcurrentQueue<string> lines = new();
    static volatile bool eof;
    static double busyUntil;

    static void Main(string[] args)
    {
        string Arg(string key) => args.SkipWhile(a => a != key).Skip(1).FirstOrDefault();
        Application.persistentDataPath = Path.GetFullPath(Arg("--data") ?? "hostdata");
        Frames.RealTime = true;
        scene = Arg("--scene") == "hykb" ? GameScene.BuildHykb() : GameScene.Build(args.Contains("--player"));
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Enqueue(l);
            eof = true;
        }) { IsBackground = true }.Start();

        var end = double.MaxValue;
        while (!Application.quitRequested && Now < end)
        {
            Frames.Step();
            if (Now < busyUntil) continue;
            if (lines.TryDequeue(out var line))
            {
                Input.SimulateKeyDown();
                try { Run(line.Trim()); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
            }
            else if (eof && end == double.MaxValue) end = Now + 1;
        }
        Environment.Exit(0);
    }

    static double Now => Time.realtimeSinceStartupAsDouble;

    static void Run(string line)
    {
        if (line.Length == 0 || line.StartsWith('#')) return;
        var sp = line.IndexOf(' ');
        var verb = sp < 0 ? line : line[..sp];
        var rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
        var eq = line.IndexOf(" = ", StringComparison.Ordinal);
        if (eq > 0)
        {
            var o = scene.Objects[line[..eq].Trim()];
            var text = line[(eq + 3)..];
            if (Find<Toggle>(o) is { } tg) tg.isOn = bool.Parse(text);
            else Find<TMP_InputField>(o).text = text;
            return;
        }
        switch (verb)
        {
            case "clipboard": GUIUtility.systemCopyBuffer = rest; return;
            case "focus": Frames.SendApplicationMessage("OnApplicationFocus", true); return;
            case "pause": Frames.SendApplicationMessage("OnApplicationPause", true); return;
            case "resume": Frames.SendApplicationMessage("OnApplicationPause", false); return;
            case "quit": Application.Quit(); return;
            case "wait": busyUntil = Now + double.Parse(rest); return;
            case "screen": Screen(); return;
            case "draw": scene.Get<IndieStudio.DrawingAndColoring.Logic.GameManager>("drawManager").DrawStroke(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => (Vector3)Vec(p)).ToArray()); return;
            case "press": Picker().OnPointerDown(Ped(rest)); return;
            case "drag":
                var p = Picker();
                if (!dragging) p.OnBeginDrag(Ped(rest));
                dragging = true;
                p.OnDrag(Ped(rest));
                return;
            case "release":
                if (dragging) Picker().OnEndDrag(Ped("0,0"));
                dragging = false;
                Picker().OnPointerUp(Ped("0,0"));
                return;
            case "click": scene.Get<PrivacyBar>("privacyBar").OnPointerClick(Ped(rest)); return;
            case "alt":
                Input.SetKey(KeyCode.LeftAlt, true);
                try { Run(rest); } finally { Input.SetKey(KeyCode.LeftAlt, false); }
                return;
        }
        Call(verb, rest);
    }

    static bool dragging;
    static ColorPickerUI Picker() => scene.Get<ColorPickerUI>("colorPickerUI");
    static Vector2 Vec(string s) { var v = s.Split(','); return new Vector2(float.Parse(v[0]), float.Parse(v[1])); }
    static PointerEventData Ped(string s) => new PointerEventData(null) { position = Vec(s) };

    static T Find<T>(object o) where T : Component => o switch
    {
        T t => t,
        GameObject g => g.GetComponent<T>(),
        Component c => c.GetComponent<T>(),
        _ => null,
    };

    // <object>.<Method> [args]: a tap or UI event by reflection
    static void Call(string verb, string rest)
    {
        var dot = verb.LastIndexOf('.');
        if (dot < 0 || !scene.Objects.TryGetValue(verb[..dot], out var target))
        {
            Debug.LogWarning("未知命令: " + verb);
            return;
        }
        var name = verb[(dot + 1)..];
        if (target is GameStateController) scene.UseRoomPlayers();
        var words = rest.Length == 0 ? Array.Empty<string>() : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var m = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(x => x.Name == name)
            .OrderBy(x => Math.Abs(x.GetParameters().Length - words.Length))
            .First();
        var ps = m.GetParameters();
        var args = new object[ps.Length];
        for (var i = 0; i < ps.Length; i++)
        {
            if (i >= words.Length) { args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null; continue; }
            var w = i == ps.Length - 1 ? string.Join(' ', words[i..]) : words[i];
            var t = ps[i].ParameterType;
            args[i] = t == typeof(string) ? w
                : t.IsEnum ? Enum.Parse(t, w)
                : t.IsPrimitive ? Convert.ChangeType(w, t, CultureInfo.InvariantCulture)
                : scene.Objects[w];
        }
        var r = m.Invoke(target, args);
        if (r is IEnumerator co && target is MonoBehaviour mb) mb.StartCoroutine(co);
    }

    // What the stand-in renderer shows: each shown named object with its texts, images and buttons.
    static void Screen()
    {
        foreach (var (name, o) in scene.Objects)
        {
            var g = (o as Component)?.gameObject ?? o as GameObject;
            if (g?.name != name || !g.activeInHierarchy) continue;
            for (var p = g.transform; p; p = p.parent)
                if (p.GetComponent<Canvas>() is { enabled: false }) g = null;
            if (g == null) continue;
            var s = name;
            foreach (var c in g.GetComponents<Component>())
                s += c switch
                {
                    TMP_Text t when t.enabled && t.text != "" => $" \"{t.GetParsedText().Replace("\n", " / ")}\"",
                    TMP_InputField f => $" 输入[{f.text}]",
                    Button b => b.interactable ? " [按钮]" : " [按钮:不可用]",
                    Toggle t => t.isOn ? " [开]" : " [关]",
                    RawImage r when r.enabled => $" 图像({r.texture?.name})",
                    Image i when i.enabled => $" 图片({i.overrideSprite?.name}){Hex(i.color)}",
                    CanvasGroup { alpha: < 1 } cg => $" 透明度{cg.alpha:0.##}",
                    _ => "",
                };
            Console.WriteLine(s);
        }
    }

    static string Hex(Color c)
    {
        Color32 k = c;
        return c == Color.white ? "" : $" #{k.r:X2}{k.g:X2}{k.b:X2}";
    }
}
