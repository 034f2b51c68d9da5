// Stand-in for the Drawing & Coloring asset's GameManager: turns pen strokes into LineRenderers under the drawing root.
using UnityEngine;

namespace IndieStudio.DrawingAndColoring.Logic
{
    public class GameManager : MonoBehaviour
    {
        public static GameManager instance;

        public Transform drawingRoot;
        public Color penColor = Color.black;
        public Material penMaterial;
        public float penWidth = 0.1f;

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void CleanCurrentShapeScreen()
        {
            foreach (var line in drawingRoot.GetComponentsInChildren<LineRenderer>()) Destroy(line.gameObject);
        }

        // 宿主输入的一笔
        public void DrawStroke(Vector3[] points)
        {
            var go = new GameObject("Line");
            go.transform.SetParent(drawingRoot, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = penMaterial;
            line.startWidth = line.endWidth = penWidth;
            line.startColor = line.endColor = penColor;
            line.positionCount = points.Length;
            line.SetPositions(points);
        }
    }
}
