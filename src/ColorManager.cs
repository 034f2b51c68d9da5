/*
 * Keeps the pen colour as a gradient with the same colour and alpha at both ends. SetColor copies
 * it to GameManager.instance.penColor when that instance exists, and Start applies the colour at
 * position 0 again.
 */
using UnityEngine;

namespace DefaultNamespace
{
    // 当前画笔颜色：以渐变保存（单色），同步给绘画插件的画笔
    public class ColorManager : MonoBehaviour
    {
        public Gradient CurrentColor = new Gradient();

        private void Start()
        {
            SetColor(CurrentColor.Evaluate(0));
        }

        public void SetColor(Color c)
        {
            CurrentColor.SetKeys(
                new[] { new GradientColorKey(c, 0), new GradientColorKey(c, 1) },
                new[] { new GradientAlphaKey(c.a, 0), new GradientAlphaKey(c.a, 1) });
            if (IndieStudio.DrawingAndColoring.Logic.GameManager.instance != null)
            {
                IndieStudio.DrawingAndColoring.Logic.GameManager.instance.penColor = c;
            }
        }
    }
}
