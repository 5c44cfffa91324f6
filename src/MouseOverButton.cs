/*
 * Swaps the system cursor to a hand texture while the pointer is over any object whose isButton is
 * set, and restores the default cursor once the pointer has left all of them.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class MouseOverButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Texture2D cursor;
    public bool isButton = true;

    /// <summary>
    /// Shared by every instance, so moving straight from one button onto an overlapping one keeps
    /// the hand until both exits have arrived.
    /// </summary>
    private static int hoverCount;
    private bool hovered;

    void Start()
    {
        // Replaces any texture assigned in the Inspector with the cursorHand resource.
        cursor = UnityEngine.Resources.Load<Texture2D>("cursorHand");
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!isButton) return;

        hovered = true;
        hoverCount++;
        Cursor.SetCursor(cursor, Vector2.zero, CursorMode.Auto);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!isButton) return;

        hovered = false;
        hoverCount = Mathf.Max(0, hoverCount - 1);

        if (hoverCount == 0)
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }

    private void OnDisable()
    {
        if (!hovered) return;

        hovered = false;
        hoverCount = Mathf.Max(0, hoverCount - 1);

        if (hoverCount == 0)
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }
}
