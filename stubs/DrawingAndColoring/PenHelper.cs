// Stand-in for the Drawing & Coloring asset's helpers: sets the pen colour.
using IndieStudio.DrawingAndColoring.Logic;
using UnityEngine;

namespace IndieStudio.DrawingAndColoring.Helper
{
    public static class PenHelper
    {
        public static void SetPenColor(Color color)
        {
            if (GameManager.instance != null) GameManager.instance.penColor = color;
        }
    }
}
