// Stand-in for the NativeShare plugin: no share sheet here, so nothing is shared.
using System;
using System.Collections.Generic;
using UnityEngine;

public class NativeShare
{
    public enum ShareResult
    {
        Shared,
        NotShared,
    }

    private string title;
    private string text;
    private string url;
    private readonly List<string> targets = new List<string>();
    private Action<ShareResult, string> callback;

    /// <summary>
    /// Returns void, unlike the plugin's setters, which return the NativeShare for chaining.
    /// </summary>
    public void SetTitle(string title) => this.title = title;

    public void SetText(string text) => this.text = text;

    public void AddTarget(string target) => targets.Add(target);

    public void SetUrl(string url) => this.url = url;

    public void SetCallback(Action<ShareResult, string> callback) => this.callback = callback;

    public void Share()
    {
        Debug.Log($"[分享] {title}: {text} {url} -> {string.Join(",", targets)} (没有分享面板)");
        callback?.Invoke(ShareResult.NotShared, null);
    }
}
