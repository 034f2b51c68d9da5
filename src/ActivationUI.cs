/*
 * Each time the object is enabled, puts a fixed activation prompt in its text field.
 */
using TMPro;
using UnityEngine;

// 好游快爆示例场景：设备未激活时显示的激活提示
public class ActivationUI : MonoBehaviour
{
    public TextMeshProUGUI text;

    private void OnEnable()
    {
        text.text = "本设备尚未激活，请输入激活码后继续游戏";
    }
}
