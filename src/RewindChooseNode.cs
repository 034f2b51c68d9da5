/*
 * Controls one selectable tile of a player's drawing. SetRT binds a user ID and a render texture,
 * and with no texture it shows an unknown icon and blocks interaction. The toggle drives the
 * selection shadow, and MarkAsReward pops in a reward badge.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using LeTai.TrueShadow;
using TMPro;

public class RewindChooseNode : MonoBehaviour
{
    public RawImage rawImage;
    public Toggle interactionButton;
    public Image rewarded;
    public Image unknownIcon;
    public TrueShadow selectedShadow;
    public TextMeshProUGUI yoursText;

    /// <summary>
    /// Set by SetRT even when the texture is null.
    /// </summary>
    public string representingID;

    private void OnEnable()
    {
        selectedShadow.enabled = false;
    }

    private void OnDisable()
    {
        // Kills the badge's scale tween so it doesn't keep running on a disabled node.
        rewarded.rectTransform.DOKill();
        selectedShadow.enabled = false;
    }

    public void MarkAsReward()
    {
        rewarded.enabled = true;
        // The badge starts at zero scale and bounces up to full size over 0.25 s.
        rewarded.rectTransform.localScale = Vector3.zero;
        rewarded.rectTransform.DOScale(Vector3.one, 0.25f).SetEase(Ease.OutBounce);
    }

    public void SetRT(string userID, RenderTexture rt, bool clickable, bool isMine)
    {
        representingID = userID;
        // The reward badge is hidden on every rebind; only MarkAsReward shows it again.
        rewarded.enabled = false;

        if (rt == null)
        {
            rawImage.texture = null;
            unknownIcon.enabled = true;
            // Without a texture the tile is never clickable, whatever value clickable has.
            interactionButton.interactable = false;
            yoursText.enabled = false;
        }
        else
        {
            yoursText.enabled = isMine;
            rawImage.texture = rt;
            unknownIcon.enabled = false;
            interactionButton.interactable = clickable;
        }
    }

    public void OnToggleValueChanged(bool isOn)
    {
        selectedShadow.enabled = isOn;
    }
}
