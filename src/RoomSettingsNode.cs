/*
 * A left/right picker that steps through a list of values and shows the current one. The owner
 * first supplies the values and a starting value with SetDataSourceAndIndex. After that, SetIndex
 * can reselect by value, and the arrow handlers move one step at a time, clamped to the ends of
 * the list. Every index change goes through OnIndexChanged, which enables each arrow only when
 * there is a value in its direction and formats the label.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RoomSettingsNode : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Button leftButton;
    public Button rightButton;
    public Image bg;
    public string formatIfDataIsInt;
    
    /// <summary>
    /// Filled by copying from the caller's list, so the caller can clear and reuse its list
    /// afterwards.
    /// </summary>
    [System.NonSerialized] public List<object> dataSource;
    [System.NonSerialized] public int currentDataIndex;

    public object GetCurrentData()
    {
        return dataSource[currentDataIndex];
    }
    
    public void SetDataSourceAndIndex(List<object> data, object nowData)
    {
        // A value missing from the list (IndexOf gives -1) selects the first entry; boxed ints
        // match by value because List.IndexOf compares with Equals.
        var index = data.IndexOf(nowData);

        if (index < 0 || index >= data.Count)
        {
            index = 0;
        }
            
        currentDataIndex = index;
        
        // Cleared and refilled rather than replaced, so the same list instance is kept across
        // calls.
        dataSource ??= new ();
        dataSource.Clear();
        dataSource.AddRange(data);
        OnIndexChanged();
    }

    public void SetIndex(object nowData)
    {
        if(dataSource == null)
        {
            throw new System.InvalidOperationException("必须先设置DataSource，才能调用SetIndex方法");
        }
        
        var index = dataSource.IndexOf(nowData);

        if (index < 0 || index >= dataSource.Count)
        {
            index = 0;
        }
            
        currentDataIndex = index;

        OnIndexChanged();
    }
    
    public void OnLeftClicked()
    {
        // At index 0 the clamp leaves nextIndex unchanged, so nothing animates or updates.
        var nextIndex = currentDataIndex - 1;
        
        if (nextIndex < 0)
        {
            nextIndex = 0;
        }
        
        if (nextIndex != currentDataIndex)
        {
            // Completing any running jump first makes the new jump start from the resting position
            // rather than mid-air.
            text.transform.DOKill(true);
            text.transform.DOLocalJump(text.transform.localPosition, 50, 1, 0.25f);
            currentDataIndex = nextIndex;
            OnIndexChanged();
        }
    }

    public void OnRightClicked()
    {
        var nextIndex = currentDataIndex + 1;
        // With an empty data source, nextIndex becomes -1, which OnIndexChanged shows as invalid
        // data with both arrows disabled.
        var maxIndex = dataSource.Count;
        if (nextIndex >= maxIndex)
        {
            nextIndex = maxIndex - 1;
        }

        if (nextIndex != currentDataIndex)
        {
            text.transform.DOKill(true);
            text.transform.DOLocalJump(text.transform.localPosition, 50, 1, 0.25f);
            currentDataIndex = nextIndex;
            OnIndexChanged();
        }
    }
    
    private void OnIndexChanged()
    {
        if (currentDataIndex == -1)
        {
            text.text = "数据不正确";
            leftButton.interactable = false;
            rightButton.interactable = false;
            return;
        }
        
        leftButton.interactable = currentDataIndex > 0;
        rightButton.interactable = currentDataIndex < dataSource.Count - 1;
        var result = dataSource[currentDataIndex];
        // Ints use formatIfDataIsInt as a string.Format pattern when it is set, e.g. a pattern
        // {0}s shows 30 as 30s; other values use ToString, and Default in any letter case is
        // replaced by the default dictionary display name.
        if (result is int intValue)
        {
            text.text = !string.IsNullOrEmpty(formatIfDataIsInt) ? string.Format(formatIfDataIsInt, intValue) : intValue.ToString();
        }
        else
        {
            text.text = result.ToString();
            if (text.text.Equals("Default", System.StringComparison.OrdinalIgnoreCase))
            {
                text.text = Constants.DefaultDictDisplayName;
            }
        }
    }
}
