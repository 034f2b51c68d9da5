// Stand-in for the HYKB SDK's sign-in listener classes.
using com.m3839.sdk.bean;

namespace com.m3839.sdk.listener
{
    public abstract class HykbInitListener
    {
        public abstract void OnInitSuccess(HykbUser user);
        public abstract void OnInitError(int code, string message);
        public abstract void OnSwitchUser(bool switchUser, int code, HykbUser user);
    }

    public abstract class HykbLoginListener
    {
        public abstract void OnLoginFinished(bool login, int code, HykbUser user);
    }
}
