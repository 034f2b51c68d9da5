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
    
    [System.NonSerialized] public List<object> dataSource;
    [System.NonSerialized] public int currentDataIndex;

    public object GetCurrentData()
    {
        return dataSource[currentDataIndex];
    }
    
    public void SetDataSourceAndIndex(List<object> _data, object nowData)
    {
        var _nowState = _data.IndexOf(nowData);

        if (_nowState < 0 || _nowState >= _data.Count)
        {
            _nowState = 0;
        }
            
        currentDataIndex = _nowState;
        
        dataSource ??= new ();
        dataSource.Clear();
        dataSource.AddRange(_data);
        OnIndexChanged();
    }

    public void SetIndex(object nowData)
    {
        if(dataSource == null)
        {
            throw new System.InvalidOperationException("必须先设置DataSource，才能调用SetIndex方法");
        }
        
        var _nowState = dataSource.IndexOf(nowData);

        if (_nowState < 0 || _nowState >= dataSource.Count)
        {
            _nowState = 0;
        }
            
        currentDataIndex = _nowState;

        OnIndexChanged();
    }
    
    public void OnLeftClicked()
    {
        var nextIndex = currentDataIndex - 1;
        
        if (nextIndex < 0)
        {
            nextIndex = 0;
        }
        
        if (nextIndex != currentDataIndex)
        {
            text.transform.DOKill(true);
            text.transform.DOLocalJump(text.transform.localPosition, 50, 1, 0.25f);
            currentDataIndex = nextIndex;
            OnIndexChanged();
        }
    }

    public void OnRightClicked()
    {
        var nextIndex = currentDataIndex + 1;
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
