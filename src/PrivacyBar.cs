/*
 * Opens the user or privacy agreement window when a click lands on a TextMeshPro link with ID
 * "user" or "privacy".
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class PrivacyBar : MonoBehaviour, IPointerClickHandler
{
    public TextMeshProUGUI text;
    public AgreementWindows privacyWindow;
    public AgreementWindows userWindow;
    public void OnPointerClick(PointerEventData eventData)
    {
        // A null camera suits a screen-space overlay canvas; -1 means no link was hit, and other
        // IDs are ignored.
        var linkIndex = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, null);
        if (linkIndex != -1)
        {
            var linkInfo = text.textInfo.linkInfo;
            var link = linkInfo[linkIndex];
            var id = link.GetLinkID();
            if (id == "user")
            {
                userWindow.Show();
            }
            else if (id == "privacy")
            {
                privacyWindow.Show();
            }
        }
    }
}
