/*
 * Start runs as a coroutine that waits duration seconds of real time, unaffected by timeScale,
 * then deactivates the object.
 */
using System.Collections;
using UnityEngine;

// 启动时显示Logo，duration 秒后关闭自己
public class LogoSceneController : MonoBehaviour
{
    public float duration = 2f;

    private IEnumerator Start()
    {
        Debug.Log("显示Logo");
        yield return new WaitForSecondsRealtime(duration);
        gameObject.SetActive(false);
    }
}
