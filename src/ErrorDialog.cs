/*
 * One reusable dialog. Show replaces the text, buttons, callback and url of any dialog still open,
 * and either button closes it and reports which one was pressed. Close clears the callback before
 * deactivating and invoking it, so a callback that calls Show again keeps its new callback and the
 * dialog reopens. The yes button opens url first when one is set.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// 通用对话框：文本 + 最多两个按钮，按钮文字为 null 时隐藏该按钮
public class ErrorDialog : MonoBehaviour
{
    public TextMeshProUGUI text;
    public TextMeshProUGUI yesText;
    public TextMeshProUGUI noText;
    public Button yesButton;
    public Button noButton;

    private Action<bool> callback;
    private string url;

    public void Show(string text, string yes, string no = null, Action<bool> callback = null, string url = null)
    {
        Debug.Log($"[对话框] {text}");
        this.text.text = text;
        yesButton.gameObject.SetActive(yes != null);
        yesText.text = yes ?? string.Empty;
        noButton.gameObject.SetActive(no != null);
        noText.text = no ?? string.Empty;
        this.callback = callback;
        this.url = url;
        gameObject.SetActive(true);
    }

    public void OnYesClicked()
    {
        if (!string.IsNullOrEmpty(url))
        {
            Application.OpenURL(url);
        }
        Close(true);
    }

    public void OnNoClicked()
    {
        Close(false);
    }

    private void Close(bool yes)
    {
        var cb = callback;
        callback = null;
        gameObject.SetActive(false);
        cb?.Invoke(yes);
    }
}
