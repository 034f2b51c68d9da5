// The scenes as a designer wires them in the inspector: one object per view and widget, node lists,
// a child UI object for each field that needs one, and the inspector values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DefaultNamespace;
using LeTai.TrueShadow;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameManager = IndieStudio.DrawingAndColoring.Logic.GameManager;

/// <summary>
/// Builds a scene in code. Add and Child create objects and register them by name, Wire fills each
/// game component's empty serialized fields, Load activates the roots, and UseRoomPlayers refreshes
/// GameStateController's test fields.
/// </summary>
public class GameScene
{
    /// <summary>
    /// Maps names to objects: every component made by Add, Child or Nodes, plus the rtPool render
    /// textures. Program looks up command targets and object arguments here.
    /// </summary>
    public readonly Dictionary<string, object> Objects = new();
    /// <summary>
    /// Holds one component per type and is filled only by Add, so a later Add of the same type
    /// replaces the entry. Wire falls back to it for a field whose name matches nothing.
    /// </summary>
    readonly Dictionary<Type, Component> single = new();
    /// <summary>
    /// Holds the parentless objects with the active state each gets in Load; until then every root
    /// is kept inactive.
    /// </summary>
    readonly List<(GameObject go, bool active)> roots = new();
    public IEnumerable<GameObject> Roots => roots.Select(r => r.go);

    /// <summary>
    /// Arm order matters: the stored object itself if it is already a T, then its GameObject when T
    /// is GameObject, otherwise GetComponent on the same object. Anything else, such as a render
    /// texture, gives default, and an unknown name throws KeyNotFoundException.
    /// </summary>
    public T Get<T>(string name) => Objects[name] switch
    {
        T t => t,
        Component c when typeof(T) == typeof(GameObject) => (T)(object)c.gameObject,
        GameObject g => g.GetComponent<T>(),
        Component c => c.GetComponent<T>(),
        _ => default,
    };

    /// <summary>
    /// With a parent the new object keeps its local transform (worldPositionStays false); without
    /// one it is recorded as a root.
    /// </summary>
    GameObject Obj(string name, Component parent, bool active = true)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent.transform, false);
        else roots.Add((go, active));
        // Roots always start inactive, so nothing runs while fields are still being wired. A child
        // made with active true is active itself and becomes active in hierarchy once its root is
        // activated.
        if (!parent || !active) go.SetActive(false);
        return go;
    }

    // A view or widget: every field of its type is wired to it.
    T Add<T>(string name, Component parent = null, bool active = true) where T : Component
    {
        var c = Obj(name, parent, active).AddComponent<T>();
        // The component is registered both by name and as the per-type fallback for Wire.
        Objects[name] = single[typeof(T)] = c;
        return c;
    }

    Component Child(Type type, string name, Component parent, bool active = true)
    {
        var c = Obj(name, parent, active).AddComponent(type);
        Objects[name] = c;
        // Only types from the game's own assembly are wired, and at once. A child's fields
        // therefore resolve against what is registered at that moment, and Wire recurses into the
        // children it creates. Library types such as Button or Transform are left as added.
        if (type.Assembly == typeof(FadeableView).Assembly) Wire(c);
        return c;
    }

    T Child<T>(string name, Component parent, bool active = true) where T : Component => (T)Child(typeof(T), name, parent, active);

    /// <summary>
    /// Children are named by index, so Nodes("headNodes", 12, ...) gives headNodes0 to headNodes11,
    /// each registered and wired like Child.
    /// </summary>
    List<T> Nodes<T>(string name, int count, Component parent, bool active = true) where T : Component =>
        Enumerable.Range(0, count).Select(i => Child<T>(name + i, parent, active)).ToList();

    /// <summary>
    /// The texture is 128×128 with no depth buffer; its name is how commands and Screen refer to
    /// it.
    /// </summary>
    static RenderTexture Rt(string name) => new(128, 128, 0) { name = name };

    // Fills each empty serialized field: the scene object of that name or type, else a new child,
    // a CanvasGroup on the view itself, or a placeholder asset.
    void Wire(Component c)
    {
        // Walks from the concrete type up to, but not including, MonoBehaviour. DeclaredOnly
        // visits each level's own fields once, including private fields of base classes.
        for (var t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var ft = f.FieldType;
                // Only public or [SerializeField] fields that are still null are filled. Values
                // Build set before Load are kept, and value-type fields are never touched because
                // their boxed value is never null.
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.GetValue(c) != null || f.Name == "reportingPaintData") continue;
                // A field named like a registered object binds to it;
                // CountdownSubmitView.errorDialog, for example, gets the "errorDialog" view.
                Objects.TryGetValue(f.Name, out var named);
                // The first match wins: the named object if its type fits, then the named
                // component's GameObject for a GameObject field, then the per-type Add'ed
                // component, then a CanvasGroup on the view's own object, then a new child
                // (inactive only for UserWaitingView), then an asset. A field that matches none of
                // these, such as an array, stays null.
                var v = ft.IsInstanceOfType(named) ? named
                    : ft == typeof(GameObject) && named is Component nc ? nc.gameObject
                    : single.TryGetValue(ft, out var s) ? s
                    : ft == typeof(CanvasGroup) ? c.gameObject.AddComponent<CanvasGroup>()
                    : ft == typeof(GameObject) ? Child<Transform>(c.name + "." + f.Name, c).gameObject
                    : typeof(Component).IsAssignableFrom(ft) ? Child(ft, c.name + "." + f.Name, c, ft != typeof(UserWaitingView))
                    : ft == typeof(RenderTexture) ? Rt(f.Name)
                    : ft == typeof(Sprite) ? new Sprite { name = f.Name }
                    : ft == typeof(RandomFaceStorage) ? Resources.Load<RandomFaceStorage>("random_face_storage")
                    : ft == typeof(TextAsset) ? Resources.Load<TextAsset>("error_codes")
                    : null;
                if (v != null) f.SetValue(c, v);
            }
    }

    // Wires every view and widget, then activates the scene's roots as Unity loads a scene.
    GameScene Load()
    {
        // Only Add'ed components are wired here, because Child ones were wired when made. Wire
        // adds to Objects but never to single, so the dictionary being enumerated doesn't change.
        foreach (var c in single.Values) if (c.GetType().Assembly == typeof(FadeableView).Assembly) Wire(c);
        // Activation follows all wiring and goes in root creation order; roots added with active
        // false stay inactive.
        foreach (var (go, active) in roots) go.SetActive(active);
        return this;
    }

    public static GameScene BuildHykb()
    {
        var s = new GameScene();
        s.Add<Main>("main");
        s.Add<ActivationUI>("activationObj");
        return s.Load();
    }

    public static GameScene Build(bool player)
    {
        // Editor mode lets Program.Call reach non-public methods; --player turns it off.
        Application.isEditor = !player;
        var s = new GameScene();
        var gsc = s.Add<GameStateController>("gameStateController");
        s.Add<LogoSceneController>("logoController");
        // This is a plain Transform made with Child, so it is not in single and no field falls
        // back to it by type.
        var t = s.Child<Transform>("startMenuView", null);
        s.Child<TextMeshProUGUI>("versionText", t);
        s.Child<Button>("startMenuStartGameButton", t);
        s.Child<TextMeshProUGUI>("launchingText", s.Child<Transform>("launchingTextRoot", t));
        s.Add<PrivacyBar>("privacyBar", t);
        s.Add<UIViewTransitionManager>("transitionManager");
        s.Add<FloatingBackground>("background");
        s.Add<ChatView>("chatView");

        var rooms = s.Add<RoomListView>("roomListView", null, false);
        rooms.autoRefreshTime = 5;
        // These nodes are made with Child and wired at once, before the views added below exist.
        rooms.roomListNodes = s.Nodes<RoomListNode>("roomListNodes", 10, rooms).ToArray();
        s.Add<SearchRoomView>("searchRoomView", null, false);
        var settings = s.Add<RoomSettingsView>("roomSettingsView", null, false);

        var ready = s.Add<ReadyListView>("readyListView", null, false);
        var clock = s.Add<TimingClock>("timingClock", ready, false);
        ready.layout = s.Child<GridLayoutGroup>("readyListView.layout", ready);
        ready.headNodes = s.Nodes<ReadyListNode>("headNodes", 12, ready.layout);
        // The handler is given the clock's GameObject directly rather than through Wire.
        s.Add<EmptyInputHandler>("emptyInputHandler").readyCounterDown = clock.gameObject;
        s.Add<BanStateChecker>("banStateChecker").autoCheckDuration = 60;

        // The drawing canvas is paintView.root's first child; restored lines, the fallback sprite and
        // the screenshot camera are under an always active object.
        var paint = s.Add<PaintView>("paintView", null, false);
        var root = paint.root = s.Child<Transform>("paintView.root", paint);
        var canvas = s.Child<Transform>("paintView.root.canvas", root);
        var pool = s.Add<LineRendererPool>("poolPenLine");
        pool.root = pool.transform;
        paint.screenShotCamera = s.Child<Camera>("paintView.screenShotCamera", pool);
        (paint.fallback2DRenderer = s.Child<SpriteRenderer>("paintView.fallback2DRenderer", pool)).enabled = false;
        paint.lineMaterials = new[] { new Material { name = "pen" }, new Material { name = "eraser" } };
        paint.trashDialog = s.Child<Transform>("paintView.trashDialog", paint, false).gameObject;
        var draw = s.Add<GameManager>("drawManager");
        draw.drawingRoot = canvas;
        // Index 0 is the pen material; the drawing manager gets the same instance.
        draw.penMaterial = paint.lineMaterials[0];
        var words = s.Add<SelectWordView>("selectWordView", paint, false);
        words.buttons = s.Nodes<Button>("selectWordView.buttons", 3, words).ToArray();
        // Each label is a child of the button with the same index, e.g. selectWordView.buttonText2
        // under selectWordView.buttons2.
        words.buttonText = words.buttons.Select((b, i) => s.Child<TextMeshProUGUI>("selectWordView.buttonText" + i, b)).ToArray();
        s.Add<PaintAnswerView>("answerView", paint, false);
        s.Add<PaintCanvas>("paintCanvas", paint, false);
        s.Add<ColorManager>("colorManager", paint).SetColor(Color.black);
        var picker = s.Add<ColorPickerUI>("colorPickerUI", paint);
        var pal = picker.colorPallet = new Texture2D(256, 256) { name = "colorPallet" };
        for (var x = 0; x < 256; x++)
            for (var y = 0; y < 256; y++) pal.SetPixel(x, y, new Color(x / 255f, y / 255f, 0.5f));
        picker.boundaryPixelSize = 8;
        (picker.colorPickerCanvas = s.Child<Canvas>("colorPickerUI.colorPickerCanvas", picker)).enabled = false;
        picker.colorPicker = s.Child<Image>("colorPickerUI.colorPicker", picker.colorPickerCanvas);
        picker.colorPicker.gameObject.AddComponent<TrueShadow>();
        (picker.colorPickArea = s.Child<RectTransform>("colorPickerUI.colorPickArea", picker)).sizeDelta = new Vector2(256, 256);

        var report = s.Add<ReportWindowView>("reportWindow", null, false);
        report.allToggles = s.Nodes<Toggle>("reportWindow.allToggles", 4, report).ToArray();
        // Zip pairs toggles and labels by index, and each label becomes a child named after its
        // toggle plus ".label".
        foreach (var (tg, r) in report.allToggles.Zip(new[] { "不适当的画作", "色情低俗", "辱骂他人", "政治敏感" }))
            s.Child<TextMeshProUGUI>(tg.name + ".label", tg).text = r;
        report.defaultToggle = report.allToggles[0];
        var rewind = s.Add<RewindView>("rewindView", null, false);
        rewind.rewindNodes = s.Nodes<RewindNode>("rewindNodes", 16, rewind, false);
        var choose = s.Add<RewindChooseView>("rewindChooseView", null, false);
        choose.nodes = s.Nodes<RewindChooseNode>("rewindChooseNodes", 12, choose);
        foreach (var n in choose.nodes)
        {
            // interactionButton and yoursText are already set here, because Child wired each node
            // as it was made.
            n.interactionButton.onValueChanged.AddListener(n.OnToggleValueChanged);
            n.yoursText.text = "我的画作";
        }
        var rank = s.Add<RewardRankView>("rewardRankView", null, false);
        rank.nodes = s.Nodes<RewardRankNode>("rewardRankNodes", 12, rank);

        s.Add<ErrorDialog>("errorDialog", null, false);
        s.Add<SimpleAlertView>("simpleAlertView");
        s.Add<ConnectionCircle>("connectionCircle", null, false);
        s.Add<DialogMasks>("mask", null, false);
        s.Add<BroadcastWindow>("broadcastWindow", null, false);
        s.Add<FirstPrivacyWindow>("firstPrivacyWindow", null, false);
        var bar = (PrivacyBar)s.Objects["privacyBar"];
        bar.userWindow = s.Add<AgreementWindows>("userWindow", null, false);
        // Made with Child as an inactive root, so it is registered by name while single keeps
        // userWindow as the AgreementWindows fallback.
        bar.privacyWindow = s.Child<AgreementWindows>("privacyWindow", null, false);
        s.Add<ErrorCodeMessages>("errorCodeMessages");
        s.Add<FrameRateController>("frameRateController");
        s.Add<UmengAndroidLifeCycleCallBack>("umengAndroidLifeCycleCallBack");

        // Makes 24 textures, registered as rtPool0 to rtPool23 so commands can pass them by name.
        gsc.rtPool = Enumerable.Range(0, 24).Select(i => Rt("rtPool" + i)).ToList();
        foreach (var r in gsc.rtPool) s.Objects[r.name] = r;
        gsc.defaultPaintJson = """[{\"m\":0,\"w\":\"0.1\",\"c\":\"0,0,0,1\",\"p\":\"-2,-2,0;0,2,0;2,-2,0\"}]""";
        // The lines below need Load first: bar.text, dialog.yesText, rooms.emptyAlert and the
        // settings nodes are null until Wire fills them.
        s.Load();

        // Inspector values that the wiring leaves to the designer
        bar.text.text = "登录即代表同意<link=\"user\">《用户协议》</link>和<link=\"privacy\">《隐私政策》</link>";
        var dialog = (ErrorDialog)s.Objects["errorDialog"];
        // Wire made each label a sibling under the dialog. Moving it under its button makes it
        // hide with that button when Show gets null for the button's text, and Screen then lists
        // it under the button.
        dialog.yesText.transform.SetParent(dialog.yesButton.transform);
        dialog.noText.transform.SetParent(dialog.noButton.transform);
        rooms.emptyAlert.text = "当前没有房间，快来创建一个吧！";
        settings.timeNode.formatIfDataIsInt = "{0}秒";
        settings.roundNode.formatIfDataIsInt = "{0}轮";
        settings.jieLongNode.formatIfDataIsInt = "{0}步";
        settings.capacityNode.formatIfDataIsInt = "{0}人";
        // One ToggleGroup on the public settings object holds both toggles, so turning one on
        // turns the other off; both are then moved under the group's object.
        var group = settings.publicSettings.AddComponent<ToggleGroup>();
        settings.isPublic.group = settings.isPrivate.group = group;
        settings.isPublic.transform.SetParent(group.transform);
        settings.isPrivate.transform.SetParent(group.transform);
        settings.capacityNode.transform.SetParent(settings.capacitySettings.transform);
        // Fills the test JSON fields with whatever room is current at build time.
        s.UseRoomPlayers();
        return s;
    }

    // Test JSONs of GameStateController per stage (Version 7); @me/@prev/@other/@ids/@cups: the room's players.
    static readonly Dictionary<string, string> tests = new()
    {
        ["prepareJson"] = """{"Stage":"Prepare"}""",
        ["prepareTickJson"] = """{"Stage":"PrepareTick","TotalTickTime":5}""",
        ["testJson"] = """{"Stage":"Choosing","TotalTickTime":20,"NowRound":1,"TotalRound":4,"Selection":["苹果","长颈鹿","火锅"]}""",
        ["paintJson"] = """{"Stage":"Painting","TotalTickTime":90,"NowRound":2,"TotalRound":4,"Question":"长颈鹿","PrevPlayerID":@prev}""",
        ["answerJson"] = """{"Stage":"Answering","TotalTickTime":30,"NowRound":3,"TotalRound":4,"PrevPlayerID":@prev,"ConfirmState":"ValueOnLine","Paints":{@prev:图片JSON}}""",
        ["rewind1Json"] = """{"Stage":"Rewinding","RewindingType":"Choose","NowLoop":1,"TotalLoop":2,"NowRound":1,"ThisPlayerID":@me,"Text":"长颈鹿","ConfirmState":"ValueOnLine"}""",
        ["rewind2Json"] = """{"Stage":"Rewinding","RewindingType":"Answer","NowLoop":1,"TotalLoop":2,"NowRound":2,"ThisPlayerID":@prev,"Answer":"斑马","ConfirmState":"ValueOnLine"}""",
        ["rewind3Json"] = """{"Stage":"Rewinding","RewindingType":"Paint","NowLoop":1,"TotalLoop":2,"NowRound":3,"ThisPlayerID":@other,"Question":"斑马","Paint":图片JSON,"ConfirmState":"ValueOnLine"}""",
        ["rateJson"] = """{"Stage":"Rating","TotalTickTime":20,"RatingPlayers":@ids}""",
        ["ownerRateJson"] = """{"Stage":"OwnerRating","TotalTickTime":20,"RatingPlayers":@ids}""",
        ["ownerRateConfirmedJson"] = """{"Stage":"OwnerRatingConfirmed","RatingPlayers":@ids,"RewardPlayerID":@other}""",
        ["rankJson"] = """{"Stage":"Final","Cups":@cups}""",
    };

    /// <summary>
    /// Holds the id of the room that seen belongs to; a new id clears seen.
    /// </summary>
    string roomId;
    readonly List<string> seen = new();

    // Fills the test JSONs with the players seen in the current room (a player who left stays in).
    public void UseRoomPlayers()
    {
        // With no current room, seen keeps the previous room's players.
        if (NetworkManager.TryGetCurrentRoom(out var room))
        {
            if (roomId != room.RoomInfo.Id) seen.Clear();
            roomId = room.RoomInfo.Id;
            // Except also drops duplicates, and ToList takes the new ids before any is appended to
            // seen.
            seen.AddRange(room.RoomInfo.PlayerList.Select(p => p.Id).Except(seen).ToList());
        }
        var me = NetworkManager.MyPlayerId;
        // i is -1 when the local player isn't in seen. With seen [A, B, C], @prev wraps round, so
        // me A gives C and me C gives B. @cups gives count minus index, {A:3, B:2, C:1}. @other is
        // the first id that isn't mine, else mine.
        var i = seen.IndexOf(me);
        // A null value serializes as an empty JSON string rather than null.
        string J(object o) => JsonConvert.SerializeObject(o ?? "");
        var gsc = (GameStateController)Objects["gameStateController"];
        // Each key must name a public field of GameStateController, or GetField returns null and
        // SetValue throws. Version goes right after the opening brace, so {"Stage":"Prepare"}
        // becomes {"Version":…,"Stage":"Prepare"}.
        foreach (var (field, json) in tests)
            typeof(GameStateController).GetField(field).SetValue(gsc, json.Insert(1, $"\"Version\":{Constants.gameVersion},")
                .Replace("@me", J(me))
                .Replace("@prev", J(i < 0 ? null : seen[(i + seen.Count - 1) % seen.Count]))
                .Replace("@other", J(seen.FirstOrDefault(x => x != me) ?? me))
                .Replace("@ids", J(seen))
                .Replace("@cups", J(seen.ToDictionary(x => x, x => seen.Count - seen.IndexOf(x)))));
    }
}
