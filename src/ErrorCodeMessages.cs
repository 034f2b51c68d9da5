/*
 * Loads a table of error codes and messages from a TextAsset on a worker thread and serves lookups
 * through a static method. The text has two lines per entry: a numeric code, then its message.
 * Until loading finishes, or after the component is destroyed, lookups fall back to a generic text
 * that shows the code.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

public class ErrorCodeMessages : MonoBehaviour
{
    private static ErrorCodeMessages instance;
    /// <summary>
    /// Static and filled on the worker thread; lookups read it only after instance is set, which
    /// happens after the task ends.
    /// </summary>
    private static Dictionary<int, string> msg;

    [SerializeField]
    private TextAsset textAsset;

    /// <summary>
    /// 加载过程有很多IO操作和相对高比例的循环,可以通过多线程处理.
    /// 
    /// 文件需要先读取为字节再异步处理，为了以字节方式读取文件，可以使用TextAsset格式.
    /// </summary>
    IEnumerator Start()
    {
        var bytes = textAsset.bytes;//不允许子线程访问非本线程的引用类型
        
        //启动线程
        var task = Task.Run(() => Init(bytes));
        // Polls once per frame. Canceled and Faulted rank above RanToCompletion in TaskStatus, so
        // the loop also ends on failure, and instance is still set then.
        while (task.Status < TaskStatus.RanToCompletion)
        {
            yield return null;
        }

        instance = this;
        if (task.IsFaulted) Debug.LogException(task.Exception);
        else Debug.Log("更新ErrorCode成功");
    }

    void OnDestroy()
    {
        instance = null;
    }

    /// <summary>
    /// 因为任务执行在分离的线程中,如果访问Unity的API会抛出异常
    /// 解决办法:
    /// 使用传递方法对方式发送数据给线程执行.
    /// </summary>
    private static void Init(byte[] allCode)
    {
        // A fresh dictionary is created on each load, replacing any earlier table.
        msg = new Dictionary<int, string>();
        using (var stream = new MemoryStream(allCode))
        using (var sr = new StreamReader(stream))
        {
            while (sr.Peek() != -1) //不为-1时，继续读取
            {
                string code = sr.ReadLine();
                string message = sr.ReadLine();
                // int.Parse throws on a non-numeric code line and Add throws on a repeated code;
                // either one stops the load, keeping the entries read so far. An odd last line
                // gets a null message.
                msg.Add(int.Parse(code), message);
            }
        }
    }

    public static string GetErrorMessage(int errorCode)
    {
        // Checking instance first keeps lookups off the table while the worker may still be
        // filling it.
        if (instance != null && msg.TryGetValue(errorCode, out var str))
        {
            return str;
        }

        return "错误码:" + errorCode;
    }
}
