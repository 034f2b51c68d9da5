/*
 * Builds JSON command strings shaped {"Command":name,"Args":value}, taking the name from nameof of
 * each nested class, so renaming a class changes what is sent to the server.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

// 发给游戏服务器的指令
public static class NetworkCommand
{
    static string Make(string command, object args = null)
    {
        // Commands without arguments still carry an Args member, serialized as null.
        return JsonConvert.SerializeObject(new { Command = command, Args = args });
    }

    public static class GetCurrentStage
    {
        public static string Get() => Make(nameof(GetCurrentStage));
    }

    public static class FetchPaintCache
    {
        /// <summary>
        /// The player id list is sent as a JSON array in Args.
        /// </summary>
        public static string Get(List<string> playerIDs) => Make(nameof(FetchPaintCache), playerIDs);
    }

    public static class PlayerReady
    {
        public static string Get() => Make(nameof(PlayerReady));
    }

    public static class PlayerCancelReady
    {
        public static string Get() => Make(nameof(PlayerCancelReady));
    }

    public static class PlayerChooseWord
    {
        public static string Get(int index) => Make(nameof(PlayerChooseWord), index);
    }

    // 画作分块提交
    public static class PlayerSubmitPaint
    {
        /// <summary>
        /// The first of two chunks sends Args like {"index":0,"count":2,"paint":"..."}.
        /// </summary>
        public static string Get(int index, int count, string paint) => Make(nameof(PlayerSubmitPaint), new { index, count, paint });
    }

    public static class PlayerSubmitAnswer
    {
        public static string Get(string answer) => Make(nameof(PlayerSubmitAnswer), answer);
    }

    // 评选阶段选择一名玩家的画作
    public static class PlayerRate
    {
        public static string Get(string playerID) => Make(nameof(PlayerRate), playerID);
    }
}
