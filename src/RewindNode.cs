/*
 * One rewind row shows a player's round and name plus either a text answer or a drawing. Each
 * SetInfo call stamps the row with a fresh uuid from a static counter. OnReportClicked passes that
 * uuid, the player id and the drawing to the shared reportWindow. The static onReportSucceed
 * event, subscribed only while the row is enabled, hides the report button on the row whose uuid
 * comes back.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// 回顾中的一条记录：选词、回答或画作，可举报该玩家
public class RewindNode : MonoBehaviour
{
    private static int uuidCounter;

    public TextMeshProUGUI nameText;
    public TextMeshProUGUI contentText;
    public RawImage rawImage;
    public Button reportButton;
    public ReportWindowView reportWindow;

    private string playerID;
    private RenderTexture paintRT;
    private int uuid;

    private void OnEnable()
    {
        ReportWindowView.onReportSucceed += OnReportSucceed;
    }

    private void OnDisable()
    {
        ReportWindowView.onReportSucceed -= OnReportSucceed;
    }

    private void OnReportSucceed(int reportedUUID)
    {
        if (reportedUUID == uuid)
        {
            reportButton.gameObject.SetActive(false);
        }
    }

    private void SetPlayer(int round, string id, GameStateJson.eConfirmState confirmState)
    {
        playerID = id;
        // A fresh uuid for each fill keeps a late report result from hiding the button of the
        // entry now shown.
        uuid = ++uuidCounter;
        var playerName = UserInfo.GetPlayerName(id);
        if (confirmState == GameStateJson.eConfirmState.ValueCopyOffLine)
        {
            playerName = "[离线] " + playerName;
        }
        nameText.text = $"<size=28>第{round}轮</size><br>{playerName}";
        // The button is hidden for a null id and for the local player's own row.
        reportButton.gameObject.SetActive(id != null && !NetworkManager.IsMe(id));
    }

    public void SetInfo(int round, string playerID, bool isChoose, string text, GameStateJson.eConfirmState confirmState)
    {
        SetPlayer(round, playerID, confirmState);
        paintRT = null;
        rawImage.enabled = false;
        if (confirmState == GameStateJson.eConfirmState.NoValue || string.IsNullOrEmpty(text))
        {
            text = "（没有作答）";
        }
        contentText.text = (isChoose ? "选择了题目<br>" : "猜测是<br>") + text;
    }

    public void SetInfo(int round, string playerID, string question, RenderTexture rt, GameStateJson.eConfirmState confirmState)
    {
        SetPlayer(round, playerID, confirmState);
        paintRT = rt;
        rawImage.enabled = true;
        // When no texture is given, the cached one is shown but paintRT stays null, so a report
        // carries no drawing.
        rawImage.texture = rt != null ? rt : GameStateController.instance.FetchRewindCache(playerID, true);
        contentText.text = "画出了<br>" + question;
    }

    public void OnReportClicked()
    {
        if (reportWindow.isActiveAndEnabled) return;
        reportWindow.reportingUser = playerID;
        reportWindow.reportingPaintData = paintRT;
        reportWindow.reportingUUID = uuid;
        StartCoroutine(reportWindow.FadeIn(0, 0.25f));
    }
}
