/*
 * Button handlers drive the HykbSDK: one initialises it with a game id in portrait mode, and the
 * others check an activation code, a gift code or the device's activation status. All three checks
 * pass the same fixed device string. Each SDK call gets a listener object that is created on first
 * use and then reused. The init and activation-check listeners hold a reference to this component,
 * which is how a successful init sets isInit and how a status check reveals the activation UI.
 * Results appear as toasts, and init code 2001 quits the application.
 */
using HykbAuxSDK;
using HykbAuxSDK.listener;
using UnityEngine;
using com.m3839.sdk.bean; //SDK模型类;

public class Main : MonoBehaviour
{
    /// <summary>
    /// Identifier passed to every activation and gift query; it is this constant, not a value read
    /// from the device.
    /// </summary>
    private string device = "12hjuysh2k2";
    private AuxInitListener initListener;
    private AuxActivationListener activationListener;
    private AuxGiftListener giftListener;
    private AuxActivationCheckListener checkListener;
    
    /// <summary>
    /// Set only by the init listener on code 1, so after a failed init it stays false and the init
    /// button can be pressed again.
    /// </summary>
    private bool isInit = false;
    public GameObject activationObj;

    // Start is called before the first frame update
    void Start()
    {
        // The activation UI starts hidden with its component disabled; showActivationUI reverses
        // both.
        activationObj.SetActive(false);
        activationObj.GetComponent<ActivationUI>().enabled = false;
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void OnInitClick()
    {
        
        // Blocks re-initialising only after success has been reported; a second click while the
        // first init is still pending is not blocked, because isInit is set in the callback.
        if (isInit)
        {
            return;
        }
        
        string aid = "YOUR_HYKB_GAME_ID";
        
        initListener = new AuxInitListener(this);
        HykbSDK.initSdk(aid,HykbContext.SCREEN_PORTRAIL,initListener);
    }

    public void OnActivationClick()
    {
        // Created on the first click and reused for later checks.
        if (activationListener == null)
        {
            activationListener = new AuxActivationListener();
        }
        
        HykbSDK.checkActivationCode(device, activationListener);
    }

    public void OnGiftClick()
    {
        if (giftListener == null)
        {
            giftListener = new AuxGiftListener();
        }
        
        HykbSDK.checkGiftCode(device, giftListener);
    }
    
    public void OnCustomActivationClick()
    {
        if (checkListener == null)
        {
            checkListener = new AuxActivationCheckListener(this);
        }
        
        HykbSDK.getActivationStatusByDevice(device, checkListener);
    }

    private void showActivationUI()
    {
        activationObj.SetActive(true);
        activationObj.GetComponent<ActivationUI>().enabled = true;
    }
    
    private class AuxActivationCheckListener : HykbAuxActivationCheckListener
    {
        private Main main;

        public AuxActivationCheckListener(Main main)
        {
            this.main = main;
        }

        /// <summary>
        /// Shows the activation UI only when the device is not activated.
        /// </summary>
        public override void OnActivationCheck(bool hasActivation)
        {
            if (!hasActivation)
            {
                main.showActivationUI();
            }
        }
    }

    private class AuxInitListener : HykbAuxInitListener
    {
        private Main main;

        public AuxInitListener(Main main)
        {
            this.main = main;
        }

        public override void OnInitFinished(int code, string message)
        {
            if (code == 1) //初始化成功
            {
                // Marks init as complete so later OnInitClick calls return at once.
                main.isInit = true;
                ToastUtils.showToast(message);
            }
            else if (code == 2001) //初始化失败，且需要退出游戏
            {
                Application.Quit();
            }
            else //其它错误
            {
                ToastUtils.showToast(message);
            }
        }
    }
    
    private class AuxActivationListener : HykbAuxActivationListener
    {
        public override void OnResult(int code, string message)
        {
            // Code 100 prefixes the message with an activation-code label; any other code shows
            // the SDK message alone.
            if (code == 100)
            {
                ToastUtils.showToast("激活码：" + message);
            }
            else
            {
                ToastUtils.showToast(message);
            }
        }
    }
    
    private class AuxGiftListener : HykbAuxGiftListener
    {
        public override void OnResult(int code, string message, string codeName)
        {
            // On code 100 the toast names the gift from codeName; otherwise the SDK message is
            // shown.
            if (code == 100)
            {
                ToastUtils.showToast("礼包名称：" + codeName);
            }
            else
            {
                ToastUtils.showToast(message);
            }
        }
    }
}
