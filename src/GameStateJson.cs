/*
 * Plain data shape for the state the game server sends, read with Newtonsoft.Json: the stage,
 * server timestamps, round and loop counters, the question, paintings and answers, rewind data and
 * end-of-game results. Nested enums name the stages, rewind kinds and painting confirmation
 * states. The two JsonIgnore properties turn the millisecond timestamps into UTC DateTime values
 * without being serialized themselves.
 */
using System;
using System.Collections.Generic;
using com.unity.mgobe;
using Newtonsoft.Json;

// 游戏服务器下发的状态
public class GameStateJson
{
    public enum GameState
    {
        Prepare,
        PrepareTick,
        PaintTalking,
        Choosing,
        Painting,
        Answering,
        DecisionTime,
        RewindGuessing3,
        Rewinding,
        Rating,
        OwnerRating,
        OwnerRatingConfirmed,
        Final,
    }

    public enum Rewinding
    {
        Choose,
        Answer,
        Paint,
    }

    public enum eConfirmState
    {
        NoValue,
        ValueOnLine,
        ValueCopyOnLine,
        ValueCopyOffLine,
    }

    /// <summary>
    /// Confirmation state plus painting chunks for one player, used by RewindingPaints.
    /// </summary>
    public class PaintCache
    {
        public eConfirmState ConfirmState;
        public string[] Paint;
    }

    public GameState Stage;
    // 毫秒级时间戳
    public long StartServerUTC;
    public long CurrentServerUTC;
    public float TotalTickTime;
    public int Version;

    public int NowRound;
    public int TotalRound;
    public int NowLoop;
    public int TotalLoop;

    public string Question;
    public string[] Selection;
    public Dictionary<string, string[]> Paints;
    public string[] Paint;
    public string PrevPlayerID;
    public string ThisPlayerID;
    public string Text;
    public string Answer;
    public eConfirmState ConfirmState;
    public Rewinding RewindingType;
    public Dictionary<string, PaintCache> RewindingPaints;

    // 评选阶段参与评选的玩家
    public List<string> RatingPlayers;
    // 被奖励的玩家
    public string RewardPlayerID;
    // 结算时每名玩家的奖杯
    public Dictionary<string, int> Cups;

    [JsonIgnore]
    public DateTime StartUTC => new DateTime(StartServerUTC * PlayerState.ONE_MS_IN_TICKS + Constants.TickFrom1970, DateTimeKind.Utc);

    [JsonIgnore]
    public DateTime CurrentServerTime => new DateTime(CurrentServerUTC * PlayerState.ONE_MS_IN_TICKS + Constants.TickFrom1970, DateTimeKind.Utc);

    public PlayerInfo GetPrevPlayer() => UserInfo.FindPlayer(PrevPlayerID);
}
