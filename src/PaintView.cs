/*
 * Drives the painting-game screen: on each game-state change it refreshes the room and dictionary
 * labels and switches among word selection, the drawing canvas and the answer panel. It also turns
 * the strokes drawn under the first child of root into size-bounded PaintData chunks. In the other
 * direction, it rebuilds such chunks, or a fallback sprite, as pooled LineRenderers that
 * screenShotCamera renders into a RenderTexture. lineDict is rebuilt from lineMaterials before
 * each conversion and gives the material-to-index mapping that both directions use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Pool;

public class PaintView : FadeableView
{
    public FloatingBackground background;
    public SelectWordView selectWordView;
    public PaintAnswerView answerView;
    public PaintCanvas paintCanvas;
    public TextMeshProUGUI fromText;
    public TextMeshProUGUI paintQuestionText;
    public TextMeshProUGUI dictText;

    public Transform root;
    public Camera screenShotCamera;
    public GameObject trashDialog;
    public SpriteRenderer fallback2DRenderer;

    public LineRendererPool poolPenLine;
    public Material[] lineMaterials;
    /// <summary>
    /// Maps each material to its index in lineMaterials; null until MakeSureLineDictIsReady first
    /// runs.
    /// </summary>
    private Dictionary<Material, int> lineDict;

    /// <summary>
    /// Rebuilds the map from scratch on every call, so changes to lineMaterials are picked up; Add
    /// throws if the same material appears twice in the array.
    /// </summary>
    private void MakeSureLineDictIsReady()
    {
        lineDict = new Dictionary<Material, int>();
        for (int i = 0; i < lineMaterials.Length; i++)
        {
            lineDict.Add(lineMaterials[i], i);
        }
    }

    public override IEnumerator FadeIn(float delay, float duration, bool restoreEventSystem)
    {
        // The background is toggled opposite to this view: disabled as it fades in, re-enabled as
        // it fades out.
        background.RequireDisable();
        yield return base.FadeIn(delay, duration, restoreEventSystem);
    }

    public override IEnumerator FadeOut(float delay, float duration, bool disableEventSystem)
    {
        background.RequireEnable();
        // Each sub-view finishes hiding before the next starts, and the canvas fade completes
        // before the base fade begins.
        yield return selectWordView.Hide();
        yield return answerView.Hide();
        yield return paintCanvas.FadeOut(0f, 0.25f, disableEventSystem);
        yield return base.FadeOut(delay, duration, disableEventSystem);
    }

    public override IEnumerator OnMyStateChanged(GameStateJson state)
    {
        // Clears the drawing module's shape screen, skipped when its manager instance does not
        // exist.
        if (IndieStudio.DrawingAndColoring.Logic.GameManager.instance != null)
        {
            IndieStudio.DrawingAndColoring.Logic.GameManager.instance.CleanCurrentShapeScreen();
        }
        trashDialog.SetActive(false);

        // A deserialization failure is logged and shown as an error label instead of aborting the
        // state change.
        try
        {
            if (NetworkManager.TryGetCurrentRoom(out var room))
            {
                DrawGameRoomCustomProperties roomInfo = JsonConvert.DeserializeObject<DrawGameRoomCustomProperties>(room.RoomInfo.CustomProperties);
                dictText.text = "<size=32>游戏词库</size><br>" + roomInfo.dictName;
            }
            else
            {
                dictText.text = "<size=32>游戏词库</size><br>无法获取词库信息";
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            dictText.text = "<size=32>游戏词库</size><br>词库信息获取异常";
        }

        // Stages other than these three get only the shared label updates above.
        switch (state.Stage)
        {
            case GameStateJson.GameState.Painting:
                yield return OnStateChangedToPainting(state);
                break;
            case GameStateJson.GameState.Choosing:
                yield return OnStateChangedToChoose(state);
                break;
            case GameStateJson.GameState.Answering:
                yield return OnStateChangedToAnswer(state);
                break;
        }
    }

    private IEnumerator OnStateChangedToPainting(GameStateJson state)
    {
        string roomId = "未知房间";
        // Keeps the placeholder room label when there is no current room or it has no RoomInfo.
        if (NetworkManager.TryGetCurrentRoom(out var nowPlayingRoom)
            && nowPlayingRoom != null && nowPlayingRoom.RoomInfo != null)
        {
            roomId = nowPlayingRoom.RoomInfo.Id;
        }
        paintQuestionText.text = $"<size=36>房间编号 [ {roomId} ]<br>作画题目 [ {state.NowRound}/{state.TotalRound} ]</size><br>{state.Question}";
        fromText.text = "<size=36>来自</size><br>" + UserInfo.GetPlayerName(state.GetPrevPlayer());

        yield return selectWordView.Hide();
        yield return answerView.Hide();

        // The canvas timer is set before the canvas fades in, passing true for restoreEventSystem.
        paintCanvas.SetTime(state.Question, state.StartUTC, state.TotalTickTime, state.NowRound);
        yield return paintCanvas.FadeIn(0f, 0.1f, true);
    }


    private IEnumerator OnStateChangedToChoose(GameStateJson state)
    {
        string roomId = "未知房间";
        if (NetworkManager.TryGetCurrentRoom(out var nowPlayingRoom)
            && nowPlayingRoom != null && nowPlayingRoom.RoomInfo != null)
        {
            roomId = nowPlayingRoom.RoomInfo.Id;
        }
        paintQuestionText.text = $"<size=36>房间编号 [ {roomId} ]<br>选择阶段 [ {state.NowRound}/{state.TotalRound} ]</size><br>请选择初始题目";
        fromText.text = "<size=36>来自</size><br>服务器老哥";

        yield return answerView.Hide();

        // Passes false for disableEventSystem before the word selection is shown.
        yield return paintCanvas.FadeOut(0f, 0.1f, false);
        yield return selectWordView.Show(state.Selection, state.StartUTC, state.TotalTickTime);
    }

    private IEnumerator OnStateChangedToAnswer(GameStateJson state)
    {
        string roomId = "未知房间";
        string roomDict = "未知词库";
        if (NetworkManager.TryGetCurrentRoom(out var nowPlayingRoom)
            && nowPlayingRoom != null && nowPlayingRoom.RoomInfo != null)
        {
            roomId = nowPlayingRoom.RoomInfo.Id;
            try
            {
                // A bad custom-properties payload is only logged; the placeholder dictionary label
                // is kept.
                roomDict = JsonConvert.DeserializeObject<DrawGameRoomCustomProperties>(nowPlayingRoom.RoomInfo.CustomProperties).dictName;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        paintQuestionText.text = $"<size=36>房间编号 [ {roomId} ]<br>回答阶段 [ {state.NowRound}/{state.TotalRound} ]</size><br>请作出回答";
        fromText.text = "<size=36>来自</size><br>" + UserInfo.GetPlayerName(state.GetPrevPlayer());

        yield return selectWordView.Hide();

        yield return paintCanvas.FadeOut(0f, 0.1f, false);
        string[] answers = null;
        // Ends holding the value of the last entry enumerated; answers stays null when Paints is
        // empty.
        foreach (var paint in state.Paints)
        {
            answers = paint.Value;
        }
        yield return answerView.Show(state.NowRound, state.PrevPlayerID, roomDict, answers,
            state.StartUTC, state.TotalTickTime, state.ConfirmState);
    }

    public bool IsPaintGraphEmpty()
    {
        // Looks only under root's first child; GetChild throws if root has no children.
        var paintRootCanvas = root.GetChild(0);
        // The list is borrowed from a pool and must be released before returning.
        var result = CollectionPool<List<LineRenderer>, LineRenderer>.Get();
        paintRootCanvas.GetComponentsInChildren(result);
        bool r = result.Count == 0;
        CollectionPool<List<LineRenderer>, LineRenderer>.Release(result);
        return r;
    }

    public void CurrentPaintToData(List<PaintData> buffer, Unity.Collections.Allocator allocator)
    {
        var paintRootCanvas = root.GetChild(0);
        var result = CollectionPool<List<LineRenderer>, LineRenderer>.Get();

        MakeSureLineDictIsReady();

        try
        {
            paintRootCanvas.GetComponentsInChildren(result);
            for (int i = 0; i < result.Count; i++)
            {
                // Strokes with no points are dropped; i is stepped back so the element shifted
                // into slot i is checked as well.
                if (result[i].positionCount < 1)
                {
                    result.RemoveAt(i);
                    i--;
                }
            }

            // electedSize is the estimated size of the chunk being filled, startLineIndex its
            // first line and endLineIndex how many lines it holds so far.
            int electedSize = 0;
            PaintData current = default;
            int startLineIndex = 0;
            int endLineIndex = 0;

            for (int i = 0; i < result.Count; i++)
            {
                var next = result[i];
                int requiredSize = current.EstimateLineDataSize(next);
                if (electedSize == 0 || electedSize + requiredSize <= 500)
                {
                    electedSize += requiredSize;
                    endLineIndex++;
                    continue;
                }
                else
                {
                    // 放不下的线留给下一块
                    current.LoadFromLines(lineDict, result, startLineIndex, endLineIndex, allocator);

                    electedSize = requiredSize;
                    endLineIndex = 1;
                    startLineIndex = i;

                    buffer.Add(current);
                    current = default;
                }
            }

            // Flushes the last open chunk; nothing is added when there were no lines.
            if (electedSize > 0)
            {
                current.LoadFromLines(lineDict, result, startLineIndex, endLineIndex, allocator);
                buffer.Add(current);
            }
        }
        finally
        {
            // Released in finally so the pooled list goes back even if loading a chunk throws.
            CollectionPool<List<LineRenderer>, LineRenderer>.Release(result);
        }
    }

    public IEnumerator RestoreDataIntoRTAsync(List<PaintData> dataSource, RenderTexture targetRT, bool sync = false)
    {
        var result = CollectionPool<List<LineRenderer>, LineRenderer>.Get();
        var innerBuffer = CollectionPool<List<LineRenderer>, LineRenderer>.Get();

        MakeSureLineDictIsReady();

        foreach (var data in dataSource)
        {
            int lineCount = data.GetRequiredLineCount();
            // Yields roughly once per twentieth of the lines: 100 lines give stepCount 5 and 20
            // yields, while fewer than 40 lines give stepCount 1, one yield per line.
            int stepCount = Mathf.Max(1, lineCount / 20);
            int step = stepCount;
            for (int i = 0; i < lineCount; i++)
            {
                var line = poolPenLine.Get();

                var tran = line.transform;
                tran.SetAsLastSibling();
                // Dividing by the world x scale leaves the line with a world x scale of 1 under
                // whatever parent it sits in.
                tran.localScale *= 1 / tran.lossyScale.x;
                // innerBuffer holds only this chunk's lines for SetLine; result collects every
                // line for rendering and later release.
                innerBuffer.Add(line);
                result.Add(line);
                line.gameObject.SetActive(true);
                if (!sync && --step <= 0)
                {
                    step = stepCount;
                    yield return null;
                }
            }

            data.SetLine(lineDict, innerBuffer);
            innerBuffer.Clear();
        }

        if (!sync)
        {
            yield return null;
        }

        // Renders into targetRT, then restores the camera's previous target one frame later; that
        // frame wait happens even when sync is true.
        var prevRT = screenShotCamera.targetTexture;
        screenShotCamera.targetTexture = targetRT;
        screenShotCamera.Render();
        yield return null;
        screenShotCamera.targetTexture = prevRT;

        if (!sync)
        {
            yield return null;
        }
        // Lines are deactivated and returned to the pool only after the render, then both pooled
        // lists are released.
        foreach (var item in result)
        {
            item.gameObject.SetActive(false);
            poolPenLine.Release(item);
        }
        CollectionPool<List<LineRenderer>, LineRenderer>.Release(result);
        CollectionPool<List<LineRenderer>, LineRenderer>.Release(innerBuffer);
    }

    public IEnumerator RestoreDataIntoRTAsync(Sprite texture, RenderTexture targetRT)
    {
        // Shows the sprite for one frame before rendering it through the same camera, then hides
        // the renderer again.
        fallback2DRenderer.enabled = true;
        fallback2DRenderer.sprite = texture;
        yield return null;

        var prevRT = screenShotCamera.targetTexture;
        screenShotCamera.targetTexture = targetRT;
        screenShotCamera.Render();
        yield return null;
        screenShotCamera.targetTexture = prevRT;
        fallback2DRenderer.enabled = false;
    }

}
