/*
 * Builds an avatar from a seed: a System.Random seeded with it picks body, face, hair and kit
 * sprites and a background color in that fixed order. The same seed gives the same avatar while
 * the storage arrays and the pick order stay unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

// 由种子随机组合出的玩家头像
public class RandomSample : MonoBehaviour
{
    public RandomFaceStorage storage;
    public Image body;
    public Image face;
    public Image hair;
    public Image kit;
    public Image background;

    public void Empty()
    {
        // Hides the four sprite layers; the background image is left as is.
        body.enabled = face.enabled = hair.enabled = kit.enabled = false;
    }

    public void GenerateCharacter(int seed)
    {
        var random = new System.Random(seed);
        Pick(body, storage.body, random);
        Pick(face, storage.face, random);
        Pick(hair, storage.hair, random);
        Pick(kit, storage.kit, random);
        background.color = storage.background[random.Next(storage.background.Length)];
    }

    private static void Pick(Image image, Sprite[] sprites, System.Random random)
    {
        image.sprite = sprites[random.Next(sprites.Length)];
        image.enabled = true;
    }
}
