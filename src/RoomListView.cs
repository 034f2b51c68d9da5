/*
 * Drives the room lobby. A coroutine started on enable polls the shouldSync flag and, when it is
 * set, fetches one page of public rooms into a buffer and pushes it into a fixed array of row
 * nodes. The paging buttons, the timer in Update, failed joins and manual refreshes all raise
 * shouldSync and reset lastRefreshTime, so every fetch goes through that one loop. Joining, random
 * matching and creating rooms each run as coroutines that hold the connection circle and
 * isRequiringConnectionBlock during their network call. When the app regains focus, and after each
 * fetch, the clipboard is checked for a shared room ID and the player is asked whether to join it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using com.m3839.sdk;
using com.unity.mgobe;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using TMPro;
using UnityEngine.Pool;

public class RoomListView : MonoBehaviour
{
    public UIViewTransitionManager transitionManager;
    public SearchRoomView searchRoomView;
    public ErrorDialog errorDialog;
    public RoomSettingsView roomSettingsView;
    public ConnectionCircle connectionCircle;
    public TextMeshProUGUI emptyAlert;
    public Button refreshButton;
    public Button prevButton;
    public Button nextButton;
    public Button randomJoinButton;
    public Button createButton;
    /// <summary>
    /// Seconds between automatic refreshes, compared against lastRefreshTime in Update.
    /// </summary>
    public float autoRefreshTime;

    /// <summary>
    /// Fixed pool of rows; SyncUIWithBuffer shows one row per buffered room and hides the rest.
    /// </summary>
    public RoomListNode[] roomListNodes;
    
    private int currentPage;

    private List<RoomInfo> buffer;
    /// <summary>
    /// When present, its first element is read as the total room count for the page math; when it
    /// is empty, one page is assumed.
    /// </summary>
    private List<int> bufferMaxCount;

    public bool shouldSync;
    /// <summary>
    /// Set while a network coroutine holds the connection circle; it suppresses clipboard auto-join
    /// and tells OnDisable to release the circle.
    /// </summary>
    private bool isRequiringConnectionBlock;
    private bool shouldCheckAutoJoin;
    private double lastRefreshTime;

    private void OnEnable()
    {
        // The buffers are created once and cleared on every enable, so the view starts empty on
        // page 0 until the first fetch lands.
        buffer ??= new List<RoomInfo>(10);
        bufferMaxCount ??= new List<int>(1);
        bufferMaxCount.Clear();
        buffer.Clear();
        SyncUIWithBuffer();

        currentPage = 0;
        shouldSync = true;
        // shouldSync is already raised, so the polling loop fetches on its first pass.
        StartCoroutine(TrySyncRoomList());
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus)
        {
            shouldCheckAutoJoin = true;
        }
    }

    private void Update()
    {
        if (shouldCheckAutoJoin)
        {
            // Handling a focus check also restarts the auto-refresh timer.
            lastRefreshTime = Time.timeSinceLevelLoadAsDouble;
            shouldCheckAutoJoin = false;
            // No shared-room prompt is offered while already in a room or while another request
            // holds the connection block.
            if (NetworkManager.TryGetCurrentRoom(out _))
            {
                Debug.LogWarning("已经在房间中");
                return;
            }
            
            if (isRequiringConnectionBlock)
            {
                return;
            }
            var clipboard = GUIUtility.systemCopyBuffer;
            if (clipboard != null)
            {
                // A clipboard of exactly 9 characters is taken as a bare room ID; otherwise the ID
                // is looked for between the markers [@ and @].
                if (clipboard.Length == 9)
                {
                    // The clipboard is emptied before prompting so the same ID does not trigger
                    // the prompt again on the next focus.
                    GUIUtility.systemCopyBuffer = String.Empty;
                    searchRoomView.cacheRoomID = clipboard;
                    StartCoroutine(TryJoinCopyRoomProcess(clipboard));
                }
                else
                {
                    var indexOf1 = clipboard.IndexOf("[@", StringComparison.OrdinalIgnoreCase);
                    var indexOf2 = clipboard.IndexOf("@]", StringComparison.OrdinalIgnoreCase);
                    if (indexOf1 != -1 && indexOf2 != -1)
                    {
                        // Example: in x[@ABCDE@] the markers are at 1 and 8, so the start moves to
                        // 3 and the length is 5, which passes the length > 4 check and yields
                        // ABCDE.
                        indexOf1 += 2;
                        int length = indexOf2 - indexOf1;
                        if (length > 4)
                        {
                            GUIUtility.systemCopyBuffer = String.Empty;
                            var newRoomID = clipboard.Substring(indexOf1, length);
                            searchRoomView.cacheRoomID = newRoomID;
                            StartCoroutine(TryJoinCopyRoomProcess(newRoomID));                       
                        }
                    }
                }
                
            }
        }
        // Runs whether or not a focus check happened: once autoRefreshTime seconds have passed,
        // the timer restarts and a sync is requested.
        if (Time.timeSinceLevelLoadAsDouble - lastRefreshTime >= autoRefreshTime)
        {
            lastRefreshTime = Time.timeSinceLevelLoadAsDouble;
            shouldSync = true;
        }
    }

    private void OnDisable()
    {
        // Releases the circle only when a request still holds it, so a hold left by an unfinished
        // request does not outlive the view.
        if (isRequiringConnectionBlock)
        {
            isRequiringConnectionBlock = false;
            if (connectionCircle != null)
            {
                connectionCircle.ReleaseCircle();
            }
        }
    }

    /// <summary>
    /// The page is moved without bounds checks here; a page that comes back empty is stepped back
    /// in TrySyncRoomList, and SyncUIWithBuffer disables the buttons at the ends.
    /// </summary>
    public void TryToRefresh(int offset)
    {
        lastRefreshTime = Time.timeSinceLevelLoadAsDouble;
        currentPage += offset;
        shouldSync = true;
    }

    public void QuitToStartMenu()
    {
        transitionManager.TransitionFromRoomListToStartMenu();
    }
    
    public void TryJoinRoom(string roomID)
    {
        StartCoroutine(TryJoinRoomProcess(roomID));
    }

    public void TryCreateRoom()
    {
        StartCoroutine(TryCreateRoomProcess());
    }

    public void TryRandomStartGame()
    {
        StartCoroutine(TryRandomJoinGameProcess());
    }

    private void SyncUIWithBuffer()
    {
        for (var i = 0; i < roomListNodes.Length; i++)
        {
            var node = roomListNodes[i];
            if (buffer.Count > i)
            {
                node.gameObject.SetActive(true);
                node.SyncRoomInfo(buffer[i]);
            }
            else
            {
                node.gameObject.SetActive(false);
            }
        }
        
        // Pages hold 10 rooms, so the count is rounded up: 25 rooms gives (25 + 9) / 10 = 3 pages,
        // and next is enabled only on pages 0 and 1.
        int maxPage = bufferMaxCount.Count == 0 ? 1 : (bufferMaxCount[0] + 9) / 10;
        var isEmptyState = buffer.Count == 0;
        emptyAlert.enabled = isEmptyState;
        randomJoinButton.interactable = !isEmptyState;
        prevButton.interactable = !isEmptyState && (currentPage > 0);
        nextButton.interactable = !isEmptyState && (currentPage < maxPage - 1);
    }

    private IEnumerator TryJoinCopyRoomProcess(string roomID)
    {
        // The dialog answers through a callback, so the coroutine polls this tuple every frame
        // until have is set.
        var result = (have: false, accept: false);
        errorDialog.Show("是否加入来自分享的房间？", "加入", "不要", ( yes =>
        {
            result = (have: true, accept: yes);
        }));
        while (!result.have)
        {
            yield return null;
        }
        
        if(!result.accept) yield break;
        
        yield return TryJoinRoomProcess(roomID);
    }
    
    private IEnumerator TryRandomJoinGameProcess()
    {
        connectionCircle.RequireCircle();
        isRequiringConnectionBlock = true;
        
        var mask = new UserSharedBooleanMask();
        if(!Application.isEditor)
        {
            UserInfo.SetHYKBInfo(HykbPlatform.getUser());
        }
        
        // The integer Random.Range excludes 4, giving 0 to 3: half the time 8 seats, a quarter of
        // the time 12, a quarter of the time 4.
        var desiredRoomSize = Random.Range(0, 4) switch
        {
            0 or 1 => 8,
            2 => 12,
            _ => 4,
        };
        Debug.Log($"尝试随机匹配一个大小为{desiredRoomSize}的房间");
        
        yield return NetworkManager.MatchAndJoinRandomRoom(UserInfo.userCustomName, UserInfo.GetProperty(true), mask, Constants.PublicGameMode, (uint)desiredRoomSize, errorDialog);
        
        isRequiringConnectionBlock = false;
        connectionCircle.ReleaseCircle();
    }

    public void OnSearchButtonClicked()
    {
        if (searchRoomView.isActiveAndEnabled)
        {
            return;
        }

        // Prefills the search box with the same clipboard rules as the auto-join in Update, but
        // leaves the clipboard untouched and starts no join.
        var clipboard = GUIUtility.systemCopyBuffer;
        if (clipboard != null)
        {
            if (clipboard.Length == 9)
            {
                searchRoomView.cacheRoomID = clipboard;
            }
            else
            {
                var indexOf1 = clipboard.IndexOf("[@", StringComparison.OrdinalIgnoreCase);
                var indexOf2 = clipboard.IndexOf("@]", StringComparison.OrdinalIgnoreCase);
                if (indexOf1 != -1 && indexOf2 != -1)
                {
                    indexOf1 += 2;
                    int length = indexOf2 - indexOf1;
                    if (length > 4)
                    {
                        var newRoomID = clipboard.Substring(indexOf1, length);
                        searchRoomView.cacheRoomID = newRoomID;
                    }
                }
            }
        }
        
        StartCoroutine(searchRoomView.FadeIn(0f, 0.25f));
    }

    private IEnumerator TryJoinRoomProcess(string roomID)
    {
        connectionCircle.RequireCircle();
        isRequiringConnectionBlock = true;
        
        // A search dialog that is still open is faded out before the join begins.
        if (searchRoomView.isActiveAndEnabled)
        {
            yield return searchRoomView.FadeOut(0f, 0.25f);
        }
        
        if(!Application.isEditor)
        {
            UserInfo.SetHYKBInfo(HykbPlatform.getUser());
        }
        
        var succeed = false;
        yield return NetworkManager.JoinRoom(UserInfo.userCustomName, UserInfo.GetProperty(true), new UserSharedBooleanMask(), roomID, errorDialog, () => 
        {
            succeed = true;
        });
        
        isRequiringConnectionBlock = false;
        connectionCircle.ReleaseCircle();
        
        // A failed join requests an immediate list refresh and restarts the auto-refresh timer.
        if (!succeed)
        {
            lastRefreshTime = Time.timeSinceLevelLoadAsDouble;
            shouldSync = true;
        }
    }
    
    private IEnumerator TrySyncRoomList()
    {
        while (true)
        {
            // Idles one frame at a time until something raises shouldSync.
            if (!shouldSync)
            {
                yield return null;
                continue;
            }
            
            shouldSync = false;
            connectionCircle.RequireCircle();
            isRequiringConnectionBlock = true;

            yield return NetworkManager.GetAllRooms(Constants.PublicGameMode, currentPage, buffer, bufferMaxCount);
            // If a later page comes back empty, step back one page and fetch again, e.g. when the
            // last room on page 2 disappears the list shows page 1.
            if (buffer.Count == 0 && currentPage > 0)
            {
                currentPage--;
                if(currentPage < 0) currentPage = 0;
                yield return NetworkManager.GetAllRooms(Constants.PublicGameMode, currentPage, buffer, bufferMaxCount);
            }

            isRequiringConnectionBlock = false;
            connectionCircle.ReleaseCircle();
            
            SyncUIWithBuffer();
            shouldSync = false;
            // After each fetch the clipboard is checked again for a shared room ID.
            shouldCheckAutoJoin = true;
            lastRefreshTime = Time.realtimeSinceStartupAsDouble;
        }
    }

    private IEnumerator TryCreateRoomProcess()
    {
        transitionManager.OpenRoomSettings();
        (bool have, bool confirm) response = new(false, false);
        var confirmedProperty = DrawGameRoomCustomProperties.GetDefault();
        var isPublic = false;
        var capacity = Constants.DefaultNewRoomCapacity;
        roomSettingsView.SyncSettings(false, true, true, Constants.DefaultNewRoomCapacity, DrawGameRoomCustomProperties.GetDefault(), ((confirm, isRoomPublic, roomCapacity, p) =>
        {
            response = new(true, confirm);
            confirmedProperty = p;
            isPublic = isRoomPublic;
            capacity = roomCapacity;
        }));
        while (!response.have)
        {
            yield return null;
        }
        if(!response.confirm) yield break;
        
        if(!Application.isEditor)
        {
            UserInfo.SetHYKBInfo(HykbPlatform.getUser());
        }
        
        // The current UTC tick count is passed as the room name, the visibility choice picks the
        // game mode, capacity is clamped to 4 to 12, and the flag after it is the inverse of
        // isPublic.
        yield return NetworkManager.CreateRoom(UserInfo.userCustomName, UserInfo.GetProperty(true), new UserSharedBooleanMask(), DateTime.UtcNow.Ticks.ToString(), isPublic ? Constants.PublicGameMode : Constants.PrivateGameMode, (uint)Mathf.Clamp(capacity, 4, 12), !isPublic, confirmedProperty, errorDialog);
    }
}
