/*
 * Component whose Start and Update bodies are empty, so adding it to an object has no runtime
 * effect.
 */
using com.unity.mgobe;
using UnityEngine;

public class GetRoomDetailInsideEditor : MonoBehaviour
{
    void Start()
    {
       
    }

    void Update()
    {
       
    }
}
