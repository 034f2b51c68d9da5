/*
 * Component whose Start and Update bodies are empty, so attaching it has no runtime effect.
 */
using UnityEngine;

public class HYKBBadWordsFilter : MonoBehaviour
{
    void Start()
    {
       
    }

    void Update()
    {
       
    }
}
