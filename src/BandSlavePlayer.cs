using TMPro;
using UnityEngine;
using UnityEngine.Networking;

#if UNITY_EDITOR
using UnityEditor;
#endif

using UnityEngine.UI;

public class BandSlavePlayer : MonoBehaviour
{
    public TextMeshProUGUI showLyrics;

    public TextMeshProUGUI songTitle;
    // Optional forced delay applied after the server time is received.
    public float lagOffset = 1.0f;

    public Image lyricsBackground;

    public ScrollWithTimeStamps scroller;
    private float fallbackScrollSpeed = 10.0f;

    private bool bandIsPlaying;
    private float bandTime;

    void Start()
    {
        if (scroller != null)
        {
            scroller.lyricsText = showLyrics;
            scroller.SetRunning(false);
            scroller.currentTime = 0;
        }

        if (BandSession.instance != null)
        {
            SetSongTitle(BandSession.instance.currentSongTitle);
            SetDoubleSpace(BandSession.instance.doubleSpace);
            SetScrollSpeed(BandSession.instance.scrollSpeed);
            SetFontSize(BandSession.instance.fontSize);
            SetTheme(BandSession.instance.theme);
            SetLyrics(BandSession.instance.currentLyrics);
            SetTime(BandSession.instance.currentTime);
            SetPlaying(BandSession.instance.isPlaying);
        }
    }

    void Update()
    {
        if (!bandIsPlaying)
            return;

        bandTime += Time.deltaTime;

        if (scroller != null)
        {
            scroller.currentTime = Mathf.FloorToInt(bandTime);

            if (scroller.wantOldScroll &&
                scroller.scrollRect != null &&
                scroller.scrollRect.content != null)
            {
                float pps = (fallbackScrollSpeed / 10f);
                float deltaY = Time.deltaTime * pps;

                Vector2 p = scroller.scrollRect.content.anchoredPosition;
                p.y += deltaY;
                scroller.scrollRect.content.anchoredPosition = p;
            }
        }
    }

    public void SetSongTitle(string newSongTitle)
    {
        if (songTitle != null)
            songTitle.text = newSongTitle;
    }

    public void SetLyrics(string newLyrics)
    {
        if (showLyrics != null)
            showLyrics.text = newLyrics;

        if (scroller != null)
        {
            scroller.lyricsText = showLyrics;

            Canvas.ForceUpdateCanvases();

            if (scroller.scrollRect != null)
            {
                scroller.scrollRect.verticalNormalizedPosition = 1f;

                if (scroller.scrollRect.content != null)
                    scroller.scrollRect.content.anchoredPosition = Vector2.zero;
            }

            scroller.Parse();
            scroller.MarkLayoutDirty();
            scroller.RebuildStampYCache();
            scroller.currentTime = Mathf.FloorToInt(bandTime);
        }
    }

    public void SetPlaying(bool newIsPlaying)
    {
        bandIsPlaying = newIsPlaying;

        if (scroller != null)
            scroller.SetRunning(newIsPlaying);
    }

    public void SetTime(float newTime)
    {
        bandTime = newTime + lagOffset;

        if (scroller != null)
            scroller.currentTime = Mathf.FloorToInt(bandTime);
    }

    public void SetDoubleSpace(bool newDoubleSpace)
    {
        if (showLyrics == null)
            return;

        showLyrics.lineSpacing = newDoubleSpace ? 15 : 0;
        showLyrics.paragraphSpacing = newDoubleSpace ? 80 : 0;

        if (scroller != null)
        {
            scroller.MarkLayoutDirty();
            scroller.RebuildStampYCache();
        }
    }

    public void SetScrollSpeed(float newScrollSpeed)
    {
        fallbackScrollSpeed = newScrollSpeed;
    }

    public void SetFontSize(float newFontSize)
    {
        if (showLyrics == null)
            return;

        showLyrics.fontSize = newFontSize;

        if (scroller != null)
        {
            scroller.MarkLayoutDirty();
            scroller.RebuildStampYCache();
        }
    }

    public void SetTheme(int newTheme)
    {
        if (showLyrics == null)
            return;

        if (newTheme == 0)
        {
            if (lyricsBackground != null)
                lyricsBackground.color = Color.black;

            showLyrics.color = Color.white;
        }
        else
        {
            if (lyricsBackground != null)
                lyricsBackground.color = Color.white;

            showLyrics.color = Color.black;
        }

        if (scroller != null)
            scroller.ApplyLyricsTheme(newTheme);
    }
}
