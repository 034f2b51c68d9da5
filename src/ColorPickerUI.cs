/*
 * Colour picker driven by pointer events. Pressing or dragging shows the picker canvas, and each
 * drag position over the pick area is mapped to a pixel of a palette texture, which becomes the
 * current colour. The drag point is converted to the area's local space, normalised to 0..1 on
 * each axis, then scaled into the palette, skipping a border of boundaryPixelSize pixels. The
 * chosen colour goes to ColorManager, to the picker and presenter images and, if present, to a
 * half-transparent shadow.
 */
using System;
using com.unity.mgobe;
using DefaultNamespace;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Pair = System.Tuple<string, double>;

public class ColorPickerUI : MonoBehaviour,
    IBeginDragHandler, IEndDragHandler, IDragHandler, IPointerDownHandler, IPointerUpHandler
{
    public ColorManager colorManager;
    public Canvas colorPickerCanvas;
    public Camera rootCamera;

    public RectTransform colorPickArea;
    public Image colorPicker;
    public Image colorPresenter;
    public Texture2D colorPallet;
    /// <summary>
    /// Pixels skipped on each edge of the palette when sampling.
    /// </summary>
    public int boundaryPixelSize;

    private bool isDragging;
    private bool isPressing;

    void OnDragAndPressChanged()
    {
        // The canvas stays visible while either a press or a drag is active, so ending one while
        // the other continues does not hide it.
        colorPickerCanvas.enabled = isDragging || isPressing;
        // The picker swatch is refreshed from the manager's current colour sampled at 0.
        colorPicker.color = colorManager.CurrentColor.Evaluate(0);
    }
    public void OnBeginDrag(PointerEventData eventData)
    {
        isDragging = true;
        OnDragAndPressChanged();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        isDragging = false;
        OnDragAndPressChanged();
    }

    public void OnDrag(PointerEventData eventData)
    {
        Vector2 local;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            colorPickArea,
            eventData.position,
            rootCamera,
            out local);

        // 将点击区域转为 [-1,-1] ~ [1,1] 的坐标系（取色器以圆心为原点）
        var rect = colorPickArea.rect;
        // Dividing by half the size gives -1..1 only when local 0 is the rect's centre; points
        // outside the rect are clamped.
        float normalizedX = Mathf.Clamp(local.x / (rect.width * 0.5f), -1f, 1f);
        float normalizedY = Mathf.Clamp(local.y / (rect.height * 0.5f), -1f, 1f);

        // Remaps -1..1 to 0..1: -1 gives 0, 0 gives 0.5 and 1 gives 1.
        normalizedX = normalizedX * 0.5f + 0.5f;
        normalizedY = normalizedY * 0.5f + 0.5f;

        // Example: a 256-pixel palette with boundaryPixelSize 8 gives checkRange 240. normalizedX
        // 0.5 picks x = 8 + 120 = 128, and 1.0 picks 248, clamped to the last inner pixel 247.
        int checkRange = colorPallet.width - boundaryPixelSize * 2;
        int checkRangeY = colorPallet.height - boundaryPixelSize * 2;
        // GetPixel needs the palette texture to be readable.
        Color selected = colorPallet.GetPixel(
            Mathf.Clamp(boundaryPixelSize + (int) (checkRange * normalizedX), boundaryPixelSize,
                colorPallet.width - boundaryPixelSize - 1),
            Mathf.Clamp(boundaryPixelSize + (int) (checkRangeY * normalizedY), boundaryPixelSize,
                colorPallet.height - boundaryPixelSize - 1)
        );
        colorManager.SetColor(selected);
        colorPicker.color = selected;
        colorPresenter.color = selected;

        if (colorPicker.TryGetComponent<LeTai.TrueShadow.TrueShadow>(out var shadow))
        {
            // Alpha is lowered only for the shadow; the picker and presenter already hold opaque
            // copies, since Color is a struct.
            selected.a = 0.5f;
            shadow.Color = selected;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        isPressing = true;
        OnDragAndPressChanged();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isPressing = false;
        OnDragAndPressChanged();
    }

    void OnEnable()
    {
        // Shows the manager's colour whenever the picker is enabled, since OnDrag updates the
        // presenter only while dragging.
        colorPresenter.color = colorManager.CurrentColor.Evaluate(0);
    }
}
