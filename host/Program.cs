// The start: builds a scene, runs frames at ~60/s and takes typed lines as the player's input.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using IndieStudio.DrawingAndColoring.Logic;
using LeTai.TrueShadow;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public static class Program
{
    public static GameScene scene;
    /// <summary>
    /// Filled by the reader thread and drained by the frame loop, at most one line per frame.
    /// </summary>
    static readonly ConcurrentQueue<string> lines = new();
    /// <summary>
    /// Set by the reader when stdin ends; volatile so the frame loop sees the change.
    /// </summary>
    static volatile bool eof;
    /// <summary>
    /// The real-time moment before which no new line is taken; set by wait.
    /// </summary>
    static double busyUntil;

    static void Main(string[] args)
    {
        // Returns the word after key, or null when key is missing or last; with "--data dir" it
        // gives "dir".
        string Arg(string key) => args.SkipWhile(a => a != key).Skip(1).FirstOrDefault();
        // Without --data, data goes to a hostdata folder under the working directory.
        Application.persistentDataPath = Path.GetFullPath(Arg("--data") ?? "hostdata");
        Frames.RealTime = true;
        // "--scene hykb" builds only Main and ActivationUI; otherwise --player decides whether
        // Build runs in editor mode.
        scene = Arg("--scene") == "hykb" ? GameScene.BuildHykb() : GameScene.Build(args.Contains("--player"));
        // ReadLine blocks on a background thread, so frames keep stepping and the thread doesn't
        // keep the process alive.
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Enqueue(l);
            eof = true;
        }) { IsBackground = true }.Start();

        // end stays at MaxValue until input has ended and the queue is empty, then becomes one
        // second later, so work started by the last lines can still run.
        var end = double.MaxValue;
        while (!Application.quitRequested && Now < end)
        {
            Frames.Step();
            // Frames keep stepping during a wait; only taking new lines pauses.
            if (Now < busyUntil) continue;
            if (lines.TryDequeue(out var line))
            {
                Input.SimulateKeyDown();
                // Leading spaces and a CR from CRLF input are trimmed. A failing command is
                // logged, with the exception from inside a reflected call unwrapped, and the loop
                // carries on.
                try { Run(line.TrimStart().TrimEnd('\r')); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
            }
            else if (eof && end == double.MaxValue) end = Now + 1;
        }
        Environment.Exit(0);
    }

    static double Now => Time.realtimeSinceStartupAsDouble;

    public static void Run(string line)
    {
        if (line.Length == 0 || line.StartsWith('#')) return;
        var sp = line.IndexOf(' ');
        var verb = sp < 0 ? line : line[..sp];
        var rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
        // This check runs on the whole line before the verb, so any line containing " = " is an
        // assignment. "x = true" sets a toggle through bool.Parse, or else an input field's text,
        // and the value keeps any spaces after " = ".
        var eq = line.IndexOf(" = ", StringComparison.Ordinal);
        if (eq > 0)
        {
            var o = line[..eq].Trim();
            var text = line[(eq + 3)..];
            if (scene.Get<Toggle>(o) is { } tg) tg.isOn = bool.Parse(text);
            else scene.Get<TMP_InputField>(o).text = text;
            return;
        }
        switch (verb)
        {
            case "clipboard": GUIUtility.systemCopyBuffer = rest; return;
            case "focus": Frames.SendApplicationMessage("OnApplicationFocus", true); return;
            case "pause": Frames.SendApplicationMessage("OnApplicationPause", true); return;
            case "resume": Frames.SendApplicationMessage("OnApplicationPause", false); return;
            case "quit": Application.Quit(); return;
            // "wait 2.5" stops taking lines for 2.5 seconds of real time.
            case "wait": busyUntil = Now + double.Parse(rest); return;
            case "screen":
                Console.WriteLine($"[渲染] 目标帧率{Application.targetFrameRate} 渲染间隔{UnityEngine.Rendering.OnDemandRendering.renderFrameInterval}");
                foreach (var g in scene.Roots) Screen(g.transform, "");
                return;
            case "draw":
                Input.SimulateStroke();
                // Points are space-separated x,y pairs with z 0, so "draw 0,0 10,5" draws one
                // two-point stroke.
                GameManager.instance.DrawStroke(rest.Split(' ').Select(p => (Vector3)Vec(p)).ToArray());
                return;
            case "press":
                Input.SetTouch(true);
                var picker = Picker();
                if (Shown(picker)) picker.OnPointerDown(Ped(rest));
                return;
            case "drag":
                Input.SetTouch(true);
                var p = Picker();
                if (!Shown(p)) return;
                // OnBeginDrag runs only for the first drag after a release; later drags only call
                // OnDrag.
                if (!dragging) p.OnBeginDrag(Ped(rest));
                dragging = true;
                p.OnDrag(Ped(rest));
                return;
            case "release":
                Input.SetTouch(false);
                // There is no Shown check here, so a release always ends the gesture; the handlers
                // get null event data.
                if (dragging) Picker().OnEndDrag(null);
                dragging = false;
                Picker().OnPointerUp(null);
                return;
            case "click":
                var bar = scene.Get<PrivacyBar>("privacyBar");
                // Only the privacy bar takes clicks, at the given x,y position.
                if (Shown(bar)) bar.OnPointerClick(Ped(rest));
                return;
            case "alt":
                Input.SetKey(KeyCode.LeftAlt, true);
                // The nested command can be any line, and the key is released even if that line
                // throws.
                try { Run(rest); } finally { Input.SetKey(KeyCode.LeftAlt, false); }
                return;
        }
        Call(verb, rest);
    }

    /// <summary>
    /// Kept between commands, so a drag can span several lines.
    /// </summary>
    static bool dragging;
    static ColorPickerUI Picker() => scene.Get<ColorPickerUI>("colorPickerUI");
    /// <summary>
    /// Parses "x,y" with float.Parse; input without a comma throws.
    /// </summary>
    static Vector2 Vec(string s) { var v = s.Split(','); return new Vector2(float.Parse(v[0]), float.Parse(v[1])); }
    static PointerEventData Ped(string s) => new PointerEventData(null) { position = Vec(s) };

    // A tap reaches an object only while it is shown and no CanvasGroup above it has interactable off.
    static bool Shown(Component c)
    {
        var shown = c.gameObject.activeInHierarchy;
        // The pattern is true when there is no CanvasGroup or it is interactable; alpha and
        // blocksRaycasts are not checked.
        for (var t = c.transform; t != null; t = t.parent) shown &= t.GetComponent<CanvasGroup>() is not { interactable: false };
        if (!shown) Debug.LogWarning("点击未生效（未显示或不可操作）: " + c.gameObject.name);
        return shown;
    }

    // <object>.<Method> [args]: a tap or UI event by reflection; in editor mode also the private Test hook
    // (a word naming a string field of the object, e.g. "gameStateController.Test rankJson", gives its value)
    static void Call(string verb, string rest)
    {
        // The last dot splits object from method, so paintView.root.canvas works as a target. With
        // no dot, the target key is empty and the whole verb is the method name.
        var dot = verb.LastIndexOf('.');
        scene.Objects.TryGetValue(verb[..Math.Max(dot, 0)], out var target);
        var type = target?.GetType();
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Among same-named instance methods, the one whose parameter count is closest to the word
        // count wins; non-public methods count only in editor mode.
        var m = type?.GetMethods(BindingFlags.Public | (Application.isEditor ? BindingFlags.NonPublic : 0) | BindingFlags.Instance)
            .Where(x => x.Name == verb[(dot + 1)..])
            .OrderBy(x => Math.Abs(x.GetParameters().Length - words.Length))
            .FirstOrDefault();
        if (m == null)
        {
            Debug.LogWarning("未知命令: " + verb);
            return;
        }
        // A hidden component's methods are not called; non-component targets such as render
        // textures skip the check.
        if (target is Component c && !Shown(c)) return;
        // Refreshes the test JSONs first, so they carry the current room's players.
        if (target is GameStateController) scene.UseRoomPlayers();
        var ps = m.GetParameters();
        var args = new object[ps.Length];
        for (var i = 0; i < ps.Length; i++)
        {
            var t = ps[i].ParameterType;
            // The last parameter takes all remaining words joined by single spaces:
            // "chatView.OnNewMessageArrival p1 hello there" passes "p1" and "hello there". A
            // missing word gives the default value or null.
            var w = i >= words.Length ? null : i == ps.Length - 1 ? string.Join(' ', words[i..]) : words[i];
            // A string word naming a public string field of the target passes that field's value.
            // Otherwise enums are parsed by name, primitives in invariant culture, and any other
            // type is the registered object of that name.
            args[i] = w == null ? (ps[i].HasDefaultValue ? ps[i].DefaultValue : null)
                : t == typeof(string) ? type.GetField(w)?.GetValue(target) as string ?? w
                : t.IsEnum ? Enum.Parse(t, w)
                : t.IsPrimitive ? Convert.ChangeType(w, t, CultureInfo.InvariantCulture)
                : scene.Objects[w];
        }
        // An IEnumerator result runs as a coroutine on the target, e.g.
        // broadcastWindow.DisplayIfNotRead.
        if (m.Invoke(target, args) is IEnumerator co) ((MonoBehaviour)target).StartCoroutine(co);
    }

    // What the stand-in renderer shows: each shown named object, indented under its parent, with
    // its texts, images and buttons.
    static void Screen(Transform t, string indent)
    {
        var g = t.gameObject;
        // A hidden object or a disabled Canvas cuts off its whole subtree.
        if (!g.activeInHierarchy || g.GetComponent<Canvas>() is { enabled: false }) return;
        // Skip(1) drops the Transform, which GetComponents lists first.
        var comps = g.GetComponents<Component>().Skip(1).ToArray();
        // objects that draw nothing themselves (managers, cameras) get no line
        if (scene.Objects.ContainsKey(g.name) && !(comps.Length > 0 && comps.All(c => Headless.Contains(c.GetType().Name))))
        {
            var n = Enumerable.Range(0, t.childCount).Count(i => t.GetChild(i).GetComponent<LineRenderer>() is { enabled: true });
            var s = n > 0 ? $" 线条×{n}" : "";
            foreach (var c in comps)
                s += c switch
                {
                    TMP_Text x when x.enabled && x.text != "" => $" \"{x.GetParsedText().Replace("\n", " / ")}\"",
                    TMP_InputField f => $" 输入[{f.text}]",
                    Button b => b.interactable ? " [按钮]" : " [按钮:不可用]",
                    Toggle x => (x.isOn ? " [开" : " [关") + (x.interactable ? "]" : ":不可用]"),
                    RawImage r when r.enabled => $" 图像({r.texture?.name})",
                    Image i when i.enabled => $" 图片{(i.overrideSprite ? $"({i.overrideSprite.name})" : "")}{(i.color == Color.white ? "" : Hex(i.color))}",
                    TrueShadow x when x.enabled => " 阴影",
                    CanvasGroup { alpha: < 1 } cg => $" 透明度{cg.alpha:0.##}",
                    _ => "",
                };
            // a widget whose graphic is off shows nothing
            if (s != "" || !comps.Any(c => c is Graphic or TrueShadow))
            {
                // Indent grows only when a line is printed, so children of unregistered or
                // unprinted objects show at their parent's level.
                Console.WriteLine(indent + g.name + s);
                indent += "  ";
            }
        }
        for (var i = 0; i < t.childCount; i++) Screen(t.GetChild(i), indent);
    }

    /// <summary>
    /// The Color is converted to Color32 bytes first, so (1, 0, 0) prints " #FF0000".
    /// </summary>
    static string Hex(Color32 k) => $" #{k.r:X2}{k.g:X2}{k.b:X2}";
    /// <summary>
    /// Lists the type names of components that put no line of their own in the listing.
    /// </summary>
    static readonly string[] Headless = ("Camera SpriteRenderer ScrollRect GameStateController UIViewTransitionManager EmptyInputHandler " +
        "BanStateChecker LineRendererPool ErrorCodeMessages FrameRateController UmengAndroidLifeCycleCallBack SimpleAlertView GameManager ColorManager").Split(' ');
}
