// Stand-in for the HYKB installation / licence check: always "not installed / not genuine".
using System;
using System.Collections;
using com.m3839.sdk.bean;

namespace com.m3839.sdk
{
    public enum Status
    {
        NotInstallError,
        InstallValidation,
    }

    public static class CheckApkInstall
    {
        public static IEnumerator checkIsInstall(string gameId, Action<CheckApkInstallResult> callback)
        {
            yield return null;
            // Checks nothing, unlike the SDK's install check: one frame later, every call gets
            // NotInstallError, and gameId only fills the link.
            callback(new CheckApkInstallResult
            {
                status = Status.NotInstallError,
                msg = "未检测到好游快爆正版游戏",
                link = "https://www.3839.com/a/" + gameId + ".htm",
            });
        }
    }
}

namespace com.m3839.sdk.bean
{
    public class CheckApkInstallResult
    {
        public Status status;
        public string msg;
        public string link;
    }
}
