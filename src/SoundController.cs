/*
 * Keeps only the current music type and logs changes. StopMusic and SwitchMusic do nothing when
 * nothing would change, while PlaySound logs every call.
 */
using UnityEngine;

// 这里没有音频设备：记录当前音乐并打印变化
public static class SoundController
{
    public enum MusicType
    {
        Lobby,
        Gaming,
        Rewinding,
    }

    public enum SoundType
    {
        RewindPopup,
    }

    /// <summary>
    /// Null means no music is playing.
    /// </summary>
    public static MusicType? CurrentMusic { get; private set; }

    public static void StopMusic()
    {
        if (CurrentMusic == null) return;
        CurrentMusic = null;
        Debug.Log("[音乐] 停止");
    }

    public static void SwitchMusic(MusicType music)
    {
        if (CurrentMusic == music) return;
        CurrentMusic = music;
        Debug.Log("[音乐] " + music);
    }

    public static void PlaySound(SoundType sound)
    {
        Debug.Log("[音效] " + sound);
    }
}
