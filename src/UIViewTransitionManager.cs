/*
 * Keeps one in-game FadeableView shown at a time. SwitchGameState maps the stage to a view,
 * ChangeView fades the current view out before fading the new one in, and the view then receives
 * the state. The start menu and the room list switch by SetActive, without fading.
 */
using System.Collections;
using UnityEngine;

// 开始菜单、房间列表与游戏内各界面之间的切换
public class UIViewTransitionManager : MonoBehaviour
{
    public GameObject startMenuView;
    public RoomListView roomListView;
    public RoomSettingsView roomSettingsView;

    public ReadyListView readyListView;
    public PaintView paintView;
    public RewindView rewindView;
    public RewindChooseView rewindChooseView;
    public RewardRankView rewardRankView;

    public float fadeDuration = 0.25f;

    private FadeableView currentView;

    // 开始菜单的“开始游戏”按钮
    public void OnStartGameClicked()
    {
        if (!GameStateController.instance.GameReady) return;
        startMenuView.SetActive(false);
        roomListView.gameObject.SetActive(true);
    }

    public void TransitionFromRoomListToStartMenu()
    {
        roomListView.gameObject.SetActive(false);
        startMenuView.SetActive(true);
    }

    public IEnumerator TransitionToGame(GameStateJson state)
    {
        startMenuView.SetActive(false);
        roomListView.gameObject.SetActive(false);
        yield return SwitchGameState(state);
    }

    public IEnumerator TransitionOutGame()
    {
        // A null view only fades the current view out and clears currentView.
        yield return ChangeView(null);
        roomListView.gameObject.SetActive(true);
    }

    public IEnumerator SwitchGameState(GameStateJson state)
    {
        // The arms are tried in order and rely on the stage order. Stages before PaintTalking show
        // the ready list, and later stages before DecisionTime show the paint view. Rewinding and
        // Final have their own views, and every other stage falls to rewindChooseView.
        FadeableView view = state.Stage switch
        {
            < GameStateJson.GameState.PaintTalking => readyListView,
            < GameStateJson.GameState.DecisionTime => paintView,
            GameStateJson.GameState.Rewinding => rewindView,
            GameStateJson.GameState.Final => rewardRankView,
            _ => rewindChooseView,
        };
        yield return ChangeView(view);
        // OnMyStateChanged runs even when the view did not change, so repeated states for one view
        // still refresh it.
        yield return view.OnMyStateChanged(state);
    }

    private IEnumerator ChangeView(FadeableView view)
    {
        if (view == currentView) yield break;
        // 界面切换时放弃尚未确认的房间设置
        if (roomSettingsView.isActiveAndEnabled)
        {
            roomSettingsView.OnBackgroundClicked();
        }
        if (currentView != null)
        {
            yield return currentView.FadeOut(0f, fadeDuration);
        }
        currentView = view;
        if (view != null)
        {
            yield return view.FadeIn(0f, fadeDuration);
        }
    }

    public void OpenRoomSettings()
    {
        roomSettingsView.gameObject.SetActive(true);
    }

    public void CloseRoomSettings()
    {
        roomSettingsView.gameObject.SetActive(false);
    }
}
