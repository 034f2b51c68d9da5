/*
 * Every request goes through Call. It joins tcbURL, stripped of trailing slashes, with the path,
 * sends a GET when body is null and a JSON POST otherwise, and parses the reply body as JSON into
 * T. A non-success status, a timeout or a parse error leaves the task faulted, so callback
 * receives the caller's fallback and a warning is logged. Report passes no callback, so its
 * outcome shows only as a logged warning on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

// 与TCB后端通信：封禁查询、词库与公告、举报（敏感词过滤由WordFilter经Call请求）。失败时回调 -1 或 null
public static class TcbUtil
{
    public class KeyWordsInfo
    {
        public List<string> wordKey;
        public string notice;
    }

    /// <summary>
    /// Shared by all calls. A request that runs over 10 seconds ends as a failure and yields the
    /// fallback.
    /// </summary>
    static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    // 在线程池请求，每帧检查一次任务状态
    internal static IEnumerator Call<T>(string path, object body, Action<T> callback, T fallback)
    {
        var url = DrawGameSettings.Setting.tcbURL.TrimEnd('/') + path;
        var task = Task.Run(async () =>
        {
            using var response = body == null
                ? await http.GetAsync(url)
                : await http.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        });
        // TaskStatus orders RanToCompletion before Canceled and Faulted, so the loop ends on any
        // finished state.
        while (task.Status < TaskStatus.RanToCompletion)
        {
            yield return null;
        }
        if (task.Status == TaskStatus.RanToCompletion)
        {
            callback?.Invoke(task.Result);
        }
        else
        {
            Debug.LogWarning($"TCB请求{path}失败：{task.Exception?.GetBaseException().Message}");
            callback?.Invoke(fallback);
        }
    }

    // 解封时间（Unix毫秒），0为未封禁
    public static IEnumerator GetBan(string userId, Action<long> callback) =>
        Call("/GetBan?userId=" + Uri.EscapeDataString(userId), null, callback, -1L);

    public static IEnumerator GetKeyWords(string name, Action<KeyWordsInfo> callback) =>
        Call("/GetKeyWords?name=" + Uri.EscapeDataString(name), null, callback, null);

    public static IEnumerator Report(string playerId, string targetPlayerId, string paint, string roomId, string note) =>
        Call<object>("/Report", new { playerId, targetPlayerId, paint, roomId, note }, null, null);
}
