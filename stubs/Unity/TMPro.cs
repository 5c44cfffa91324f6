// Stand-in for TextMesh Pro (namespace TMPro): text components, input field, dropdown, font asset and a
// plain text layout (textInfo): one line per '\n', a fixed line height from fontSize and spacing, rich
// text tags not counted, vertex colours per visible character. No glyphs are drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    [System.Flags]
    public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;            // index in the source text
        public int lineNumber;
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;      // first of the glyph's four vertices in meshInfo[materialReferenceIndex]
        public Color32 color;
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex;
        public int characterCount;
        public float ascender;       // top of the line, in the text rect's local space
        public float lineHeight;
    }

    public struct TMP_MeshInfo
    {
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo;
        public TMP_LineInfo[] lineInfo;
        public TMP_MeshInfo[] meshInfo;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        TMP_TextInfo m_Info;
        string m_InfoKey;

        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public float lineSpacing;
        public float paragraphSpacing;
        public bool richText = true;

        float LineHeight => fontSize * 1.2f;
        float LineGap => LineHeight + (lineSpacing + paragraphSpacing) * 0.01f * fontSize;

        /// <summary>Height of all lines: each '\n' starts a new line.</summary>
        public float preferredHeight
        {
            get
            {
                if (m_Text.Length == 0) return 0f;
                int lines = 1;
                foreach (char c in m_Text) if (c == '\n') lines++;
                return LineHeight + (lines - 1) * LineGap;
            }
        }

        /// <summary>The layout of the current text, rebuilt when text, size, spacing, colour or rect change.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_Info == null || m_Info.textComponent != this || m_InfoKey != InfoKey()) ForceMeshUpdate();
                return m_Info;
            }
        }

        /// <summary>
        /// Both arguments are ignored, and every call rebuilds textInfo. In TextMesh Pro,
        /// ignoreActiveState lets an inactive object update, and forceTextReparsing forces the text
        /// to be parsed again.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_InfoKey = InfoKey();
            m_Info = BuildInfo();
        }

        /// <summary>Nothing is drawn: vertex colours live in textInfo.meshInfo.</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        string InfoKey()
        {
            var rt = rectTransform;
            Color c = color;
            return string.Join("|", m_Text, fontSize, lineSpacing, paragraphSpacing, richText, c.r, c.g, c.b, c.a,
                rt != null ? rt.rect.height : 0f, rt != null ? rt.pivot.y : 0f);
        }

        TMP_TextInfo BuildInfo()
        {
            var rt = rectTransform;
            float top = rt != null ? rt.rect.height * (1f - rt.pivot.y) : 0f;
            var chars = new List<TMP_CharacterInfo>();
            var lines = new List<TMP_LineInfo> { new TMP_LineInfo { ascender = top, lineHeight = LineHeight } };
            var colors = new List<Color32>();
            var colorStack = new Stack<Color32>();
            Color32 current = color;

            for (int i = 0; i < m_Text.Length; i++)
            {
                char c = m_Text[i];
                int close = c == '<' && richText ? m_Text.IndexOf('>', i + 1) : -1;
                if (close > i + 1 && m_Text.IndexOf('<', i + 1, close - i - 1) < 0)
                {
                    string tag = m_Text.Substring(i + 1, close - i - 1);
                    if (ApplyTag(tag, colorStack, ref current) || char.IsLetter(tag[0]) || tag[0] == '/')
                    {
                        i = close;
                        continue;
                    }
                }

                var ci = new TMP_CharacterInfo
                {
                    character = c, index = i, lineNumber = lines.Count - 1, isVisible = !char.IsWhiteSpace(c),
                    color = current
                };
                if (ci.isVisible)
                {
                    ci.vertexIndex = colors.Count;
                    for (int v = 0; v < 4; v++) colors.Add(current);
                }
                chars.Add(ci);
                var line = lines[lines.Count - 1];
                if (line.characterCount == 0) line.firstCharacterIndex = chars.Count - 1;
                line.characterCount++;
                lines[lines.Count - 1] = line;
                if (c == '\n')
                    lines.Add(new TMP_LineInfo { ascender = top - lines.Count * LineGap, lineHeight = LineHeight });
            }

            return new TMP_TextInfo
            {
                textComponent = this,
                characterCount = chars.Count,
                lineCount = chars.Count == 0 ? 0 : lines.Count,
                characterInfo = chars.ToArray(),
                lineInfo = lines.ToArray(),
                meshInfo = new[] { new TMP_MeshInfo { colors32 = colors.ToArray() } }
            };
        }

        // <color=...>, <#rrggbb> and </color> change the vertex colour; other tags only vanish.
        static bool ApplyTag(string tag, Stack<Color32> stack, ref Color32 current)
        {
            if (tag == "/color")
            {
                if (stack.Count > 0) current = stack.Pop();
                return true;
            }
            string value = tag.StartsWith("#") ? tag : tag.StartsWith("color=") ? tag.Substring(6).Trim('"') : null;
            if (value == null || !ColorUtility.TryParseHtmlString(value, out Color parsed)) return false;
            stack.Push(current);
            current = parsed;
            return true;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        string m_Text = "";
        bool m_RichText = true;
        int m_Anchor, m_Focus;

        public TMP_Text textComponent;
        public bool shouldHideSoftKeyboard;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public UnityEvent<string> onSelect = new UnityEvent<string>();

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (value == m_Text) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(m_Text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            m_Text = value ?? "";
            if (textComponent != null) textComponent.text = m_Text;
            selectionAnchorPosition = m_Anchor;
            selectionFocusPosition = m_Focus;
        }

        public bool richText
        {
            get => m_RichText;
            set
            {
                m_RichText = value;
                if (textComponent != null) textComponent.richText = value;
            }
        }

        public int selectionAnchorPosition { get => m_Anchor; set => m_Anchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_Focus; set => m_Focus = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringAnchorPosition { get => selectionAnchorPosition; set => selectionAnchorPosition = value; }
        public int selectionStringFocusPosition { get => selectionFocusPosition; set => selectionFocusPosition = value; }
        public int caretPosition { get => m_Focus; set => selectionAnchorPosition = selectionFocusPosition = value; }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }

        /// <summary>Focuses the field: it becomes the EventSystem's selected object.</summary>
        public void ActivateInputField() { Select(); }

        public void ForceLabelUpdate()
        {
            if (textComponent == null) return;
            textComponent.text = m_Text;
            textComponent.ForceMeshUpdate();
        }

        /// <summary>
        /// Unlike TMP_InputField, this override does not call base.OnSelect, so Selectable's
        /// selection state transition does not run. It also does not start editing the text.
        /// </summary>
        public override void OnSelect(BaseEventData eventData) { onSelect.Invoke(m_Text); }
    }

    public class TMP_Dropdown : Selectable
    {
        [System.Serializable]
        public class OptionData
        {
            public string text;

            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        int m_Value;

        public List<OptionData> options = new List<OptionData>();
        public TMP_Text captionText;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        /// <summary>Index of the chosen option; ignored while there are no options.</summary>
        public int value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(int input) { Set(input, false); }

        /// <summary>
        /// When there are no options, this stub leaves the caption unchanged. Unity's dropdown sets
        /// the caption to an empty string in that case.
        /// </summary>
        public void RefreshShownValue()
        {
            if (captionText != null && m_Value >= 0 && m_Value < options.Count)
                captionText.text = options[m_Value].text;
        }

        /// <summary>
        /// The comparison uses the clamped value. With three options and value 2, setting 5 clamps
        /// to 2 and returns silently. Unity compares the raw input, so it would assign 2 again and
        /// invoke onValueChanged.
        /// </summary>
        void Set(int input, bool notify)
        {
            if (options.Count == 0) return;
            int v = Mathf.Clamp(input, 0, options.Count - 1);
            if (v == m_Value) return;
            m_Value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
