/*
 * Drives a lyrics text field. Loading fills the field and title, then a next-frame coroutine
 * focuses the field with the soft keyboard hidden and places the caret. Another coroutine briefly
 * disables and re-enables the field to force a redraw and scroll to the top. Save and cancel go to
 * the track listing manager, and text returned from a native editor toggles rich text and restores
 * focus and caret.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using NativeFilePickerNamespace;
using System.Collections;

public class LyricsEditor : MonoBehaviour
{
    public string lyricsFilePath;
    public GameObject proEditor;
    public GameObject keyboardicon;
    public TMP_InputField lyricsInputField;
    public ScrollRect scrollRect;
    public TrackListingManager editSongListButton;
    public TextMeshProUGUI trackName;
    public Toggle inlineEditor;
    public static LyricsEditor Instance;

    /// <summary>
    /// Written only by SetCaret and reset to 0 by LoadLyrics, so refocusing puts the caret where
    /// this class last placed it, not where the user typed.
    /// </summary>
    private int _lastCaret = 0;

    private void Awake()
    {
        Instance = this;
        if (keyboardicon != null)
        {
            keyboardicon.SetActive(false);
        }
    }

    public void LoadLyrics(string lyrics, string songTitle)
    {
        // Loading always starts with the inline-editor toggle off and the caret at the start.
        inlineEditor.isOn = false;
        lyricsInputField.text = lyrics;
        trackName.text = songTitle;
        _lastCaret = 0;
        StartCoroutine(AfterLoadFocus());
        StartCoroutine(UpdateTextField());
        RefreshScroll();
    }
    IEnumerator AfterLoadFocus()
    {
        yield return null;                       // let UI settle
        if (lyricsInputField == null) yield break;

        lyricsInputField.shouldHideSoftKeyboard = true;
        lyricsInputField.interactable = true;
        lyricsInputField.ActivateInputField();   // focus the field

        SetCaret(_lastCaret);                    // caret where you want it
    }
    private void SetCaret(int pos)
    {
        if (lyricsInputField == null) return;
        // Clamps into the text length: with 120 characters, a stored 200 becomes 120 and -5
        // becomes 0, and null text clamps to 0.
        int clamped = Mathf.Clamp(pos, 0, (lyricsInputField.text != null) ? lyricsInputField.text.Length : 0);

        // String and character indices and both selection ends get the same value, so the caret
        // sits with an empty selection.
        lyricsInputField.stringPosition = clamped;
        lyricsInputField.caretPosition = clamped;
        lyricsInputField.selectionStringAnchorPosition = clamped;
        lyricsInputField.selectionStringFocusPosition = clamped;
        lyricsInputField.selectionAnchorPosition = clamped;
        lyricsInputField.selectionFocusPosition = clamped;

        _lastCaret = clamped;
    }
    public void InlineEditor()
    {
        // Flips rich text on each call, so two calls return the field to its original mode.
        lyricsInputField.richText = !lyricsInputField.richText;
    }

    public void SaveLyrics()
    {
        editSongListButton.SaveLyrics();
    }


    public void Cancel()
    {
        editSongListButton.CancelLyrics();
    }

    public void RefreshField()
    {
        StartCoroutine(UpdateTextField());
    }

    public IEnumerator UpdateTextField()
    {
        // LoadLyrics calls RefreshScroll right after starting this, which re-enables the field at
        // once; the delayed call 0.2 seconds later re-enables it and forces a label rebuild again.
        lyricsInputField.enabled = false;
        yield return new WaitForSeconds(0.2f);
        RefreshScroll();
    }

    public void RefreshScroll()
    {
        lyricsInputField.enabled = true;
        lyricsInputField.ForceLabelUpdate();
        // A normalized position of 1 is the top of the scroll view.
        scrollRect.verticalNormalizedPosition = 1f;
    }

    public void OnLyricsInputClick() { }
    public void OnKeyboardIconPressed() { }

    public void ReceiveUpdatedLyrics(string updatedLyrics)
    {
        // Toggles rich text before anything else, even when the field is missing.
        InlineEditor();
        if (lyricsInputField == null) return;

        lyricsInputField.text = updatedLyrics ?? "";

        // Give iOS a tick to settle, then restore focus & hide keyboard
        StartCoroutine(RestoreFocusAfterNativeClose());
    }

    private IEnumerator RestoreFocusAfterNativeClose()
    {
        // wait a frame - TMP needs to settle its caret/composition
        yield return null;
        if (lyricsInputField == null) yield break;

        // Ensure the plugin/unity hides the OS keyboard after native editor dismisses
        lyricsInputField.shouldHideSoftKeyboard = true;
        lyricsInputField.interactable = true;

        // Put Unity's caret back where it was
        lyricsInputField.ActivateInputField();
        SetCaret(_lastCaret);
    }

    void Update()
    {

    }

}
