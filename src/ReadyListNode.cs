/*
 * Shows one player slot in the ready list. With no player it shows an empty placeholder; otherwise
 * it shows the avatar and the name, with an offline prefix when needed, plus owner, ready and kick
 * markers read from the player's profile and status. Clicking forwards the stored player ID to
 * parentView only while the kick marker is shown.
 */
using LeTai.TrueShadow;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ReadyListNode : MonoBehaviour
{
    public ReadyListView parentView;
    public RandomSample head;
    public TextMeshProUGUI nameText;
    public Image ownerIcon;
    public Image kickIcon;
    public Image kickRed;
    public Image readyIcon;
    public Image unknownMark;
    public TrueShadow outline;
    /// <summary>
    /// Set by SyncWithPlayerInfo and null for an empty slot; OnClick reads it.
    /// </summary>
    string playerID;

    public void SyncAsDisabled()
    {
        gameObject.SetActive(false);
    }

    public void SyncWithPlayerInfo(com.unity.mgobe.PlayerInfo player, bool isLeader, bool isMe, bool isInKickMode)
    {
        gameObject.SetActive(true);

        // A null player shows the slot as unknown, with every other marker hidden, and clears
        // playerID so clicks do nothing.
        if (player == null)
        {
            playerID = null;
            head.Empty();
            nameText.text = string.Empty;
            ownerIcon.enabled = false;
            kickIcon.enabled = false;
            kickRed.enabled = false;
            readyIcon.enabled = false;
            unknownMark.enabled = true;
            outline.enabled = false;
            return;
        }

        playerID = player.Id;

        // The profile is JSON holding the avatar seed; the status integer is read as a bit mask
        // for the ready flag.
        var userProps = JsonConvert.DeserializeObject<UserProperties>(player.CustomProfile);
        var sharedProps = (UserSharedBooleanMask)player.CustomPlayerStatus;

        outline.enabled = isMe;
        head.GenerateCharacter(userProps.userIconSeed);
        if (player.CommonNetworkState == com.unity.mgobe.NetworkState.CommonOffline)
        {
            nameText.text = "[离线] " + player.Name;
        }
        else
        {
            nameText.text = player.Name;
        }
        ownerIcon.enabled = isLeader;
        // Kick markers never show on the local player's own slot.
        kickIcon.enabled = isInKickMode && !isMe;
        kickRed.enabled = isInKickMode && !isMe;
        unknownMark.enabled = false;
        readyIcon.enabled = sharedProps[UserSharedBooleanType.IsReady];
    }

    public void OnClick()
    {
        // Kicks only when the marker is visible, a player is bound and the slot is active.
        if (kickIcon.enabled && playerID != null && gameObject.activeSelf)
        {
            parentView.OnKickHeadClicked(playerID);
        }
    }
}
