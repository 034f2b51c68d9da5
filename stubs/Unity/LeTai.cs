// Stand-in for the LeTai assets: True Shadow (a shadow's colour, on or off) and the Translucent Image namespace.
namespace LeTai.TrueShadow
{
    public class TrueShadow : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Color Color { get; set; } = new(0, 0, 0, .5f);
    }
}

namespace LeTai.Asset.TranslucentImage
{
    public class TranslucentImage : UnityEngine.UI.Image { }
}
