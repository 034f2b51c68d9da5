/*
 * Posts text to /WordFilter through TcbUtil.Call and passes on the parsed string.
 */
using System;
using System.Collections;

// 敏感词过滤，失败时回调 null
public static class WordFilter
{
    public static IEnumerator Filt(string text, Action<string> callback) => TcbUtil.Call("/WordFilter", new { text }, callback, null);
}
