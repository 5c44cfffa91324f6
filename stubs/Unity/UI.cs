// Stand-in for Unity's UI module (UnityEngine.UI and Canvas/CanvasGroup/RectTransformUtility): plain
// component state and events, no drawing and no raycasts. ContentSizeFitter sizes a rect to its text
// or its stacked children when layout is forced (Canvas.ForceUpdateCanvases, LayoutRebuilder) and each frame.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { ContentSizeFitter.FitAll(); }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public static class RectTransformUtility
    {
        /// <summary>The child's rect in root's local space, from local positions, pivots and sizes.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            // Unlike Unity, which encloses the corners of every RectTransform under child and maps
            // them through full transforms, this stub measures only the child's own rect and adds
            // up local positions up to root, ignoring rotation and scale.
            var rt = child as RectTransform;
            if (rt == null) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 size = new Vector3(rt.rect.width, rt.rect.height, 0f);
            Vector3 center = new Vector3((0.5f - rt.pivot.x) * size.x, (0.5f - rt.pivot.y) * size.y, 0f);
            for (Transform t = child; t != null && t != root; t = t.parent)
                center += t.localPosition;
            return new Bounds(center, size);
        }
    }
}

namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { ContentSizeFitter.FitAll(); }
    }

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        float m_FillAmount = 1f;

        public Sprite sprite;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Toggle : Selectable
    {
        bool m_IsOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) { m_IsOn = value; }
    }

    public class Slider : Selectable
    {
        float m_Value, m_MinValue, m_MaxValue = 1f;
        public bool wholeNumbers;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;
        public Vector2 velocity;

        /// <summary>1 is the top of the content, 0 its bottom (content scrolled up by its overflow).</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                float range = Overflow();
                // With no overflow this stub always gives 1 and otherwise reads
                // content.anchoredPosition.y directly, whereas Unity compares content and viewport
                // bounds and can give 0 when the content is not taller than the view.
                return range <= 0f ? 1f : 1f - content.anchoredPosition.y / range;
            }
            set
            {
                if (content == null) return;
                float range = Mathf.Max(0f, Overflow());
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * range);
            }
        }

        public void StopMovement() { velocity = Vector2.zero; }

        float Overflow()
        {
            if (content == null) return 0f;
            var view = viewport != null ? viewport : transform as RectTransform;
            return content.rect.height - (view != null ? view.rect.height : 0f);
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public bool childControlWidth;
        public bool childForceExpandWidth = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    /// <summary>With verticalFit PreferredSize, the rect's height follows a TMP text on it, or else
    /// the summed heights of its active children (LayoutElement.preferredHeight where set).</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit = FitMode.Unconstrained;

        void LateUpdate() { Fit(); }

        internal static void FitAll()
        {
            var fitters = new List<ContentSizeFitter>(FindObjectsOfType<ContentSizeFitter>());
            fitters.Sort((a, b) => Depth(b.transform).CompareTo(Depth(a.transform)));
            foreach (var f in fitters) f.Fit();
        }

        static int Depth(Transform t)
        {
            int d = 0;
            for (; t.parent != null; t = t.parent) d++;
            return d;
        }

        void Fit()
        {
            var rt = transform as RectTransform;
            // MinSize fits nothing in this stub, whereas Unity's fitter sets the height to the
            // minimum size.
            if (verticalFit != FitMode.PreferredSize || rt == null) return;
            float h = 0f;
            var text = GetComponent<TMPro.TMP_Text>();
            if (text != null)
                h = text.preferredHeight;
            else
            {
                for (int i = 0; i < rt.childCount; i++)
                {
                    var child = rt.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeSelf) continue;
                    var le = child.GetComponent<LayoutElement>();
                    // Child heights are summed with no spacing or padding, whether or not a layout
                    // group is present, whereas Unity takes the preferred height from layout
                    // components on the rect itself.
                    h += le != null && le.preferredHeight >= 0f ? le.preferredHeight : child.rect.height;
                }
            }
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
        }
    }

    /// <summary>Unity's legacy input field: only its type is asked for.</summary>
    public class InputField : Selectable { }
}
