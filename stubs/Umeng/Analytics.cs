// Stand-in for the Umeng analytics SDK: prints each call.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Umeng
{
    public static class Analytics
    {
        /// <summary>
        /// The key and channel are only logged; nothing is started or sent, unlike the Umeng SDK.
        /// </summary>
        public static void StartWithAppKeyAndChannelId(string appKey, string channelId) => Debug.Log($"[Umeng] StartWithAppKeyAndChannelId {appKey} {channelId}");

        public static void Event(string eventId, Dictionary<string, string> attributes) =>
            Debug.Log($"[Umeng] Event {eventId} {string.Join(" ", attributes.Select(p => p.Key + "=" + p.Value))}");

        public static void onPause() => Debug.Log("[Umeng] onPause");

        public static void onResume() => Debug.Log("[Umeng] onResume");

        public static void onKillProcess() => Debug.Log("[Umeng] onKillProcess");
    }
}
