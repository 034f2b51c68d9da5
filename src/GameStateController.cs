/*
 * Drives the client side of a networked drawing game. Start runs the launch steps as a chain of
 * coroutines: platform install and login checks, a ban check, privacy consent, network setup,
 * rejoining a previous room and the notice window. It then hands over to TickLogic, which loops
 * forever. Network callbacks only queue data under locks, and Update drains those queues each
 * frame into currentJson and the chat view. HandleServerMessages keeps the newest state per room
 * and raises messageDirty. TickLogic reacts by switching music, rendering cached rewind paintings
 * into RenderTextures borrowed in turn from rtPool, and asking transitionManager to switch the UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using TMPro;
using System.Threading.Tasks;
using Unity.Collections;
using IndieStudio.DrawingAndColoring.Helper;
using IndieStudio.DrawingAndColoring.Logic;
using LeTai.Asset.TranslucentImage;
using MapperUtilities;
using Newtonsoft.Json;
using com.m3839.sdk;
using com.m3839.sdk.bean;
using com.m3839.sdk.listener;
using HykbAuxSDK;
using HykbAuxSDK.listener;
using UnityEngine.Android;
using UnityEngine.Serialization;
using WebSocketSharp;
using Color = UnityEngine.Color;
using Random = System.Random;
using Task = System.Threading.Tasks.Task;
using MGOBE = com.unity.mgobe;

public class GameStateController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the component that woke last.
    /// </summary>
    public static GameStateController instance;

    [Header("HYKB SDK")]
    public string gameID = "YOUR_HYKB_GAME_ID";
    public string uMengID = "YOUR_UMENG_APP_KEY";
    public string uMengChannel = "HYKB-Android";

    public GameManager drawManager;
    public LogoSceneController logoController;
    public PaintView paintView;
    
    public UIViewTransitionManager transitionManager;
    public FirstPrivacyWindow privacyWindow;
    public ErrorDialog errorDialog;
    public ConnectionCircle circle;
    public TextMeshProUGUI versionText;
    public BroadcastWindow broadcastWindow;
    
    public ChatView chatView;
    
    /// <summary>
    /// Maps a player id to a texture from rtPool that holds that player's rendered painting;
    /// ClearRewindPaintCache only removes the mappings and never releases the textures, which stay
    /// owned by rtPool.
    /// </summary>
    private readonly Dictionary<string, RenderTexture> cachedRewindPaints = new Dictionary<string, RenderTexture>();
    /// <summary>
    /// Raw paint JSON strings per player id, taken from otherwise stale server messages in
    /// HandleServerMessages and rendered into cachedRewindPaints by TickLogic the next time it
    /// handles messageDirty.
    /// </summary>
    private readonly Dictionary<string, String[]> cachedPaints = new Dictionary<string, String[]>();
    public RawImage background;
    public GameObject startMenuView;
    public Button startMenuStartGameButton;
    
    public GameObject launchingTextRoot;
    public TextMeshProUGUI launchingText;

    /// <summary>
    /// Fixed set of textures handed out in order by AddRewindPaintCache and AddFallbackRewindCache;
    /// currentRTIndex wraps to 0 once all are used, so with 6 entries the seventh player gets the
    /// first player's texture again.
    /// </summary>
    public List<RenderTexture> rtPool;
    /// <summary>
    /// Returned by FetchRewindCache in place of a painting that is not cached.
    /// </summary>
    public RenderTexture fallbackRT;


    /// <summary>
    /// Set by HandleServerMessages whenever currentJson changes and consumed by TickLogic; both run
    /// on the main thread (Update and a coroutine), so it is not locked.
    /// </summary>
    private bool messageDirty;
    /// <summary>
    /// Next rtPool slot to hand out; reset by ClearRewindPaintCache.
    /// </summary>
    private int currentRTIndex;
    /// <summary>
    /// Guards pendingData, which network callbacks fill and Update drains.
    /// </summary>
    private readonly object serverDataLocker = new();
    /// <summary>
    /// Guards pendingChat, which callbacks and AddSystemMessageToChatView fill and Update drains.
    /// </summary>
    private readonly object chatLocker = new();

    /// <summary>
    /// Created in InitHYKBSDK; Update polls it only once gameReady is true.
    /// </summary>
    private HYKBDrawGameInitListener initListener;
    private HYKBDrawGameLoginListener loginListener;
    private DrawGameAuxInitListener auxListener;
    
    // 是否完成初始化
    public bool GameReady => gameReady;
    /// <summary>
    /// False until Start has finished every launch step, then true for the rest of the component's
    /// life.
    /// </summary>
    private bool gameReady = false;

    public Sprite fallbackTexture;
    #region Test

    [Header("TestJson")]
    public string defaultPaintJson;
    
    public string prepareJson;
    public string prepareTickJson;
    public string testJson;
    public string paintJson;
    public string answerJson;
    public string rewind1Json;
    public string rewind2Json;
    public string rewind3Json;
    public string rateJson;
    public string ownerRateJson;
    public string ownerRateConfirmedJson;
    public string rankJson;

    /// <summary>
    /// Feeds a canned state message into the same queue the server uses. The placeholder token in
    /// the JSON is replaced by a one-element array holding defaultPaintJson, and both timestamps
    /// are set to the current server time in milliseconds since 1970, so HandleServerMessages
    /// treats it as newer than any cached state. It is queued under the current room's id, so a
    /// room must be joined.
    /// </summary>
    void Test(string str)
    {
        lock (serverDataLocker)
        {
            str = str.Replace("图片JSON", $"[\"{defaultPaintJson}\"]");
            NetworkManager.TryGetCurrentRoom(out var currentRoom);
            var json = JsonConvert.DeserializeObject<GameStateJson>(str);
            json.StartServerUTC =  json.CurrentServerUTC = (NetworkManager.GetCurrentServerUTC().Ticks - Constants.TickFrom1970) / PlayerState.ONE_MS_IN_TICKS;
            pendingData.Add((currentRoom.RoomInfo.Id,JsonConvert.SerializeObject(json)));
        }
    }
    public void TestPrepare() => Test(prepareJson);
    public void TestPrepareTick() => Test(prepareTickJson);
    public void TestChooseWord() => Test(testJson);
    public void TestPaint() => Test(paintJson);
    public void TestAnswer() => Test(answerJson);
    public void TestRewind1() => Test(rewind1Json);
    public void TestRewind2() => Test(rewind2Json);
    public void TestRewind3() => Test(rewind3Json);
    public void TestRate() => Test(rateJson);
    public void TestOwnerRate() => Test(ownerRateJson);
    public void TestOwnerConfirmJson() => Test(ownerRateConfirmedJson);

    public void TestPaintNew(RenderTexture rt)
    {
        StartCoroutine(TestPaintNewProcess(rt));
    }

    public void TestReport(string playerId, string targetPlayerId, string paint, string roomId, string note = "")
    {
        StartCoroutine(TcbUtil.Report(playerId, targetPlayerId, paint, roomId, note));
    }

    public void TestWordFilter(string str)
    {
        // Logs the filtered text only when WordFilter returns a non-empty result.
        StartCoroutine(WordFilter.Filt(str, r =>
        {
            if (!r.IsNullOrEmpty())
            {
                Debug.Log("  filter res;" + r);
            }
        }));
    }

    // 测试是否还能正常运作
    public void TestError()
    {
        throw new DataException("On Intentional");
    }
    /// <summary>
    /// Snapshots the current canvas into PaintData, replays it into rt, then logs and disposes each
    /// item; the Persistent allocations are freed here because nothing else holds the list.
    /// </summary>
    IEnumerator TestPaintNewProcess(RenderTexture rt)
    {
        var buffer = new List<PaintData>();
        paintView.CurrentPaintToData(buffer, Allocator.Persistent);
        yield return paintView.RestoreDataIntoRTAsync(buffer, rt, false);
        foreach (var b in buffer)
        {
            Debug.Log(b.ToJson());
            b.Dispose();
        }
        buffer.Clear();
    }
    #endregion

    /// <summary>
    /// Raised by HandleServerMessages when a message carries RewindingPaints. It is cleared right
    /// after being raised, so each subscriber sees at most one batch and must subscribe again for
    /// the next request, as MakeSureRewindCacheExist does.
    /// </summary>
    public event Action<Dictionary<string, GameStateJson.PaintCache>> onLostPaintsFounded;
    
    #region Initialize

    /// <summary>
    /// Creates both queues before subscribing to NetworkManager events, so a callback that fires
    /// right away always finds them.
    /// </summary>
    private void Awake()
    {
        // 版本号
        versionText.text = Application.version;
        
        instance = this;
        pendingData = new(32);
        lock (chatLocker)
        {
            pendingChat = new(32);
        }
        NetworkManager.onJoinRoom += OnJoinRoom;
        NetworkManager.onLeaveRoom += OnLeaveRoom;
        NetworkManager.onPlayerNetworkStatusChanged += OnPlayerStatusChanged;
        NetworkManager.onPlayerCustomStatusChanged += OnPlayerCustomPropertyChanged;
        NetworkManager.onMessageFromServer += OnMessageFromServer;
        NetworkManager.onMessageFromOtherPlayer += OnMessageFromOtherPlayer;
        NetworkManager.onMyConnectionStatusChanged += OnMyConnectStatusChanged;
        currentJson = new Dictionary<string, GameStateJson>();
    }

    /// <summary>
    /// Removes every handler added in Awake and drops queued data and cached room states.
    /// </summary>
    private void OnDestroy()
    {
        onLostPaintsFounded = null;
        NetworkManager.onJoinRoom -= OnJoinRoom;
        NetworkManager.onLeaveRoom -= OnLeaveRoom;
        NetworkManager.onPlayerNetworkStatusChanged -= OnPlayerStatusChanged;
        NetworkManager.onMessageFromServer -= OnMessageFromServer;
        NetworkManager.onPlayerCustomStatusChanged -= OnPlayerCustomPropertyChanged;
        NetworkManager.onMessageFromOtherPlayer -= OnMessageFromOtherPlayer;
        NetworkManager.onMyConnectionStatusChanged -= OnMyConnectStatusChanged;
        
        lock (chatLocker)
        {
            pendingChat.Clear();
        }
        pendingData.Clear();
        currentJson.Clear();
    }

    /// <summary>
    /// The launch steps run strictly in sequence, and each yield waits for its coroutine to finish.
    /// Several steps can call Application.Quit instead of simply returning.
    /// </summary>
    IEnumerator Start()
    {
        SoundController.StopMusic();
        
        if (!Application.isEditor)
        {
            // Analytics start only in device builds.
            Umeng.Analytics.StartWithAppKeyAndChannelId(uMengID, uMengChannel);    
        }
        // Runs alongside the launch chain; DisplayBroadcastWindow later waits on
        // isFetchingDictionary for the notice text.
        StartCoroutine(FetchDictionary());
        
        #region 看起来允许前台开始初始化
        
        gameReady = false;
        // Shows the start menu with the launch text and hides the start button until every step
        // below has finished.
        startMenuView.SetActive(true);
        background.gameObject.SetActive(true);
        background.color = new Color(1, 1, 1, 1);
        launchingTextRoot.SetActive(true);
        startMenuStartGameButton.gameObject.SetActive(false);
        // 等待视频结束
        while (logoController.isActiveAndEnabled)
        {
            yield return null;
        }
        
        
        // The default GameStateJson is not read here because isInRoom is false.
        SwitchMusic(default, false);

        // Editor runs skip the platform checks, so the ban gate starts open. On device it is
        // closed and CheckBan opens it, while InitializeNetworkAndSDK waits on it.
        checkBanOK = true;

        if (!Application.isEditor)
        {
            // 检查快爆以及玩家登录
            yield return CheckHYKBInstallation();
            yield return InitHYKBSDK();
            yield return CheckAUXForceUpdate();
            // 进行封号检查
            checkBanOK = false;
            // Started without waiting, so the ban lookup overlaps privacy consent and network
            // setup; it must come after InitHYKBSDK because it reads the logged-in platform user.
            StartCoroutine(CheckBan());
        }
        yield return PrivacyFirstConfirm();
        yield return InitializeNetworkAndSDK();        
        yield return CheckIfStillInRoom();
        yield return DisplayBroadcastWindow();
        
        launchingTextRoot.SetActive(false);
        startMenuStartGameButton.gameObject.SetActive(true);
        
        #endregion
        // From here on Update also polls initListener.
        gameReady = true;
        
        StartCoroutine(TickLogic());

        // 设置游戏为高性能状态
        AndroidDevice.SetSustainedPerformanceMode(true);
    }

    private void Update()
    {
        // Server data is drained before chat each frame; both take their lock only around the
        // queue and touch Unity objects on the main thread.
        HandleServerMessages();
        HandleChatMessage();
        // Quits once the aux SDK has reported the forced-update code.
        auxListener?.Update();
        // 如果游戏已经开始，则确保自动登录不会产生任何影响
        if (gameReady)
        {
            initListener?.Update();
        }
    }

    
    #endregion

    #region SDK Callbacks
    
    private void OnPlayerCustomPropertyChanged(MGOBE.ChangeCustomPlayerStatusBst obj)
    {
        
    }

    /// <summary>
    /// Only queues the raw payload with its room id; parsing happens in HandleServerMessages on the
    /// main thread.
    /// </summary>
    private void OnMessageFromServer(MGOBE.RecvFromGameSvrBst obj)
    {
        lock (serverDataLocker)
        {
            pendingData.Add((obj.RoomId, obj.Data));
        }
    }

    /// <summary>
    /// Newest accepted state per room id. HandleServerMessages adds entries, and OnLeaveRoom
    /// removes the entry when this player leaves.
    /// </summary>
    private Dictionary<string, GameStateJson> currentJson;
    List<(string roomId, string message)> pendingData;
    

    /// <summary>
    /// Parses every queued message in arrival order. A message carrying rewind paintings goes only
    /// to onLostPaintsFounded and touches neither room state nor server time. Any other message
    /// syncs the server clock and replaces the room's state only when its StartServerUTC is
    /// strictly later. An equal or older message is kept only for its painting during the paint
    /// rewind, and is otherwise dropped.
    /// </summary>
    void HandleServerMessages()
    {
        lock (serverDataLocker)
        {
            for (int i = 0; i < pendingData.Count; i++)
            {
                var pair = pendingData[i];
                // Removing index i and stepping back keeps i at 0, so the list drains front to
                // back; an unparsable message is logged and skipped without stopping the loop.
                pendingData.RemoveAt(i);
                i--;

                // 检查并更新json
                GameStateJson json;
                try
                {
                    json = JsonConvert.DeserializeObject<GameStateJson>(pair.message);
                }
                catch
                {
                    Debug.LogError(pair.message);
                    continue;
                }

                if (json.RewindingPaints != null && json.RewindingPaints.Count > 0)
                {
                    Debug.Log("收到了补画数据");
                    // The event is emptied after use because MakeSureRewindCacheExist subscribes a
                    // fresh one-shot handler for each request.
                    onLostPaintsFounded?.Invoke(json.RewindingPaints);
                    onLostPaintsFounded = null;
                    continue;
                }
                
                // Every non-rewind message updates the server clock, including stale ones that are
                // ignored below.
                NetworkManager.SyncServerTime(json.CurrentServerTime);
                // 有缓存
                if (currentJson.TryGetValue(pair.roomId, out var currentState))
                {
                    // 只有时间戳不重合的动作才触发更新，以防狗逼后端
                    if (currentState.StartServerUTC < json.StartServerUTC)
                    {
                        if (Application.isEditor)
                        {
                            Debug.Log($"收到了新数据，并且覆盖{pair.roomId}的缓存，数据内容是{pair.message}");
                        }
                        // Because replacement needs a strictly later start time, a repeat of the
                        // current stage (StartServerUTC 1000 after 1000) never restarts it and
                        // falls to the branches below.
                        currentJson[pair.roomId] = json;
                        messageDirty = true;
                    }
                    // 如果正处于补画阶段，并且画是非空的，并且尚不存在缓存，则缓存之
                    else if (json.Stage == GameStateJson.GameState.Rewinding
                          && json.RewindingType == GameStateJson.Rewinding.Paint
                          && json.Paint != null
                          && json.ThisPlayerID != null
                          && !cachedRewindPaints.ContainsKey(json.ThisPlayerID))
                    {
                        if (Application.isEditor)
                        {
                            Debug.Log($"收到了数据，虽然服务器时间戳太老了，但由于其包含图像，因此缓存这个图像");
                        }
                        // Stored as raw JSON only; TickLogic renders it into an rtPool texture the
                        // next time it handles messageDirty.
                        cachedPaints[json.ThisPlayerID] = json.Paint;
                        messageDirty = true;
                    }
                    else
                    {
                        if (Application.isEditor)
                        {
                            Debug.Log($"收到了数据，但是服务器时间戳太老了，因此无视。数据内容是{pair.message}");
                        }
                    }
                }
                else
                {
                    if (Application.isEditor)
                    {
                        Debug.Log($"收到了新数据，这是房间{pair.roomId}的第一条数据，数据内容是{pair.message}");
                    }
                    // The first message for a room is accepted whatever its timestamps.
                    currentJson[pair.roomId] = json;
                    messageDirty = true;
                }
            }
        }
    }

    #endregion
    
    #region Chat

    /// <summary>
    /// Chat lines from other players plus system messages; a null source id marks a system line.
    /// </summary>
    Queue<(string srcPlayerID, string message)> pendingChat;
    /// <summary>
    /// Keeps at most 20 entries: the 21st drops the oldest before Update can show it.
    /// </summary>
    void OnMessageFromOtherPlayer(MGOBE.RecvFromClientBst obj)
    {
        lock (chatLocker)
        {
            pendingChat.Enqueue((obj.SendPlayerId, obj.Msg));
            if (pendingChat.Count > 20)
            {
                pendingChat.Dequeue();
            }
        }
    }

    void HandleChatMessage()
    {
        lock (chatLocker)
        {
            while (pendingChat.Count > 0)
            {
                var str = pendingChat.Dequeue();
                // Null or empty sender ids are shown as system messages, which is how the null
                // sender from AddSystemMessageToChatView is routed.
                if (string.IsNullOrEmpty(str.srcPlayerID))
                {
                    chatView.AddSystemMessage(str.message);
                }
                else
                {
                    chatView.OnNewMessageArrival(str.srcPlayerID, str.message);
                }
            }
        }
    }

    /// <summary>
    /// On reconnect, asks the server for the current stage so HandleServerMessages receives a fresh
    /// state and TickLogic resyncs the UI.
    /// </summary>
    void OnMyConnectStatusChanged(bool connected)
    {
        if (!connected)
        {
            SimpleAlertView.Show(2, "您已与服务器失去连接");
            AddSystemMessageToChatView($"与服务器失去连接，请检查您的网络。");
        }
        else
        {
            AddSystemMessageToChatView($"网络恢复，正在重新同步状态。");
            StartCoroutine(
                NetworkManager.SendToServer(NetworkCommand.GetCurrentStage.Get(), 0, null, null, 0.25f));
        }
    }

    /// <summary>
    /// Only other players' changes are announced; the local player's own connection is handled by
    /// OnMyConnectStatusChanged.
    /// </summary>
    void OnPlayerStatusChanged(MGOBE.ChangePlayerNetworkStateBst obj)
    {
        if (!NetworkManager.IsMe(obj.ChangePlayerId))
        {
            // 掉线
            if (obj.NetworkState == MGOBE.NetworkState.CommonOffline || obj.NetworkState == MGOBE.NetworkState.RelayOffline)
            {
                AddSystemMessageToChatView($"{UserInfo.GetPlayerName(obj.ChangePlayerId)} 已经离线。");
            }
            // 重连
            else if (obj.NetworkState == MGOBE.NetworkState.CommonOnline || obj.NetworkState == MGOBE.NetworkState.RelayOnline)
            {
                AddSystemMessageToChatView($"{UserInfo.GetPlayerName(obj.ChangePlayerId)} 重新上线了。");
            }
        }
    }

    /// <summary>
    /// When this player leaves, the room's cached state is dropped, so a later rejoin starts from
    /// GetCurrentState's fallback; other players leaving only adds a chat line.
    /// </summary>
    void OnLeaveRoom(MGOBE.LeaveRoomBst obj)
    {
        if (NetworkManager.IsMe(obj.LeavePlayerId))
        {
            currentJson.Remove(obj.RoomInfo.Id);
        }
        else
        {
            AddSystemMessageToChatView($"{UserInfo.GetPlayerName(obj.LeavePlayerId)} 离开了房间。");
        }
    }
    void OnJoinRoom(MGOBE.JoinRoomBst obj)
    {
        AddSystemMessageToChatView($"{UserInfo.GetPlayerName(obj.JoinPlayerId)} 加入了房间。");
    }

    /// <summary>
    /// Queues under chatLocker; unlike OnMessageFromOtherPlayer it does not trim the queue.
    /// </summary>
    public void AddSystemMessageToChatView(string message)
    {
        lock (chatLocker)
        {
            pendingChat.Enqueue((null, message));
        }
    }
    #endregion
    /// <summary>
    /// Returns a Prepare-stage state with both timestamps at TickFrom1970 when the room has no
    /// accepted message yet, so callers always get a state to read.
    /// </summary>
    GameStateJson GetCurrentState(string roomID)
    {
        if (currentJson.TryGetValue(roomID, out var state))
        {
            return state;
        }

        return new GameStateJson()
        {
            Stage = GameStateJson.GameState.Prepare,
            StartServerUTC = Constants.TickFrom1970,
            CurrentServerUTC = Constants.TickFrom1970
        };
    }

    #region 初始化环节
    /// <summary>
    /// 检测快爆是否被安装，如果没有则引导玩家下载快爆
    /// 如果已经安装了快爆，则会检测自身游戏是否是正版
    /// </summary>
    /// <returns></returns>
    IEnumerator CheckHYKBInstallation()
    {
        launchingText.text = "<space=150>正在初始化资源";
        yield return null;
        // 需要循环checkResult
        while (true)
        {
            // A null result is handled like a missing install, and the download page falls back to
            // a fixed address when no link came back.
            CheckApkInstallResult checkResult = null;
            yield return CheckApkInstall.checkIsInstall(gameID, r => checkResult = r);
            if(checkResult == null || checkResult.status == Status.NotInstallError)
            {
                (bool finished, bool yes) downloadResult = (false, false);
                errorDialog.Show(
                    "该游戏仅授权好游快爆APP独家发布，请前往好游快爆下载安装正版游戏。", 
                    "前往下载", 
                    null,
                    yes =>
                    {
                        downloadResult = (true, yes);
                    },
                    null);
                while (!downloadResult.finished)
                {
                    yield return null;
                }
                // The page opens once the dialog closes, whichever answer was given, and then the
                // check repeats.
                Application.OpenURL(checkResult?.link ?? "https://www.3839.com");
                
                // 防止刷
                yield return new WaitForSecondsRealtime(3);
                continue;
            }
            // Only a validated install returns normally; any other status shows its message with a
            // choice to retry or quit.
            if (checkResult.status == Status.InstallValidation)
            {
                Debug.Log("快爆安装检测通过");
                yield break;
            }
            
            // 弹出对话框
            (bool finished, bool yes) result = (false, false);
            errorDialog.Show(
                checkResult.msg, 
                "重试", 
                "关闭游戏",
                yes =>
                {
                    result = (true, yes);
                },
                null);
            while (!result.finished)
            {
                yield return null;
            }
            // Declining leaves the loop and reaches Application.Quit below.
            if(!result.yes) break;
        }
        
        Application.Quit();
    }
    
    /// <summary>
    /// 检测辅助SDK以及强制更新
    /// </summary>
    /// <returns></returns>
    IEnumerator CheckAUXForceUpdate()
    {
        launchingText.text = "<space=150>正在检测版本号";
        yield return null;
        // 初始化辅助SDK
        auxListener = new DrawGameAuxInitListener();
        HykbSDK.initSdk(gameID, 1, auxListener);
        while (!auxListener.initOK)
        {
            yield return null;
        }
    }
    /// <summary>
    /// 拉起登录界面
    /// </summary>
    /// <returns></returns>
    IEnumerator InitHYKBSDK()
    {
        launchingText.text = "<space=200>正在登录好游快爆";
        loginListener = new HYKBDrawGameLoginListener();
        initListener = new HYKBDrawGameInitListener();
        yield return null;

        if (!HykbPlatform.isInitOk())
        {
            while (true)
            {
                // Set before initSdk so that a callback arriving during the call is not
                // overwritten afterwards.
                initListener.isInitiating = true;
                HykbPlatform.initSdk(gameID, 1, initListener);
                while (initListener.isInitiating)
                {
                    yield return null;
                }

                if (initListener.initErrorCode == 2005 || initListener.initErrorCode == 1102)
                {
                    // 游戏ID有错误
                    Application.Quit();
                    break;
                }
                if (initListener.initErrorCode == 0)
                {
                    break;
                }

                (bool finished, bool yes) result = (false, false);
                errorDialog.Show(
                    initListener.initErrorMessage,
                    "重试",
                    "关闭游戏",
                    yes =>
                    {
                        result = (true, yes);
                    },
                    null);
                while (!result.finished)
                {
                    yield return null;
                }
                if (result.yes)
                {
                    continue;
                }

                Application.Quit();
                break;
            }
        }

        if (HykbPlatform.getUser() != null) yield break;

        while (true)
        {
            // Set before login for the same reason as isInitiating above.
            loginListener.isLogining = true;
            HykbPlatform.login(loginListener);
            while (loginListener.isLogining)
            {
                yield return null;
            }
            if (loginListener.loginErrorCode == 0)
            {
                break;
            }

            (bool finished, bool yes) result = (false, false);
            errorDialog.Show(
                "请您先登录好游快爆",
                "重试",
                "关闭游戏",
                yes =>
                {
                    result = (true, yes);
                },
                null);
            while (!result.finished)
            {
                yield return null;
            }
            if (result.yes)
            {
                continue;
            }

            Application.Quit();
            break;
        }
    }

    /// <summary>
    /// 查询用户是否被封禁
    /// </summary>
    /// <returns></returns>
    IEnumerator CheckBan()
    {
        var user = HykbPlatform.getUser();
        if (user == null)
        {
            yield break;
        }
        for (int i = 0; i < 3; i++)
        {
            long resultBanTick = 0;
            yield return TcbUtil.GetBan(user.getUserId(), (banTick) =>
            {
                resultBanTick = banTick;
            });
            
            // 返回-1说明获取出错
            // 返回0说明用户没有被封禁
            if (resultBanTick == -1) continue;
            if (resultBanTick == 0)
            {
                Debug.Log("封号检查通过");
                checkBanOK = true;
                yield break;
            }

            if (resultBanTick > 0)
            {
                //最后将毫秒级时间戳转DataTime
                DateTime banTime = new DateTime(resultBanTick * PlayerState.ONE_MS_IN_TICKS + Constants.TickFrom1970,
                    DateTimeKind.Utc);
                string content;
                // Formatting is wrapped so that a culture or conversion error still shows the ban
                // notice, without the date.
                try
                {
                    content = $"您的账号已被封停<br>解封日期为{banTime.ToLocalTime().ToString(CultureInfo.CurrentCulture)}";
                }
                catch (Exception e)
                {
                    content = "您的账号已被封停";
                    Debug.LogException(e);
                }

                
                errorDialog.Show(content, null, "关闭游戏",
                    yes =>
                    {
                        Application.Quit();
                    },
                    null);
                if (NetworkManager.TryGetCurrentRoom(out _))
                {
                    yield return NetworkManager.LeaveRoom();
                }
                yield break;
            }
        }
        // 三次都查询失败时不阻塞启动，之后由BanStateChecker定时再查
        checkBanOK = true;
    }

    /// <summary>
    /// Read by InitializeNetworkAndSDK. It is true in the editor, after a clean check, or after
    /// three failed lookups, and false while a check is running or a ban was found.
    /// </summary>
    private bool checkBanOK;

    /// <summary>
    /// 获取词典以及通知
    /// </summary>
    /// <returns></returns>
    bool isFetchingDictionary = false;
    /// <summary>
    /// Replaces the local word list when the server returns one, then parses the notice. A notice
    /// of the form [version]text is split at the first closing bracket, so "[3]Welcome" gives
    /// version 3 and message "Welcome". A notice without a leading bracket, or whose version fails
    /// to parse, gets version 0 and is used whole. isFetchingDictionary stays true until the
    /// request coroutine completes.
    /// </summary>
    IEnumerator FetchDictionary()
    {
        isFetchingDictionary = true;
        yield return TcbUtil.GetKeyWords(UserInfo.userCustomName,info =>
        {
            if (info != null)
            {
                if(info.wordKey!=null)
                {
                    // Cleared only when a list arrived, so a failed fetch keeps the previous
                    // words.
                    UserInfo.dictionarySelection.Clear();
                    Debug.Log($"成功更新词库{info.wordKey.Count}");
                    UserInfo.dictionarySelection.AddRange(info.wordKey);
                }

                if (!string.IsNullOrEmpty(info.notice))
                {
                    int version;
                    string msg;
                    try
                    {
                        if (info.notice.StartsWith("["))
                        {
                            int index = info.notice.IndexOf(']');
                            version = int.Parse(info.notice.Substring(1, index - 1));
                            msg = info.notice.Substring(index+1, info.notice.Length - index - 1);
                        }
                        else
                        {
                            version = 0;
                            msg = info.notice;
                        }
                    }
                    catch
                    {
                        Debug.LogWarning("解析版本号出错");
                        version = 0;
                        msg = info.notice;
                    }
                    BroadcastWindow.message = msg;
                    BroadcastWindow.version = version;
                }
            }
            
        });
        isFetchingDictionary = false;
    }

    /// <summary>
    /// Shown once per install: the flag is saved to PlayerPrefs only after the player confirms.
    /// </summary>
    IEnumerator PrivacyFirstConfirm()
    {
        if (PlayerPrefs.GetInt("privacy_first", 0) == 1)
        {
            yield break;
        }
        yield return privacyWindow.FadeIn(0.0f, 0.25f);
        while (!privacyWindow.confirmClicked)
        {
            yield return null;
        }
        PlayerPrefs.SetInt("privacy_first", 1);
        PlayerPrefs.Save();
        yield return privacyWindow.FadeOut(0.0f, 0.25f);
    }

    /// <summary>
    /// 初始化网络并且检查封禁
    /// 包括与后端初始化
    /// </summary>
    /// <returns></returns>
    IEnumerator InitializeNetworkAndSDK()
    {
        launchingText.text = "<space=150>正在连接服务器";
        yield return null;
        var settings = DrawGameSettings.Setting;
        yield return NetworkManager.Initialize(SystemInfo.deviceUniqueIdentifier,
            settings.mgobeAPPID,
            settings.mgobeKey,
            settings.mgobeURL,
            errorDialog);

        // 等待检查封禁完成
        while (!checkBanOK)
        {
            launchingText.text = "<space=200>正在校验账号数据";
            yield return null;
        }
    }

    /// <summary>
    /// 拉取游戏room缓存，查看玩家先前是否处于游戏房间中
    /// 如果处于则加入游戏中
    /// </summary>
    /// <returns></returns>
    IEnumerator CheckIfStillInRoom()
    {
        launchingText.text = "<space=200>正在检查房间列表";
        yield return null;
        MGOBE.RoomInfo roomInfo = null;
        // 拉取玩家先前所在room，如果是非法room，则离开
        yield return NetworkManager.GetMyPreviousRoom(info => roomInfo = info);
        if (roomInfo != null)
        {
            int currentVersion = roomInfo.GetRoomVersion();
            // 版本号错误
            if (currentVersion > 0 && currentVersion != Constants.gameVersion)
            {
                Debug.Log("游戏版本号不一致");
                yield return NetworkManager.LeaveRoom(errorDialog);
            }
            else
            {
                (bool finished, bool yes) result = (false, false);
                errorDialog.Show(
                    "要返回上次所在的房间继续游戏吗？", 
                    "是的", 
                    "不要",
                    yes =>
                    {
                        result = (true, yes);
                    },
                    null);
                while (!result.finished)
                {
                    // 游戏进行中
                    if (!NetworkManager.TryGetCurrentRoom(out _))
                    {
                        Debug.LogWarning("你被踢出了房间");
                        errorDialog.OnNoClicked();
                        yield return new WaitForSecondsRealtime(0.5f);
                        SimpleAlertView.Show(2, "您被移出了房间", false);
                        yield break;
                    }
                    yield return null;
                }
                if (!result.yes)
                {
                    yield return NetworkManager.LeaveRoom(errorDialog);
                }
                else
                {
                    if (NetworkManager.TryGetCurrentRoom(out var currentRoom))
                    {
                        RoomDataPersistentCache.InsertCurrentRoomIntoCache(currentRoom);
                    }
                    bool succeed = false;
                    yield return NetworkManager.SendToServer(
                        NetworkCommand.GetCurrentStage.Get(),
                        sender: errorDialog, 
                        onSucceed: s => succeed = true);
                    if (!succeed)
                    {
                        yield return NetworkManager.LeaveRoom(errorDialog);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shown only from the lobby. Waits for FetchDictionary so BroadcastWindow has its message and
    /// version, then waits until the player closes the window.
    /// </summary>
    IEnumerator DisplayBroadcastWindow()
    {
        if (!NetworkManager.TryGetCurrentRoom(out var currentRoom))
        {
            while (isFetchingDictionary)
            {
                yield return null;
            }
            yield return broadcastWindow.DisplayIfNotRead();
            while (broadcastWindow.isActiveAndEnabled)
            {
                yield return null;
            }
        }
    }

    #endregion

    /// <summary>
    /// 初始化流程结束，同步UI状态以及网络状态
    /// </summary>
    /// <returns></returns>
    IEnumerator TickLogic()
    {
        bool isInRoom = false;
        SwitchMusic(default, false);
        while (true)
        {
            yield return null;

            #region 检查房间版本号

            var currentInRoom = NetworkManager.TryGetCurrentRoom(out var room);
            // 版本号错误，必须更新游戏
            if (currentInRoom)
            {
                var json = GetCurrentState(room.RoomInfo.Id);
                // A positive server version that differs from the client's always forces leaving
                // the room. A higher one means this client is outdated and offers an update page
                // or quit; a lower one only reports the room as too old. The continue restarts the
                // loop before any UI switch.
                if (json.Version > 0 && json.Version != Constants.gameVersion)
                {
                    // 需要更新
                    if (json.Version > Constants.gameVersion)
                    {
                        Debug.Log("需要更新");
                        yield return NetworkManager.LeaveRoom();
                        (bool finished, bool yes) wait = (false, false);
                        errorDialog.Show(
                            "游戏已经更新，请更新后继续游戏。", 
                            "前往更新", 
                            "关闭游戏", 
                            yes =>
                            {
                                wait = (true, yes);
                            },
                            "https://www.3839.com/a/137599.htm");
                        while (!wait.finished)
                        {
                            yield return null;
                        }
                    
                        if (!wait.yes)
                        {
                            Application.Quit();
                        }
                    }
                    // 服务器被更新了
                    else
                    {
                        yield return NetworkManager.LeaveRoom();
                        var clicked = false;
                        errorDialog.Show(
                            "游戏房间版本号过老。",
                            null,
                            "退出房间",
                            _ => clicked = true,
                            null);
                        while (!clicked)
                        {
                            yield return null;
                        }
                    }
                    
                    continue;
                }
            }

            #endregion
        
            #region 入房离房

            // 切换UI状态
            if (isInRoom != currentInRoom)
            {
                isInRoom = currentInRoom;
                // 进入
                if (isInRoom)
                {
                    // The connection circle is held for the whole transition and released after
                    // it.
                    circle.RequireCircle();
                    ClearRewindPaintCache();
                    // 发送sync给服务器

                    messageDirty = false;
                    // messageDirty is cleared first, so the wait below only ends on a state
                    // accepted after this request.
                    yield return NetworkManager.SendToServer(
                        NetworkCommand.GetCurrentStage.Get(),
                        sender:errorDialog);
                    // 此时服务器会返回状态，等待状态到达
                    while (!messageDirty)
                    {
                        yield return null;
                    }

                    var json = GetCurrentState(room.RoomInfo.Id);
                    SwitchMusic(json, true);
                    // TransitionToGame already applies this state, so the flag is cleared after it
                    // to stop the block below from switching to the same state again.
                    yield return transitionManager.TransitionToGame(json);
                    
                    // 放弃当前消息
                    messageDirty = false;

                    // 此时UI状态已经切换完毕，切换LoadingState
                    yield return NetworkManager.ChangePlayerProperties(default(UserSharedBooleanMask), true);
                    circle.ReleaseCircle();
                }
                // 离开
                else
                {
                    // Leaving switches back to lobby music and clears rewind textures once the UI
                    // has left the game.
                    circle.RequireCircle();
                    yield return transitionManager.TransitionOutGame();
                    SwitchMusic(default, false);
                    ClearRewindPaintCache();
                    circle.ReleaseCircle();
                }
            }

            #endregion
        
            // 房间中并且服务器发来消息，尝试解析之
            if (isInRoom && messageDirty)
            {
                // Rewind textures are dropped at Final or at any stage before RewindGuessing3.
                // Paintings stored by HandleServerMessages are then rendered before the UI
                // switches, so the new stage can fetch them through FetchRewindCache.
                messageDirty = false;
                var state = GetCurrentState(room.RoomInfo.Id);
                SwitchMusic(state, true);
                Debug.Log($"有新的消息，因此切换状态到{state.Stage}");
                // 清除补画缓存
                if (state.Stage == GameStateJson.GameState.Final
                    // 如果不在画图签名回顾状态，就清除
                    || state.Stage < GameStateJson.GameState.RewindGuessing3)
                {
                    // With stages compared by value, RewindGuessing3 and later stages other than
                    // Final keep their textures.
                    ClearRewindPaintCache();
                }

                if (cachedPaints != null && cachedPaints.Count > 0)
                {
                    // 解析时Update可能写入新的缓存，因此遍历副本，只移除已解析的
                    foreach (var kv in new List<KeyValuePair<string, String[]>>(cachedPaints))
                    {
                        Debug.Log($"解析缓存中玩家={kv.Key}的图像");
                        yield return AddRewindPaintCache(kv.Key, kv.Value);
                        // Each entry is removed only after its render coroutine has finished.
                        cachedPaints.Remove(kv.Key);
                    }
                }

                yield return transitionManager.SwitchGameState(state);

                // 此时UI已经完成切换，切换LoadingState
                // 此时服务器认为是不稳定状态，因此客户端自行切换
                yield return NetworkManager.ChangePlayerProperties(default(UserSharedBooleanMask), true);
            }
        }
        // ReSharper disable once IteratorNeverReturns
    }
    

    #region 切换音乐

    /// <summary>
    /// Plays lobby music outside a room or before PaintTalking, game music from PaintTalking up to
    /// but not including DecisionTime, and rewind music from DecisionTime on. json is read only
    /// when isInRoom is true, which is why callers pass default outside a room.
    /// </summary>
    void SwitchMusic(in GameStateJson json, bool isInRoom)
    {
        if (!isInRoom)
        {
            SoundController.SwitchMusic(SoundController.MusicType.Lobby);
            return;
        }
        switch (json.Stage)
        {
            case < GameStateJson.GameState.PaintTalking:
                SoundController.SwitchMusic(SoundController.MusicType.Lobby);
                break;
            case >= GameStateJson.GameState.PaintTalking and < GameStateJson.GameState.DecisionTime:
                SoundController.SwitchMusic(SoundController.MusicType.Gaming);
                break;
            default:
                SoundController.SwitchMusic(SoundController.MusicType.Rewinding);
                break;
        }
    }
    #endregion
    #region 补画
    // 清理RT
    public void ClearRewindPaintCache()
    {
        Debug.Log("清理游戏的RT缓存");
        cachedRewindPaints.Clear();
        cachedPaints.Clear();
        currentRTIndex = 0;
    }
    // 为玩家添加补画缓存
    public IEnumerator AddRewindPaintCache(string playerID, String[] paintJsonArray)
    {
        if (playerID == null)
        {
            yield break;
        }

        RenderTexture rt;
        if (!cachedRewindPaints.TryGetValue(playerID, out rt))
        {
            // Wrapping at the end of the pool, for example slot 6 of a 6-texture pool becoming
            // slot 0, shares one texture between two players.
            if (currentRTIndex >= rtPool.Count)
            {
                Debug.LogWarning("超出了RT数量，重新回到复用。游戏逻辑已经出现了问题。但不影响后续进行。");
                currentRTIndex = 0;
            }
            rt = rtPool[currentRTIndex++];
            cachedRewindPaints[playerID] = rt;
        }
        var poolData = CollectionPool<List<PaintData>, PaintData>.Get();
        if (paintJsonArray == null || paintJsonArray.Length == 0)
        {
            var data = new PaintData();
            data.FromJson(null, Allocator.Persistent);
            poolData.Add(data);
        }
        else
        {
            foreach (var str in paintJsonArray)
            {
                var data = new PaintData();
                data.FromJson(str, Allocator.Persistent);
                poolData.Add(data);
            }
        }
        yield return paintView.RestoreDataIntoRTAsync(poolData, rt, false);
        foreach (var d in poolData)
        {
            d.Dispose();
        }
        CollectionPool<List<PaintData>, PaintData>.Release(poolData);
    }
    /// <summary>
    /// Assigns a slot the same way as AddRewindPaintCache, but fills the texture from
    /// fallbackTexture instead of painting data.
    /// </summary>
    public IEnumerator AddFallbackRewindCache(string playerID)
    {
        // 这里可能会把rt重制，也可能会用常规的预制rt来填充这个空rt
        if (!cachedRewindPaints.TryGetValue(playerID, out var rt))
        {
            if (currentRTIndex >= rtPool.Count)
            {
                Debug.LogWarning("超出了RT数量，重新回到复用。游戏逻辑已经出现了问题。但不影响后续进行。");
                currentRTIndex = 0;
            }
            rt = rtPool[currentRTIndex++];
            cachedRewindPaints[playerID] = rt;
        }
        yield return paintView.RestoreDataIntoRTAsync(fallbackTexture, rt);
    }
    // 获取补画用的RenderTexture
    public RenderTexture FetchRewindCache(string playerID, bool fallback=false)
    {
        RenderTexture rt;
        // 如果当前访问允许fallback
        if (fallback)
        {
            if (playerID == null)
            {
                return fallbackRT;
            }
            if (!cachedRewindPaints.TryGetValue(playerID, out rt))
            {
                return fallbackRT;
            }

            return rt;
        }
        
        if (playerID == null)
        {
            return null;
        }

        if (!cachedRewindPaints.TryGetValue(playerID, out rt))
        {
            return null;
        }

        return rt;
    }
    
    /// <summary>
    /// Always returns a texture and reports through exist whether it is the player's own or
    /// fallbackRT.
    /// </summary>
    public RenderTexture FetchRewindCache(string playerID, out bool exist)
    {
        RenderTexture rt;
        if (playerID != null && cachedRewindPaints.TryGetValue(playerID, out rt))
        {
            exist = true;
            return rt;
        }

        exist = false;
        return fallbackRT;
    }
    
    /// <summary>
    /// 从服务器获取补画
    /// </summary>
    /// <param name="playerID"></param>
    /// <returns></returns>
    public IEnumerator MakeSureRewindCacheExist(List<string> playerID)
    {
        for (var i = 0; i < playerID.Count; i++)
        {
            var player = playerID[i];
            if (player != null && cachedRewindPaints.ContainsKey(player))
            {
                playerID.RemoveAtSwapBack(i);
                i--;
            }
        }
        
        if(playerID.Count == 0) yield break;
        Debug.Log($"需要补{playerID.Count}幅画");
        bool succeed = false;
        // 一次性请求所有玩家的
        Dictionary<string, GameStateJson.PaintCache> caches = null;
        // Subscribed before sending so the reply is caught whenever Update parses it; the handler
        // is dropped at the end either way.
        onLostPaintsFounded += (dict) =>
        {
            caches = dict;
        };
        yield return NetworkManager.SendToServer(NetworkCommand.FetchPaintCache.Get(playerID), 0, sender:null, onSucceed: (_) => succeed = true);
        if (!succeed)
        {
            SimpleAlertView.Show(2, "部分画作数据丢失", false);
        }
        else
        {
            // Waits until HandleServerMessages has parsed the reply and raised the event.
            while (caches == null)
            {
                yield return null;
            }
            foreach (var kv in caches)
            {
                var cache = kv.Value;
                // The three listed confirm states get the player's painting; any other state gets
                // the fallback texture, and ids absent from the reply get nothing.
                if (cache.ConfirmState == GameStateJson.eConfirmState.ValueOnLine
                    || cache.ConfirmState == GameStateJson.eConfirmState.ValueCopyOffLine
                    || cache.ConfirmState == GameStateJson.eConfirmState.ValueCopyOnLine)
                {
                    yield return AddRewindPaintCache(kv.Key, cache.Paint);
                }
                else
                {
                    yield return AddFallbackRewindCache(kv.Key);
                }
            }
            caches = null;
        }
        onLostPaintsFounded = null;
    }
    #endregion
    
    #region HYKBSdk
    /// <summary>
    /// Fields are set by SDK callbacks and polled by InitHYKBSDK; Update quits once init has
    /// reported 2005 or 1102, the same codes InitHYKBSDK treats as fatal.
    /// </summary>
    private class HYKBDrawGameInitListener : HykbInitListener
    {
        public bool isInitiating;
        public int initErrorCode;
        public string initErrorMessage;
        
        public override void OnInitSuccess(HykbUser user)
        {
            isInitiating = false;
            initErrorCode = 0;
        }

        public override void OnInitError(int code, string message)
        {
            isInitiating = false;
            initErrorCode = code;
            initErrorMessage = message;
        }

        public override void OnSwitchUser(bool switchUser, int code, HykbUser user)
        {
            
        }

        public void Update()
        {
            if (initErrorCode == 2005 || initErrorCode == 1102)
            {
                Application.Quit();
            }
        }
    }
    
    private class HYKBDrawGameLoginListener : HykbLoginListener
    {
        public bool isLogining;
        public int loginErrorCode;
        
        /// <summary>
        /// loginErrorCode is 0 whenever login is true, whatever code the SDK passes.
        /// </summary>
        public override void OnLoginFinished(bool login, int code, HykbUser user)
        {
            isLogining = false;
            loginErrorCode = login ? 0 : code;
        }
    }
    
    /// <summary>
    /// initOK releases the wait in CheckAUXForceUpdate, and GameStateController.Update acts on
    /// shouldQuitGame.
    /// </summary>
    private class DrawGameAuxInitListener : HykbAuxInitListener
    {
        public bool initOK;
        public bool shouldQuitGame;

        public void Update()
        {
            if (shouldQuitGame)
            {
                Application.Quit();
            }
        }
        
        public DrawGameAuxInitListener()
        {
            initOK = false;
            shouldQuitGame = false;
        }
        
        public override void OnInitFinished(int code, string message)
        {
            if (code == 1) //初始化成功
            {
                initOK = true;
            }
            else if (code == 2001) //强制更新
            {
                shouldQuitGame = true;
            }
            else //其他错误
            {
                // Other codes only show the SDK message; initOK stays false, so
                // CheckAUXForceUpdate keeps waiting.
                ToastUtils.showToast(message);
            }
        }
    }
    #endregion
}
