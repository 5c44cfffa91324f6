/*
 * Drives a lyrics panel: it loads a song's first .txt lyrics file from the persistent data folder
 * into a TMP input field, applies per-song speed and spacing kept as JSON in an SD subfolder, and
 * previews global font, size, theme and auto-scroll settings on a working copy until SaveLyricsNow
 * pushes them through FileSystemManager. Start finds the StepSequencer and FileSystemManager,
 * wires the UI listeners, loads the settings preview and starts the auto-scroll coroutine. The
 * scroll-speed label's text doubles as the stored speed: the speed buttons, ApplySpacing and the
 * coroutine all parse it. While a song plays unpaused, lyric edits queue a delayed rebuild of the
 * ScrollWithTimeStamps scroller, run in LateUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LyricsEditorModule : MonoBehaviour
{
    [Header("UI")]
    public TMP_InputField lyricsDisplay;
    public ScrollRect lyricsScrollRect;
    public GameObject lyricsPanel;
    public Toggle editToggle;
    public Toggle proEditorToggle;
    public GameObject keyboardIcon;
    public GameObject settingsPanel;

    [Header("Scroll + Spacing")]
    public TextMeshProUGUI scrollSpeedValueText;
    public Toggle autoScrollToggle;
    public Button scrollSpeedIncreaseButton;
    public Button scrollSpeedDecreaseButton;
    public Toggle saveLyricsToggle;
    public Toggle doubleSpacingToggle;

    [Header("Global Settings UI (preview only)")]
    public TMP_Dropdown fontDropdown;
    public Slider fontSizeSlider;
    public TMP_Dropdown themeDropdown;
    public TextMeshProUGUI fontSizeTxt;
    /// <summary>
    /// Unscaled time after which a queued rebuild may run. Each edit pushes it forward, so a burst
    /// of typing yields one rebuild 0.15 s after the last change.
    /// </summary>
    private float nextLiveRebuildAt = 0f;
    private bool liveRebuildQueued = false;

    [Header("State")]
    public string currentSongName;

    private StepSequencer sequencer;
    private FileSystemManager fileSystemManager;

    /// <summary>
    /// originalSettings is the last loaded or saved state. workingSettings is an independent copy
    /// that the settings controls change and only SaveLyricsNow persists.
    /// </summary>
    private UserSettings originalSettings;
    private UserSettings workingSettings;
    /// <summary>
    /// Held so that StartAutoScroll starts at most one loop. It is never cleared in this class, so
    /// the first loop is the only one.
    /// </summary>
    private Coroutine autoScrollCoroutine;

    void Start()
    {
        sequencer = FindObjectOfType<StepSequencer>();
        fileSystemManager = FindObjectOfType<FileSystemManager>();

        // The listener ignores the new value; ToggleEdit reads editToggle.isOn itself.
        if (editToggle != null)
            editToggle.onValueChanged.AddListener(_ => ToggleEdit());
        
        if (scrollSpeedIncreaseButton != null)
            scrollSpeedIncreaseButton.onClick.AddListener(IncreaseScrollSpeed);
        if (scrollSpeedDecreaseButton != null)
            scrollSpeedDecreaseButton.onClick.AddListener(DecreaseScrollSpeed);
        if (doubleSpacingToggle != null)
            doubleSpacingToggle.onValueChanged.AddListener(_ => ApplySpacing());
            if (proEditorToggle != null)
    proEditorToggle.onValueChanged.AddListener(_ => ApplyProEditor());
        
        // autoScrollToggle gets a second listener in WireGlobalSettingsUI. On each change both
        // run: this one sets the scroller highlight, the other updates workingSettings.
        if (autoScrollToggle != null)
            autoScrollToggle.onValueChanged.AddListener(_ => UpdateScrollWith());

        if (keyboardIcon != null)
            keyboardIcon.SetActive(false);
            

        // Lyrics start read-only; only ToggleEdit makes them editable.
        if (lyricsDisplay != null)
            lyricsDisplay.interactable = false;

        // Loading runs before wiring, so the autoScrollToggle.isOn assignment inside the load
        // reaches UpdateScrollWith but not the working-settings listener.
        LoadGlobalSettingsPreview();
        WireGlobalSettingsUI();

        StartAutoScroll();
        if (lyricsDisplay != null)
        lyricsDisplay.onValueChanged.AddListener(_ => QueueScrollerRebuildFromEdit());
 
        // scroller is an inspector-assigned field; it is pointed at the same text component and
        // scroll rect this module displays.
        if (scroller != null)
        {
            scroller.lyricsText = (lyricsDisplay != null) ? lyricsDisplay.textComponent : null;
            scroller.scrollRect = lyricsScrollRect;
        }
    }
    
    public ScrollWithTimeStamps scroller;
    
    private void QueueScrollerRebuildFromEdit()
{
    if (scroller == null) return;
    if (sequencer == null) return;
    // Edits made while stopped or paused queue nothing.
    if (!sequencer.isSongPlaying || sequencer.isPaused) return;
    liveRebuildQueued = true;
    // Example: an edit at t=10.00 sets 10.15; another at 10.10 moves it to 10.25, and one rebuild
    // follows.
    nextLiveRebuildAt = Time.unscaledTime + 0.15f;
}

void LateUpdate()
{
    if (!liveRebuildQueued) return;
    if (Time.unscaledTime < nextLiveRebuildAt) return;

    if (scroller == null)
    {
        liveRebuildQueued = false;
        return;
    }

    // Re-points the scroller on every rebuild, but keeps its existing references where the local
    // ones are null.
    scroller.lyricsText = (lyricsDisplay != null) ? lyricsDisplay.textComponent : scroller.lyricsText;
    scroller.scrollRect = (lyricsScrollRect != null) ? lyricsScrollRect : scroller.scrollRect;

    // Forces layout so the edited text is laid out before the scroller parses it and caches line
    // positions.
    Canvas.ForceUpdateCanvases();

    // Parse, cache the stamp Y positions, refresh from the text, then notify of the rendering
    // change. The queue flag is cleared only after all four calls.
    scroller.Parse();
    scroller.RebuildStampYCache();
    scroller.RefreshFromCurrentTextNow();
    scroller.OnAnyToggleThatChangesTextRendering();

    liveRebuildQueued = false;
}



    
    void UpdateScrollWith()
{
    // autoScrollToggle is read without a check; this listener is only attached when the toggle
    // exists.
    if (scroller != null)
        scroller.highlightCurrentSection = autoScrollToggle.isOn;
}


    // ------------------------
    // Global settings preview
    // ------------------------

    private void LoadGlobalSettingsPreview()
    {
        // Without a FileSystemManager both settings copies stay null. Every settings listener and
        // ApplyGlobalSettingsPreview then return early, and SaveLyricsNow saves lyrics only.
        if (fileSystemManager == null) return;

        originalSettings = fileSystemManager.LoadSettings();
        workingSettings = CloneSettings(originalSettings);

        if (fontDropdown != null)
            fontDropdown.SetValueWithoutNotify(workingSettings.FontIndex);

        if (fontSizeSlider != null)
            fontSizeSlider.SetValueWithoutNotify(workingSettings.FontSize);

        if (themeDropdown != null)
            themeDropdown.SetValueWithoutNotify(workingSettings.Theme);
            
        if (fontSizeTxt != null)
        fontSizeTxt.text = workingSettings.FontSize.ToString("0");
        
        if (autoScrollToggle != null)
        autoScrollToggle.isOn = workingSettings.autoScroll;

        if (scroller != null && workingSettings != null)
            scroller.highlightCurrentSection = workingSettings.autoScroll;


        ApplyGlobalSettingsPreview();
    }

    private UserSettings CloneSettings(UserSettings src)
    {
        if (src == null) return null;
        // A JsonUtility round-trip copies the serialized fields into a new object, so later edits
        // don't reach the source. Null in gives null.
        return JsonUtility.FromJson<UserSettings>(JsonUtility.ToJson(src));
    }

    private void WireGlobalSettingsUI()
    {
        // Each control writes one field of workingSettings and then reapplies the whole preview.
        if (autoScrollToggle != null)
    autoScrollToggle.onValueChanged.AddListener(on =>
    {
        if (workingSettings == null) return;
        workingSettings.autoScroll = on;
        ApplyGlobalSettingsPreview();
    });

        if (fontDropdown != null)
            fontDropdown.onValueChanged.AddListener(i =>
            {
                if (workingSettings == null) return;
                workingSettings.FontIndex = i;
                ApplyGlobalSettingsPreview();
            });

        if (fontSizeSlider != null)
    fontSizeSlider.onValueChanged.AddListener(v =>
    {
        if (workingSettings == null) return;
        workingSettings.FontSize = v;

        if (fontSizeTxt != null)
            fontSizeTxt.text = v.ToString("0");

        ApplyGlobalSettingsPreview();
    });


        if (themeDropdown != null)
            themeDropdown.onValueChanged.AddListener(i =>
            {
                if (workingSettings == null) return;
                workingSettings.Theme = i;
                ApplyGlobalSettingsPreview();
            });
    }

    private void ApplyGlobalSettingsPreview()
    {
        if (workingSettings == null) return;
        if (fileSystemManager == null) return;

        if (lyricsDisplay != null && lyricsDisplay.textComponent != null && fileSystemManager.fonts != null)
        {
            int idx = workingSettings.FontIndex;
            // An out-of-range font index keeps the current font, but the size below is still
            // applied.
            if (idx >= 0 && idx < fileSystemManager.fonts.Length)
                lyricsDisplay.textComponent.font = fileSystemManager.fonts[idx];

            lyricsDisplay.textComponent.fontSize = workingSettings.FontSize;
        }

        // Theme is applied only when the scroll rect is assigned. Theme 0 is a black panel with
        // white text; any other value is a white panel with black text.
        if (lyricsScrollRect != null)
        {
            var img = lyricsPanel.GetComponent<Image>();
            if (img != null && lyricsDisplay != null && lyricsDisplay.textComponent != null)
            {
                if (workingSettings.Theme == 0)
                {
                    img.color = Color.black;
                    lyricsDisplay.textComponent.color = Color.white;
                }
                else
                {
                    img.color = Color.white;
                    lyricsDisplay.textComponent.color = Color.black;
                }
        
                // The scroller also gets the theme index so it can restyle what it draws.
                if (scroller != null)
                    scroller.ApplyLyricsTheme(workingSettings.Theme);
        
            }
        }
    }

    // ------------------------
    // Song selection
    // ------------------------

    public void SetSong(string songName)
    {
        // Order: reset the view, load the details (a first load creates a defaults file), show the
        // speed, set spacing, then load the text.
        currentSongName = songName;
       
        ResetScrollToTop();

        SongDetails d = LoadSongDetails(songName);

        if (scrollSpeedValueText != null)
            scrollSpeedValueText.text = d.Speed.ToString();

        // Setting isOn fires ApplySpacing only when the value changes. The explicit call below
        // covers the unchanged case, so ApplySpacing may run twice.
        if (doubleSpacingToggle != null)
            doubleSpacingToggle.isOn = d.DoubleSpace;

        ApplySpacing();

        if (lyricsDisplay != null)
            lyricsDisplay.text = LoadLyricsForSong(songName);

        // The preview is reapplied after the new text is set.
        ApplyGlobalSettingsPreview();
    }

    // ------------------------
    // Toggles / buttons
    // ------------------------

    public void ToggleEdit()
    {
        if (editToggle == null) return;

        bool isOn = editToggle.isOn;
        // Each switch of edit mode turns the pro editor off, and its toggle is shown only while
        // editing.
        if (proEditorToggle != null) proEditorToggle.isOn = false;
        
        if (lyricsDisplay != null)
            lyricsDisplay.interactable = isOn;
        if (proEditorToggle != null) proEditorToggle.gameObject.SetActive(isOn);
        
    }
    
    public void ApplyProEditor()
{
    if (lyricsDisplay == null || proEditorToggle == null) return;
    // Pro editor on means rich text off, so tags show as plain characters that can be edited.
    lyricsDisplay.richText = !proEditorToggle.isOn;
}


    public void ApplySpacing()
    {
        if (lyricsDisplay == null || doubleSpacingToggle == null) return;

        bool isOn = doubleSpacingToggle.isOn;

        // On gives line spacing 15 and paragraph spacing 80 in TMP spacing units; off sets both to
        // 0.
        lyricsDisplay.textComponent.lineSpacing =       (isOn ? 15 : 0);
        lyricsDisplay.textComponent.paragraphSpacing = (isOn ? 80 : 0);

        if (!string.IsNullOrEmpty(currentSongName))
        {
            SongDetails d = LoadSongDetails(currentSongName);
            d.DoubleSpace = isOn;
            // The displayed speed is saved along with the spacing flag, so the label and file stay
            // in step.
            d.Speed = ReadSpeedOrDefault(d.Speed);
            SaveSongDetails(currentSongName, d);
        }
    }

    public void ToggleSettingsPanel()
    {
        if (settingsPanel == null) return;

        CanvasGroup cg = settingsPanel.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            // Flips between hidden and shown; any alpha above 0 counts as shown, so it becomes 0.
            // Raycasts and interactivity follow the new alpha.
            cg.alpha = cg.alpha > 0f ? 0f : 1f;
            cg.blocksRaycasts = cg.alpha > 0f;
            cg.interactable = cg.alpha > 0f;
        }
    }

    public void IncreaseScrollSpeed()
    {
        if (string.IsNullOrEmpty(currentSongName) || scrollSpeedValueText == null) return;

        SongDetails d = LoadSongDetails(currentSongName);
        // Parses the label, falling back to the stored speed. Example: label "120" saves and shows
        // 121. No bound is applied, so repeated decreases go to zero and below.
        d.Speed = ReadSpeedOrDefault(d.Speed) + 1;
        scrollSpeedValueText.text = d.Speed.ToString();
        SaveSongDetails(currentSongName, d);
    }

    public void DecreaseScrollSpeed()
    {
        if (string.IsNullOrEmpty(currentSongName) || scrollSpeedValueText == null) return;

        SongDetails d = LoadSongDetails(currentSongName);
        d.Speed = ReadSpeedOrDefault(d.Speed) - 1;
        scrollSpeedValueText.text = d.Speed.ToString();
        SaveSongDetails(currentSongName, d);
    }

    /// <summary>
    /// Returns the label's value when it parses as a float, otherwise the fallback.
    /// </summary>
    private float ReadSpeedOrDefault(float fallback)
    {
        if (scrollSpeedValueText == null) return fallback;
        if (float.TryParse(scrollSpeedValueText.text, out float v)) return v;
        return fallback;
    }

    // ------------------------
    // Auto-scroll
    // ------------------------

    public void StartAutoScroll()
    {
        if (autoScrollCoroutine == null)
            autoScrollCoroutine = StartCoroutine(AutoScroll());
    }

    /// <summary>
    /// This resets the view to the top but leaves the coroutine running; the loop moves nothing
    /// while the sequencer is stopped or paused.
    /// </summary>
    public void StopAutoScroll()
    {
        ResetScrollToTop();
    }

    /// <summary>
    /// Loops for the component's lifetime. It moves content by deltaTime × speed / 10 per frame, so
    /// the default 120 gives 12 units per second. Position is written only when there is no scroller
    /// or it asks for the old scroll.
    /// </summary>
    IEnumerator AutoScroll()
    {
        while (true)
        {
            if (sequencer != null &&
                sequencer.isSongPlaying &&
                !sequencer.isPaused &&
                lyricsScrollRect != null &&
                lyricsScrollRect.content != null )
            {
                // The label is parsed every frame, with 120 when unparsable, so speed changes
                // apply on the next frame.
                float speed = ReadSpeedOrDefault(120);
                Vector3 pos = lyricsScrollRect.content.localPosition;

                pos.y += Time.deltaTime * (speed / 10f);
                if (scroller != null && !scroller.wantOldScroll)
                    Debug.Log("we are using the old scroller");
                if (scroller == null || scroller.wantOldScroll)
                {
                    lyricsScrollRect.content.localPosition = pos;
                    Debug.Log("we are not using the scroll controller");
                }
            }

            yield return null;
        }
    }

    public void ResetScrollToTop()
    {
        // verticalNormalizedPosition 1 is the top of a ScrollRect.
        if (lyricsScrollRect == null || lyricsScrollRect.content == null) return;

        Vector3 pos = lyricsScrollRect.content.localPosition;
        pos.y = 0;
        lyricsScrollRect.verticalNormalizedPosition = 1f;
    }

    // ------------------------
    // Lyrics IO
    // ------------------------

    private string LoadLyricsForSong(string songName)
    {
        // The folder is named after the song. The first .txt that Directory.GetFiles returns is
        // used, and the same lookup picks the save target.
        string songFolder = Path.Combine(Application.persistentDataPath, songName);

        if (!Directory.Exists(songFolder))
            return "Lyrics not available for this track.";

        string[] files = Directory.GetFiles(songFolder, "*.txt");
        if (files.Length == 0)
            return "Lyrics not available for this track.";

        string raw = File.ReadAllText(files[0]);
        raw = NormalizeNewlines(raw);

        // A file holding only whitespace gives a message naming the song instead of blank lyrics.
        if (string.IsNullOrWhiteSpace(raw))
            return "NO LYRICS FOR " + songName;

        // Pads with one leading and four trailing newlines; UnpadDisplay removes up to that much
        // before saving.
        return "\n" + raw + "\n\n\n\n";
    }
    
    void Update()
{
   
}
    
    public void SaveLyricsNow()
{
    // The lyrics file is written only when the save toggle is on; the settings below are saved
    // either way.
    if (saveLyricsToggle != null && saveLyricsToggle.isOn)
    {
        SaveLyricsForSong(currentSongName, lyricsDisplay != null ? lyricsDisplay.text : "");
    }

    if (fileSystemManager == null || workingSettings == null)
        return;

    // Pushes each working setting through FileSystemManager, then resyncs originalSettings to a
    // fresh copy.
    fileSystemManager.UpdateLyricsFont(workingSettings.FontIndex);
    fileSystemManager.UpdateFontSize(workingSettings.FontSize);
    fileSystemManager.UpdatePlayerColours(workingSettings.Theme);
    fileSystemManager.UpdateAutoScroll(workingSettings.autoScroll);


    originalSettings = CloneSettings(workingSettings);
}

private void SaveLyricsForSong(string songName, string displayText)
{
    if (string.IsNullOrEmpty(songName)) return;

    string songFolder = Path.Combine(Application.persistentDataPath, songName);

    // Saving never creates the song folder; it must already exist.
    if (!Directory.Exists(songFolder))
    {
        Debug.LogError("Folder not found: " + songFolder);
        return;
    }

    string[] files = Directory.GetFiles(songFolder, "*.txt");
    // Overwrites the existing .txt if there is one, else creates lyrics.txt.
    string lyricsPath = (files.Length > 0) ? files[0] : Path.Combine(songFolder, "lyrics.txt");

    // Example: "\nA\nB\n\n\n\n" unpads to "A\nB". Newlines are normalized before writing.
    string toSave = UnpadDisplay(displayText);
    toSave = NormalizeNewlines(toSave);

    File.WriteAllText(lyricsPath, toSave);
}

private string NormalizeNewlines(string s)
{
    if (s == null) return "";
    return s.Replace("\r\n", "\n").Replace("\r", "\n");
}

private string UnpadDisplay(string s)
{
    if (string.IsNullOrEmpty(s)) return "";

    if (s.StartsWith("\n"))
        s = s.Substring(1);

    int removed = 0;
    // At most four are removed, matching the padding, so extra trailing blank lines the user typed
    // are kept.
    while (s.EndsWith("\n") && removed < 4)
    {
        s = s.Substring(0, s.Length - 1);
        removed++;
    }

    return s;
}

    // ------------------------
    // SongDetails + speed (JSON save/load)
    // ------------------------

    [Serializable]
    public struct SongDetails
    {
        public float Speed;
        public bool DoubleSpace;
        public float trackVolume;
    }

    private SongDetails LoadSongDetails(string songName)
    {
        // Per-song settings live at <persistentDataPath>/<song>/SD/SongDetails.txt.
        string file = Path.Combine(Application.persistentDataPath, songName, "SD", "SongDetails.txt");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, songName, "SD"));
            // Defaults are speed 120, double spacing on and volume 1. They are written at once, so
            // the next load reads the file.
            SongDetails d = new SongDetails { Speed = 120f, DoubleSpace = true , trackVolume = 1};
            SaveSongDetails(songName, d);
            return d;
        }

        try
        {
            // The file holds a JSON array read with JsonHelper; only the first element is used. An
            // empty array or any exception writes the defaults over the file.
            SongDetails[] arr = JsonHelper.getJsonArray<SongDetails>(File.ReadAllText(file));
            if (arr == null || arr.Length == 0)
            {
                SongDetails d = new SongDetails { Speed = 120f, DoubleSpace = true, trackVolume =1};
                SaveSongDetails(songName, d);
                return d;
            }
            return arr[0];
        }
        catch
        {
            SongDetails d = new SongDetails { Speed = 120f, DoubleSpace = true, trackVolume = 1 };
            SaveSongDetails(songName, d);
            return d;
        }
    }

    private void SaveSongDetails(string songName, SongDetails d)
    {
        string file = Path.Combine(Application.persistentDataPath, songName, "SD", "SongDetails.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file));

        // Builds the single-element array by hand, in the shape LoadSongDetails reads. DoubleSpace
        // goes in as the quoted text of bool.ToString, and the numbers as float.ToString output.
        string json = "[{" +
                      "\"Speed\":" + d.Speed + "," +
                      "\"DoubleSpace\":\"" + d.DoubleSpace + "\"," +
                      "\"trackVolume\":" + d.trackVolume + 
                      "}]";

        File.WriteAllText(file, json);
    }

    // ------------------------
    // External hooks
    // ------------------------

    public void ReceiveUpdatedLyrics(string updatedLyrics)
    {
        // The incoming text is shown with rich text on, so its tags render, and the pro editor
        // toggle is hidden. Nothing is saved here.
        lyricsDisplay.text = updatedLyrics;
        lyricsDisplay.richText = true;
        proEditorToggle.gameObject.SetActive(false);
    }
    public void OnKeyboardIconPressed()
    {
        // Turns rich text off, so formatting tags appear as raw characters.
        lyricsDisplay.richText = false;
    }
}
