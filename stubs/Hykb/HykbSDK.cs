// Stand-in for the HYKB aux SDK (init, activation code, gift code, activation status): nothing is ever activated.
using HykbAuxSDK.listener;
using UnityEngine;

namespace HykbAuxSDK
{
    public static class HykbContext
    {
        public const int SCREEN_PORTRAIL = 1;
    }

    public static class HykbSDK
    {
        public static void initSdk(string aid, int orientation, HykbAuxInitListener listener)
        {
            Debug.Log($"[快爆辅助] 初始化 {aid}");
            listener.OnInitFinished(1, "初始化成功");
        }

        public static void checkActivationCode(string device, HykbAuxActivationListener listener)
        {
            listener.OnResult(101, "激活码无效，本设备未激活");
        }

        public static void checkGiftCode(string device, HykbAuxGiftListener listener)
        {
            listener.OnResult(102, "本设备没有可领取的礼包", null);
        }

        public static void getActivationStatusByDevice(string device, HykbAuxActivationCheckListener listener)
        {
            listener.OnActivationCheck(false);
        }
    }

    public static class ToastUtils
    {
        public static void showToast(string msg)
        {
            // Only writes to the Unity log, whereas the SDK's toast shows the message on screen.
            Debug.Log("[Toast] " + msg);
        }
    }
}
