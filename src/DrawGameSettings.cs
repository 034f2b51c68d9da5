/*
 * Settings asset loaded on first use from Resources under the name game_settings and cached in a
 * static field, which the Setting property returns. A single serialized devServer flag picks, in
 * each of four properties, between development and production values for the MGOBE app ID, key and
 * URL and the TCB URL. All four therefore always come from the same environment.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "game_settings", menuName = "Game/Settings")]
public class DrawGameSettings : ScriptableObject
{
    /// <summary>
    /// Cached after the first successful load and shared by all callers.
    /// </summary>
    private static DrawGameSettings instance;

    public static DrawGameSettings Setting
    {
        get
        {
            // Resources.Load returns null when no such asset exists, so the load is retried on
            // each access and callers receive null.
            if (instance == null) 
                instance = Resources.Load<DrawGameSettings>("game_settings");

            return instance;
        }
    }
    [SerializeField]
    private bool devServer;
    
    [SerializeField]
    private string hykbMgobeAPPID = "YOUR_MGOBE_APP_ID";
    [SerializeField]
    private string hykbMgobeKey = "YOUR_MGOBE_SECRET_KEY";
    [SerializeField]
    private string hykbMgobeURL = "mgobe-prod.example";
    /// <summary>
    /// Field initialisers are only defaults; values saved in the asset override them.
    /// </summary>
    [SerializeField]
    private string hykbTcbURL = "http://tcb-prod.example";
    [SerializeField]
    private string devMgobeAPPID = "YOUR_DEV_MGOBE_APP_ID";
    [SerializeField]
    private string devMgobeKey = "YOUR_DEV_MGOBE_SECRET_KEY";
    [SerializeField]
    private string devMgobeURL = "mgobe-dev.example";
    [SerializeField]
    private string devTcbURL = "http://tcb-dev.example";

    public string mgobeAPPID {
        get
        {
            if (devServer)
            {
                return devMgobeAPPID;
            }
            else
            {
                return hykbMgobeAPPID;
            }
        }
    }

    public string mgobeKey {
        get
        {
            if (devServer)
            {
                return devMgobeKey;
            }
            else
            {
                return hykbMgobeKey;
            }
        }
    }

    public string mgobeURL {
        get
        {
            if (devServer)
            {
                return devMgobeURL;
            }
            else
            {
                return hykbMgobeURL;
            }
        }
    }

    public string tcbURL {
        get
        {
            if (devServer)
            {
                return devTcbURL;
            }
            else
            {
                return hykbTcbURL;
            }
        }
    }
}
