/*
 * Edits room settings in a dialog and hands the result back through one callback. SyncSettings has
 * to be called before the dialog is used: it stores the callback and the starting properties,
 * hides the visibility and capacity sections when already in a room, and fills the five picker
 * nodes. Confirming reads every picker back into the stored properties and invokes the callback
 * with true. A background click, or a confirm by a non-owner, invokes it with false and the
 * current values. Either way the dialog is closed through the transition manager, and the dialog
 * mask is held for as long as the view is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

public class RoomSettingsView : MonoBehaviour
{
    public UIViewTransitionManager transitionManager;
    public DialogMasks mask;
    public GameObject tipText;
    public GameObject tipMask;
    public RoomSettingsNode dictNode;
    public RoomSettingsNode timeNode;
    public RoomSettingsNode roundNode;
    public RoomSettingsNode jieLongNode;
    public RoomSettingsNode capacityNode;
    public Toggle isPublic;
    public Toggle isPrivate;
    public GameObject publicSettings;
    public GameObject capacitySettings;
    public RectTransform windowRect;

    private bool isOwner;
    private bool isRoomPublic;
    private int roomCapacity;
    private DrawGameRoomCustomProperties currentProperty;
    private Action<bool, bool, int, DrawGameRoomCustomProperties> callback;

    private void OnEnable()
    {
        mask.RequireMask();
    }

    private void OnDisable()
    {
        mask.ReleaseMask();
    }

    public void OnBackgroundClicked()
    {
        // Cancel still reports the stored values, so the receiver must check the first argument
        // before using them.
        callback?.Invoke(false, isRoomPublic, roomCapacity, currentProperty);
        transitionManager.CloseRoomSettings();
    }

    public void OnConfirmClicked()
    {
        if (!isOwner)
        {
            OnBackgroundClicked();
            return;
        }
        
        isRoomPublic = isPublic.isOn;
        // The casts rely on SyncProperty having filled these pickers with boxed ints and the
        // dictionary picker with strings.
        roomCapacity = (int)capacityNode.GetCurrentData();
        currentProperty.loop = (int)roundNode.GetCurrentData();
        currentProperty.maxRound = (int)jieLongNode.GetCurrentData();
        currentProperty.paintTime = (int)timeNode.GetCurrentData();
        currentProperty.dictName = (string)dictNode.GetCurrentData();

        callback?.Invoke(true, isRoomPublic, roomCapacity, currentProperty);
        transitionManager.CloseRoomSettings();
    }

    public void SyncSettings(bool isInRoom, bool isMeOwner, bool isPublicRoom, int roomSize, DrawGameRoomCustomProperties properties, Action<bool, bool, int, DrawGameRoomCustomProperties> onPropertyChanged)
    {
        isOwner = isMeOwner;
        // Non-owners see the tip and its mask over the controls, and their confirm acts as a
        // cancel.
        tipMask.SetActive(!isMeOwner);
        tipText.SetActive(!isMeOwner);
        
        callback = onPropertyChanged;
        currentProperty = properties;
        isRoomPublic = isPublicRoom;
        
        publicSettings.SetActive(!isInRoom);
        capacitySettings.SetActive(!isInRoom);

        var sizeDelta = windowRect.sizeDelta;
        // The window is 586 high inside a room, where the visibility and capacity sections are
        // hidden, and 950 otherwise.
        sizeDelta.y = isInRoom ? 586 : 950;
        windowRect.sizeDelta = sizeDelta;
        
        SyncProperty(roomSize);
    }

    private void SyncProperty(int roomSize)
    {
        // The isPublic toggle is read back on confirm, so this starting choice is what gets
        // reported unless the user changes it.
        if (isRoomPublic)
        {
            isPublic.isOn = true;
        }
        else
        {
            isPrivate.isOn = true;
        }

        // One pooled list serves every node; each node copies the values, so clearing the list
        // before the next fill leaves earlier nodes intact.
        var pool = CollectionPool<List<object>, object>.Get();
        // A node's options are built only the first time; later calls only reselect by value,
        // falling back to the first option when the value is not listed.
        if ((dictNode.dataSource?.Count ?? 0) == 0)
        {
            pool.Clear();
            pool.AddRange(UserInfo.dictionarySelection);
            dictNode.SetDataSourceAndIndex(pool, currentProperty.dictName);
        }
        else
        {
            dictNode.SetIndex(currentProperty.dictName);
        }
        
        if ((timeNode.dataSource?.Count ?? 0) == 0)
        {
            pool.Clear();
            // Fixed option sets: paint time 30, 60 or 90, loops 1 to 5, max rounds 4 to 16, and
            // capacity 4, 8 or 12.
            pool.Add(30);
            pool.Add(60);
            pool.Add(90);
            timeNode.SetDataSourceAndIndex(pool, currentProperty.paintTime);
        }
        else
        {
            timeNode.SetIndex(currentProperty.paintTime);
        }

        if ((roundNode.dataSource?.Count ?? 0) == 0)
        {
            pool.Clear();
            pool.Add(1);
            pool.Add(2);
            pool.Add(3);
            pool.Add(4);
            pool.Add(5);
            roundNode.SetDataSourceAndIndex(pool, currentProperty.loop);
        }
        else
        {
            roundNode.SetIndex(currentProperty.loop);
        }
        
        if ((jieLongNode.dataSource?.Count ?? 0) == 0)
        {
            pool.Clear();
            pool.Add(4);
            pool.Add(5);
            pool.Add(6);
            pool.Add(7);
            pool.Add(8);
            pool.Add(9);
            pool.Add(10);
            pool.Add(11);
            pool.Add(12);
            pool.Add(13);
            pool.Add(14);
            pool.Add(15);
            pool.Add(16);
            jieLongNode.SetDataSourceAndIndex(pool, currentProperty.maxRound);
        }
        else
        {
            jieLongNode.SetIndex(currentProperty.maxRound);
        }
        
        if ((capacityNode.dataSource?.Count ?? 0) == 0)
        {
            pool.Clear();
            pool.Add(4);
            pool.Add(8);
            pool.Add(12);
            // Capacity is selected from the roomSize argument rather than a property field; e.g. a
            // roomSize of 6 is not listed, so 4 is selected.
            capacityNode.SetDataSourceAndIndex(pool, roomSize);
        }
        else
        {
            capacityNode.SetIndex(roomSize);
        }
    }
}
