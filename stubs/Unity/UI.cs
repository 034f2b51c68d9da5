// Stand-in for Unity UI (UnityEngine.UI): widget state and callbacks, no drawing or raycasts.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI;

/// <summary>
/// Unlike Unity, which keeps a grouped toggle on when it is the group's only one on and switching
/// off is not allowed, this stub lets any toggle go off.
/// </summary>
public class Graphic : MonoBehaviour
{
    public Color color { get; set; } = Color.white;
    public RectTransform rectTransform => (RectTransform)transform;
}

public class Image : Graphic
{
    Sprite over;
    public Sprite sprite { get; set; }
    public Sprite overrideSprite { get => over ?? sprite; set => over = value; }
    public float fillAmount = 1;
}

public class RawImage : Graphic
{
    public Texture texture { get; set; }
}

public class Selectable : MonoBehaviour
{
    public bool interactable { get; set; } = true;
}

public class Button : Selectable { }

public class ToggleGroup : MonoBehaviour
{
    internal readonly List<Toggle> toggles = new();
}

public class Toggle : Selectable
{
    public class ToggleEvent : UnityEvent<bool> { }
    public ToggleEvent onValueChanged = new();
    ToggleGroup g;
    bool on;
    public ToggleGroup group { get => g; set { g?.toggles.Remove(this); g = value; g?.toggles.Add(this); } }
    // A change calls the listeners; turning on turns the others of the group off.
    public bool isOn
    {
        get => on;
        set
        {
            if (on == value) return;
            if (on = value) g?.toggles.ForEach(t => { if (t != this) t.isOn = false; });
            onValueChanged.Invoke(on);
        }
    }
}

public class ScrollRect : MonoBehaviour
{
    public Vector2 normalizedPosition { get; set; } = new(0, 1);
    public float verticalNormalizedPosition { get => normalizedPosition.y; set => normalizedPosition = new(normalizedPosition.x, value); }
}

public class GridLayoutGroup : MonoBehaviour
{
    public Vector2 cellSize { get; set; } = new(100, 100);
    public Vector2 spacing { get; set; }
}
