/*
 * A drum step sequencer that edits a grid of toggles for ten drum voices, saves patterns as JSON
 * files in a per-song drums folder, and plays either the grid as a loop or a song timeline built
 * from pattern tiles. Playback runs on the AudioSettings.dspTime clock: Update schedules every
 * step that falls inside a short lookahead window and queues each step's time together with its
 * column index, and UpdateVisuals releases those entries when the clock reaches them to drive a
 * fading glow. Start resolves the song folder, ensures trackDrums.json exists, loads the lane, and
 * then wires the toggle arrays and the pattern library. The isPlaying, isSongPlaying and isPaused
 * flags choose between loop mode and song mode, and stepInterval follows the BPM field.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using TMPro;
using UnityEngine.Events;


public class StepSequencer : MonoBehaviour
{
    [Header("Grid / Visual")]
    [SerializeField] private int visualIndexOffset = 0;

    public Button playPause;
    public TextMeshProUGUI songName;
    public Button colourPickerButton;

    public GameObject lyricsPanel;

    /// <summary>
    /// DSP time of the previous UpdateVisuals call, used to work out how much the glow should fade
    /// since then.
    /// </summary>
    private double lastVisualNow = 0;

    /// <summary>
    /// One intensity from 0 to 1 per top marker. It is set to 1 when that column's step time
    /// arrives and lowered each frame by elapsed time divided by fadeSeconds.
    /// </summary>
    private float[] glow;

    [Header("UI")]
    #region VARIABLES
    public bool draggingMouse = false;
    public GameObject beatListing;
    public TMP_InputField bpm;
    public UnityEngine.UI.Extensions.Stepper BPMStep;
    public TMP_InputField patternName;
    public Slider barsField;
    public VerticalLayoutGroup verticalLayoutGroup;

    [Header("Sequencer Objects")]
    public GameObject topMarkerObject;
    [Header("Sequencer Objects")]
    public GameObject bassDrumObject;
    [Header("Sequencer Objects")]
    public GameObject snareDrumObject;
    [Header("Sequencer Objects")]
    public GameObject hiHatObject;
    [Header("Sequencer Objects")]

    public GameObject rimShotObject;
    [Header("Sequencer Objects")]
    public GameObject openHiHatObject;
    [Header("Sequencer Objects")]
    public GameObject hiTomObject;
    [Header("Sequencer Objects")]
    public GameObject midTomObject;
    [Header("Sequencer Objects")]
    public GameObject floorTomObject;
    [Header("Sequencer Objects")]
    public GameObject splashCymbalObject;
    [Header("Sequencer Objects")]
    public GameObject rideCymbalObject;

    
    /// <summary>
    /// Filled by BuildStepLists with each row's direct "step" children, one per bar column.
    /// ChangeBars indexes every list in parallel with topMarkersList, so each row needs at least as
    /// many entries.
    /// </summary>
    public List<GameObject> topMarkersList;
    public List<GameObject> bassDrumList;
    public List<GameObject> snareDrumList;

    public List<GameObject> hihatList;
    public List<GameObject> rimShotList;
    public List<GameObject> openHiHatList;
    public List<GameObject> hiTomList;
    public List<GameObject> midTomList;
    public List<GameObject> floorTomList;
    public List<GameObject> splashCymbalList;
    public List<GameObject> rideCymbalList;


    /// <summary>
    /// Filled in loadDrums. All ten toggle arrays get the same length as the bass Drum's drums
    /// array, so loops bounded by bassDrum.Length can index any row.
    /// </summary>
    public Image[] topMarkers;
    public Toggle[] bassDrum;
    public Toggle[] snareDrum;
    public Toggle[] hiHatDrum;
    public Toggle[] rimShotDrum;
    public Toggle[] openhiHat;
    public Toggle[] hiTomDrum;
    public Toggle[] midTomDrum;
    public Toggle[] floorTomDrum;
    public Toggle[] splashCymbalDrum;
    public Toggle[] rideCymbalDrum;

    Drum bassDrumScript;
    Drum snareDrumScript;
    Drum hiHatDrumScript;
    Drum openHiHatScript;
    Drum rimShotDrumScript;
    Drum hiTomScript;
    Drum midTomScript;
    Drum FloorTomScript;
    Drum splashCymbalScript;
    Drum rideCymbalScript;

    /// <summary>
    /// Seconds per step, computed as 60 / BPM / 4, because a beat holds four steps; at 120 BPM this
    /// is 0.125 s.
    /// </summary>
    double stepInterval;
    /// <summary>
    /// DSP time at which the current playback, or in song mode the current pattern tile, began.
    /// </summary>
    double timelineStart;
    /// <summary>
    /// DSP time of the next step still to be scheduled; it advances by stepInterval after every
    /// scheduled step.
    /// </summary>
    double nextStepTime;
    bool isPlaying;
    #endregion

    #region library in left menu
    [Header("Library UI")]
    public Transform listingHolder;
    public int songIndex = 0;
    public bool isSongPlaying = false;

    #endregion

    #region song timeline / lane
    [Header("Song Mode")]
    public Transform songLaneRoot;
    /// <summary>
    /// Steps in one bar of a pattern, so an 8-bar pattern plays 32 steps and lasts 32 ×
    /// stepInterval.
    /// </summary>
    const int STEPS_PER_BAR = 4;
    #endregion

    #region song mode variables
    /// <summary>
    /// Parallel lists rebuilt from the lane before song playback; songIndex indexes both, so they
    /// must always be cleared and filled together.
    /// </summary>
    private readonly List<DrumPattern> songPlaylist = new List<DrumPattern>();
    private readonly List<DrumPatternUI> songLaneUIs = new List<DrumPatternUI>();
    private DrumPattern currentPattern = null;
    private int currentPatternSteps = 0;
    /// <summary>
    /// End time of the current pattern: timelineStart plus its step count times stepInterval.
    /// </summary>
    private double currentPatternEndDsp = 0;

    /// <summary>
    /// Step within the current pattern in song mode, from 0 up to currentPatternSteps.
    /// </summary>
    private int songStepIndex = 0;
    #endregion

    [SerializeField]
    private double visualLead = 0.025;
    [SerializeField]
    private float fadeSeconds = 1f;
    [SerializeField]
    private Color sweepColorTop = Color.red;
    [SerializeField]
    private Color sweepColorDrums = Color.cyan;
    [SerializeField]
    private Color timeLinePLayingColour = Color.cyan;
    private Color topDefault = Color.white;
    private Color toggleDefault = Color.white;

    /// <summary>
    /// Parallel FIFO queues: each scheduled step enqueues its DSP time and its glow column at once,
    /// and UpdateVisuals dequeues them in pairs. Clearing one without the other would pair times
    /// with the wrong columns.
    /// </summary>
    private readonly Queue<double> visTimes = new Queue<double>();
    private readonly Queue<int> visIdx = new Queue<int>();
    /// <summary>
    /// Id and file path of the pattern open in the editor. SavePattern overwrites that file when it
    /// exists, and NewPattern clears both so the next save creates a new file.
    /// </summary>
    private string currentPatternId = "";
    private string currentPatternPath = "";


    public CanvasGroup sequencerGroup;
    public CanvasGroup timeLineGroup;
    public bool isPaused = false;

    /// <summary>
    /// Latest loaded version of each library pattern, keyed by id and rebuilt by every
    /// LoadLibraryToLeftMenu. When two files share an id, the one read later wins.
    /// </summary>
    private Dictionary<string, DrumPattern> libraryById = new Dictionary<string, DrumPattern>();
    /// <summary>
    /// Library file paths left out of the listing and deleted from disk by the next SaveTimeline.
    /// </summary>
    public readonly List<string> ReadyToDelete = new List<string>();

    [Header("Timing")]
    [SerializeField] private double lookahead = 0.12;
    /// <summary>
    /// Gap in seconds between starting playback and the first step, which leaves room to schedule
    /// it on time.
    /// </summary>
    [SerializeField] private double preroll = 0.20;

    /// <summary>
    /// Last step scheduled in loop mode. -1 makes the next step 0, because (-1 + 1 + loop) % loop
    /// is 0.
    /// </summary>
    private int scheduledStepIndex = -1;
    private int visualStepIndex = -1;

    private string libraryFolderName = "drums";

    [SerializeField]
    public int filesPerFrame = 1;


    /// <summary>
    /// Song position saved by PauseSong and read back by ResumeSong; SetResumePointToLaneIndex also
    /// sets it.
    /// </summary>
    private int pausedSongIndex;
    private int pausedSongStepIndex;
    /// <summary>
    /// DSP time of the most recent bar start in song mode; the lane tile's pulse fades out from
    /// this moment.
    /// </summary>
    private double lastLanePulseDsp = 0.0;
    [SerializeField]
    private float lanePulseFadeSeconds = 0.18f;

    private FileSystemManager fileSystemManager;

    private Coroutine _colourRefreshRoutine;

    #region per-song drum paths + trackDrums
    [SerializeField]
    private string trackDrumsFileName = "trackDrums.json";   // per-song file inside SONG\drums\

    private string songFolderPath = "";   // persistentDataPath\SONG
    private string drumsFolderPath = "";   // SONG\drums
    private string trackDrumsPath = "";   // SONG\drums\trackDrums.json

    public int songBpm = 120;

    /// <summary>
    /// JSON layout of trackDrums.json: the song BPM, a duration, and the ordered groove ids. Each
    /// id names an &lt;id&gt;.json pattern file in the same drums folder.
    /// </summary>
    [Serializable]
    public class TrackDrumsData
    {
        public int bpm = 120;
        public int durationSeconds = 300; 
        public List<string> grooves = new List<string>(); 
    }

    /// <summary>
    /// Groove ids read from trackDrums.json by EnsureSongDrumsSetup and turned into tiles by
    /// LoadTimelineToLane.
    /// </summary>
    public List<string> timelineGrooves = new List<string>();

    /// <summary>
    /// Points the drums folder and the timeline file at the given song folder. ResolvePaths only
    /// fills these in while they are empty, so paths set here take precedence over its PlayerPrefs
    /// fallback.
    /// </summary>
    public void SetSongPaths(string songFolderPath)
    {
        drumsFolderPath = Path.Combine(songFolderPath, "drums");
        trackDrumsPath = Path.Combine(drumsFolderPath, "trackDrums.json");
    }
    #endregion

    #region Duration readout
    [Header("Duration UI")]
    public TMP_Text durationText;
    public TMP_Text currentTimeText;
    private bool durationDirty = false;
    private float durationDirtyAt = 0f;
    private const float DurationDebounce = 0.06f;

    public int currentTimeinSeconds = 0;

    public ScrollWithTimeStamps scroller;
    #endregion

    public float timelineScrollLerp = 10f;

    private bool _blockedByDailyLock = false;

    /// <summary>
    /// Records that the duration readout is stale, together with the unscaled time of the change.
    /// </summary>
    private void MarkDurationDirty()
    {
        durationDirty = true;
        durationDirtyAt = Time.unscaledTime;
    }

    /// <summary>
    /// Formats seconds as minutes and two-digit seconds, with negatives treated as 0. Minutes do
    /// not roll into hours: 125 gives "2:05" and 3725 gives "62:05".
    /// </summary>
    private string FormatTime(int seconds)
    {
        seconds = Mathf.Max(0, seconds);
        int m = seconds / 60;
        int s = seconds % 60;
        return $"{m}:{s:00}";
    }

    /// <summary>
    /// Every second while a song plays unpaused, adds one second to scroller.currentTime. It then
    /// starts a new copy of itself, so the tick keeps running for as long as the object runs
    /// coroutines.
    /// </summary>
    IEnumerator TickTimer()
    {
        yield return new WaitForSeconds(1);
        if (isSongPlaying && !isPaused)
        {
            scroller.currentTime +=1;
        }
        StartCoroutine(TickTimer());
    }
  


    /// <summary>
    /// Clamps to 0–900 s, the same 15-minute cap the duration methods use, then updates the label
    /// and moves the scroller to that time.
    /// </summary>
    private void SetCurrentTimeText(int seconds)
    {
        seconds = Mathf.Clamp(seconds, 0, 900);
        if (currentTimeText != null)
        {
            currentTimeText.text = "Position: " + FormatTime(seconds);
        }
        scroller.currentTime = seconds;
    }

    /// <summary>
    /// Same as FormatTime, but shows hours when there are any: 3725 gives "1:02:05" and 125 gives
    /// "2:05".
    /// </summary>
    private string FormatTimeStamp(int seconds)
    {
        seconds = Mathf.Max(0, seconds);
        int h = seconds / 3600;
        int m = (seconds % 3600) / 60;
        int s = seconds % 60;

        if (h > 0) return $"{h}:{m:00}:{s:00}";
        return $"{m}:{s:00}";
    }

    

    private DrumPatternUI selectedTimelineUI;
    #region timeline click / selection
    /// <summary>
    /// Builds the label for the tile at laneIndex from its name, bar count and start time. The name
    /// falls back to the id, then to a 1-based "Groove N". A 2-bar tile named Verse that starts at
    /// 8 s reads "Verse (2 bars)  0:08".
    /// </summary>
    private void SetCurrentGrooveInfo(int laneIndex)
    {
       
        int startTime = GetStartTimeSecondsForLaneIndex(laneIndex);
       
        string patternName = "";
        int bars = 0;

        if (songLaneRoot != null && laneIndex >= 0 && laneIndex < songLaneRoot.childCount)
        {
            DrumPatternUI ui = songLaneRoot.GetChild(laneIndex).GetComponent<DrumPatternUI>();
            if (ui != null && ui.data != null)
            {
                patternName = ui.data.displayName;
                if (string.IsNullOrEmpty(patternName))
                    patternName = ui.data.id; // fallback

                bars = ui.data.bars;
            }
        }

        if (string.IsNullOrEmpty(patternName))
            patternName = $"Groove {laneIndex + 1}";

        if (bars <= 0)
            bars = 1;

        if (currentTimeText != null)
        {
            currentTimeinSeconds = startTime;
        }
        currentTimeText.text = $"{patternName} ({bars} bar{(bars == 1 ? "" : "s")})  {FormatTime(startTime)}";
    }

    /// <summary>
    /// Adds up the bars of every tile before idx and converts them at 60 / BPM seconds per bar,
    /// which equals four steps of stepInterval, then rounds up. At 120 BPM, earlier tiles of 2 and
    /// 3 bars give 5 × 0.5 = 2.5, so 3 s.
    /// </summary>
    public int GetStartTimeSecondsForLaneIndex(int idx)
    {
        if (songLaneRoot == null) return 0;

        int bpm = SafeParseBpm(this.bpm != null ? this.bpm.text : "", 120);
        // The clamp upper bound is childCount, not childCount - 1, so passing the tile count
        // returns the start of the end of the lane, which is the total length.
        idx = Mathf.Clamp(idx, 0, songLaneRoot.childCount);

        int barsBefore = 0;

        for (int i = 0; i < idx; i++)
        {
            DrumPatternUI ui = songLaneRoot.GetChild(i).GetComponent<DrumPatternUI>();
            if (ui == null || ui.data == null) continue;

            int bars = ui.data.bars <= 0 ? 1 : ui.data.bars;
            barsBefore += bars;
        }

        // Tiles with no data are skipped above, and bar counts of 0 or less count as 1, so the
        // result matches GetDurationFromLane.
        int seconds = Mathf.CeilToInt(barsBefore * (60f / bpm));
        return Mathf.Clamp(seconds, 0, 900);
    }

    #endregion

    /// <summary>
    /// The readout is kept between 1 s and 900 s, so an empty lane shows at least 0:01.
    /// </summary>
    private void SetDurationText(int seconds)
    {
        seconds = Mathf.Clamp(seconds, 1, 900);
        int m = seconds / 60; int s = seconds % 60;
        if (durationText != null) durationText.text = $"Total Time: {m}:{s:00}";
    }

    public void OnSequencerChanged() 
    { 
        MarkDurationDirty(); 
    }

    /// <summary>
    /// Works out song length from the saved trackDrums.json and the pattern files on disk, not from
    /// the lane in the scene. A missing or unreadable timeline, no grooves, or no readable grooves
    /// all give 300 s. Missing or corrupt pattern files are skipped. At 90 BPM, 12 bars give 12 ×
    /// 0.667 = 8 s.
    /// </summary>
    public int GetDuration()
    {
        ResolvePaths();

        if (!File.Exists(trackDrumsPath))
            return 300;

        TrackDrumsData timeline;
        try
        {
            timeline = JsonUtility.FromJson<TrackDrumsData>(File.ReadAllText(trackDrumsPath));
        }
        catch
        {
            return 300;
        }

        if (timeline == null) return 300;

        int bpm = timeline.bpm > 0 ? timeline.bpm : 120;

        if (timeline.grooves == null || timeline.grooves.Count == 0)
            return 300;

        int totalBars = 0;

        for (int i = 0; i < timeline.grooves.Count; i++)
        {
            string id = timeline.grooves[i];
            if (string.IsNullOrEmpty(id)) continue;

            string jsonPath = Path.Combine(drumsFolderPath, id + ".json");
            if (!File.Exists(jsonPath)) continue;

            DrumPattern p;
            try
            {
                p = JsonUtility.FromJson<DrumPattern>(File.ReadAllText(jsonPath));
            }
            catch
            {
                continue;
            }

            if (p == null) continue;

            int bars = p.bars <= 0 ? 1 : p.bars;
            totalBars += bars;
        }

        if (totalBars <= 0) return 300;

        float secondsPerBar = 60f / bpm;
        int totalSeconds = Mathf.CeilToInt(totalBars * secondsPerBar);

        // The 3600 s cap is then narrowed to 900 s, so the result always lies in 1–900.
        int capped = Mathf.Clamp(totalSeconds, 1, 3600);
        return Mathf.Clamp(capped, 1, 900);
    }

    /// <summary>
    /// If no paths have been set yet, builds them from the SongName PlayerPref under
    /// persistentDataPath, then makes sure the drums folder exists.
    /// </summary>
    private void ResolvePaths()
    {
        // Resolve song folder lazily if SetSongPaths() hasn't been called yet
        if (string.IsNullOrEmpty(drumsFolderPath) || string.IsNullOrEmpty(trackDrumsPath))
        {
            string songName = PlayerPrefs.GetString("SongName", "");
            if (songName != "")
            {
                string songFolderPath = Path.Combine(Application.persistentDataPath, songName);
                drumsFolderPath = Path.Combine(songFolderPath, "drums");
                trackDrumsPath = Path.Combine(drumsFolderPath, "trackDrums.json");
            }
        }

        if (!Directory.Exists(drumsFolderPath))
            Directory.CreateDirectory(drumsFolderPath);
    }
    #region Unity

    /// <summary>
    /// Fixes the output at 44100 Hz with a 2048-sample buffer. AudioSettings.Reset restarts the
    /// audio system, so this runs in Awake, before Start or any playback schedules sounds on the
    /// DSP clock.
    /// </summary>
    void Awake()
    {
        AudioConfiguration config = AudioSettings.GetConfiguration();
        config.sampleRate = 44100;
        config.dspBufferSize = 2048; // smaller value (256) gives better latency but may cause clicking; larger (2048/4096) more stable
        AudioSettings.Reset(config);
    }

    /// <summary>
    /// The order matters. Paths are set first because EnsureSongDrumsSetup and every save use them.
    /// BuildStepLists fills the column lists ChangeBars needs. loadDrums then waits a frame, wires
    /// the toggle arrays and loads the library, which re-syncs the lane tiles.
    /// </summary>
    void Start()
    {
        fileSystemManager = FindObjectOfType<FileSystemManager>();

        if (colourPickerButton != null)
            colourPickerButton.onClick.AddListener(ColourPicker);

        if (songName != null)
        {
            songName.text = PlayerPrefs.GetString("SongName");
        }
        if (songName == null || string.IsNullOrEmpty(songName.text))
        {
            Debug.Log("no song name found");
            if (songName != null) songName.text = "UntitledSong";
            

        }

        // The song folder is persistentDataPath/<song name>. libraryFolderName then holds the
        // drums folder, and library listing, pattern saves and timeline saves all build their
        // paths from it.
        songFolderPath = Path.Combine(Application.persistentDataPath, songName.text);

        drumsFolderPath = Path.Combine(songFolderPath, "drums");
        libraryFolderName = drumsFolderPath;
        trackDrumsPath = Path.Combine(drumsFolderPath, trackDrumsFileName);


        // The cover stays up while the lane loads; LoadTimelineToLane hides it when it finishes.
        playPauseTimelineCover.SetActive(true);
        EnsureSongDrumsSetup();       

        BuildStepLists();

        StartCoroutine(loadDrums());

        // At start nothing plays, so both buttons show their idle Play state.
        playPause.GetComponent<Image>().color = Color.yellowGreen;
        playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PLAY";

        playStopButton.GetComponentInChildren<TextMeshProUGUI>().text = isPlaying ? "Stop" : "Play";
        playStopButton.GetComponent<Image>().color = isPlaying ? Color.red : Color.yellowGreen;

        FindObjectOfType<LyricsEditorModule>().SetSong(songName.text);

        if (_colourRefreshRoutine == null)
            _colourRefreshRoutine = StartCoroutine(ColourRefreshLoop());
       StartCoroutine(TickTimer());

    }
    /// <summary>
    /// Every 2 s, copies library colours onto the lane tiles, so a colour changed on a library
    /// pattern reaches the tiles with the same id within about 2 s. It skips the pass while the
    /// lane or the library is empty.
    /// </summary>
    IEnumerator ColourRefreshLoop()
    {
        var wait = new WaitForSeconds(2f);

        while (true)
        {
          
            if (songLaneRoot != null && songLaneRoot.childCount > 0 && libraryById != null && libraryById.Count > 0)
            {
                SyncTimelineColoursOnly();
            }

            yield return wait;
        }
    }
    /// <summary>
    /// Only touches colours. Tiles whose hex already matches the library are left alone, and an
    /// unparseable hex updates the stored string but leaves the tile's colour unchanged.
    /// </summary>
    void SyncTimelineColoursOnly()
    {
        if (songLaneRoot == null) return;
        if (libraryById == null || libraryById.Count == 0) return;

        for (int i = 0; i < songLaneRoot.childCount; i++)
        {
            Transform child = songLaneRoot.GetChild(i);
            if (child == null) continue;

            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null) continue;
            if (ui.data == null) continue;

            string id = ui.data.id;
            DrumPattern src;
            if (!string.IsNullOrEmpty(id) && libraryById.TryGetValue(id, out src) && src != null)
            {
                // Only update visuals if changed (prevents unnecessary UI rebuild)
                if (ui.data.colourHex != src.colourHex || ui.laneBg == null)
                {
                    ui.data.colourHex = src.colourHex;

                    if (ui.laneBg != null &&
                        ColorUtility.TryParseHtmlString(src.colourHex, out var c))
                    {
                        ui.laneBg.color = c;
                        ui.CacheLaneDefault();
                    }
                }
            }
        }
    }
    #region lyrics
    /// <summary>
    /// Shows and hides the lyrics panel through its CanvasGroup's alpha, raycast and interactable
    /// settings, so the panel object stays active either way.
    /// </summary>
    public void ShowLyrics()
    {
        CanvasGroup group = lyricsPanel.GetComponent<CanvasGroup>();
        if (group != null)
        {
            group.alpha = 1f;
            group.blocksRaycasts = true;
            group.interactable = true;
        }
        
    }
    public void HideLyrics()
    {
        CanvasGroup group = lyricsPanel.GetComponent<CanvasGroup>();
        if (group != null)
        {
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;
        }
    }
    #endregion

    /// <summary>
    /// Stops the song completely when the DailyGate lock is active: sounds already scheduled are
    /// stopped first, then StopSong resets the song position and visuals.
    /// </summary>
    private void StopBecauseDailyLock()
    {
        Debug.Log("StepSequencer: Daily lock hit. Stopping.");
        _blockedByDailyLock = true;

        StopAllDrumAudioNow();
        StopSong();
    }
    #region track drums creation / load / save
    /// <summary>
    /// Creates SONG\drums and a default timeline (120 BPM, no grooves) when they are missing, then
    /// reads the timeline. Unreadable JSON is replaced on disk with defaults, so its groove list is
    /// lost. A BPM of 0 or less becomes 120, and 100 BPM gives a stepInterval of 0.15 s.
    /// </summary>
    private void EnsureSongDrumsSetup()
    {
        // Ensure SONG\drums exists
        if (!Directory.Exists(drumsFolderPath))
            Directory.CreateDirectory(drumsFolderPath);

        // Ensure trackDrums.json exists
        if (!File.Exists(trackDrumsPath))
        {
            var fresh = new TrackDrumsData
            {
                bpm = 120,
                grooves = new List<string>()
            };

            File.WriteAllText(trackDrumsPath, JsonUtility.ToJson(fresh, prettyPrint: true));
        }

        // Load timeline + bpm
        TrackDrumsData timeline = null;

        try
        {
            timeline = JsonUtility.FromJson<TrackDrumsData>(File.ReadAllText(trackDrumsPath));
        }
        catch
        {
            // If corrupted JSON, reset it
            timeline = new TrackDrumsData();
            File.WriteAllText(trackDrumsPath, JsonUtility.ToJson(timeline, prettyPrint: true));
        }

        if (timeline == null) timeline = new TrackDrumsData();

        songBpm = (timeline.bpm > 0) ? timeline.bpm : 120;

        timelineGrooves.Clear();
        if (timeline.grooves != null) timelineGrooves.AddRange(timeline.grooves);

        // UI
        if (bpm != null) bpm.text = songBpm.ToString();
        if (BPMStep != null) BPMStep.value = songBpm;

        stepInterval = 60d / songBpm / 4d;

        // Load into gameplay lane
        StartCoroutine(LoadTimelineToLane());
    }

    /// <summary>
    /// Rebuilds the song lane from timelineGrooves in order. Missing or corrupt groove files are
    /// logged and skipped, so the lane can hold fewer tiles than the list has ids, and repeated ids
    /// produce repeated tiles. Each pattern gets a fallback id, name and bar count before it is
    /// bound.
    /// </summary>
    private System.Collections.IEnumerator LoadTimelineToLane()
    {
        if (songLaneRoot == null)
        {
            Debug.LogWarning("LoadTimelineToLane: songLaneRoot not set.");
            yield break;
        }

        // Clear lane
        for (int i = songLaneRoot.childCount - 1; i >= 0; i--)
            Destroy(songLaneRoot.GetChild(i).gameObject);

        GameObject prefab = Resources.Load<GameObject>("DrumPattern");
        if (prefab == null)
        {
            Debug.LogError("Resources/DrumPattern prefab not found.");
            yield break;
        }

        // Use drumsFolderPath as the library folder
        string drumsFolder = libraryFolderName;
        if (!Directory.Exists(drumsFolder))
            Directory.CreateDirectory(drumsFolder);

        // Spreads tile creation over frames, creating perFrame tiles before each yield.
        int perFrame = Mathf.Max(1, filesPerFrame);
        int done = 0;


        for (int i = 0; i < timelineGrooves.Count; i++)
        {
            string id = timelineGrooves[i];
            if (string.IsNullOrEmpty(id)) continue;

            string jsonPath = Path.Combine(drumsFolder, id + ".json");
            if (!File.Exists(jsonPath))
            {
                Debug.LogWarning("Timeline groove missing: " + jsonPath);
                continue;
            }

            DrumPattern p = null;
            try
            {
                p = JsonUtility.FromJson<DrumPattern>(File.ReadAllText(jsonPath));
            }
            catch
            {
                Debug.LogWarning("Timeline groove corrupt: " + jsonPath);
                continue;
            }
            if (p == null) continue;

            if (string.IsNullOrEmpty(p.id)) p.id = id;          // fallback
            if (string.IsNullOrEmpty(p.displayName)) p.displayName = p.id;
            if (p.bars <= 0) p.bars = 1;

            var go = Instantiate(prefab, songLaneRoot);
            var ui = go.GetComponent<DrumPatternUI>();
            if (ui != null)
            {
                // The tile keeps the pattern and its file path. SyncTimelineFromLibrary later
                // swaps its data for the library instance with the same id.
                ui.Bind(p, jsonPath, this);

                ui.ResizeForLane();

                if (!string.IsNullOrEmpty(p.colourHex) && ColorUtility.TryParseHtmlString(p.colourHex, out var c))
                    ui.laneBg.color = c;

                ui.CacheLaneDefault();
            }


            done++;
            if (done >= perFrame) { done = 0; yield return null; }
        }

        RenumberTimelineLane();
        Debug.Log("Timeline loaded. Items: " + songLaneRoot.childCount);
        playPauseTimelineCover.SetActive(false);
    }

    /// <summary>
    /// Defers the tile timestamps to the end of the frame, so tiles destroyed or added this frame
    /// have settled before start times are worked out.
    /// </summary>
    public void RenumberTimelineLane()
    {
        
        StartCoroutine(WaitToRenumber());
       
        
    }

    IEnumerator WaitToRenumber()
    {
        // Any lane change resets the save button from "Saved" back to its prompt.
        saveButton.GetComponentInChildren<TextMeshProUGUI>().text = "SAVE TRACK";
        yield return new WaitForEndOfFrame();
        if (songLaneRoot == null) yield break;

        for (int i = 0; i < songLaneRoot.childCount; i++)
        {
            var ui = songLaneRoot.GetChild(i).GetComponent<DrumPatternUI>();
            if (ui == null || ui.grooveNumber == null) continue;
            // Each tile shows when it starts, for example "0:03" after 5 bars at 120 BPM, and the
            // total readout is refreshed afterwards.
            int seconds = GetStartTimeSecondsForLaneIndex(i);
            ui.grooveNumber.text = FormatTimeStamp(seconds);
        }

        SetDurationText(GetDurationFromLane());
    }
    private void BuildStepLists()
    {
        topMarkersList = CollectSteps(topMarkerObject);
        bassDrumList = CollectSteps(bassDrumObject);
        snareDrumList = CollectSteps(snareDrumObject);

        hihatList = CollectSteps(hiHatObject);

        rimShotList = CollectSteps(rimShotObject);
        openHiHatList = CollectSteps(openHiHatObject);
        hiTomList = CollectSteps(hiTomObject);
        midTomList = CollectSteps(midTomObject);
        floorTomList = CollectSteps(floorTomObject);
        splashCymbalList = CollectSteps(splashCymbalObject);
        rideCymbalList = CollectSteps(rideCymbalObject);

        Debug.Log(string.Format("Steps loaded | Top:{0} Bass:{1} Snare:{2}",
            topMarkersList.Count, bassDrumList.Count, snareDrumList.Count));
    }

    /// <summary>
    /// Song length taken from the tiles in the scene and the BPM field; an empty lane gives 300 s.
    /// At 120 BPM, 16 bars take 16 × 0.5 = 8 s, and the result is clamped to 1–900 s.
    /// </summary>
    public int GetDurationFromLane()
    {
        if (songLaneRoot == null) return 300;

        int bpm = SafeParseBpm(this.bpm != null ? this.bpm.text : "", 120);

        int totalBars = 0;

        for (int i = 0; i < songLaneRoot.childCount; i++)
        {
            DrumPatternUI ui = songLaneRoot.GetChild(i).GetComponent<DrumPatternUI>();
            if (ui == null || ui.data == null) continue;

            int bars = ui.data.bars <= 0 ? 1 : ui.data.bars;
            totalBars += bars;
        }

        if (totalBars <= 0) return 300;

        float secondsPerBar = 60f / bpm;
        int totalSeconds = Mathf.CeilToInt(totalBars * secondsPerBar);

        return Mathf.Clamp(totalSeconds, 1, 900);
    }

    /// <summary>
    /// Collects the direct children of root whose names contain "step", ignoring case. Each gets a
    /// CanvasGroup so that ChangeBars can hide a column by setting alpha to 0 without deactivating
    /// it. A null root returns an empty list.
    /// </summary>
    private List<GameObject> CollectSteps(GameObject root)
    {
        var list = new List<GameObject>();
        if (root == null) return list;

        for (int i = 0; i < root.transform.childCount; i++)
        {
            var t = root.transform.GetChild(i);
            if (t.name.ToLower().Contains("step"))
            {
                list.Add(t.gameObject);
                t.gameObject.AddComponent<CanvasGroup>().alpha = 1f;
            }
        }

        return list;
    }

    /// <summary>
    /// Puts a SequenceData into the editor. Bars are clamped to 1–8, and steps beyond a short or
    /// missing array become off. stepInterval is worked out after the BPM field is written, so it
    /// follows the new tempo.
    /// </summary>
    public void LoadSequenceData(SequenceData data)
    {
        if (data == null)
            return;

        if (patternName != null)
            patternName.text = data.displayName ?? "";

        if (bpm != null)
            bpm.text = data.bpm.ToString();

        if (BPMStep != null)
            BPMStep.value = data.bpm;

        if (barsField != null)
            barsField.value = Mathf.Clamp(data.bars, 1, 8);

        // Bounded by the bass row; the other rows have the same length because loadDrums creates
        // them all together.
        int len = bassDrum != null ? bassDrum.Length : 0;

        for (int i = 0; i < len; i++)
        {
            // assign UI toggles from pattern
            if (bassDrum[i] != null) bassDrum[i].isOn = (data.bassDrum != null && i < data.bassDrum.Length) ? data.bassDrum[i] : false;
            if (snareDrum[i] != null) snareDrum[i].isOn = (data.snareDrum != null && i < data.snareDrum.Length) ? data.snareDrum[i] : false;
            if (hiHatDrum[i] != null) hiHatDrum[i].isOn = (data.hiHatDrum != null && i < data.hiHatDrum.Length) ? data.hiHatDrum[i] : false;
            if (rimShotDrum[i] != null) rimShotDrum[i].isOn = (data.rimShotDrum != null && i < data.rimShotDrum.Length) ? data.rimShotDrum[i] : false;
            if (openhiHat[i] != null) openhiHat[i].isOn = (data.openHiHatDrum != null && i < data.openHiHatDrum.Length) ? data.openHiHatDrum[i] : false;
            if (hiTomDrum[i] != null) hiTomDrum[i].isOn = (data.hiTomDrum != null && i < data.hiTomDrum.Length) ? data.hiTomDrum[i] : false;
            if (midTomDrum[i] != null) midTomDrum[i].isOn = (data.midTomDrum != null && i < data.midTomDrum.Length) ? data.midTomDrum[i] : false;
            if (floorTomDrum[i] != null) floorTomDrum[i].isOn = (data.floorTomDrum != null && i < data.floorTomDrum.Length) ? data.floorTomDrum[i] : false;
            if (splashCymbalDrum[i] != null) splashCymbalDrum[i].isOn = (data.splashCymbalDrum != null && i < data.splashCymbalDrum.Length) ? data.splashCymbalDrum[i] : false;
            if (rideCymbalDrum[i] != null) rideCymbalDrum[i].isOn = (data.rideCymbalDrum != null && i < data.rideCymbalDrum.Length) ? data.rideCymbalDrum[i] : false;
        }

        // Re-sync any timing-related values
        stepInterval = 60d / SafeParseBpm(
            bpm != null ? bpm.text : data.bpm.ToString(),
            120
        ) / 4d;
    }
    #endregion
    #region load drums and library
    /// <summary>
    /// Waits one frame, by which time Start has run on the other scene objects, before reading
    /// their Drum components. The step count comes from the bass Drum's drums array, and the top
    /// markers come from step children times their beat children. Eight steps of four beats give 32
    /// markers; if this differs from the drum count, the smaller one is used.
    /// </summary>
    private IEnumerator loadDrums()
    {
        yield return null;

        bassDrumScript = bassDrumObject.GetComponent<Drum>();
        snareDrumScript = snareDrumObject.GetComponent<Drum>();
        hiHatDrumScript = hiHatObject.GetComponent<Drum>();
        openHiHatScript = openHiHatObject.GetComponent<Drum>();
        rimShotDrumScript = rimShotObject.GetComponent<Drum>();
        hiTomScript = hiTomObject.GetComponent<Drum>();
        midTomScript = midTomObject.GetComponent<Drum>();
        FloorTomScript = floorTomObject.GetComponent<Drum>();
        splashCymbalScript = splashCymbalObject.GetComponent<Drum>();
        rideCymbalScript = rideCymbalObject.GetComponent<Drum>();

        int steps = bassDrumScript.drums.Length;
        var stepTransforms = new List<Transform>();

        for (int i = 0; i < topMarkerObject.transform.childCount; i++)
        {
            var child = topMarkerObject.transform.GetChild(i);
            // Unlike CollectSteps, this match is case-sensitive and needs "step" at the start of
            // the name.
            if (child.name.StartsWith("step")) stepTransforms.Add(child);
        }

        if (stepTransforms.Count == 0)
        {
            Debug.LogError("No 'step' children under topMarkerObject.");
            yield break;
        }

        int beatsPerStep = 0;
        // Only the first step is counted, so every step is assumed to hold the same number of beat
        // children.
        for (int i = 0; i < stepTransforms[0].childCount; i++)
            if (stepTransforms[0].GetChild(i).name.StartsWith("beat")) beatsPerStep++;

        if (beatsPerStep == 0)
        {
            Debug.LogError("No 'beat' children found under the first step.");
            yield break;
        }

        int totalMarkers = stepTransforms.Count * beatsPerStep;
        if (totalMarkers != steps)
        {
            Debug.LogWarning(string.Format(
                "Drum steps = {0}, topMarkers hierarchy = {1} ({2}×{3}). Using min.",
                steps, totalMarkers, stepTransforms.Count, beatsPerStep));
        }

        int count = Mathf.Min(steps, totalMarkers);
        topMarkers = new Image[count];

        int idx = 0;
        for (int s = 0; s < stepTransforms.Count; s++)
        {
            var beatTs = new List<Transform>();
            for (int b = 0; b < stepTransforms[s].childCount; b++)
            {
                var t = stepTransforms[s].GetChild(b);
                if (t.name.StartsWith("beat")) beatTs.Add(t);
            }

            // Sorts beats by the number in parentheses, so "beat (2)" comes before "beat (10)"
            // whatever their order in the hierarchy.
            beatTs.Sort((a, b) => ExtractNum(a.name).CompareTo(ExtractNum(b.name)));

            foreach (var t in beatTs)
            {
                if (idx >= count) break;
                topMarkers[idx++] = t.GetComponent<Image>();
            }
        }

        if (topMarkers.Length > 0 && topMarkers[0] != null)
            topDefault = topMarkers[0].color;

        bassDrum = new Toggle[steps];
        snareDrum = new Toggle[steps];
        hiHatDrum = new Toggle[steps];
        rimShotDrum = new Toggle[steps];
        openhiHat = new Toggle[steps];
        hiTomDrum = new Toggle[steps];
        midTomDrum = new Toggle[steps];
        floorTomDrum = new Toggle[steps];
        splashCymbalDrum = new Toggle[steps];
        rideCymbalDrum = new Toggle[steps];

        for (int i = 0; i < steps; i++)
        {
            bassDrum[i] = bassDrumScript.drums[i];
            snareDrum[i] = snareDrumScript.drums[i];
            hiHatDrum[i] = hiHatDrumScript.drums[i];
            rimShotDrum[i] = rimShotDrumScript.drums[i];
            openhiHat[i] = openHiHatScript.drums[i];
            hiTomDrum[i] = hiTomScript.drums[i];
            midTomDrum[i] = midTomScript.drums[i];
            floorTomDrum[i] = FloorTomScript.drums[i];
            splashCymbalDrum[i] = splashCymbalScript.drums[i];
            rideCymbalDrum[i] = rideCymbalScript.drums[i];
        }

        // The resting colour of the toggle backgrounds is taken from the first bass toggle's
        // Image, which LerpToggleBg fades back to.
        if (bassDrum.Length > 0 && bassDrum[0] != null)
        {
            var img = bassDrum[0].GetComponentInParent<Image>();
            if (img != null) toggleDefault = img.color;
        }

        glow = new float[topMarkers.Length];
        lastVisualNow = AudioSettings.dspTime;

        stepInterval = 60d / SafeParseBpm(this.bpm != null ? this.bpm.text : "", 120) / 4d;

        // Kept so that later saves can stop a library load in progress before starting a new one.
        libraryLoadRoutine = StartCoroutine(LoadLibraryToLeftMenu());
    }

    private Coroutine libraryLoadRoutine;
    /// <summary>
    /// Rebuilds the library list and libraryById from every .json in the drums folder except
    /// trackDrums.json. Paths are sorted in reverse, so ids that start with a yyyyMMddHHmmss stamp
    /// appear newest first. Queued deletions and unreadable files are skipped without a message,
    /// and the lane tiles are re-synced at the end.
    /// </summary>
    public System.Collections.IEnumerator LoadLibraryToLeftMenu()
    {
        
        libraryById.Clear();

        if (listingHolder == null)
        {
            Debug.LogWarning("listingHolder not set.");
            yield break;
        }

        for (int i = listingHolder.childCount - 1; i >= 0; i--)
            Destroy(listingHolder.GetChild(i).gameObject);

        // Width control is on while items are created and switched off once they exist, as the
        // comments below describe.
        if (verticalLayoutGroup != null)
        {
            // While creating items, allow normal sizing
            verticalLayoutGroup.childControlWidth = true;
            verticalLayoutGroup.childForceExpandWidth = true;
        }

        string folder = libraryFolderName;
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        var files = Directory.GetFiles(folder, "*.json");
        files = Array.FindAll(files, path => !string.Equals(
            Path.GetFileName(path), "trackDrums.json", StringComparison.OrdinalIgnoreCase));
        Array.Sort(files);
        Array.Reverse(files);

        GameObject prefab = Resources.Load<GameObject>("DrumPattern");
        if (prefab == null)
        {
            Debug.LogError("Resources/DrumPattern prefab not found.");
            yield break;
        }

        int doneThisFrame = 0;

        for (int i = 0; i < files.Length; i++)
        {
            string path = files[i];
            if (ReadyToDelete.Contains(path)) continue;

            string json;
            try { json = File.ReadAllText(path); } catch { continue; }

            DrumPattern p;
            try { p = JsonUtility.FromJson<DrumPattern>(json); } catch { continue; }
            if (p == null) continue;

            if (string.IsNullOrEmpty(p.id))
                p.id = Path.GetFileNameWithoutExtension(path);

            if (string.IsNullOrEmpty(p.displayName))
                p.displayName = p.id;

            if (p.bars <= 0) p.bars = 1;

            GameObject go = Instantiate(prefab, listingHolder);

            var ui = go.GetComponent<DrumPatternUI>();
            if (ui != null)
            {
                ui.Bind(p, path, this);

                if (!string.IsNullOrEmpty(p.colourHex) &&
                    ColorUtility.TryParseHtmlString(p.colourHex, out var c))
                {
                    ui.laneBg.color = c;
                }

                ui.CacheLaneDefault();
            }
            else
            {
                // A prefab without DrumPatternUI only gets a text label, for example "Verse (2
                // bars)".
                var tmp = go.GetComponentInChildren<TMP_Text>(true);
                if (tmp != null)
                    tmp.text = $"{p.displayName} ({p.bars} bar{(p.bars == 1 ? "" : "s")})";
            }

            if (!string.IsNullOrEmpty(p.id))
                libraryById[p.id] = p;

            doneThisFrame++;
            if (doneThisFrame >= Mathf.Max(1, filesPerFrame))
            {
                doneThisFrame = 0;
                yield return null;
            }
        }

        if (verticalLayoutGroup != null)
        {
            // Lock sizes during timeline render so Unity can't collapse width
            verticalLayoutGroup.childControlWidth = false;
            verticalLayoutGroup.childForceExpandWidth = false;
        }

        SyncTimelineFromLibrary();
    }

    /// <summary>
    /// Applies only to tiles whose parent is named "ThisSongsBeats". Every other tile in the lane
    /// goes back to its resting image, leaving the clicked tile selected.
    /// </summary>
    public void SelectTimelineGroove(DrumPatternUI ui)
    {
        if (ui.transform.parent != null &&  ui.transform.parent.name == "ThisSongsBeats")
        {
            if (ui == null) return;

            if (songLaneRoot != null)
            {
                for (int i = 0; i < songLaneRoot.childCount; i++)
                {
                    var child = songLaneRoot.GetChild(i);
                    var other = child.GetComponent<DrumPatternUI>();
                    if (other == null) continue;
                    if (other == ui) continue;

                    other.RestImage();
                }
            }
        }
    }

    public int GetCurrentLaneIndex()
    {
        return songIndex;
    }
    public int GetPausedLaneIndex()
    {
        return pausedSongIndex;
    }

    /// <summary>
    /// Points each lane tile at the library object with the same id, so lane and library share one
    /// instance, then refreshes its text and colour and resizes it if it sits in the song lane. If
    /// that pattern is playing, SetCurrentPattern runs again so a changed bar count takes effect
    /// immediately.
    /// </summary>
    private void SyncTimelineFromLibrary()
    {
        if (songLaneRoot == null) return;
        if (libraryById == null || libraryById.Count == 0) return;

        for (int i = 0; i < songLaneRoot.childCount; i++)
        {
            Transform child = songLaneRoot.GetChild(i);
            if (child == null) continue;

            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null) continue;
            if (ui.data == null) continue;

            string id = ui.data.id;
            DrumPattern src;

            if (!string.IsNullOrEmpty(id) && libraryById.TryGetValue(id, out src) && src != null)
            {
                // Always point to the latest library version
                ui.data = src;
                ui.RefreshTexts();

                if (ui.laneBg != null && ColorUtility.TryParseHtmlString(src.colourHex, out var c))
                {
                    ui.laneBg.color = c;
                    ui.CacheLaneDefault();
                }
                if (ui.transform.parent != null && ui.transform.parent.name == "ThisSongsBeats")
                {
                    ui.ResizeForLane();
                }

                if (isSongPlaying && currentPattern != null && currentPattern.id == id)
                {
                    SetCurrentPattern(src);
                }
            }
        }

        RenumberTimelineLane();
    }
    /// <summary>
    /// Scans the lane for a tile with this id; a null or empty id gives false.
    /// </summary>
    public bool IsGrooveUsedInTimeline(string id)
    {
        if (songLaneRoot == null) return false;
        if (string.IsNullOrEmpty(id)) return false;

        for (int i = 0; i < songLaneRoot.childCount; i++)
        {
            var ui = songLaneRoot.GetChild(i).GetComponent<DrumPatternUI>();
            if (ui == null) continue;
            if (ui.data == null) continue;

            if (ui.data.id == id)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Like SyncTimelineColoursOnly, but copies the hex every time, then renumbers the lane
    /// timestamps.
    /// </summary>
    void SyncTimelineColoursFromLibrary()
    {
        if (songLaneRoot == null) return;
        if (libraryById == null || libraryById.Count == 0) return;

        for (int i = 0; i < songLaneRoot.childCount; i++)
        {
            Transform child = songLaneRoot.GetChild(i);
            if (child == null) continue;

            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null) continue;
            if (ui.data == null) continue;

            string id = ui.data.id;
            DrumPattern src;
            if (!string.IsNullOrEmpty(id) && libraryById.TryGetValue(id, out src) && src != null)
            {
                // refresh colour from the library version
                ui.data.colourHex = src.colourHex;

                // update tile bg colour
                if (ui.laneBg != null && ColorUtility.TryParseHtmlString(src.colourHex, out var c))
                {
                    ui.laneBg.color = c;
                    ui.CacheLaneDefault();
                }
            }
        }

        // make sure numbers/UI are aligned
        RenumberTimelineLane();
    }
    /// <summary>
    /// Opens a library pattern in the editor and remembers its path, so SavePattern overwrites that
    /// file instead of creating a new one. If the pattern has no id, the file name is used. Steps
    /// missing from its arrays are switched off.
    /// </summary>
    public void LoadPatternData(DrumPattern p, string sourcePath)
    {
        if (p == null) return;
        SetColour(p.colourHex);
        currentPatternPath = sourcePath ?? "";
        currentPatternId =
            !string.IsNullOrEmpty(p.id) ? p.id :
            (!string.IsNullOrEmpty(currentPatternPath) ? Path.GetFileNameWithoutExtension(currentPatternPath) : "");

        if (patternName != null)
            patternName.text = p.displayName;

        // bars
        if (barsField != null)
            barsField.value = Mathf.Clamp(p.bars, 1, 8);

        for (int i = 0; i < bassDrum.Length; i++)
        {
            bassDrum[i].isOn = (p.bassDrum != null && i < p.bassDrum.Length) ? p.bassDrum[i] : false;
            snareDrum[i].isOn = (p.snareDrum != null && i < p.snareDrum.Length) ? p.snareDrum[i] : false;
            hiHatDrum[i].isOn = (p.hiHatDrum != null && i < p.hiHatDrum.Length) ? p.hiHatDrum[i] : false;
            rimShotDrum[i].isOn = (p.rimShotDrum != null && i < p.rimShotDrum.Length) ? p.rimShotDrum[i] : false;
            openhiHat[i].isOn = (p.openHiHatDrum != null && i < p.openHiHatDrum.Length) ? p.openHiHatDrum[i] : false;
            hiTomDrum[i].isOn = (p.hiTomDrum != null && i < p.hiTomDrum.Length) ? p.hiTomDrum[i] : false;
            midTomDrum[i].isOn = (p.midTomDrum != null && i < p.midTomDrum.Length) ? p.midTomDrum[i] : false;
            floorTomDrum[i].isOn = (p.floorTomDrum != null && i < p.floorTomDrum.Length) ? p.floorTomDrum[i] : false;
            splashCymbalDrum[i].isOn = (p.splashCymbalDrum != null && i < p.splashCymbalDrum.Length) ? p.splashCymbalDrum[i] : false;
            rideCymbalDrum[i].isOn = (p.rideCymbalDrum != null && i < p.rideCymbalDrum.Length) ? p.rideCymbalDrum[i] : false;
        }
    }
    #endregion
    #region UI changes (BPM, bars, play/pause)
    /// <summary>
    /// Copies the stepper value into the BPM field and restarts a 0.25 s save timer on every
    /// change. Changes at 0, 0.1 and 0.2 s therefore produce a single write at 0.45 s.
    /// </summary>
    public void ChangeBPM()
    {
        if (bpm == null || BPMStep == null) return;

        bpm.text = BPMStep.value.ToString();

        if (bpmSaveRoutine != null)
            StopCoroutine(bpmSaveRoutine);

        bpmSaveRoutine = StartCoroutine(SaveSongBPMDelayed());   // only right (stepper) changes

    }

    private Coroutine bpmSaveRoutine;
    private const float BPM_SAVE_DELAY = 0.25f;
    private System.Collections.IEnumerator SaveSongBPMDelayed()
    {
        yield return new WaitForSeconds(BPM_SAVE_DELAY);
        SaveSongBPM();
    }

    /// <summary>
    /// Reads, changes and writes trackDrums.json, updating only the BPM so the groove list is kept.
    /// A missing or unreadable file is replaced with defaults, so in that case the groove list is
    /// empty. The duration readout is updated from the lane at the new tempo.
    /// </summary>
    private void SaveSongBPM()
    {
        int bpm = SafeParseBpm(this.bpm != null ? this.bpm.text : "", 120);

        string folder = libraryFolderName;
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        string path = Path.Combine(folder, "trackDrums.json");

        TrackDrumsData timeline;

        // Load existing timeline JSON if it exists
        if (File.Exists(path))
        {
            try
            {
                timeline = JsonUtility.FromJson<TrackDrumsData>(File.ReadAllText(path));
                if (timeline == null) timeline = new TrackDrumsData();
            }
            catch
            {
                // Corrupted timeline file — recover safely
                timeline = new TrackDrumsData();
            }
        }
        else
        {
            // No timeline exists yet
            timeline = new TrackDrumsData();
        }

        // Update BPM only (do NOT touch grooves unless explicitly editing timeline)
        timeline.bpm = bpm;

        File.WriteAllText(path, JsonUtility.ToJson(timeline, true));
        Debug.Log("Saved track BPM: " + bpm + " -> " + path);

        SetDurationText(GetDurationFromLane());

    }
    #endregion

    #region bars

    /// <summary>
    /// Each column list entry is one bar of steps, so with bars = 3 only columns 0 to 2 stay
    /// visible; hidden toggles keep their state. scheduledStepIndex is clamped into the new loop:
    /// shrinking from 8 bars to 2 while at step 20 gives 7, so the next step wraps to 0.
    /// </summary>
    public void ChangeBars()
    {
        int bars = Mathf.Clamp(Mathf.RoundToInt(barsField.value), 1, 8);


        for (int i = 0; i < topMarkersList.Count; i++)
        {
            bool on = i < bars;
            topMarkersList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            bassDrumList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            snareDrumList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            hihatList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            rimShotList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            openHiHatList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            hiTomList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            midTomList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            floorTomList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            splashCymbalList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
            rideCymbalList[i].GetComponent<CanvasGroup>().alpha = on ? 1 : 0;
        }

        int totalSteps = Mathf.Clamp(bars * STEPS_PER_BAR, 1, bassDrum != null ? bassDrum.Length : 1);
        scheduledStepIndex = Mathf.Clamp(scheduledStepIndex, -1, totalSteps - 1);
    }
    #endregion

    #region keep timeline in view
    [Header("Timeline Scroll")]
    public ScrollRect timelineScroll;
    Coroutine timelineScrollRoutine;

    public Button playStopButton;
    public GameObject playPauseTimelineCover;

    /// <summary>
    /// Scrolls the timeline so that child idx of the scroll content sits in the middle of the view.
    /// Any scroll already running is cancelled first. An out-of-range index does nothing.
    /// </summary>
    public void CenterTimelineOnIndex(int idx, bool immediate = false)
    {
        if (timelineScroll == null) return;

        RectTransform content = timelineScroll.content;
        RectTransform viewport = (timelineScroll.viewport != null)
            ? timelineScroll.viewport
            : timelineScroll.GetComponent<RectTransform>();

        if (content == null || viewport == null) return;
        if (idx < 0 || idx >= content.childCount) return;

        RectTransform item = content.GetChild(idx) as RectTransform;
        if (item == null) return;

        if (timelineScrollRoutine != null)
            StopCoroutine(timelineScrollRoutine);

        if (immediate)
        {
            ApplyCenterNow(content, viewport, item);
            return;
        }

        timelineScrollRoutine = StartCoroutine(SmoothCenterAfterLayout(content, viewport, item));
    }

    /// <summary>
    /// Target X is worked out once after a forced layout pass. Each frame, the content then moves a
    /// share of the remaining distance equal to unscaledDeltaTime × timelineScrollLerp, about 17%
    /// at 60 fps with the default of 10, and snaps once within 0.25 units.
    /// </summary>
    System.Collections.IEnumerator SmoothCenterAfterLayout(RectTransform content, RectTransform viewport, RectTransform item)
    {
        // wait 1 frame so the timeline has actually been built + repositioned
        yield return new WaitForEndOfFrame();

        // Force layout so bounds are correct for THIS loaded timeline
        Canvas.ForceUpdateCanvases();
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        timelineScroll.StopMovement();
        timelineScroll.velocity = Vector2.zero;

        float targetX = ComputeTargetX(content, viewport, item);

        // Smoothly ease into position (keep Y fixed)
        while (true)
        {
            Vector2 p = content.anchoredPosition;
            float newX = Mathf.Lerp(
                p.x,
                targetX,
                Time.unscaledDeltaTime * timelineScrollLerp
            );

            content.anchoredPosition = new Vector2(newX, p.y);

            if (Mathf.Abs(newX - targetX) < 0.25f)
            {
                content.anchoredPosition = new Vector2(targetX, p.y);
                yield break;
            }

            yield return null;
        }
    }

    /// <summary>
    /// Same measurement as the smooth version, but jumps straight to the target.
    /// </summary>
    void ApplyCenterNow(RectTransform content, RectTransform viewport, RectTransform item)
    {
        Canvas.ForceUpdateCanvases();
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        timelineScroll.StopMovement();
        timelineScroll.velocity = Vector2.zero;

        float targetX = ComputeTargetX(content, viewport, item);
        Vector2 p = content.anchoredPosition;
        content.anchoredPosition = new Vector2(targetX, p.y);
    }

    /// <summary>
    /// Gives the content X that puts the item's centre in the middle of the view, clamped between
    /// -(contentW - viewW) and 0. With content 2000 wide, a view of 800 and an item centre at 1500,
    /// the target is -1100. An item centre at 1900 would give -1500, which is clamped to -1200.
    /// </summary>
    float ComputeTargetX(RectTransform content, RectTransform viewport, RectTransform item)
    {
        // Bounds of the item inside content space (no pivot math needed)
        Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(content, item);

        float contentW = content.rect.width;
        float viewW = viewport.rect.width;

        // If content is not wider than viewport, you cannot center anything
        if (contentW <= viewW)
            return content.anchoredPosition.x;

        float itemCenterX = b.center.x;
        float viewCenterX = viewW * 0.5f;

        // Position required to move itemCenterX to viewCenterX
        float targetX = -(itemCenterX - viewCenterX);

        // Clamp so we don't scroll past left/right bounds
        float minX = -(contentW - viewW);
        float maxX = 0f;

        return Mathf.Clamp(targetX, minX, maxX);
    }

    #endregion
    #endregion

    #region playback control
    /// <summary>
    /// Moves the song between three states: stopped goes to PlaySong, playing goes to pause, and
    /// paused goes to resume. The DailyGate lock is checked first and stops playback instead.
    /// PlaySong sets the button to its Pause state once it actually starts.
    /// </summary>
    public void TogglePlayPause()
    {
        //Daily gate hard stop (song mode only)
        if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked)
        {
            StopBecauseDailyLock();
            return;
        }

        _blockedByDailyLock = false;

        
        if (!isSongPlaying && !isPlaying)
        {
            playPause.GetComponent<Image>().color = Color.yellowGreen;
            playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PLAY";
            PlaySong();
            return;
        }

        
        if (!isPaused)
        {
            playPause.GetComponent<Image>().color = Color.yellowGreen;
            playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PLAY";
            PauseSong();
            return;
        }
        ResumeSong();
        scroller.RefreshFromCurrentTextNow();
    }

     /// <summary>
     /// Keeps isPlaying set, so Update returns early on isPaused, and saves the current tile and
     /// step. Scheduled sounds are stopped and queued glows dropped, so nothing fires after the
     /// pause. The paused tile is tinted orange.
     /// </summary>
     void PauseSong()
     {
        if (!isSongPlaying) return;
        
        if (songLaneUIs != null && songIndex >= 0 && songIndex < songLaneUIs.Count)
            {
                songLaneUIs[songIndex].laneBg.color = Color.orange;
            }

        isPaused = true;

       
        pausedSongIndex = songIndex;
        pausedSongStepIndex = songStepIndex;

       
        StopTimelineAutoCenter();
        StopAllDrumAudioNow();

        visTimes.Clear();
        visIdx.Clear();
    }

    /// <summary>
    /// Works only in song mode. It sets both the live and the saved position to step 0 of tile idx,
    /// so ResumeSong starts there. idx is clamped to the playlist, and an empty playlist leaves the
    /// current pattern unchanged.
    /// </summary>
    public void SetResumePointToLaneIndex(int idx, bool center = true)
    {
        if (!isSongPlaying) return;

        StopTimelineAutoCenter();

        idx = Mathf.Clamp(idx, 0, Mathf.Max(0, songPlaylist.Count - 1));

        pausedSongIndex = idx;
        pausedSongStepIndex = 0;

        songIndex = idx;
        songStepIndex = 0;

        if (songPlaylist.Count > 0)
            SetCurrentPattern(songPlaylist[songIndex]);

        visTimes.Clear();
        visIdx.Clear();

        EnsureGlowSized();
        ClearGlow();
        ResetTopMarkers();

        if (center)
            CenterTimelineOnIndex(idx, immediate: false);
    }

    public bool IsPausedSongMode()
    {
        return isSongPlaying && isPaused;
    }
    /// <summary>
    /// Rebuilds the playlist first, so lane edits made during the pause are used, and stops if the
    /// lane is now empty. The saved position is clamped to the new lane: step 20 in a tile that is
    /// now 4 bars long resumes at step 15. Timing restarts at now + preroll.
    /// </summary>
    void ResumeSong()
    {
        if (!isSongPlaying) return;

       
        RebuildSongPlaylistFromLane();
        if (songPlaylist.Count == 0)
        {
            StopSong();
            return;
        }

        isPaused = false;
        playPause.GetComponent<Image>().color = Color.red;
        playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PAUSE";

       
        songIndex = Mathf.Clamp(pausedSongIndex, 0, songPlaylist.Count - 1);

        
        SetCurrentPattern(songPlaylist[songIndex]);
        SetCurrentGrooveInfo(songIndex);
        int maxStep = Mathf.Max(0, currentPatternSteps - 1);
        songStepIndex = Mathf.Clamp(pausedSongStepIndex, 0, maxStep);

        
        double now = AudioSettings.dspTime;

        timelineStart = now + preroll;
        nextStepTime = timelineStart;

        lastLanePulseDsp = timelineStart;

        // force immediate scheduling
        scheduledStepIndex = -1;

        visualStepIndex = -1;
        lastVisualNow = now;

        visTimes.Clear();
        visIdx.Clear();

        EnsureGlowSized();
        ClearGlow();
        ResetTopMarkers();

        CenterTimelineOnIndex(songIndex, immediate: false);
    }
    /// <summary>
    /// Stops every voice whose Drum component has been wired, including sounds already scheduled
    /// ahead.
    /// </summary>
    void StopAllDrumAudioNow()
    {
        if (bassDrumScript != null) bassDrumScript.StopNow();
        if (snareDrumScript != null) snareDrumScript.StopNow();
        if (hiHatDrumScript != null) hiHatDrumScript.StopNow();
        if (openHiHatScript != null) openHiHatScript.StopNow();
        if (rimShotDrumScript != null) rimShotDrumScript.StopNow();
        if (hiTomScript != null) hiTomScript.StopNow();
        if (midTomScript != null) midTomScript.StopNow();
        if (FloorTomScript != null) FloorTomScript.StopNow();
        if (splashCymbalScript != null) splashCymbalScript.StopNow();
        if (rideCymbalScript != null) rideCymbalScript.StopNow();
    }

    /// <summary>
    /// Runs when the last tile finishes. It clears the flags, audio, queues and glow and returns
    /// the button to Play. songIndex is left past the end; PlaySong resets it later.
    /// </summary>
    void StopSongAtEnd()
    {
        isSongPlaying = false;
        isPlaying = false;
        isPaused = false;

        StopAllDrumAudioNow();

        visTimes.Clear();
        visIdx.Clear();
        scheduledStepIndex = -1;
        visualStepIndex = -1;
        foreach (var l in songLaneUIs)
        {
            if (l != null) l.ResetBGColor();
        }
        ClearGlow();
        ResetTopMarkers();
        playPause.GetComponent<Image>().color = Color.yellowGreen;
        playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PLAY";
    }

    #endregion
    #region update and playback logic

    /// <summary>
    /// Each frame this updates the scroller flag, recomputes stepInterval so BPM edits apply from
    /// the next step, applies the daily lock, enables or disables grid input, schedules upcoming
    /// steps and updates the visuals, in that order.
    /// </summary>
    void Update()
    {
        // tell the scroller whether the sequencer is "running"
        scroller.isRunning = isSongPlaying && !isPaused;

        stepInterval = 60d / SafeParseBpm(this.bpm != null ? this.bpm.text : "", 120) / 4d;
        // --- DAILY LOCK HARD STOP (song mode only) ---
        if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked)
        {
            if (isPlaying || isSongPlaying)
            {
                StopBecauseDailyLock();
            }
            return;
        }

        
        // The grid can only be edited outside song playback or while paused; otherwise it is
        // dimmed to 10% alpha.
        bool inputEnabled = (!isSongPlaying) || isPaused;

        if (sequencerGroup != null)
        {
            sequencerGroup.interactable = inputEnabled;
            sequencerGroup.blocksRaycasts = inputEnabled;
            sequencerGroup.alpha = inputEnabled ? 1f : 0.1f;
        }

        if (!isPlaying)
            return;

        if (isPaused)
            return;

        double now = AudioSettings.dspTime;

        if (isSongPlaying && songLaneUIs.Count > songIndex && songLaneUIs[songIndex] != null)
        {
                songLaneUIs[songIndex].PulseLane();
        }

        // Schedules every step due before now + lookahead. At 120 BPM (0.125 s steps) with a 0.12
        // s window, that is usually one step ahead; at 200 BPM (0.075 s steps) it can be two.
        while (nextStepTime < now + lookahead)
        {
            if (isSongPlaying && currentPattern != null)
            {
                // When the current pattern has played all its steps, play moves to the next tile.
                // timelineStart becomes nextStepTime, so the next pattern starts exactly on the
                // grid with no gap. Going past the last tile ends the song.
                if (songStepIndex >= currentPatternSteps)
                {
                    if (songLaneUIs.Count > songIndex && songLaneUIs[songIndex] != null)
                    {
                        songLaneUIs[songIndex].ResetBGColor();
                    }
                    songIndex++;

                    CenterTimelineOnIndex(songIndex, immediate: false);
                    SetCurrentGrooveInfo(songIndex);
                    if (songIndex >= songPlaylist.Count)
                    {
                        StopSongAtEnd();
                        return;
                    }
                    CenterTimelineOnIndex(songIndex, immediate: false);
                    SetCurrentGrooveInfo(songIndex);
                    timelineStart = nextStepTime;
                    SetCurrentPattern(songPlaylist[songIndex]);
                    songStepIndex = 0;

                    lastLanePulseDsp = nextStepTime;
                   
                }

                int patternStepIndex = songStepIndex;
                double t = nextStepTime;
                // Every fourth step starts a bar, and the lane pulse restarts there.
                if (songStepIndex % STEPS_PER_BAR == 0)
                {
                    lastLanePulseDsp = t;
                }
                // snap glow on (DSP safe because we queue time + idx together)
                int clipLen = (topMarkers != null) ? topMarkers.Length : currentPatternSteps;
                int visIdxNow = Mod(patternStepIndex + visualIndexOffset, clipLen);

                visTimes.Enqueue(t);
                visIdx.Enqueue(visIdxNow);

                // schedule audio using CLIP-LOCAL index
                if (BassHit(patternStepIndex)) bassDrumScript.PlayScheduled(t);
                if (SnareHit(patternStepIndex)) snareDrumScript.PlayScheduled(t);
                if (HatHit(patternStepIndex)) hiHatDrumScript.PlayScheduled(t);
                if (OpenHatHit(patternStepIndex)) openHiHatScript.PlayScheduled(t);
                if (RimHit(patternStepIndex)) rimShotDrumScript.PlayScheduled(t);

                if (HiTomHit(patternStepIndex)) hiTomScript.PlayScheduled(t);
                if (MidTomHit(patternStepIndex)) midTomScript.PlayScheduled(t);
                if (FloorTomHit(patternStepIndex)) FloorTomScript.PlayScheduled(t);
                if (SplashHit(patternStepIndex)) splashCymbalScript.PlayScheduled(t);

                if (RideHit(patternStepIndex)) rideCymbalScript.PlayScheduled(t);

                songStepIndex++;
                nextStepTime += stepInterval;
            }
            else
            {
                // Loop length follows the bars field. With 2 bars the loop is 8 steps, so after
                // step 7, (7 + 1 + 8) % 8 gives 0.
                int loop = StepsCount();
                if (loop <= 0) return;

                int s = (scheduledStepIndex + 1 + loop) % loop;
                double t = nextStepTime;

                int clipLen = (topMarkers != null) ? topMarkers.Length : loop;
                int visIdxNow = Mod(s + visualIndexOffset, clipLen);

                visTimes.Enqueue(t);
                visIdx.Enqueue(visIdxNow);

                if (BassHit(s)) bassDrumScript.PlayScheduled(t);
                if (SnareHit(s)) snareDrumScript.PlayScheduled(t);
                if (HatHit(s)) hiHatDrumScript.PlayScheduled(t);
                if (OpenHatHit(s)) openHiHatScript.PlayScheduled(t);
                if (RimHit(s)) rimShotDrumScript.PlayScheduled(t);

                if (HiTomHit(s)) hiTomScript.PlayScheduled(t);
                if (MidTomHit(s)) midTomScript.PlayScheduled(t);
                if (FloorTomHit(s)) FloorTomScript.PlayScheduled(t);
                if (SplashHit(s)) splashCymbalScript.PlayScheduled(t);
                if (RideHit(s)) rideCymbalScript.PlayScheduled(t);

                scheduledStepIndex = s;
                nextStepTime += stepInterval;
            }
        }

        UpdateVisuals(now);
    }

    /// <summary>
    /// Releases queued glows whose time is at or before now + visualLead, setting each column's
    /// glow to 1. Every glow then drops by elapsed time divided by fadeSeconds: with 1 s and a 16
    /// ms frame, that is 0.016 per frame, so a flash fades over a second.
    /// </summary>
    void UpdateVisuals(double now)
    {
        while (visTimes.Count > 0 && now + visualLead >= visTimes.Peek())
        {
            visTimes.Dequeue();
            int idx = visIdx.Dequeue();

            if (glow != null && idx >= 0 && idx < glow.Length)
                glow[idx] = 1f;

            visualStepIndex = idx;
        }

        double dt = now - lastVisualNow;
        if (dt < 0) dt = 0;
        lastVisualNow = now;

        if (glow == null || glow.Length == 0) return;

        float decay = (fadeSeconds > 0f) ? (float)(dt / fadeSeconds) : 1f;

        // --- lane pulse logic ---
        if (isSongPlaying && songLaneUIs.Count > songIndex)
        {
            var lane = songLaneUIs[songIndex];
            if (lane != null)
            {
                // 1) Calculate the pulse intensity first
                float pulseT = (float)(now - lastLanePulseDsp);
                // Pulse strength is 1 - elapsed / lanePulseFadeSeconds, so 0.09 s after a bar
                // starts with the default 0.18 s it is 0.5, and it reaches 0 after 0.18 s.
                float laneAmt = (lanePulseFadeSeconds <= 0f) ? 0f : Mathf.Clamp01(1f - (pulseT / lanePulseFadeSeconds));

                // 2) Send that intensity AND the target color to the UI script
                lane.SetLanePulse(laneAmt, timeLinePLayingColour);
            }
        }
        for (int i = 0; i < glow.Length; i++)
        {
            glow[i] = Mathf.Max(0f, glow[i] - decay);
            float a = glow[i];

            if (topMarkers != null && i < topMarkers.Length && topMarkers[i] != null)
            {
                // 3) Sweep topMarkers only outside song mode
                if(!isSongPlaying)
                    topMarkers[i].color = Color.Lerp(topDefault, sweepColorTop, a);
            }

            // Index-based sweeps
            LerpToggleBg(bassDrum, i, a);
            LerpToggleBg(snareDrum, i, a);
            LerpToggleBg(hiHatDrum, i, a);
            LerpToggleBg(rimShotDrum, i, a);
            LerpToggleBg(openhiHat, i, a);
            LerpToggleBg(hiTomDrum, i, a);
            LerpToggleBg(midTomDrum, i, a);
            LerpToggleBg(floorTomDrum, i, a);
            LerpToggleBg(splashCymbalDrum, i, a);
            LerpToggleBg(rideCymbalDrum, i, a);
        }
    }

    /// <summary>
    /// Colours the Image on the toggle or its nearest parent. Toggles that are off go straight back
    /// to the resting colour each frame; toggles that are on blend toward sweepColorDrums by the
    /// glow amount.
    /// </summary>
    void LerpToggleBg(Toggle[] row, int index, float t)
    {
        if (row == null) return;
        if (index < 0 || index >= row.Length) return;

        var tog = row[index];
        if (tog == null) return;

        var img = tog.GetComponentInParent<Image>();
        if (img == null) return;

        if (!tog.isOn)
        {
            // Not selected -> always base
            img.color = toggleDefault;
            return;
        }

        // Selected -> animate flash then rest on some colour
        img.color = Color.Lerp(toggleDefault, sweepColorDrums, t);
    }
    #endregion

    #region playback
    /// <summary>
    /// Starts or stops loop playback of the grid, stopping a running song first. While the loop
    /// runs, the timeline cover is shown. Starting resets the schedule to now + preroll; stopping
    /// clears the queues and glow and stops scheduled sounds.
    /// </summary>
    public void PlayStop()
    {
        if (isSongPlaying)
            StopSong();
        
        isPaused = false;
        isSongPlaying = false;
        isPlaying = !isPlaying;

        playPauseTimelineCover.SetActive(isPlaying);
        playStopButton.GetComponentInChildren<TextMeshProUGUI>().text = isPlaying ? "Stop" : "Play";
        playStopButton.GetComponent<Image>().color = isPlaying ? Color.red : Color.yellowGreen;

        if (isPlaying)
        {
            double now = AudioSettings.dspTime;
            timelineStart = now + preroll;
            nextStepTime = timelineStart;

            scheduledStepIndex = -1;
            visualStepIndex = -1;
            visTimes.Clear(); visIdx.Clear();

            lastVisualNow = now;
            EnsureGlowSized(); ClearGlow(); ResetTopMarkers();
        }
        else
        {
            visTimes.Clear(); visIdx.Clear();
            ClearGlow(); ResetTopMarkers();
            scheduledStepIndex = -1; visualStepIndex = -1;

            StopAllDrumAudioNow();
        }
    }
    /// <summary>
    /// Tiles with no data or no id are skipped, so a playlist position can differ from the tile's
    /// child index. The library version of each pattern is used when one exists.
    /// </summary>
    private void RebuildSongPlaylistFromLane()
    {
        songPlaylist.Clear();
        songLaneUIs.Clear();

        if (songLaneRoot == null) return;

        foreach (Transform child in songLaneRoot)
        {
            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null || ui.data == null) continue;

            string id = ui.data.id;
            if (string.IsNullOrEmpty(id)) continue;

            DrumPattern src;
            if (!libraryById.TryGetValue(id, out src) || src == null)
                src = ui.data;              // fallback

            ui.CacheLaneDefault();

            songPlaylist.Add(src);
            songLaneUIs.Add(ui);
        }
    }

    /// <summary>
    /// Starts song playback from the first tile; it does nothing while the loop is playing. The
    /// playlist is built the same way as in RebuildSongPlaylistFromLane, and an empty lane only
    /// logs a message. Layout is rebuilt before centering so tile bounds are measured correctly.
    /// </summary>
    public void PlaySong()
    {
        if (DailyGate.Instance != null && DailyGate.Instance.isFreeAccount && DailyGate.Instance != null && DailyGate.Instance.IsDailyLocked)
        {
            StopBecauseDailyLock();
            return;
        }
        if (isPlaying) return;

        Debug.Log("doing " + isSongPlaying);

       
        
        songPlaylist.Clear();
        songLaneUIs.Clear();
        songIndex = 0;

        if (songLaneRoot == null)
        {
            Debug.LogWarning("songLaneRoot not set.");
            return;
        }

        
        foreach (Transform child in songLaneRoot)
        {
            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null || ui.data == null) continue;

            string id = ui.data.id;
            if (string.IsNullOrEmpty(id)) continue;

            DrumPattern src;
            if (!libraryById.TryGetValue(id, out src) || src == null)
                src = ui.data;           

            ui.CacheLaneDefault();

            songPlaylist.Add(src);
            songLaneUIs.Add(ui);
        }

        if (songPlaylist.Count == 0)
        {
            Debug.Log("No patterns in song lane.");
            return;
        }

        playPause.GetComponent<Image>().color = Color.red;
        playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PAUSE";
        isPaused = false;
        isSongPlaying = true;
        isPlaying = true;

        double now = AudioSettings.dspTime;
        timelineStart = now + preroll;
        lastLanePulseDsp = timelineStart;
        nextStepTime = timelineStart;

        scheduledStepIndex = -1;
        visualStepIndex = -1;
        visTimes.Clear(); visIdx.Clear();

        lastVisualNow = now;
        EnsureGlowSized(); ClearGlow(); ResetTopMarkers();
        if (timelineScroll != null && timelineScroll.content != null)
        {
            Canvas.ForceUpdateCanvases();
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(timelineScroll.content);
        }
        CenterTimelineOnIndex(songIndex, immediate: false);
        SetCurrentTimeText(GetStartTimeSecondsForLaneIndex(songIndex));
        SetCurrentGrooveInfo(songIndex);
        songStepIndex = 0;
        // Called after timelineStart is set, so the pattern end time is measured from the real
        // start.
        SetCurrentPattern(songPlaylist[0]);
    }


    /// <summary>
    /// Full stop back to the start of the song: flags, position, the saved pause point, the current
    /// pattern, queues and audio are all reset, and every tile returns to its base colour.
    /// </summary>
    public void StopSong()
    {
        isPaused = false;
        isSongPlaying = false;
        isPlaying = false;

        songIndex = 0;
        songStepIndex = 0;
        pausedSongIndex = 0;
        pausedSongStepIndex = 0;

        currentPattern = null;
        currentPatternSteps = 0;
        currentPatternEndDsp = 0.0;

        visTimes.Clear();
        visIdx.Clear();
        scheduledStepIndex = -1;
        visualStepIndex = -1;

        StopAllDrumAudioNow();

        if (songLaneRoot != null)
        {
            foreach (var ui in songLaneRoot.GetComponentsInChildren<DrumPatternUI>())
                ui.ResetBGColor();
        }

        ClearGlow();
        ResetTopMarkers();
        playPause.GetComponent<Image>().color = Color.yellowGreen;
        playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PLAY";
    }

    /// <summary>
    /// Resets like StopSong but leaves isPaused set and jumps the timeline back to the first tile
    /// at once.
    /// </summary>
    public void ResetSong()
    {
        isPaused = true;
        isSongPlaying = false;
        isPlaying = false;

        songIndex = 0;
        songStepIndex = 0;
        pausedSongIndex = 0;
        pausedSongStepIndex = 0;

        currentPattern = null;
        currentPatternSteps = 0;
        currentPatternEndDsp = 0.0;

        visTimes.Clear();
        visIdx.Clear();
        scheduledStepIndex = -1;
        visualStepIndex = -1;

        StopAllDrumAudioNow();

        if (songLaneRoot != null)
        {
            foreach (var ui in songLaneRoot.GetComponentsInChildren<DrumPatternUI>())
                ui.ResetBGColor();
        }

        ClearGlow();
        ResetTopMarkers();

        CenterTimelineOnIndex(0, true);

        playPause.GetComponent<Image>().color = Color.yellowGreen;
        playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PLAY";

        if (songLaneRoot != null)
        {
            foreach (var ui in songLaneRoot.GetComponentsInChildren<DrumPatternUI>())
                ui.ResetBGColor();
        }
    }
    /// <summary>
    /// Bars are clamped to 1–8, so 3 bars give 12 steps. At 120 BPM the pattern ends 12 × 0.125 =
    /// 1.5 s after timelineStart. A null pattern clears currentPattern and leaves the step count
    /// unchanged.
    /// </summary>
    private void SetCurrentPattern(DrumPattern p)
    {
        currentPattern = p;
        if (p == null) return;

        int bars = (p.bars <= 0) ? 1 : Mathf.Clamp(p.bars, 1, 8);
        currentPatternSteps = bars * STEPS_PER_BAR;

        // ---- SYNC BPM WITH GROOVE ----
        stepInterval = 60d / SafeParseBpm(this.bpm != null ? this.bpm.text : "", 120) / 4d;
        currentPatternEndDsp = timelineStart + (currentPatternSteps * stepInterval);
    }

    /// <summary>
    /// In song mode this returns the current pattern's step count. In loop mode it returns bars ×
    /// 4, capped at the toggle count, using 8 bars when there is no field: 32 toggles with 8 bars
    /// give 32, and with 3 bars give 12.
    /// </summary>
    int StepsCount()
    {
        if (isSongPlaying && currentPattern != null && currentPatternSteps > 0)
        {
            return currentPatternSteps;
        }

        int n = (bassDrum != null) ? bassDrum.Length : 0;
        if (n <= 0) return 0;

        int bars = 8; 
        if (barsField != null)
            bars = Mathf.Clamp(Mathf.RoundToInt(barsField.value), 1, 8);

        return Mathf.Clamp(bars * STEPS_PER_BAR, 1, n);
    }

    /// <summary>
    /// Null arrays, negative indices and indices past the end all count as no hit.
    /// </summary>
    bool HitFromPattern(bool[] arr, int i)
    {
        return arr != null && i >= 0 && i < arr.Length && arr[i];
    }

    bool HitFromToggles(Toggle[] row, int i)
    {
        return row != null && i >= 0 && i < row.Length && row[i] != null && row[i].isOn;
    }

    /// <summary>
    /// Each voice checks the current pattern in song mode and the grid toggles in loop mode, at the
    /// same step index.
    /// </summary>
    bool BassHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.bassDrum, i) : HitFromToggles(bassDrum, i);
    bool SnareHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.snareDrum, i) : HitFromToggles(snareDrum, i);
    bool HatHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.hiHatDrum, i) : HitFromToggles(hiHatDrum, i);
    bool RimHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.rimShotDrum, i) : HitFromToggles(rimShotDrum, i);

    bool OpenHatHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.openHiHatDrum, i) : HitFromToggles(openhiHat, i);
    bool HiTomHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.hiTomDrum, i) : HitFromToggles(hiTomDrum, i);
    bool MidTomHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.midTomDrum, i) : HitFromToggles(midTomDrum, i);
    bool FloorTomHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.floorTomDrum, i) : HitFromToggles(floorTomDrum, i);
    bool SplashHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.splashCymbalDrum, i) : HitFromToggles(splashCymbalDrum, i);
    bool RideHit(int i) => isSongPlaying ? HitFromPattern(currentPattern.rideCymbalDrum, i) : HitFromToggles(rideCymbalDrum, i);

    /// <summary>
    /// Creates the glow array again only when the marker count has changed, so intensities are
    /// otherwise kept.
    /// </summary>
    void EnsureGlowSized()
    {
        if (topMarkers == null) return;
        if (glow == null || glow.Length != topMarkers.Length)
            glow = new float[topMarkers.Length];
    }

    void ClearGlow()
    {
        if (glow == null) return;
        for (int i = 0; i < glow.Length; i++) glow[i] = 0f;
    }

    void ResetTopMarkers()
    {
        if (topMarkers == null) return;
        for (int i = 0; i < topMarkers.Length; i++)
            if (topMarkers[i] != null) topMarkers[i].color = topDefault;
    }

    /// <summary>
    /// When the app regains focus during playback, queued glows are dropped and the next step moves
    /// to the next multiple of stepInterval on the DSP clock. At 100.03 s with 0.125 s steps,
    /// ceil(800.24) = 801 gives 100.125 s. Loop mode restarts at step 0; the song step is
    /// unchanged.
    /// </summary>
    void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus || !isPlaying) return;

        double now = AudioSettings.dspTime;

        timelineStart = Mathf.Ceil((float)(now / stepInterval)) * stepInterval;
        nextStepTime = timelineStart;

        scheduledStepIndex = -1;
        visTimes.Clear();
        visIdx.Clear();

        if (isSongPlaying && currentPattern != null)
            currentPatternEndDsp = timelineStart + (currentPatternSteps * stepInterval);
    }
    #endregion

    #region saving
    /// <summary>
    /// Captures every toggle, including those in hidden bars, plus the bar count and colour. It
    /// overwrites the open file when that path exists, or &lt;id&gt;.json when that exists.
    /// Otherwise it creates a new id from a UTC yyyyMMddHHmmss stamp, an underscore and a number
    /// from 1000 to 9998. Afterwards the library reloads, which re-syncs lane tiles with the same
    /// id.
    /// </summary>
    public void SavePattern()
    {
        var data = new DrumPattern();

        int bars = Mathf.Clamp(Mathf.RoundToInt(barsField.value), 1, 8);
        data.bars = bars;


        data.bassDrum = new bool[bassDrum.Length];
        data.snareDrum = new bool[snareDrum.Length];
        data.hiHatDrum = new bool[hiHatDrum.Length];
        data.rimShotDrum = new bool[rimShotDrum.Length];
        data.openHiHatDrum = new bool[openhiHat.Length];
        data.hiTomDrum = new bool[hiTomDrum.Length];
        data.midTomDrum = new bool[midTomDrum.Length];
        data.floorTomDrum = new bool[floorTomDrum.Length];
        data.splashCymbalDrum = new bool[splashCymbalDrum.Length];
        data.rideCymbalDrum = new bool[rideCymbalDrum.Length];

        for (int i = 0; i < bassDrum.Length; i++)
        {
            data.bassDrum[i] = bassDrum[i].isOn;
            data.snareDrum[i] = snareDrum[i].isOn;
            data.hiHatDrum[i] = hiHatDrum[i].isOn;
            data.rimShotDrum[i] = rimShotDrum[i].isOn;
            data.openHiHatDrum[i] = openhiHat[i].isOn;
            data.hiTomDrum[i] = hiTomDrum[i].isOn;
            data.midTomDrum[i] = midTomDrum[i].isOn;
            data.floorTomDrum[i] = floorTomDrum[i].isOn;
            data.splashCymbalDrum[i] = splashCymbalDrum[i].isOn;
            data.rideCymbalDrum[i] = rideCymbalDrum[i].isOn;
        }

        string folder = libraryFolderName;
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);
        string id = currentPatternId;
        string path = currentPatternPath;


        bool isEditing = false;

        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            isEditing = true;
            id = Path.GetFileNameWithoutExtension(path);
        }
        else if (!string.IsNullOrEmpty(id))
        {
            string guessed = Path.Combine(folder, id + ".json");
            if (File.Exists(guessed))
            {
                isEditing = true;
                path = guessed;
            }
        }

       
        if (!isEditing)
        {
            string stamp = System.DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            int rand = UnityEngine.Random.Range(1000, 9999);
            id = stamp + "_" + rand;
            path = Path.Combine(folder, id + ".json");
        }

        
        string name = (patternName != null) ? patternName.text : "";
        // An empty or whitespace-only name becomes "Pattern " followed by the id.
        if (string.IsNullOrWhiteSpace(name))
            name = "Pattern " + id;

        data.displayName = name.Trim();
        data.id = id;
        data.createdUtc = System.DateTime.UtcNow.ToString("o");

        
        currentPatternId = id;
        currentPatternPath = path;
        data.colourHex = GetColourHex();

        File.WriteAllText(path, JsonUtility.ToJson(data, true));
        Debug.Log((isEditing ? "Updated" : "Saved new") + " pattern '" + data.displayName + "' -> " + path);
        if (libraryLoadRoutine != null)
            StopCoroutine(libraryLoadRoutine);
        libraryLoadRoutine = StartCoroutine(LoadLibraryToLeftMenu());
    }

    /// <summary>
    /// Needs an open pattern. It writes the current grid to a new stamped id with " (Copy)" added
    /// to the name, then switches the editor to the copy, so later saves change the copy and not
    /// the original.
    /// </summary>
    public void DuplicatePattern()
    {

        if (string.IsNullOrEmpty(currentPatternId) || string.IsNullOrEmpty(currentPatternPath))
        {
            Debug.LogWarning("DuplicatePattern: no current pattern loaded.");
            return;
        }

        var data = new DrumPattern();

        int bars = Mathf.Clamp(Mathf.RoundToInt(barsField.value), 1, 8);
        data.bars = bars;

        data.bassDrum = new bool[bassDrum.Length];
        data.snareDrum = new bool[snareDrum.Length];
        data.hiHatDrum = new bool[hiHatDrum.Length];
        data.rimShotDrum = new bool[rimShotDrum.Length];
        data.openHiHatDrum = new bool[openhiHat.Length];
        data.hiTomDrum = new bool[hiTomDrum.Length];
        data.midTomDrum = new bool[midTomDrum.Length];
        data.floorTomDrum = new bool[floorTomDrum.Length];
        data.splashCymbalDrum = new bool[splashCymbalDrum.Length];
        data.rideCymbalDrum = new bool[rideCymbalDrum.Length];

        for (int i = 0; i < bassDrum.Length; i++)
        {
            data.bassDrum[i] = bassDrum[i].isOn;
            data.snareDrum[i] = snareDrum[i].isOn;
            data.hiHatDrum[i] = hiHatDrum[i].isOn;
            data.rimShotDrum[i] = rimShotDrum[i].isOn;
            data.openHiHatDrum[i] = openhiHat[i].isOn;
            data.hiTomDrum[i] = hiTomDrum[i].isOn;
            data.midTomDrum[i] = midTomDrum[i].isOn;
            data.floorTomDrum[i] = floorTomDrum[i].isOn;
            data.splashCymbalDrum[i] = splashCymbalDrum[i].isOn;
            data.rideCymbalDrum[i] = rideCymbalDrum[i].isOn;
        }

        string folder = libraryFolderName;
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

       
        string stamp = System.DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        int rand = UnityEngine.Random.Range(1000, 9999);
        string newId = stamp + "_" + rand;

        string newPath = Path.Combine(folder, newId + ".json");

        string baseName = (patternName != null) ? patternName.text : "";
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "Pattern " + currentPatternId;

        data.displayName = baseName.Trim() + " (Copy)";
        data.id = newId;
        data.createdUtc = System.DateTime.UtcNow.ToString("o");
        data.colourHex = GetColourHex();

        File.WriteAllText(newPath, JsonUtility.ToJson(data, true));
        Debug.Log("Duplicated pattern -> " + newPath);
        // Switch editor to the new duplicate
        currentPatternId = newId;
        currentPatternPath = newPath;

        if (this.patternName != null)
            this.patternName.text = data.displayName; 
        if (libraryLoadRoutine != null)
            StopCoroutine(libraryLoadRoutine);
        libraryLoadRoutine = StartCoroutine(LoadLibraryToLeftMenu());
    }

    /// <summary>
    /// Reads the integer between the first parentheses: "beat (12)" gives 12, while "beat" or "beat
    /// (x)" give 0.
    /// </summary>
    private static int ExtractNum(string s)
    {
        int L = s.IndexOf('('), R = s.IndexOf(')');
        if (L >= 0 && R > L && int.TryParse(s.Substring(L + 1, R - L - 1), out int val))
            return val;
        return 0;
    }

    /// <summary>
    /// Remainder that is never negative: Mod(-1, 32) is 31, Mod(33, 32) is 1, and any m of 0 or
    /// less gives 0.
    /// </summary>
    private static int Mod(int x, int m)
    {
        return m > 0 ? ((x % m) + m) % m : 0;
    }

    /// <summary>
    /// Only positive integers are accepted: "95" gives 95, while "", "0", "-5" and "abc" all give
    /// the fallback.
    /// </summary>
    private static int SafeParseBpm(string s, int fallback)
    {
        if (string.IsNullOrEmpty(s)) return fallback;
        int val;
        if (int.TryParse(s, out val) && val > 0) return val;
        return fallback;
    }

    /// <summary>
    /// Clears the open id and path so the next SavePattern creates a new file, sets the bars field
    /// to 8 and switches every step off.
    /// </summary>
    public void NewPattern()
    {
        currentPatternId = "";
        currentPatternPath = "";
        if (patternName != null) patternName.text = "";
        if (barsField != null) barsField.value = 8;

        for (int i = 0; i < bassDrum.Length; i++)
        {
            bassDrum[i].isOn = false;
            snareDrum[i].isOn = false;
            hiHatDrum[i].isOn = false;
            rimShotDrum[i].isOn = false;
            openhiHat[i].isOn = false;
            hiTomDrum[i].isOn = false;
            midTomDrum[i].isOn = false;
            floorTomDrum[i].isOn = false;
            splashCymbalDrum[i].isOn = false;
            rideCymbalDrum[i].isOn = false;
        }
    }

    /// <summary>
    /// Writes the lane's tile ids in child order to trackDrums.json, keeping a readable existing
    /// file and setting its BPM and duration from the current state. Only after that write are the
    /// files queued in ReadyToDelete removed. Failures are logged, the queue is cleared either way,
    /// and the button shows "Saved" for 5 s.
    /// </summary>
    public void SaveTimeline()
    {
        if (songLaneRoot == null)
        {
            Debug.LogWarning("SaveTimeline: songLaneRoot not set.");
            return;
        }
        saveButton.GetComponentInChildren<TextMeshProUGUI>().text = "Saved";
        var ids = new List<string>();

        for (int i = 0; i < songLaneRoot.childCount; i++)
        {
            Transform child = songLaneRoot.GetChild(i);
            if (child == null) continue;

            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null) continue;

            string id = "";
            if (ui.data != null && !string.IsNullOrEmpty(ui.data.id))
                id = ui.data.id;

            
            if (!string.IsNullOrEmpty(id))
                ids.Add(id);
        }

        string folder = libraryFolderName;
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        string path = Path.Combine(folder, "trackDrums.json");

        TrackDrumsData timeline;

        if (File.Exists(path))
        {
            try
            {
                timeline = JsonUtility.FromJson<TrackDrumsData>(File.ReadAllText(path));
                if (timeline == null) timeline = new TrackDrumsData();
            }
            catch
            {
                timeline = new TrackDrumsData();
            }
        }
        else
        {
            timeline = new TrackDrumsData();
        }

        timeline.grooves = ids;
        timeline.bpm = SafeParseBpm(this.bpm != null ? this.bpm.text : "", 120);
        int trackDurationSeconds = GetDurationFromLane();
        timeline.durationSeconds = Mathf.Clamp(trackDurationSeconds, 1, 900);

        File.WriteAllText(path, JsonUtility.ToJson(timeline, true));
        for (int i = 0; i < ReadyToDelete.Count; i++)
        {
            string p = ReadyToDelete[i];
            if (string.IsNullOrEmpty(p)) continue;

            try
            {
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Failed to delete groove file: " + p + " | " + e.Message);
            }
        }

        ReadyToDelete.Clear();

        Debug.Log("Saved timeline -> " + path + " | grooves: " + ids.Count);

        StartCoroutine(ResetSaveButton());

    }

    IEnumerator ResetSaveButton()
    {
        yield return new WaitForSeconds(5f);
        saveButton.GetComponentInChildren<TextMeshProUGUI>().text = "SAVE TRACK";

    }
    #endregion
    #region color picker
    public Button saveButton;
    public GameObject colourPicker;


    public void ColourPicker()
    {
        if (colourPicker != null)
        {
            colourPicker.SetActive(true);
        }
    }

    /// <summary>
    /// An unparseable hex logs a warning and uses white. Either way the colour picker closes.
    /// </summary>
    public void SetColour(string hex)
    {
        if (colourPickerButton == null) return;

        Color c;
        if (!ColorUtility.TryParseHtmlString(hex, out c))
        {
            Debug.LogWarning("Invalid colour string: " + hex);
            c = Color.white;
        }

        var img = colourPickerButton.GetComponent<Image>();
        if (img != null) img.color = c;
      
        if (colourPicker != null)
            colourPicker.SetActive(false);
    }

    /// <summary>
    /// Saves the picker button's colour as "#RRGGBB" without alpha, or "#FFFFFF" when there is no
    /// button or image.
    /// </summary>
    private string GetColourHex()
    {
        if (colourPickerButton == null) return "#FFFFFF";

        var img = colourPickerButton.GetComponent<Image>();
        if (img == null) return "#FFFFFF";

        return "#" + ColorUtility.ToHtmlStringRGB(img.color);
    }
    #endregion
    #region playback from pattern data
    /// <summary>
    /// Starts the existing playlist at the given DSP time. Unlike the other start methods, it
    /// neither rebuilds the playlist nor resets glow, markers or the buttons.
    /// </summary>
    public void PlaySongFromDSP(double dspStart)
    {
        isPaused = false;
        isSongPlaying = true;
        isPlaying = true;

        timelineStart = dspStart;
        nextStepTime = dspStart;
        lastLanePulseDsp = dspStart;

        songStepIndex = 0;
        songIndex = 0;

        if (songPlaylist.Count > 0)
            SetCurrentPattern(songPlaylist[0]);

        visTimes.Clear();  
        visIdx.Clear();
    }
    /// <summary>
    /// Rebuilds the playlist and starts at startIndex, clamped to the playlist, after resetting
    /// every tile's colour. The start index counts playlist entries, not lane children. The view
    /// jumps to the tile immediately.
    /// </summary>
    public void PlaySongFromLaneIndex(int startIndex)
    {
        if (songLaneRoot == null) return;

       
        songPlaylist.Clear();
        songLaneUIs.Clear();

        foreach (Transform child in songLaneRoot)
        {
            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null || ui.data == null) continue;

            string id = ui.data.id;
            if (string.IsNullOrEmpty(id)) continue;

            DrumPattern src;
            if (!libraryById.TryGetValue(id, out src) || src == null)
                src = ui.data;

            ui.CacheLaneDefault();

            songPlaylist.Add(src);
            songLaneUIs.Add(ui);
        }

        if (songPlaylist.Count == 0) return;

        // clamp start index
        if (startIndex < 0) startIndex = 0;
        if (startIndex >= songPlaylist.Count) startIndex = songPlaylist.Count - 1;

        for (int i = 0; i < songLaneUIs.Count; i++)
        {
            if (songLaneUIs[i] != null)
                songLaneUIs[i].ResetBGColor();     // go back to lane default colour
        }
        isPaused = false;
        isSongPlaying = true;
        isPlaying = true;

        playPause.GetComponent<Image>().color = Color.red;
        playPause.GetComponentInChildren<TextMeshProUGUI>().text = "PAUSE";

        double now = AudioSettings.dspTime;
        timelineStart = now + preroll;
        lastLanePulseDsp = timelineStart;
        nextStepTime = timelineStart;

        scheduledStepIndex = -1;
        visualStepIndex = -1;
        visTimes.Clear();
        visIdx.Clear();

        lastVisualNow = now;
        EnsureGlowSized();
        ClearGlow();
        ResetTopMarkers();

        songIndex = startIndex;
        songStepIndex = 0;

        SetCurrentPattern(songPlaylist[songIndex]);
        CenterTimelineOnIndex(songIndex, immediate: true);
    }
    /// <summary>
    /// Like PlaySongFromLaneIndex, but it does nothing while anything is playing, leaves the tile
    /// colours and the play button alone, and scrolls to the start tile smoothly.
    /// </summary>
    public void PlaySongFromIndex(int startIndex)
    {
        if (isPlaying) return;

        songPlaylist.Clear();
        songLaneUIs.Clear();

        foreach (Transform child in songLaneRoot)
        {
            var ui = child.GetComponent<DrumPatternUI>();
            if (ui == null || ui.data == null) continue;

            string id = ui.data.id;
            if (string.IsNullOrEmpty(id)) continue;

            DrumPattern src;
            if (!libraryById.TryGetValue(id, out src) || src == null)
                src = ui.data;

            ui.CacheLaneDefault();

            songPlaylist.Add(src);
            songLaneUIs.Add(ui);
        }

        if (songPlaylist.Count == 0) return;

        startIndex = Mathf.Clamp(startIndex, 0, songPlaylist.Count - 1);

        isPaused = false;
        isSongPlaying = true;
        isPlaying = true;

        double now = AudioSettings.dspTime;
        timelineStart = now + preroll;
        lastLanePulseDsp = timelineStart;
        nextStepTime = timelineStart;

        visTimes.Clear(); visIdx.Clear();
        scheduledStepIndex = -1;
        visualStepIndex = -1;
        lastVisualNow = now;

        songIndex = startIndex;
        songStepIndex = 0;

        SetCurrentPattern(songPlaylist[songIndex]);

        EnsureGlowSized();
        ClearGlow();
        ResetTopMarkers();

        CenterTimelineOnIndex(songIndex, immediate: false);
    }
    /// <summary>
    /// Cancels an automatic centering in progress and any scroll momentum, so a manual position
    /// stays put.
    /// </summary>
    void StopTimelineAutoCenter()
    {
        if (timelineScrollRoutine != null)
        {
            StopCoroutine(timelineScrollRoutine);
            timelineScrollRoutine = null;
        }
        if (timelineScroll != null)
        {
            timelineScroll.StopMovement();
            timelineScroll.velocity = Vector2.zero;
        }
    }
    #endregion

    #region data methods
    /// <summary>
    /// Pattern file read and written with JsonUtility. Each voice array holds one flag per step,
    /// bars is used as 1–8, and files created by SavePattern or DuplicatePattern are named after
    /// the id.
    /// </summary>
    [Serializable]
    public class DrumPattern
    {
        public string colourHex;
        public bool[] bassDrum;
        public bool[] snareDrum;
        public bool[] hiHatDrum;
        public bool[] rimShotDrum;
        public bool[] openHiHatDrum;
        public bool[] hiTomDrum;
        public bool[] midTomDrum;
        public bool[] floorTomDrum;
        public bool[] splashCymbalDrum;
        public bool[] rideCymbalDrum;
        public int bars;
        public string id;
        public string displayName;
        public string createdUtc;
    }
    #endregion
}
