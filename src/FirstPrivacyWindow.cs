// 首次启动时的隐私协议窗口
public class FirstPrivacyWindow : FadeableView
{
    /// <summary>
    /// Set by OnConfirmClicked; nothing here resets it to false.
    /// </summary>
    public bool confirmClicked;

    public void OnConfirmClicked()
    {
        confirmClicked = true;
    }
}
