/*
 * Wraps the selected text of a TMP input field in bold, italic or colour rich-text tags when a
 * button is pressed. Start wires the three buttons and clears the selection whenever the field is
 * selected. The tags are added as plain text, so they render as formatting only where the field
 * shows rich text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MyWysiwyg : MonoBehaviour
{
    public TMP_InputField inputField;
    public Button boldButton;
    public Button italicButton;
    public Button colorButton;
    public Color chosenColor = Color.red;

    void Start()
    {
        boldButton.onClick.AddListener(() => ApplyTag("<b>", "</b>"));
        italicButton.onClick.AddListener(() => ApplyTag("<i>", "</i>"));
        // The tag is built at click time, so changes to chosenColor apply on the next click. Only
        // RGB is used; red gives "<color=#FF0000>".
        colorButton.onClick.AddListener(() => ApplyTag("<color=#" + ColorUtility.ToHtmlStringRGB(chosenColor) + ">", "</color>"));

        inputField.onSelect.AddListener(a => ClearSelection());
    }

    private void ClearSelection()
    {
        inputField.selectionAnchorPosition = 0;
        inputField.selectionFocusPosition = 0;
    }

    private void ApplyTag(string openTag, string closeTag)
    {
        // An empty selection does nothing.
        if (inputField.selectionAnchorPosition != inputField.selectionFocusPosition)
        {
            // String positions index inputField.text directly. Min and Max handle a backwards
            // selection: anchor 9 and focus 4 give start 4, end 9, five characters.
            int start = Mathf.Min(inputField.selectionStringAnchorPosition, inputField.selectionStringFocusPosition);
            int end = Mathf.Max(inputField.selectionStringAnchorPosition, inputField.selectionStringFocusPosition);
            string selectedText = inputField.text.Substring(start, end - start);
            string replacement = openTag + selectedText + closeTag;

            // Removes the selection, then inserts the wrapped copy at the same start.
            inputField.text = inputField.text.Remove(start, end - start);
            inputField.text = inputField.text.Insert(start, replacement);

            inputField.ForceLabelUpdate();
        }
    }
}
