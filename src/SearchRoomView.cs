/*
 * Dialog for typing a room ID to join. On enable it takes the mask and prefills the field from
 * cacheRoomID, which RoomListView sets from the clipboard.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SearchRoomView : FadeableView
{
    public DialogMasks mask;
    public RoomListView view;
    public string cacheRoomID;
    public TMP_InputField input;

    private void OnEnable()
    {
        mask.RequireMask();
        input.text = cacheRoomID ?? string.Empty;
    }

    private void OnDisable()
    {
        if (mask != null)
        {
            mask.ReleaseMask();
        }
    }

    public void OnCancelClick()
    {
        // Taps during a fade, or while inactive, are ignored so fade-outs do not overlap.
        if (isFadingIn || isFadingOut)
        {
            return;
        }
        if(!isActiveAndEnabled) 
            return;
        StartCoroutine(FadeOut(0f, 0.25f));
    }

    public void OnConfirm()
    {
        if (string.IsNullOrWhiteSpace(input.text))
        {
            SimpleAlertView.Show(2, "请输入正确的房间号", false);
            return;
        }
        
        // Non-blank text is handed to the list view's join.
        view.TryJoinRoom(input.text);
    }
}
