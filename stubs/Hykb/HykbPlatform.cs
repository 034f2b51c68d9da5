// Stand-in for the HYKB (好游快爆) sign-in SDK: signs in one local user of this device.
using com.m3839.sdk.bean;
using com.m3839.sdk.listener;
using UnityEngine;

namespace com.m3839.sdk
{
    public static class HykbPlatform
    {
        private static bool initOk;
        private static HykbUser user;

        public static bool isInitOk() => initOk;

        public static void initSdk(string gameId, int orientation, HykbInitListener listener)
        {
            initOk = true;
            Debug.Log($"[快爆] 初始化 {gameId}");
            listener.OnInitSuccess(user);
        }

        public static void login(HykbLoginListener listener)
        {
            if (!initOk)
            {
                listener.OnLoginFinished(false, 1001, null);
                return;
            }
            var id = SystemInfo.deviceUniqueIdentifier;
            user = new HykbUser(id, "快爆用户" + id.Substring(0, System.Math.Min(4, id.Length)));
            Debug.Log($"[快爆] 登录 {user.getNick()}");
            listener.OnLoginFinished(true, 0, user);
        }

        // the signed-in user of this device (another data folder is another device)
        public static HykbUser getUser() => user?.getUserId() == SystemInfo.deviceUniqueIdentifier ? user : null;
    }
}
