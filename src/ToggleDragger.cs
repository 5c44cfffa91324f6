using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Adds click-dragging to Toggle cells. Starting a drag on a toggle sets the
/// "paint value" = NOT its current state. Every toggle the pointer enters during
/// the drag gets set to that value. (Drag from empty -> paints checks; drag from
/// checked -> clears them.) The click that ends a drag is swallowed.
/// </summary>
public class ToggleDragger : MonoBehaviour,
    IBeginDragHandler, IDragHandler, IEndDragHandler,
    IPointerEnterHandler, IPointerClickHandler
{
    /// <summary>
    /// Static, so every toggle shares one paint state during a drag; only one drag can be in
    /// progress at a time.
    /// </summary>
    private static bool         s_Painting;
    private static bool         s_PaintValue;
    private static bool         s_SwallowClick;
    private        Toggle       toggle;

    private void Awake()
    {
        toggle = GetComponent<Toggle>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        s_Painting = true;
        s_PaintValue = !toggle.isOn;
        s_SwallowClick = true;
        // The pointer entered this cell before painting began, so OnPointerEnter skipped it; it is
        // painted here instead.
        ApplyPaint(toggle);
    }

    /// <summary>
    /// Unity sends begin and end drag only to objects that also handle OnDrag, so this stays even
    /// though it is empty.
    /// </summary>
    public void OnDrag(PointerEventData eventData) { }

    public void OnEndDrag(PointerEventData eventData)
    {
        s_Painting = false;
        s_SwallowClick = false;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!s_Painting) return;
        ApplyPaint(toggle);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (s_SwallowClick)
        {
            s_SwallowClick = false;
            eventData.Use();
        }
    }

    /// <summary>Sets the incoming toggle to the current paint value.</summary>
    private void ApplyPaint(Toggle t)
    {
        if (t == null) return;
        if (t.isOn == s_PaintValue) return;
        t.isOn = s_PaintValue;
    }
}
