using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Adds a blank, full-width row at the end of a scroll view's content so rows above the on-screen
/// keyboard can still scroll into view.
/// </summary>
public class AndroidKeyboardContentSpacer : MonoBehaviour
{
    [Header("Manual spacer height")]
    public float keyboardSpacerHeight = 350f;

    public ScrollRect scroll;      // the panel/scroll that contains this row
    public TMP_InputField input;     // TMP field in this row

    RectTransform spacer;
    float _baseHeight;

    void Awake()
    {
        // With no scroll content or input field the component disables itself, so Update and the
        // spacer logic never run.
        if (scroll == null || scroll.content == null || input == null) { enabled = false; return; }

        // Create (or reuse) a spacer under ScrollView Content
        var existing = scroll.content.Find("KeyboardSpacer");
        if (existing != null) spacer = existing as RectTransform;
        else
        {
            var go = new GameObject("KeyboardSpacer", typeof(RectTransform), typeof(LayoutElement));
            spacer = go.transform as RectTransform;
            spacer.SetParent(scroll.content, false); // appears below your rows
        }
        // Moved to last on every Awake so it stays below rows that were added later.
        spacer.SetAsLastSibling();

        // full-width, zero height layout (stable under VerticalLayoutGroup)
        spacer.anchorMin = new Vector2(0, 0);
        spacer.anchorMax = new Vector2(1, 0);
        spacer.pivot = new Vector2(0.5f, 0);
        // The starting height is stored so the spacer can be returned to it after the keyboard
        // closes.
        _baseHeight = spacer.sizeDelta.y;

        
    }

    void Update()
    {
       
    }

    void SetSpacerHeight(float h)
    {
        var s = spacer.sizeDelta; s.y = h; spacer.sizeDelta = s;
        var le = spacer.GetComponent<LayoutElement>();
        // Under a layout group the height comes from preferredHeight; sizeDelta is set as well for
        // content with no layout group.
        if (le != null) le.preferredHeight = h;
    }
}
