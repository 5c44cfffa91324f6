/*
 * Helps the user fetch lyrics by hand. Two methods build a query from the artist and track fields
 * and open an external search page in the system browser, and PasteLyrics copies the system
 * clipboard into the lyrics field. Status messages go to the response field when one is assigned.
 * No network request is made; UnityWebRequest only escapes the query.
 */
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;

public class LyricsFinder : MonoBehaviour
{
    public TMP_InputField artist;
    public TMP_InputField track;
    public TMP_InputField actualLyricsField;
    public TMP_InputField response;
    public ScrollRect scrollRect;
    public GameObject loadingGif;

  
    public void OpenGeniusSearch()
    {
                    if (loadingGif != null) loadingGif.SetActive(false);

        // Trimming means both fields empty gives "" and the prompt. Example: artist "Foo", track
        // "" gives "Foo".
        string q = (artist.text + " " + track.text).Trim();
        if (string.IsNullOrEmpty(q))
        {
            if (response != null) response.text = "Enter artist and track.";
            return;
        }

        // The query is escaped so spaces and symbols survive in the URL.
        Application.OpenURL("https://lrclib.net/search/" + UnityWebRequest.EscapeURL(q));
        if (response != null)
            response.text = "Genius opened. Copy lyrics, then come back and tap Paste.";
    }

    public void OpenUGSearch()
    {
        if (loadingGif != null) loadingGif.SetActive(false);

        string q = (artist.text + " " + track.text).Trim();
        if (string.IsNullOrEmpty(q))
        {
            if (response != null) response.text = "Enter artist and track.";
            return;
        }

        Application.OpenURL("https://www.ultimate-guitar.com/search.php?search_type=title&value=" + UnityWebRequest.EscapeURL(q));
        if (response != null)
            response.text = "Ultimate Guitar opened. Copy lyrics, then come back and tap Paste.";
    }

    
    public void PasteLyrics()
    {
        Debug.Log("pasting now");
        // Reads the OS clipboard; a null or empty clipboard stops here and leaves the field
        // unchanged.
        string clip = GUIUtility.systemCopyBuffer;
        if (string.IsNullOrEmpty(clip))
        {
            if (response != null) response.text = "Clipboard is empty. Copy lyrics first.";
            return;
        }

        actualLyricsField.text = clip;
        RefreshScroll();
        // The pasted text is also echoed into the response field, replacing any status message.
        if (response != null) response.text = clip;
    }

    private void RefreshScroll()
    {
        // The label is rebuilt before scrolling, and verticalNormalizedPosition 1 puts the view at
        // the top.
        if (actualLyricsField != null) actualLyricsField.ForceLabelUpdate();
        if (scrollRect != null) scrollRect.verticalNormalizedPosition = 1f;
    }

    public void ClearInputs()
    {
        // Only the search fields are cleared; the lyrics field is kept.
        if (artist != null) artist.text = "";
        if (track != null) track.text = "";
    }
}
