/*
 * Drives a lyrics and backing-track player: it reads a playlist JSON from persistent storage,
 * builds a button for each existing song folder, and on selection loads that folder's lyrics,
 * first audio file or a silent clip, drum data and per-song details. Play starts the AudioSource
 * and the drum timeline at one shared DSP time. Coroutines update the progress UI, feed the lyrics
 * scroller its time and call OnTrackEnd near the clip's end, which may advance and count into the
 * next track. Settings edits raise a dirty flag that a two-second loop saves. Playback buttons,
 * arrow keys and input actions route through TogglePlayPause and MoveToNextTrack, which a
 * daily-locked free account blocks.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using System.IO;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using System;

public class Player : MonoBehaviour
{

    /// <summary>
    /// Labels of the auto-play and auto-next toggles, looked up in Start and recoloured by Update
    /// on each animation tick.
    /// </summary>
    private TextMeshProUGUI autoPlayLabel;
    private TextMeshProUGUI autoNextLabel;
    /// <summary>
    /// Accumulates frame time in Update. When it reaches uiAnimInterval it gates both the beat bar
    /// and the label recolouring in the same frame, and only the label block resets it, so both run
    /// about ten times a second.
    /// </summary>
    private float uiAnimTimer = 0f;
    private const float uiAnimInterval = 0.1f;

    /// <summary>
    /// Hidden in Start.
    /// </summary>
    public GameObject loadingShround;

    public TextMeshProUGUI currentTime;
    public TextMeshProUGUI clipTime;
    /// <summary>
    /// Set only when playback is scheduled in TogglePlayPause: start is the scheduled DSP time, end
    /// is start plus clip length (start 42.15 with a 200 s clip gives an end of 242.15).
    /// </summary>
    private double trackStartDsp;
    private double trackEndDsp;

    [Header("Drums Timeline")]
    public StepSequencer stepSequencer;
    /// <summary>
    /// Drum settings for the loaded song, read by LoadOrCreateTrackDrums. Its bpm seeds the BPM
    /// field, and a non-empty groove list makes a silent clip match the drum timeline's length.
    /// </summary>
    private TrackDrumsData trackDrums;
    private double playStartDsp;

    public DrumTimelinePlayer drumTimelinePlayer;

    public GameObject BPMPanel;
    public GameObject playControls; // the entire player section
    public TextMeshProUGUI BPMDrum;
    public TMP_InputField BPMInputField; // assign BPM text input


    public GameObject keyboardIcon;

    public TextMeshProUGUI BeatCounter;

    /// <summary>
    /// The playlist button currently tinted activeColor; the next selection resets it to
    /// defaultColor before tinting its own button.
    /// </summary>
    private Button lastClickedButton;

    public TextMeshProUGUI songTitle;
    public Image songProgressBar; // Assign in Inspector
    public Slider progressSlider; // Assign in Inspector
    /// <summary>
    /// Both start at -1 so the first UpdateProgressBar pass always writes the slider and fill,
    /// since any real value differs from -1 by more than the change thresholds.
    /// </summary>
    private float lastSliderValue = -1f;
    private float lastProgressFill = -1f;
    public TMP_InputField lyricsDisplay; // Assign in Inspector
    public ScrollRect lyricsScrollRect; // Scroll rect for lyrics
    public Slider trackVolumeSlider;
    public Slider masterVolumeSlider;
    public TextMeshProUGUI playlistTitle;
    public Transform playlistContainer; // Transform container to hold track buttons
    public Button playPauseButton;
    public Button nextTrackButton;
    public Button previousTrackButton;
    public Button stopButton;
    public Toggle autoNextButton;
    public Toggle autoPlayButton;
    public Toggle editLyrics;
    public GameObject proEditor;
    public Toggle proEditorToggle;
    public Button settingsCloseButton;

    private TextMeshProUGUI autoplayText;
    private TextMeshProUGUI autonextText;
    /// <summary>
    /// When false, TogglePlayPause neither pauses nor schedules the AudioSource and stops the
    /// progress coroutine, while the drum timeline still starts; OnScrubDropped also skips the
    /// audio seek.
    /// </summary>
    public bool hasAudio = true;

    private Color defaultColor = new Color32(55, 54, 54, 255);
    private Color activeColor = Color.red;
    private FileSystemManager fileSystemManager;
    public GameObject autoPlayCounter;
    private TextMeshProUGUI autoPlayCounterText;
    public Button scrollSpeedIncreaseButton;
    public Button scrollSpeedDecreaseButton;
    public Toggle highlightLyricsToggle; // Checkbox for auto-scroll
    public Toggle doubleSpacingToggle; // Checkbox for double spacing
    public TextMeshProUGUI scrollSpeedValueText; // Text to display the current scroll speed
    public Button lyricsPaneExpander;

    // Audio player and other variables
    public AudioSource audioPlayer;
    /// <summary>
    /// Flipped at the end of each TogglePlayPause call that gets past its guards; StopFromDrums
    /// also clears it directly. OnTrackEnd and StopTrack read it to decide whether a pause is
    /// needed.
    /// </summary>
    public bool isPlaying = false;
    /// <summary>
    /// Loaded from the song's Speed value. AutoScroll moves the content by deltaTime times
    /// scrollSpeed / 10 each frame, so 120 moves 12 units per second.
    /// </summary>
    public float scrollSpeed = 10f;
    /// <summary>
    /// Read from PlayerPrefs in Start; PlayerPrefs.GetInt returns 0 when the key is missing, which
    /// selects playlist-0.txt.
    /// </summary>
    private int playlistID;
    private UserSettings settings;
    public List<GameObject> trackButtons = new List<GameObject>();
    /// <summary>
    /// While true, TogglePlayPause returns without acting once a clip is loaded. StopTrack clears
    /// it, so loading or moving to a track makes play possible again.
    /// </summary>
    public bool trackFinished = false;
    /// <summary>
    /// Index into trackButtons, not into the playlist file, because songs without a folder get no
    /// button. LoadTrack sets it by label lookup (-1 when no label matches), and MoveToNextTrack
    /// increments it.
    /// </summary>
    public int currentTrackIndex;
    /// <summary>
    /// This attribute applies to the Songs struct below; the comment lines in between do not detach
    /// it.
    /// </summary>
    [System.Serializable]

    //Structs for storing Data
    public struct Songs
    {
        /// <summary>
        /// Song is both the button label and the name of the song's folder under
        /// persistentDataPath.
        /// </summary>
        public string Song;
        public float duration;

        /// <summary>
        /// Fills both fields; the playlist loader builds entries from JSON rather than through this
        /// constructor.
        /// </summary>
        public Songs(string song, float duration)
        {
            Song = song;
            this.duration = duration;
        }
    }

    /// <summary>
    /// Mirrors one entry of a song's SD/SongDetails.txt. The file is always written as a
    /// one-element JSON array, with DoubleSpace stored as the quoted text "True" or "False".
    /// </summary>
    [System.Serializable]
    public struct SongDetails
    {
        public float Speed;
        public bool DoubleSpace;
        public float trackVolume;

    }

    /// <summary>
    /// Seconds counted down by IntroCounter before an auto-played track starts; 0 skips the
    /// countdown loop and plays at once.
    /// </summary>
    private int introCounter = 0;

    public TMP_Dropdown fontDropdown;
    public Slider fontSizeSlider;
    public TMP_Dropdown colorDropdown;
    public TMP_InputField introCounterInput;
    public TextMeshProUGUI fontSizeTxt;
    public Image fontBackgroundColour;

    public GameObject settingsPanel;
    /// <summary>
    /// The settings panel is shown and hidden through alpha, interactable and blocksRaycasts rather
    /// than by deactivating its GameObject.
    /// </summary>
    private CanvasGroup settingsPanelCanvas;

    // Updated beat counter
    private Image beatBar;
    /// <summary>
    /// Found once in Start. It receives the playback second, is stopped and reset with the track,
    /// and re-parses the lyrics after each load.
    /// </summary>
    private ScrollWithTimeStamps scroller; // Reference to ScrollWithTimeStamps component
    private int beatCount = 1;
    private bool isLyricsPaneExpanded = false;
    private float flashDuration = 0.2f; // Duration of the flash (in seconds)
    /// <summary>
    /// Dirty flag raised by volume and double-spacing changes. UpdateSettings writes the values and
    /// clears it on its next two-second tick, so quick successive edits cost one write.
    /// </summary>
    public bool canSave = false;
    /// <summary>
    /// Set by LoadTrack; SaveLyrics and OnBPMInputChanged build file paths from it, so they need a
    /// track to have been loaded.
    /// </summary>
    private string currentSongName;
    private int previousBPM = -1;

    /// <summary>
    /// Coroutine handles: null means not running, and the Start helpers only launch a coroutine
    /// when the handle is null, keeping at most one of each.
    /// </summary>
    private Coroutine autoScrollCoroutine;
    private Coroutine progressBarCoroutine;

    private float nextBeatTime;
    private bool isFlashing = false;
    private bool showAnd = false;
    /// <summary>
    /// Half-width of the beat bar's swing around its base x of 110.
    /// </summary>
    public float barTravelDistance = 5f;

    // Animation variables
    public RectTransform beatBarImage;

    /// <summary>
    /// Reset to false when a clip loads and when playback is scheduled; set to true by
    /// WaitDrumsStop just before OnTrackEnd.
    /// </summary>
    private bool endTriggered;

    /// <summary>
    /// Yield instructions are cached once and reused by the looping coroutines, so each wait does
    /// not allocate a new object.
    /// </summary>
    private static readonly WaitForSeconds WaitSaveTick = new WaitForSeconds(2f);
    private static readonly WaitForSeconds Wait1 = new WaitForSeconds(1f);
    private static readonly WaitForSeconds Wait2 = new WaitForSeconds(2f);
    private static readonly WaitForSecondsRealtime Wait3RT = new WaitForSecondsRealtime(3f);


    /// <summary>
    /// Set in Awake; if several Player objects exist, the last one to wake is the one referenced.
    /// </summary>
    public static Player Instance;

    /// <summary>
    /// Start runs after Awake has reset the audio configuration. It wires the UI, loads the
    /// playlist and settings, and applies them without calling the UI listeners where it uses the
    /// WithoutNotify setters.
    /// </summary>
    private void Start()
    {
        // The toggles' child labels are what Update recolours.
        autoPlayLabel = autoPlayButton.GetComponentInChildren<TextMeshProUGUI>();
        autoNextLabel = autoNextButton.GetComponentInChildren<TextMeshProUGUI>();
        loadingShround.SetActive(false);

        // The scroller is taken from anywhere in the scene rather than from this object.
        scroller = FindObjectOfType<ScrollWithTimeStamps>();
        // TickTimer begins before any track exists; it skips its work while nothing is playing.
        StartCoroutine(TickTimer());
        beatBar = beatBarImage.GetComponent<Image>();
        BPMPanel.SetActive(false);
        keyboardIcon.SetActive(false);
        // The panel starts hidden and click-through; ToggleSettingsPanel tests this alpha of
        // exactly 0 to decide which way to switch.
        settingsPanelCanvas = settingsPanel.GetComponent<CanvasGroup>();
        settingsPanelCanvas.alpha = 0f;
        settingsPanelCanvas.blocksRaycasts = false;
        settingsPanelCanvas.interactable = false;

        // fileSystemManager must be found here, before LoadSettings and the font lookups below use
        // it.
        fileSystemManager = FindObjectOfType<FileSystemManager>();

        autoPlayCounter.SetActive(false);
        autoPlayCounterText = autoPlayCounter.GetComponentInChildren<TextMeshProUGUI>();


        // The AudioSource on this GameObject replaces whatever was assigned in the Inspector. The
        // playlist ID read next defaults to 0 when none is stored, and LoadPlaylist fills
        // trackButtons before any playback call can index it.
        audioPlayer = GetComponent<AudioSource>();
        // Load playlist ID from PlayerPrefs
        playlistID = PlayerPrefs.GetInt("playlistID");

        // Load and display the playlist
        LoadPlaylist(playlistID);

        // Initialize UI
        UpdatePlayPauseButton(false);

        // Button listeners
        playPauseButton.onClick.AddListener(TogglePlayPause);
        // Listeners are attached after LoadPlaylist; the toggles and sliders set with plain
        // setters further down therefore run these handlers.
        nextTrackButton.onClick.AddListener(MoveToNextTrack);
        stopButton.onClick.AddListener(StopTrack);
        autoNextButton.onValueChanged.AddListener(ToggleAutoNext);
        autoPlayButton.onValueChanged.AddListener(ToggleAutoPlay);
        trackVolumeSlider.onValueChanged.AddListener(UpdateTrackVolume);
        masterVolumeSlider.onValueChanged.AddListener(UpdateMasterVolume);
        highlightLyricsToggle.onValueChanged.AddListener(ToggleAutoScroll);
        doubleSpacingToggle.onValueChanged.AddListener(ToggleDoubleSpacing);
        scrollSpeedIncreaseButton.onClick.AddListener(IncreaseScrollSpeed);
        scrollSpeedDecreaseButton.onClick.AddListener(DecreaseScrollSpeed);

        // Add listener for expanding the lyrics pane
        lyricsPaneExpander.onClick.AddListener(ExpandLyricsPane);

        // Settings drive both the preview text in the settings panel and the lyrics display below.
        settings = fileSystemManager.LoadSettings();



        // load the settings from the display
        fontDropdown.SetValueWithoutNotify(settings.FontIndex);
        // The WithoutNotify setters apply stored values without running the controls'
        // value-changed callbacks. FontIndex is used directly as an index into
        // fileSystemManager.fonts, so it must lie inside that list.
        fontSizeSlider.SetValueWithoutNotify(settings.FontSize);
        fontSizeTxt.fontSize = fontSizeSlider.value;
        colorDropdown.SetValueWithoutNotify(settings.Theme);
        introCounterInput.SetTextWithoutNotify(settings.IntroCounter.ToString());
        fontSizeTxt.font = fileSystemManager.fonts[settings.FontIndex]; // set the font
        // Theme 0 is the dark scheme (black background, white text); any other value gives the
        // light scheme.
        if (settings.Theme == 0)
        {
            fontBackgroundColour.color = Color.black; // set the colour
            fontSizeTxt.color = Color.white; // set the colour
        }
        else
        {
            fontBackgroundColour.color = Color.white; // set the colour
            fontSizeTxt.color = Color.black; // set the colour
        }


        // Master volume is the global AudioListener volume, so it scales the drums as well as the
        // track.
        AudioListener.volume = settings.masterVolume;
        masterVolumeSlider.SetValueWithoutNotify(settings.masterVolume);
        introCounter = settings.IntroCounter;
        autoPlayCounterText.text = introCounter.ToString();


        // Set without notify so ToggleAutoNext and ToggleAutoPlay do not write the just-loaded
        // values back through fileSystemManager.
        if (settings.autoNext)
        {
            autoNextButton.SetIsOnWithoutNotify(true);
        }

        if (settings.autoPlay)
        {
            autoPlayButton.SetIsOnWithoutNotify(true);
        }
        // The plain setter runs ToggleAutoScroll when the value changes, which persists the value
        // again and sets the scroller's highlight flag.
        highlightLyricsToggle.isOn = settings.autoScroll;

        // The same font and theme choices are applied to the lyrics display itself, matching what
        // RedoSettings applies later.
        lyricsDisplay.textComponent.font = fileSystemManager.fonts[settings.FontIndex];
        lyricsDisplay.textComponent.fontSize = settings.FontSize;
        if (settings.Theme == 0)
        {
            lyricsScrollRect.GetComponent<Image>().color = Color.black;
            lyricsDisplay.textComponent.color = Color.white;
        }
        else
        {
            lyricsScrollRect.GetComponent<Image>().color = Color.white;
            lyricsDisplay.textComponent.color = Color.black;
        }

        // Placeholder until a track is chosen; the 15 and 80 spacing values are the same ones the
        // double-spacing toggle uses when on.
        lyricsDisplay.text = "Select a track to get started";
        lyricsDisplay.textComponent.lineSpacing = 15f;
        lyricsDisplay.textComponent.paragraphSpacing = 80f;

        autoplayText = autoNextButton.GetComponent<TextMeshProUGUI>();
        autonextText = autoNextButton.GetComponent<TextMeshProUGUI>();

        // Starts the endless save loop that acts on canSave.
        StartCoroutine(UpdateSettings());

        // The lyrics stay read-only and the edit toggle hidden until LoadTrack shows it.
        lyricsDisplay.interactable = false;
        editLyrics.gameObject.SetActive(false);

        // A SliderPointerUp is added if the slider lacks one, so releasing the slider handle calls
        // OnScrubDropped and seeks.
        var sp = progressSlider.GetComponent<SliderPointerUp>();
        if (sp == null) sp = progressSlider.gameObject.AddComponent<SliderPointerUp>();
        sp.onUp = OnScrubDropped;

        // The scroller gets the same theme index as the display.
        scroller.ApplyLyricsTheme(settings.Theme);
    }





    /// <summary>
    /// Seeks only when a drum timeline is present and has data; otherwise a drop changes nothing.
    /// The slider's value is in seconds, since RefreshTimeUIOnLoad sets its max to the clip length.
    /// </summary>
    private void OnScrubDropped()
    {
        if (drumTimelinePlayer == null) return;
        if (!drumTimelinePlayer.HasTimeline()) return;

        // Audio seeks to the exact value while the drum timeline gets whole seconds: a drop at
        // 12.7 puts the audio at 12.7 s and the drums at 12.
        float t = progressSlider.value;

        // A silent clip still counts as a clip here, so it is moved too when hasAudio is set.
        if (hasAudio && audioPlayer != null && audioPlayer.clip != null)
        {
            audioPlayer.time = t;
        }

        drumTimelinePlayer.SeekToSeconds(Mathf.FloorToInt(t));

        // The slider change listeners added from code are removed after a drop; the one set in
        // the Inspector stays.
        progressSlider.onValueChanged.RemoveAllListeners();
    }

    /// <summary>
    /// Any alpha other than exactly 0 is treated as visible and hides the panel.
    /// </summary>
    public void ToggleSettingsPanel()
    {
        Debug.Log("clicking the settings button");

        if (settingsPanelCanvas.alpha == 0f)
        {
            settingsPanelCanvas.alpha = 1f; // Show the panel
            settingsPanelCanvas.interactable = true;
            settingsPanelCanvas.blocksRaycasts = true;
        }
        else
        {
            settingsPanelCanvas.alpha = 0f; // Hide the panel
            settingsPanelCanvas.interactable = false;
            settingsPanelCanvas.blocksRaycasts = false;
        }
    }

    private void RefreshTimeUIOnLoad()
    {
        // Runs after a clip is assigned. The total is rounded up, so a 125.3 s clip shows 2:06,
        // and the slider range becomes 0 to the clip length in seconds.
        if (audioPlayer == null || audioPlayer.clip == null) return;

        // compute clip length once
        int total = Mathf.CeilToInt(audioPlayer.clip.length);

        // Left: current position stamp (start at zero when loading)
        if (currentTime != null)
        {
            currentTime.text = "Position: " + FormatTimeStamp(0);
        }

        // Right: total clip length stamp
        if (clipTime != null)
        {
            clipTime.text = FormatTimeStamp(total);
        }

        // Progress UI init
        progressSlider.maxValue = audioPlayer.clip.length;
        // The scroller is reset to second 0 along with the slider so lyrics and position start
        // together.
        progressSlider.value = 0f;

        // Reset the scroller to the start
        if (scroller != null)
        {
            scroller.currentTime = 0;
            scroller.StopAndReset();
        }
    }

    /// <summary>
    /// Reloads settings after they are changed elsewhere. Unlike Start it uses plain setters, so
    /// changed values run their listeners: the master volume slider raises canSave, and the auto
    /// toggles persist again.
    /// </summary>
    public void RedoSettings()
    {
        settings = fileSystemManager.LoadSettings();
        introCounter = settings.IntroCounter;
        autoPlayCounterText.text = introCounter.ToString();
        // Only the lyrics display is restyled here; the preview text in the settings panel is left
        // as it is.
        highlightLyricsToggle.isOn = settings.autoScroll;
        masterVolumeSlider.value = settings.masterVolume;
        autoNextButton.isOn = settings.autoNext;
        autoPlayButton.isOn = settings.autoPlay;

        lyricsDisplay.textComponent.font = fileSystemManager.fonts[settings.FontIndex];
        lyricsDisplay.textComponent.fontSize = settings.FontSize;
        if (settings.Theme == 0)
        {
            lyricsScrollRect.GetComponent<Image>().color = Color.black;
            lyricsDisplay.textComponent.color = Color.white;
        }
        else
        {
            lyricsScrollRect.GetComponent<Image>().color = Color.white;
            lyricsDisplay.textComponent.color = Color.black;
        }
    }

    /// <summary>
    /// Restyles only the preview text and its background from the dropdown; the lyrics take the
    /// theme when settings are loaded.
    /// </summary>
    public void ChangeBackgroundColour()
    {
        if (colorDropdown.value == 0)
        {
            fontBackgroundColour.color = Color.black;
            fontSizeTxt.color = Color.white;
        }
        else
        {
            fontBackgroundColour.color = Color.white;
            fontSizeTxt.color = Color.black;
        }
    }

    public void UpdateFont()
    {
        // Dropdown 0 selects fonts[0]; every other value selects fonts[1].
        if (fontDropdown.value == 0)
        {
            fontSizeTxt.font = fileSystemManager.fonts[0];
        }
        else
        {
            fontSizeTxt.font = fileSystemManager.fonts[1];
        }
    }

    public void UpdateFontTextSize()
    {
        fontSizeTxt.fontSize = fontSizeSlider.value;
    }
    public void OnKeyboardIconPressed()
    {
    }


    /// <summary>
    /// Switches between editing and playing. Turning editing on pauses through TogglePlayPause so
    /// the scroller, coroutines and drums stop together, then hides the transport and playlist;
    /// turning it off restores them and writes the text to disk.
    /// </summary>
    public void EditLyrics()
    {
        if (editLyrics.isOn)
        {
            proEditor.SetActive(true);
            proEditorToggle.isOn = false;
            // Pausing is needed only when audio is actually running.
            if (audioPlayer.isPlaying)
            {
                TogglePlayPause();
            }
            playControls.SetActive(false);
            playlistContainer.gameObject.SetActive(false);

            lyricsDisplay.interactable = true;
        }
        else
        {
            keyboardIcon.SetActive(false);
            lyricsDisplay.interactable = false;
            proEditor.SetActive(false);
            proEditorToggle.isOn = false;
            playControls.SetActive(true);
            playlistContainer.gameObject.SetActive(true);
            // Leaving edit mode is the point at which edited lyrics reach the file.
            SaveLyrics();
        }
    }
    
    /// <summary>
    /// Writes into the first .txt in the song's folder, the same listing LoadTrack reads from, so
    /// the edited file is the one loaded next time; lyrics.txt is created when the folder has none.
    /// </summary>
    public void SaveLyrics()
    {
        // Container folder
        string rootFolder = Path.Combine(Application.persistentDataPath, currentSongName);

        // Look for ANY .txt file inside it
        string[] txtFiles = Directory.GetFiles(rootFolder, "*.txt");
        // The path is only chosen here; nothing is written unless the folder exists.
        string filePath;

        if (txtFiles.Length > 0)
        {
            // Use the first available txt file
            filePath = txtFiles[0];
        }
        else
        {
            // Fallback: create lyrics.txt in the container
            filePath = Path.Combine(rootFolder, "lyrics.txt");
        }

        // The whole display text is written, including the leading and trailing blank lines
        // LoadTrack added when the lyrics were loaded.
        if (Directory.Exists(rootFolder))
        {
            File.WriteAllText(filePath, lyricsDisplay.text);
            Debug.Log("Lyrics saved to file: " + filePath);
        }
        else
        {
            Debug.LogError("Folder not found: " + rootFolder);
        }
    }




 

    /// <summary>
    /// With the pro editor on, rich text is off so tags show as plain characters and can be edited;
    /// off renders them again.
    /// </summary>
    public void ActivateProEditor()
    {
        if (proEditorToggle.isOn)
        {
            Debug.Log("activating pro editor");
            lyricsDisplay.richText = false;
        }
        else
        {
            lyricsDisplay.richText = true;
            Debug.Log("de-activating pro editor");
        }
    }

    /// <summary>
    /// The BPM is stored as plain digits in &lt;song&gt;/BPM/BPM.txt, and the folder is created
    /// first so the write cannot miss it.
    /// </summary>
    public void SaveBPMToFile(string songName, int bpm)
    {
        string folder = System.IO.Path.Combine(Application.persistentDataPath, songName, "BPM");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        string bpmFile = Path.Combine(folder, "BPM.txt");
        File.WriteAllText(bpmFile, bpm.ToString());
    }

    /// <summary>
    /// Always yields a usable value. A missing file is created containing 125 and 125 is returned;
    /// unreadable content also returns 125 but leaves the file untouched, so a file holding "abc"
    /// gives 125 and still holds "abc".
    /// </summary>
    public int LoadBPMFromFile(string songName)
    {
        string folder = System.IO.Path.Combine(Application.persistentDataPath, songName, "BPM");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        string bpmFile = Path.Combine(folder, "BPM.txt");

        // If file does not exist, create it with default value 125
        if (!File.Exists(bpmFile))
        {
            File.WriteAllText(bpmFile, "125");
            return 125;
        }

        // Read existing BPM
        string content = File.ReadAllText(bpmFile);

        if (int.TryParse(content, out int bpm))
            return bpm;

        // If file exists but is corrupted, fallback to 125
        return 125;
    }

    /// <summary>
    /// Only whole numbers are saved; text such as "12a" is silently ignored and the file keeps its
    /// old value.
    /// </summary>
    public void OnBPMInputChanged()
    {
        if (int.TryParse(BPMInputField.text, out int bpm))
        {
            Debug.Log("saving bpm as " + bpm.ToString());
            SaveBPMToFile(currentSongName, bpm);
        }
    }


    /// <summary>
    /// Reloads the track at currentTrackIndex, which OnTrackEnd's MoveToNextTrack has already
    /// advanced, then counts down before playing.
    /// </summary>
    IEnumerator IntroCounter()
    {
        // Load the current track
        string nextTrackName = trackButtons[currentTrackIndex].GetComponentInChildren<TextMeshProUGUI>().text;
        LoadTrack(nextTrackName);
        Debug.Log("Next track: " + nextTrackName);

        
        // Show countdown visuals
        autoPlayCounter.SetActive(true);
        // With introCounter 3 the label shows 3, 2, 1 for one second each, about three seconds in
        // all before play.
        for (int countdown = introCounter; countdown > 0; countdown--)
        {
            
            autoPlayCounterText.text = countdown.ToString();
            // A new wait object is made on each pass, unlike the cached waits used elsewhere.
            yield return new WaitForSeconds(1);
        }

        // Start the newly loaded track after the countdown
        TogglePlayPause(); // Show visuals
        // TogglePlayPause has already started AutoScroll when it played, so the next call does
        // nothing while that handle is set.
        autoPlayCounter.SetActive(false); // Hide visuals
        StartAutoScroll();
    }


    /// <summary>
    /// Toggles the pane's right offset between -482 (collapsed) and -153 (expanded), widening it by
    /// 329 units, and swaps the button glyph to match.
    /// </summary>
    private void ExpandLyricsPane()
    {
        // Find the component RectTransform for the scroll view (the lyrics pane)
        RectTransform lyricsScrollRectTransform = lyricsScrollRect.GetComponent<RectTransform>();

        // Check if the pane is already expanded
        if (isLyricsPaneExpanded)
        {
            // Collapse the pane
            lyricsScrollRectTransform.offsetMax = new Vector2(-482f, lyricsScrollRectTransform.offsetMax.y);
            lyricsPaneExpander.GetComponentInChildren<TextMeshProUGUI>().text = "\uF35A";  // Toggle icon text
        }
        else
        {
            // Expand the pane to the right
            lyricsScrollRectTransform.offsetMax = new Vector2(-153f, lyricsScrollRectTransform.offsetMax.y);
            lyricsPaneExpander.GetComponentInChildren<TextMeshProUGUI>().text = "\uF359";  // Toggle icon text
        }

        // Toggle the flag
        isLyricsPaneExpanded = !isLyricsPaneExpanded;
    }


    private void LoadPlaylist(int id)
    {
        // The title comes from PlayerPrefs rather than from the playlist file.
        playlistTitle.text = PlayerPrefs.GetString("playlistTitle");

        // Check if playlist file exists for current playlist
        string playlistPath = Path.Combine(Application.persistentDataPath, "Playlists", $"playlist-{id}.txt");

        // A missing file leaves the playlist empty; the buttons are not cleared in that case.
        if (!File.Exists(playlistPath))
        {
            Debug.LogError($"Playlist file not found for ID {id}.");
            return;
        }

        // Load playlist JSON
        string json = File.ReadAllText(playlistPath);
        // The file holds a JSON array of Songs entries.
        Songs[] tracks = JsonHelper.getJsonArray<Songs>(json);

        // Clear existing track elements
        foreach (Transform child in playlistContainer)
        {
            // Old button objects are destroyed; trackButtons is added to without being cleared.
            Destroy(child.gameObject);
        }

        // Instantiate track buttons for the loaded playlist
        foreach (var track in tracks)
        {
            // Songs whose folder is missing get no button, so button positions can differ from
            // playlist positions.
            string songFolderPath = Path.Combine(Application.persistentDataPath, track.Song);
            if (Directory.Exists(songFolderPath))
            {
                // Create track button from prefab
                GameObject trackButton = Instantiate(Resources.Load("playerTrack"), playlistContainer) as GameObject;
                // The label text doubles as the lookup key LoadTrack uses to find a track's index.
                trackButton.GetComponentInChildren<TextMeshProUGUI>().text = track.Song;

                trackButtons.Add(trackButton);

                // Every listed song gets a details file so LoadTrack can read it without checking.
                string songDetailsPath = Path.Combine(Application.persistentDataPath, track.Song, "SD", "SongDetails.txt");
                if (!File.Exists(songDetailsPath))
                {
                    // Create the SD folder and write the default JSON content
                    Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, track.Song, "SD"));

                    // Defaults: scroll speed 120, double spacing on, full track volume.
                    string defaultJsonContent = @"[{""Speed"":120,""DoubleSpace"":""True"",""trackVolume"":1}]";

                    File.WriteAllText(songDetailsPath, defaultJsonContent);

                    Debug.Log("Created default SongDetails for: " + track.Song);
                }

                // Set visuals and behavior for the button
                trackButton.GetComponent<Image>().color = defaultColor;
                Button buttonComponent = trackButton.GetComponent<Button>();
                // The lambda captures this iteration's track, so each button loads its own song.
                buttonComponent.onClick.AddListener(() =>
                {
                    LoadTrack(track.Song);

                    // Reset color of the last clicked button
                    if (lastClickedButton != null)
                    {
                        lastClickedButton.GetComponent<Image>().color = defaultColor;
                    }

                    // Set the new button's color and update the last clicked button
                    buttonComponent.GetComponent<Image>().color = activeColor;
                    lastClickedButton = buttonComponent;
                });
            }
        }
    }

    /// <summary>
    /// Endless loop started from Start; every two seconds it writes pending changes when canSave is
    /// set, and does nothing otherwise.
    /// </summary>
    IEnumerator UpdateSettings()
    {
        while (true)  // This loop keeps running continuously
        {
            // Wait for 2 seconds before checking for changes
            yield return WaitSaveTick;

           

            // Master volume goes to the settings store, while speed, spacing and track volume go
            // to the song folder named by the title text.
            if (canSave)
            {
                
                fileSystemManager.UpdateMasterVolume(masterVolumeSlider.value);

               // Saves the SongDetails
                string songDetailsPath = Path.Combine(Application.persistentDataPath, songTitle.text, "SD", "SongDetails.txt");
                // The details file is only overwritten if it exists; when it is missing the change
                // is dropped because canSave is still cleared below.
                if (File.Exists(songDetailsPath))
                {
                    using (StreamWriter writer = new StreamWriter(songDetailsPath, false))  // false = overwrite
                    {
                        // Speed is written straight from the display text, so the file always
                        // matches what is shown; speed 130, spacing on and volume 0.8 give
                        // [{"Speed":130,"DoubleSpace":"True","trackVolume":0.8}].
                        writer.Write($"[{{\"Speed\":{scrollSpeedValueText.text},\"DoubleSpace\":\"{doubleSpacingToggle.isOn}\",\"trackVolume\":{trackVolumeSlider.value}}}]");
                        // scrollSpeed is re-read from the same text so the running value matches
                        // the saved one.
                        if (float.TryParse(scrollSpeedValueText.text, out float result))
                        {
                            scrollSpeed = result;
                        }
                        
                    }
                }
                // Cleared after a save attempt, so a later edit is needed before the next write.
                canSave = false;
            }
        }
    }

    

    /// <summary>
    /// Loads a song in a fixed order: stop everything, reset the view, read drums, lyrics and
    /// audio, highlight its button, then apply per-song details and rebuild the scroller. The audio
    /// clip arrives later from a coroutine; a silent clip is assigned at once.
    /// </summary>
    private void LoadTrack(string songName)
    {
        // currentSongName must be set before StopTrack and the file steps below use it.
        currentSongName = songName;

        // The selection is shared through PlayerPrefs under SongName.
        PlayerPrefs.SetString("SongName", songName);
        // The drum timeline is pointed at the new song and stopped before the audio stop below.
        if (drumTimelinePlayer) { drumTimelinePlayer.songName = songName; drumTimelinePlayer.Stop(); }

        editLyrics.gameObject.SetActive(true);
        editLyrics.isOn = false;
        // The lyrics are hidden here and faded back in by ReshowLyrics once the new text is in
        // place.
        lyricsDisplay.GetComponent<CanvasGroup>().alpha = 0;

        // Stopping first clears trackFinished and the progress UI for the new song.
        StopTrack();

        Vector3 scrollPos = lyricsScrollRect.content.localPosition;
        scrollPos.y = 0; // Reset vertical position
        lyricsScrollRect.verticalNormalizedPosition = 1f; // Scroll to top

        // The song folder must exist; the directory listings below need it.
        string path = Path.Combine(Application.persistentDataPath, songName);
        // Missing or broken drum files are replaced with defaults, so a drum record is always
        // available.
        trackDrums = LoadOrCreateTrackDrums(path);
        BPMInputField.text = trackDrums.bpm.ToString();


        // Lyrics and audio loading
        string[] lyricsFiles = Directory.GetFiles(path, "*.txt");
        // GetFiles returns full paths, and Path.Combine returns its last argument unchanged when
        // that argument is rooted, so filePath is simply the first .txt; with no .txt it is "",
        // which fails File.Exists.
        String filePath = lyricsFiles.Length > 0 ? Path.Combine(Application.persistentDataPath, songName ?? "", lyricsFiles[0]) : "";


        if (File.Exists(filePath))
        {
            string loadedLyrics = File.ReadAllText(filePath);
            // Line endings are normalised so the text holds only \n breaks.
            loadedLyrics = loadedLyrics.Replace("\r\n", "\n").Replace("\r", "\n");
            // Whitespace-only files show a notice; real lyrics get one blank line added above and
            // four below.
            lyricsDisplay.text = string.IsNullOrWhiteSpace(loadedLyrics) ? "NO LYRICS FOR " + songName : "\n" + loadedLyrics + "\n\n\n\n";
        }
        else
        {
            lyricsDisplay.text = "Lyrics not available for this track.";
            Debug.LogWarning("Lyrics file not found for song: " + songName);
        }

        // Load audio or create blank clip
        string[] audioFiles = Directory.GetFiles(path, "*.wav").Concat(Directory.GetFiles(path, "*.mp3")).ToArray();

        // .wav files are listed before .mp3, so when both exist a .wav is used.
        if (audioFiles.Length > 0)
        {
            BPMPanel.SetActive(false);

            string audioFilePath = audioFiles[0];
            // Any path not ending in .mp3 is requested as WAV.
            AudioType audioType = audioFilePath.EndsWith(".mp3") ? AudioType.MPEG : AudioType.WAV;
            // Loading is asynchronous; the clip and its time UI are set when LoadAudioClip
            // finishes.
            StartCoroutine(LoadAudioClip(audioFilePath, audioType));

            songTitle.text = songName;
            songProgressBar.fillAmount = 0f;
            progressSlider.value = 0f;
            Debug.Log("Audio path is: " + audioFilePath);
        }
        else
        {
            Debug.Log("No audio file found for the specified song: " + songName + ". Generating blank clip.");
            // With no audio the BPM panel is shown and the field takes the value from BPM.txt,
            // replacing the drum file's bpm set above.
            BPMPanel.SetActive(true);
    BPMInputField.text = LoadBPMFromFile(songName).ToString();
            // Settings for the blank clip
            int sampleRate = 44100;
            // Without grooves the silent clip is 300 s: 44100 × 300 = 13,230,000 mono samples.
            int blankClipDuration = 300; // 5 minutes (in seconds). Adjust if you want more.

            // --- If drums exist, match timeline length EXACTLY ---
            if (trackDrums != null && trackDrums.grooves != null && trackDrums.grooves.Count > 0)
            {
                // With grooves the clip takes the drum timeline's duration; 180 gives 7,938,000
                // samples, so the progress bar and end check follow the drums.
                blankClipDuration = drumTimelinePlayer.GetDuration();
            }

            int blankClipLength = sampleRate * blankClipDuration;

            AudioClip blankClip = AudioClip.Create("BlankClip", blankClipLength, 1, sampleRate, false);

            // A new float array is all zeros, so this writes silence.
            float[] silence = new float[blankClipLength];
            blankClip.SetData(silence, 0);

            audioPlayer.clip = blankClip;

            // The silent clip is assigned immediately, so the time UI can be set here rather than
            // by a coroutine.
            RefreshTimeUIOnLoad();

            songTitle.text = songName;
            songProgressBar.fillAmount = 0f;
            progressSlider.value = 0f;

            Debug.Log("Blank audio clip loaded and playing.");

            // Do not play; the user presses play manually
        }





        // Update button visuals
        if (lastClickedButton != null)
        {
            // The previous highlight is cleared before the new one is applied.
            lastClickedButton.GetComponent<Image>().color = defaultColor;
        }

        // Find and highlight selected button
        currentTrackIndex = trackButtons.FindIndex(button => button.GetComponentInChildren<TextMeshProUGUI>().text == songName);
        // A -1 index (no label matches) skips the highlight; MoveToNextTrack would then go to
        // index 0.
        if (currentTrackIndex >= 0)
        {
            lastClickedButton = trackButtons[currentTrackIndex].GetComponent<Button>();
            lastClickedButton.GetComponent<Image>().color = activeColor;
        }

        // Load song details (for scroll speed, double spacing, volume)
        using (StreamReader reader = new StreamReader(Path.Combine(Application.persistentDataPath, songName, "SD", "SongDetails.txt")))
        {
            // The details file must exist and hold at least one entry; LoadPlaylist creates it for
            // every listed song.
            string json = reader.ReadToEnd();
            SongDetails[] details = JsonHelper.getJsonArray<SongDetails>(json);

            scrollSpeed = details[0].Speed;
            // These plain setters run ToggleDoubleSpacing and UpdateTrackVolume when the value
            // changes, which raises canSave, so a load can write the same details back on the next
            // save tick.
            doubleSpacingToggle.isOn = details[0].DoubleSpace;
            trackVolumeSlider.value = details[0].trackVolume;
            audioPlayer.volume = trackVolumeSlider.value;
            // This text is what the save loop and the speed buttons parse, so it must hold a
            // number.
            scrollSpeedValueText.text = details[0].Speed.ToString(); // the textual display is the number which gets saved

            // Spacing is applied directly as well because the toggle's listener only runs when its
            // value changes.
            lyricsDisplay.textComponent.lineSpacing = details[0].DoubleSpace ? 15 : 0;
            lyricsDisplay.textComponent.paragraphSpacing = details[0].DoubleSpace ? 80 : 0;
            StartCoroutine(ReshowLyrics());

            if (scroller != null)
            {
                // The scroller is pointed at the display's text and rebuilt after the new text and
                // spacing are in place, so its time stamps and positions match the layout.
                scroller.lyricsText = lyricsDisplay.textComponent;
                scroller.MarkLayoutDirty();
                scroller.Parse();
                scroller.RebuildStampYCache();
            }
        }

      
    }



    /// <summary>
    /// Fades the lyrics in over about one second at any frame rate, since alpha rises by frame time
    /// each frame.
    /// </summary>
    IEnumerator ReshowLyrics()
    {
        float alpha = 0;
        // The loop ends on the first frame after alpha has been set to 1 or more.
        while (lyricsDisplay.GetComponent<CanvasGroup>().alpha < 1f)
        {
            lyricsDisplay.GetComponent<CanvasGroup>().alpha = alpha;
            alpha = alpha + Time.deltaTime;
            yield return null;
        }


    }

    /// <summary>
    /// On a missing file, a failed request or a null clip it returns early and the previous clip
    /// stays on the AudioSource.
    /// </summary>
    IEnumerator LoadAudioClip(string filePath, AudioType audioType)
    {
        // Check if the file exists before trying to load it
        if (!File.Exists(filePath))
        {
            Debug.LogError("File not found at path: " + filePath);
            yield break; // Exit if file does not exist
        }

        // Build the correct URL based on the platform
        string fileURL = BuildFileURL(filePath);
        Debug.Log("Final file URL: " + fileURL); // Log the final URL for debugging

        using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip(fileURL, audioType))
        {
            yield return uwr.SendWebRequest(); // Send the request and wait

            // Handle any errors that might have occurred
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Error loading audio clip: " + uwr.error);
                yield break; // Exit if there is an error
            }

            // Load the clip into AudioClip if successful
            AudioClip clip = DownloadHandlerAudioClip.GetContent(uwr);
            if (clip == null)
            {
                Debug.LogError("Loaded clip is null.");
                yield break;
            }

            // Only a successful load replaces the clip; the time UI and scroller then restart at
            // 0:00.
            audioPlayer.clip = clip;     // Assign the clip to the AudioSource
            RefreshTimeUIOnLoad();       // Init UI + scroller at 0:00
            endTriggered = false;
            Debug.Log("endTriggered reset");
        }
    }


    // This function will handle building the URL based on the platform
    string BuildFileURL(string filePath)
    {
        // Replace backslashes with forward slashes (common for file URLs)
        filePath = filePath.Replace("\\", "/");

        // Handle platform-specific paths
        if (Application.platform == RuntimePlatform.Android)
        {
            // Android uses the "file://" format
            return "file://" + filePath;
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // iOS uses the "file://" format as well
            return "file://" + filePath;
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            // macOS paths already start with a slash
            return "file://" + filePath;
        }
        else
        {
            // For other platforms, assume a simple URL format
            return "file:///" + filePath;
        }
    }

    /// <summary>
    /// Created in OnEnable and torn down in OnDisable.
    /// </summary>
    private NewControls inputActions;

    /// <summary>
    /// Does nothing before OnEnable has created the actions.
    /// </summary>
    public void SetHotkeysEnabled(bool enabled)
    {
        if (inputActions == null) return;

        if (enabled)
            inputActions.PlayerControls.Enable();
        else
            inputActions.PlayerControls.Disable();
    }



    /// <summary>
    /// Advances to the next playlist button, or loads the track at currentTrackIndex if no clip is
    /// loaded yet. It stops the current track first, so at the last track playback simply ends
    /// stopped.
    /// </summary>
    void MoveToNextTrack()
    {
// A free account that is daily-locked cannot change tracks.
if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked)
    {
        return;
    }
       

        StopTrack();
        // Load the first track if no track is loaded.
        if (trackButtons.Count > 0 && audioPlayer.clip == null)
        {
            // currentTrackIndex starts at 0, so the first press before any load picks the first
            // button.
            string firstTrackName = trackButtons[currentTrackIndex].GetComponentInChildren<TextMeshProUGUI>().text;
            LoadTrack(firstTrackName);
            Debug.Log("loading the first song");
            
        } else
        // Move to the next track if one is already loaded and available.
        if (trackButtons.Count > 0 && currentTrackIndex < trackButtons.Count - 1)
        {
            // With three buttons and index 2, the condition fails and nothing loads.
            currentTrackIndex++;
            string nextTrackName = trackButtons[currentTrackIndex].GetComponentInChildren<TextMeshProUGUI>().text;
            LoadTrack(nextTrackName);
            Debug.Log("Next track: " + nextTrackName);
        }
        else
        {
            Debug.Log("No more tracks available to play next.");
        }
    }

    /// <summary>
    /// Stops and rewinds in order: scroller, drums, progress UI, then a pause through
    /// TogglePlayPause so isPlaying, the coroutines and the button glyph change together, and
    /// finally the audio source itself.
    /// </summary>
    void StopTrack()

    {
        // stop drums timeline

        if (scroller != null) { scroller.StopAndReset(); }

        if (drumTimelinePlayer != null)
        {
            Debug.Log("stopping the track in drum timline player");
            drumTimelinePlayer.Stop();
        }

        // Stop the current track.
        songProgressBar.fillAmount = 0f;
        // Reset before the audio stop so the slider does not show the old position.
        progressSlider.value = 0f; 

        // Only toggle play/pause if the audio is currently playing
        if (audioPlayer.isPlaying)
        {
            // Only a running source needs the toggle; calling it otherwise would flip isPlaying
            // the wrong way.
            TogglePlayPause();
        }

        // Stop plus time 0 rewinds even when the source was already paused.
        audioPlayer.Stop();
        audioPlayer.time = 0; // Reset to the beginning

        Vector2 scrollPos = lyricsScrollRect.content.anchoredPosition;
        scrollPos.y = 0; // Reset vertical position
        Vector3 localScrollPos = lyricsScrollRect.content.localPosition;
        localScrollPos.y = 0;

        // Reset scroll position to top
        lyricsScrollRect.verticalNormalizedPosition = 1f; // Scroll to the top

        // Clearing the flag lets TogglePlayPause act again on this or the next track.
        trackFinished = false;
    }

    /// <summary>
    /// Persists the value at once through fileSystemManager instead of waiting for the save loop.
    /// </summary>
    private void ToggleAutoNext(bool isOn)
    {
        // Store whether the "Auto Next" toggle is on or off
        fileSystemManager.UpdateAutoNext(isOn);
        Debug.Log("Auto Next toggled");
    }

    /// <summary>
    /// Persists the value at once, like ToggleAutoNext.
    /// </summary>
    private void ToggleAutoPlay(bool isOn)
    {
        // Store whether the "Auto Play" toggle is on or off
        fileSystemManager.UpdateAutoPlay(isOn);
        Debug.Log("Auto Play toggled");
    }

    /// <summary>
    /// Steps the speed by 1 within 10–600 and rewrites the song's details file at once. The display
    /// text must hold a number, and songTitle must name a loaded song folder whose SD folder
    /// exists.
    /// </summary>
    public void IncreaseScrollSpeed()
    {
        // Path to the SongDetails.txt
        string path = Path.Combine(Application.persistentDataPath, songTitle.text, "SD", "SongDetails.txt");

        // Load current scrollSpeed value
        float scrollSpeedValue = Mathf.Clamp(float.Parse(scrollSpeedValueText.text) + 1f, 10f, 600f);  // Increase speed per second

        // A 25 becomes 26; at 600 it stays 600. StreamWriter with false overwrites the file or
        // creates it.
        using (StreamWriter writer = new StreamWriter(path, false))  // false = overwrite
        {
            writer.Write($"[{{\"Speed\":{scrollSpeedValue.ToString()},\"DoubleSpace\":\"{doubleSpacingToggle.isOn.ToString()}\",\"trackVolume\":{trackVolumeSlider.value.ToString()}}}]");
            writer.Close();
        }

        // Update the scroll speed and display
        scrollSpeed = scrollSpeedValue;
        scrollSpeedValueText.text = scrollSpeedValue.ToString();
    }



    /// <summary>
    /// Mirrors IncreaseScrollSpeed: 11 becomes 10 and 10 stays 10, because the clamp floor is 10.
    /// </summary>
    public void DecreaseScrollSpeed()
    {
        // Path to the SongDetails.txt
        string path = Path.Combine(Application.persistentDataPath, songTitle.text, "SD", "SongDetails.txt");

        // Load current scrollSpeed value
        float scrollSpeedValue = Mathf.Clamp(float.Parse(scrollSpeedValueText.text) - 1f, 10f, 600f);  // Decrease speed per second

        // Writes all three fields, so the current spacing and track volume are saved alongside the
        // speed.
        using (StreamWriter writer = new StreamWriter(path, false))  // false = overwrite
        {
            writer.Write($"[{{\"Speed\":{scrollSpeedValue.ToString()},\"DoubleSpace\":\"{doubleSpacingToggle.isOn.ToString()}\",\"trackVolume\":{trackVolumeSlider.value.ToString()}}}]");
            writer.Close();
        }

        // Update the scroll speed and display
        scrollSpeed = scrollSpeedValue;
        scrollSpeedValueText.text = scrollSpeedValue.ToString();
    }

    /// <summary>
    /// Ends playback from the drum side: play presses are ignored while trackFinished is set, and
    /// OnTrackEnd runs after a four-second wait.
    /// </summary>
    public void StopFromDrums()
    {
        // isPlaying is cleared here, so OnTrackEnd's pause and stop branches are skipped for this
        // ending.
        trackFinished = true;
        isPlaying = false;
        UpdatePlayPauseButton(false);

        StartCoroutine(WaitDrumsStop());
        
    }

    IEnumerator WaitDrumsStop()
    {
        // Real-time wait, so Time.timeScale does not stretch it.
        yield return new WaitForSecondsRealtime(4);
        endTriggered = true;
        OnTrackEnd();
    }



    /// <summary>
    /// Decides what follows the end of a track; it is reached from UpdateProgressBar near the
    /// clip's end and from WaitDrumsStop. The checks run in order: daily lock, last track,
    /// auto-next with a second lock check, then pause.
    /// </summary>
    private void OnTrackEnd()
    {
        // Check if the player is freeAccount and has reached the daily limit
        if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked)
        {
            Debug.Log("Daily limit reached. Blocking next track.");
            // The lock branch only stops while playing; when not playing the checks below still
            // run, and MoveToNextTrack refuses on its own.
            if (isPlaying)
            {
                StopTrack();
                autoPlayButton.isOn = false;
                trackFinished = true;
                return;
            }
        }

        // If we're already at the last track, stop
        if (currentTrackIndex >= trackButtons.Count - 1)
        {
            // With five buttons, index 4 (Count - 1) ends here and nothing advances.
            Debug.Log("Reached the last track. Stopping autoplay.");
            if (isPlaying)
            {
                TogglePlayPause();
            }
            trackFinished = true;
            return;
        }
        // Auto-next loads the next track; auto-play only starts it after IntroCounter's countdown.
        if (autoNextButton.isOn)
        {
            // Move to the next track
            MoveToNextTrack();

            // again check the daily list
            if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked)
            {
                // The lock is checked again after the move; on lock both auto toggles are switched
                // off, which also persists them through their listeners.
                Debug.Log("Daily limit reached after moving track. Blocking autoplay.");
                if (isPlaying)
                {
                    StopTrack();
                }
                
                autoPlayButton.isOn = false;
                autoNextButton.isOn = false;
                trackFinished = true;
                return;
            }

            // If auto-play is enabled, start the new track after counting down
            if (autoPlayButton.isOn)
            {
                // Without auto-play the next track is loaded and left stopped.
                StartCoroutine(IntroCounter()); // Count down before playing the new track
            }
        }
        else
        {
            // Stop playback if Auto Next is off

            if (isPlaying)
            {
                // Pausing rather than stopping keeps the position at the end.
                TogglePlayPause();
            }

            trackFinished = true;
        }
    }


    /// <summary>
    /// Track volume applies to the AudioSource and is passed to the drum timeline so both stay at
    /// the same level; the save loop writes it.
    /// </summary>
    private void UpdateTrackVolume(float volume)
    {
        audioPlayer.volume = volume; // Set the track volume on the audio player

        if (drumTimelinePlayer != null)
            drumTimelinePlayer.SyncDrumVolume(volume); // Use as soon as audio loaded

        canSave = true;
    }

    private void UpdateMasterVolume(float volume)
    {
        // Global listener volume scales every source in the scene.
        AudioListener.volume = volume;
        canSave = true;
    }
    private void ToggleAutoScroll(bool isOn)
    {
        // Logic to enable/disable highlighting of the current section
        Debug.Log("Auto Scroll: " + isOn.ToString());
        // Saved at once, and it switches the scroller's highlighting of the current section.
        fileSystemManager.UpdateAutoScroll(isOn);
        scroller.highlightCurrentSection = isOn;
    }
    private void ToggleDoubleSpacing(bool isOn)
    {
        // Logic to enable double spacing for lyrics
        lyricsDisplay.textComponent.lineSpacing = isOn ? 15 : 0;
        lyricsDisplay.textComponent.paragraphSpacing = isOn ? 80 : 0;
        canSave = true;
    }

    private void UpdatePlayPauseButton(bool isPlaying)
    {
        // One glyph is shown while playing and the other while stopped.
        playPauseButton.GetComponentInChildren<TextMeshProUGUI>().text = isPlaying ? "\uF04C" : "\uF04B";
    }

    private void StartAutoScroll()
    {
        // Only one AutoScroll runs at a time; StopAutoScroll clears the handle so a later start
        // works.
        if (autoScrollCoroutine == null)
        {
            autoScrollCoroutine = StartCoroutine(AutoScroll());
        }
    }

    /// <summary>
    /// Stops the coroutine and clears its handle.
    /// </summary>
    private void StopAutoScroll()
    {
        if (autoScrollCoroutine != null)
        {
            StopCoroutine(autoScrollCoroutine);
            autoScrollCoroutine = null;
        }
    }

    /// <summary>
    /// Plays or pauses audio, drums, scroller and coroutines together. isPlaying flips only when
    /// one of the two branches runs, so the early returns leave it unchanged.
    /// </summary>
    private void TogglePlayPause()
    {

        // A daily-locked free account cannot play or pause.
        if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked) return;

        // Auto-next first guard
        if (audioPlayer.clip == null)
        {
            // With no clip yet, a play press loads a track instead of playing.
            MoveToNextTrack();
            return;
        }
        // A finished track ignores play until StopTrack or a new load clears the flag.
        if (trackFinished) return;

        // Pause branch: the scroller stops, the edit toggle is offered again, and audio,
        // auto-scroll, progress and drums all halt.
        if (isPlaying)
        {
            if (scroller != null) { scroller.SetRunning(false); }

            editLyrics.gameObject.SetActive(true);
            editLyrics.isOn = false;

            // Pause keeps the audio position, so the next play resumes from there.
            if (hasAudio) audioPlayer.Pause();
            UpdatePlayPauseButton(false);
            StopAutoScroll();
            StopProgressBarUpdate();
            drumTimelinePlayer.Stop(); // or Pause() if you prefer
        }
        else
        {
             // Play branch: the scroller runs and editing is hidden and switched off while
             // playing.
             if (scroller != null) { scroller.SetRunning(true); }


            editLyrics.gameObject.SetActive(false);
            editLyrics.isOn = false;

            // Audio and drums are scheduled on the DSP clock rather than started immediately.
            double nowDsp = AudioSettings.dspTime;
            // With dspTime 42.000, both begin at 42.150.
            const double pad = 0.15; // small safety pad for mobile
            double startAt = nowDsp + pad;

            if (hasAudio && audioPlayer.clip != null)
            {
                // PlayScheduled starts at that audio-clock instant; the end time is that start
                // plus the clip length.
                audioPlayer.PlayScheduled(startAt);
                trackStartDsp = startAt;
                trackEndDsp = startAt + audioPlayer.clip.length;
                endTriggered = false;
                StartProgressBarUpdate();
            }
            else
            {
                // Without audio the progress loop is not started, since it reads the AudioSource's
                // time.
                StopProgressBarUpdate();
            }

            // Passing the same startAt keeps drums and audio starting together.
            drumTimelinePlayer.PlayFromDSP(startAt); // drums re-anchor to the same dspTime
            UpdatePlayPauseButton(true);

            StartAutoScroll();
        }
        // Flipped after both branches so it describes the state just entered.
        isPlaying = !isPlaying;
    }



    


    /// <summary>
    /// Runs each frame while the source plays; it moves the content only when there is no scroller
    /// or the scroller asks for the old scrolling, otherwise it just waits.
    /// </summary>
    IEnumerator AutoScroll()
    {
        while (audioPlayer.isPlaying)
        {
            // If no scroller OR scroller allowing old path to do the work
            if (scroller == null || scroller.wantOldScroll)
            {
                // At speed 120 and 60 fps this adds 0.0167 × 12 ≈ 0.2 units per frame.
                float scrollAmount = Time.deltaTime * (scrollSpeed / 10f);

                Vector2 scrollPos = lyricsScrollRect.content.anchoredPosition;
                scrollPos.y += scrollAmount;
                lyricsScrollRect.content.anchoredPosition = scrollPos;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Only one UpdateProgressBar runs at a time.
    /// </summary>
    private void StartProgressBarUpdate()
    {
        if (progressBarCoroutine == null)
            progressBarCoroutine = StartCoroutine(UpdateProgressBar());
    }

    /// <summary>
    /// Stops the loop and clears its handle so it can start again.
    /// </summary>
    private void StopProgressBarUpdate()
    {
        if (progressBarCoroutine != null)
        {
            StopCoroutine(progressBarCoroutine);
            progressBarCoroutine = null;
        }
    }

    /// <summary>
    /// Seeks audio to the slider's seconds and gives the scroller and the time label the whole
    /// second.
    /// </summary>
    public void SongSLiderTime()
    {
        audioPlayer.time = progressSlider.value;
        scroller.currentTime = Mathf.FloorToInt(progressSlider.value); // Upate the highlighted lyrics
        if (scroller != null)
        {
            currentTime.text = FormatTimeStamp(Mathf.FloorToInt(progressSlider.value));
        }
    }

    /// <summary>
    /// Per-frame loop while the source plays: it updates fill and slider, feeds the scroller, and
    /// ends the track within the last second.
    /// </summary>
    IEnumerator UpdateProgressBar()
    {
        // The loop also ends on its own when the source stops playing.
        while (audioPlayer.isPlaying)
        {
            // bar (0..1) only on change
            float targetFill = audioPlayer.time / audioPlayer.clip.length;
            // Fill is time over length, so 45 s into a 180 s clip gives 0.25; writes happen only
            // when the change is larger than 0.002.
            if (Mathf.Abs(lastProgressFill - targetFill) > 0.002f)
            {
                songProgressBar.fillAmount = targetFill;
                lastProgressFill = targetFill;
            }

            // slider value (seconds) only on change
            float t = audioPlayer.time;
            // The slider is only written when time moves more than 0.05 s.
            if (Mathf.Abs(lastSliderValue - t) > 0.05f)
            {
                // WithoutNotify keeps the slider's value-changed listeners from running on these
                // playback updates.
                progressSlider.SetValueWithoutNotify(t);
                lastSliderValue = t;
            }

            // Keep the scroller in sync with real playback time (no direct lyric moves here)
            if (scroller != null && scroller.isRunning)
                scroller.currentTime = Mathf.FloorToInt(t);

            // With a 180 s clip this fires at 179 s.
            if (audioPlayer.time >= audioPlayer.clip.length - 1f)
            {
                // The handle is cleared before OnTrackEnd so a play started from there can launch
                // a fresh progress loop.
                progressBarCoroutine = null;
                OnTrackEnd();
                yield break;
            }

            yield return null; // every frame
        }
    }








    // Utility function for easing
    private float EaseInOutQuad(float t)
    {
        // Quadratic ease: 0.25 maps to 0.125 and 0.75 to 0.875, so the bar moves slowly near its
        // ends.
        return t < 0.5f ? 2 * t * t : 1 - Mathf.Pow(-2 * t + 2, 2) / 2;
    }
    
    /// <summary>
    /// Refreshes the time label once a second from the audio position.
    /// </summary>
    IEnumerator TickTimer()
    {
        while (true)
        {
            yield return Wait1; // once per second
            // Paused or empty players leave the label where it was.
            if (!isPlaying) continue;
            if (audioPlayer == null || audioPlayer.clip == null) continue;

            // Always derive current time from actual audio playback
            SetCurrentTimeText(Mathf.FloorToInt(audioPlayer.time)); // keep label in sync with real time
        }
    }

    /// <summary>
    /// Negative input shows as 0:00. For 3725: h = 1, m = 125 / 60 = 2, s = 5, giving 1:02:05.
    /// </summary>
    string FormatTimeStamp(int seconds)
    {
        seconds = Mathf.Max(0, seconds);
        int h = seconds / 3600;
        int m = (seconds % 3600) / 60;
        int s = seconds % 60;

        // 0:53, 12:03, 1:01:05, etc.
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    void SetCurrentTimeText(int seconds)
    {
        // 900 is the cap when no clip is loaded; with a clip, the cap is its length rounded up.
        int total = 900;
        if (audioPlayer != null && audioPlayer.clip != null)
            total = Mathf.CeilToInt(audioPlayer.clip.length);

        // Clamping keeps the label inside the clip: a 125.3 s clip never shows past 2:06.
        seconds = Mathf.Clamp(seconds, 0, total);

        if (currentTime != null)
            currentTime.text = FormatTimeStamp(seconds);
    }

    /// <summary>
    /// True when the selected UI object is a text field of either kind, so typed keys are not read
    /// as hotkeys.
    /// </summary>
    private bool IsTypingInInputField()
    {
        if (EventSystem.current == null) return false;

        GameObject selected = EventSystem.current.currentSelectedGameObject;
        if (selected == null) return false;

        // TMP Input Field
        if (selected.GetComponent<TMP_InputField>() != null)
            return true;

        // Legacy Input Field
        if (selected.GetComponent<InputField>() != null)
            return true;

        return false;
    }


    /// <summary>
    /// Handles arrow-key hotkeys, the beat bar and the toggle label colours each frame.
    /// </summary>
    void Update()
    {
        Keyboard keyboard = Keyboard.current;
        // Returning here also skips the beat bar and label updates below.
        if (keyboard == null) return;

        // While a text field is focused, the hotkeys and the animations below are skipped.
        if (IsTypingInInputField())
            return;

        // The left arrow plays or pauses and the right arrow moves to the next track.
        if (keyboard.leftArrowKey.wasPressedThisFrame)
        {
            TogglePlayPause();
        }

        if (keyboard.rightArrowKey.wasPressedThisFrame)
        {
            MoveToNextTrack();
        }

        // The timer is advanced here but reset only in the label block below, so both animations
        // share its ticks.
        uiAnimTimer += Time.deltaTime;
        // --- Beat Bar ---
        if (audioPlayer.isPlaying)
        {
            int bpm;
            // A missing, non-numeric or zero BPM leaves the bar still.
            if (int.TryParse(BPMInputField.text, out bpm) && bpm > 0 && uiAnimTimer >= uiAnimInterval)
            {
                // One PingPong swing per beat: 120 BPM is 2 beats per second, so the bar crosses
                // end to end every 0.5 s.
                float beatsPerSecond = bpm / 60f;
                float normalizedTime = Mathf.PingPong(Time.time * beatsPerSecond, 1f);
                float easedTime = EaseInOutQuad(normalizedTime);

                // With a travel of 5 the bar's x stays between 105 and 115.
                float targetX = Mathf.Lerp(-barTravelDistance, barTravelDistance, easedTime);
                beatBarImage.anchoredPosition = new Vector2(targetX + 110, beatBarImage.anchoredPosition.y);

                // The bar is faintest at one end of the swing and fully opaque at the other.
                float alpha = Mathf.Lerp(0.2f, 1f, easedTime);
                Color barColor = beatBar.color;
                beatBar.color = new Color(barColor.r, barColor.g, barColor.b, alpha);


            }

        }

        // When off, auto-play shows green and auto-next red; when on, either label cycles red to
        // yellow and back every two seconds.
        if (uiAnimTimer >= uiAnimInterval)
        {
            uiAnimTimer = 0f;

            // AUTOPLAY
            if (!autoPlayButton.isOn)
                autoPlayLabel.color = Color.green;
            else
                autoPlayLabel.color = Color.Lerp(Color.red, Color.yellow, Mathf.PingPong(Time.time, 1f));

            // AUTONEXT
            if (!autoNextButton.isOn)
                autoNextLabel.color = Color.red;
            else
                autoNextLabel.color = Color.Lerp(Color.red, Color.yellow, Mathf.PingPong(Time.time, 1f));
        }
    }


    public void InlineEditor()
    {
        // Flips rich-text rendering of the lyrics display.
        lyricsDisplay.richText = !lyricsDisplay.richText;
    }

    /// <summary>
    /// Only logs a message.
    /// </summary>
    public void OpenKeyboard()
    {
        Debug.Log("Native text editor only available on iOS.");
    }

    private void Awake()
    {
        // Instance is set before any Start runs.
        Instance = this;

        // Get current audio configuration
        AudioConfiguration config = AudioSettings.GetConfiguration();

        // Force consistent settings across platforms
        config.sampleRate = 44100;
        // The audio output is forced to 44100 Hz, the rate the silent clips use.
        // AudioSettings.Reset restarts the audio system with this configuration.
        config.dspBufferSize = 4096; // higher = more stable but more latency

        // Apply the forced settings
        AudioSettings.Reset(config);
    }

    /// <summary>
    /// Receives edited lyrics and shows them in the lyrics display.
    /// </summary>
    public void ReceiveUpdatedLyrics(string updatedLyrics)
    {
        // Rich-text rendering is flipped before the text arrives.
        InlineEditor();

        Debug.Log("Received updated lyrics: " + updatedLyrics);
        // The new text replaces the display; EditLyrics then follows the edit toggle, and with it
        // off the text is written to the lyrics file.
        lyricsDisplay.text = updatedLyrics;
        EditLyrics();
    }


    /// <summary>
    /// A fresh action set is made on each enable and the two handlers are attached; OnDisable
    /// detaches them so a disabled player ignores input.
    /// </summary>
    void OnEnable()
    {
        // Create and enable the input actions
        inputActions = new NewControls();
        inputActions.PlayerControls.Enable();

        // Subscribe to specific input actions

        inputActions.PlayerControls.PlayPause.performed += OnPlayPause;
        inputActions.PlayerControls.Next.performed += OnNext;

    }
    /// <summary>
    /// True for a free account under the daily lock, the same test TogglePlayPause makes.
    /// </summary>
    private bool IsBlockedByShroud()
    {
        if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked)
        {
            return true;
        }

        return false;
    }

    
    /// <summary>
    /// Detaches exactly the handlers OnEnable attached, then disables the map.
    /// </summary>
    void OnDisable()
    {
        // Unsubscribe and disable the input actions
        inputActions.PlayerControls.PlayPause.performed -= OnPlayPause;
        inputActions.PlayerControls.Next.performed -= OnNext;
        inputActions.PlayerControls.Disable();
    }


    /// <summary>
    /// Blocked by the daily lock, and ignored while the lyrics editor toggle is on.
    /// </summary>
    void OnPlayPause(InputAction.CallbackContext context)
    {
        if (IsBlockedByShroud()) return;

        if (!editLyrics.isOn) //only allow playing if the editor is off
        {
            TogglePlayPause();
        }
    }
    /// <summary>
    /// Same guards as OnPlayPause, for moving to the next track.
    /// </summary>
    void OnNext(InputAction.CallbackContext context)
    {
        if (IsBlockedByShroud()) return;

        if (!editLyrics.isOn) //only allow playing if the editor is off
        {
            MoveToNextTrack();
        }
    }


    /// <summary>
    /// Always returns usable drum data from &lt;song&gt;/drums/trackDrums.json, creating the folder
    /// and writing a default file when the file is missing or cannot be read.
    /// </summary>
    TrackDrumsData LoadOrCreateTrackDrums(string songFolderPath)
    {
        string drumsFolder = Path.Combine(songFolderPath, "drums");
        if (!Directory.Exists(drumsFolder))
            Directory.CreateDirectory(drumsFolder);

        // The file uses the JsonUtility format of TrackDrumsData.
        string trackDrumsPath = Path.Combine(drumsFolder, "trackDrums.json");

        // If missing, create a default
        if (!File.Exists(trackDrumsPath))
        {
            // A new file gets bpm 120, 300 seconds and an empty groove list.
            var data = new TrackDrumsData();
            File.WriteAllText(trackDrumsPath, JsonUtility.ToJson(data, true));
            return data;
        }

        // Read errors and parse errors both fall into the catch, which replaces the file.
        try
        {
            string json = File.ReadAllText(trackDrumsPath);
            var data = JsonUtility.FromJson<TrackDrumsData>(json);
            // Corrections made here apply only in memory: a stored bpm of 0 loads as 120 while the
            // file keeps 0.
            if (data == null) data = new TrackDrumsData();
            Debug.Log(data.bpm);
            if (data.bpm <= 0) data.bpm = 120; // guard
            // An empty list, rather than null, keeps the groove count checks in LoadTrack safe to
            // run.
            if (data.grooves == null) data.grooves = new List<string>();
            
            return data;
        }
        catch
        {
            // Corrupt file? write a fresh one
            var data = new TrackDrumsData();
            File.WriteAllText(trackDrumsPath, JsonUtility.ToJson(data, true));
            return data;
        }
    }



    /// <summary>
    /// JsonUtility reads and writes this class; the field initialisers are the defaults for new and
    /// corrected files.
    /// </summary>
    [System.Serializable]
    public class TrackDrumsData
    {
        
        public int bpm = 120;
        public int durationSeconds = 300;
        public List<string> grooves = new List<string>();
    }
}
