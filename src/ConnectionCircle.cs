/*
 * Each ReleaseCircle undoes one RequireCircle, the count never goes below zero, and the object
 * stays active while any request remains.
 */
using UnityEngine;

// 联网等待时的转圈；按请求计数，计数大于 0 时显示（本物体）
public class ConnectionCircle : MonoBehaviour
{
    private int count;

    public bool IsOn => count > 0;

    public void RequireCircle()
    {
        count++;
        gameObject.SetActive(true);
    }

    public void ReleaseCircle()
    {
        count = Mathf.Max(0, count - 1);
        gameObject.SetActive(count > 0);
    }
}
