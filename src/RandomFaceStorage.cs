/*
 * Data-only asset holding sprite arrays for body, face, hair and kit, plus background colours.
 */
using UnityEngine;

public sealed class RandomFaceStorage : ScriptableObject
{
    public Sprite[] body;
    public Sprite[] face;
    public Sprite[] hair;
    public Sprite[] kit;
    public Color[] background;
}
