using UnityEngine;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Plays a song's drum track on the player screen: &lt;song&gt;/drums/trackDrums.json gives the BPM
/// and the ordered groove ids, each groove is &lt;song&gt;/drums/&lt;id&gt;.json. Hits are handed to the
/// drum rows a little ahead of time on the DSP clock, the same way StepSequencer plays a song.
/// </summary>
public class DrumTimelinePlayer : MonoBehaviour
{
    public string songName;

    [Header("Drum rows")]
    [Tooltip("Bass, snare, hi-hat, rim shot, open hi-hat, hi tom, mid tom, floor tom, splash, ride")]
    public Drum[] drumRows = new Drum[10];

    [Header("Timing")]
    [SerializeField] private double lookahead = 0.12;

    const int STEPS_PER_BAR = 4;

    private int bpm = 120;
    private readonly List<StepSequencer.DrumPattern> grooves = new List<StepSequencer.DrumPattern>();

    private Player player;

    private bool isPlaying = false;
    private double stepInterval;
    private double nextStepTime;
    private int grooveIndex;
    private int grooveStep;

    #region timeline
    /// <summary>
    /// Cuts the drums and (re)loads the timing of songName from its folder.
    /// </summary>
    public void Stop()
    {
        isPlaying = false;
        StopAllRows();
        LoadTimeline();
    }

    public bool HasTimeline()
    {
        return grooves.Count > 0;
    }

    private void LoadTimeline()
    {
        bpm = 120;
        grooves.Clear();

        if (string.IsNullOrEmpty(songName)) return;

        string drumsFolderPath = Path.Combine(Application.persistentDataPath, songName, "drums");
        string trackDrumsPath = Path.Combine(drumsFolderPath, "trackDrums.json");
        if (!File.Exists(trackDrumsPath)) return;

        StepSequencer.TrackDrumsData timeline;
        try
        {
            timeline = JsonUtility.FromJson<StepSequencer.TrackDrumsData>(File.ReadAllText(trackDrumsPath));
        }
        catch
        {
            return;
        }
        if (timeline == null) return;

        bpm = timeline.bpm > 0 ? timeline.bpm : 120;
        if (timeline.grooves == null) return;

        // Same rules as StepSequencer: grooves missing or corrupt on disk are skipped.
        for (int i = 0; i < timeline.grooves.Count; i++)
        {
            string id = timeline.grooves[i];
            if (string.IsNullOrEmpty(id)) continue;

            string jsonPath = Path.Combine(drumsFolderPath, id + ".json");
            if (!File.Exists(jsonPath)) continue;

            StepSequencer.DrumPattern p;
            try
            {
                p = JsonUtility.FromJson<StepSequencer.DrumPattern>(File.ReadAllText(jsonPath));
            }
            catch
            {
                continue;
            }
            if (p == null) continue;

            if (p.bars <= 0) p.bars = 1;
            grooves.Add(p);
        }
    }

    /// <summary>
    /// Length of the silent clip for the loaded drum track in whole seconds: bars × (60 / bpm)
    /// rounded up, as StepSequencer.GetDuration counts, plus the second before its clip's end at
    /// which UpdateProgressBar ends a track, so the end comes after the last step; 300 when there
    /// is nothing to play, capped at 900.
    /// </summary>
    public int GetDuration()
    {
        int totalBars = 0;
        for (int i = 0; i < grooves.Count; i++)
            totalBars += grooves[i].bars <= 0 ? 1 : grooves[i].bars;

        if (totalBars <= 0) return 300;

        float secondsPerBar = 60f / bpm;
        int totalSeconds = Mathf.CeilToInt(totalBars * secondsPerBar) + 1;
        int capped = Mathf.Clamp(totalSeconds, 1, 3600);
        return Mathf.Clamp(capped, 1, 900);
    }
    #endregion

    #region playback
    /// <summary>
    /// Starts the drums at dspStart from the position the track's audio resumes from, so a paused
    /// or sought track and its drums stay together.
    /// </summary>
    public void PlayFromDSP(double dspStart)
    {
        if (grooves.Count == 0) return;

        if (player == null) player = FindObjectOfType<Player>();
        double position = 0;
        if (player != null && player.audioPlayer != null && player.audioPlayer.clip != null)
            position = player.audioPlayer.time;

        StartAt(dspStart, position);
    }

    public void SeekToSeconds(int seconds)
    {
        // Only a running timeline moves now; a stopped one starts from the audio's position on
        // the next PlayFromDSP.
        if (!isPlaying) return;

        StopAllRows();
        StartAt(AudioSettings.dspTime, seconds);
    }

    /// <summary>
    /// Anchors the timeline so that timelineSeconds falls on dsp, and continues from the first step
    /// at or after that point.
    /// </summary>
    private void StartAt(double dsp, double timelineSeconds)
    {
        // Sixteenth-note steps, four to a bar, as StepSequencer plays them.
        stepInterval = 60d / bpm / 4d;

        int step = Mathf.Max(0, (int)System.Math.Ceiling(timelineSeconds / stepInterval - 1e-6));
        double timelineStart = dsp - timelineSeconds;

        grooveIndex = 0;
        grooveStep = step;
        while (grooveIndex < grooves.Count && grooveStep >= StepsOf(grooves[grooveIndex]))
        {
            grooveStep -= StepsOf(grooves[grooveIndex]);
            grooveIndex++;
        }

        nextStepTime = timelineStart + step * stepInterval;
        isPlaying = true;
    }

    private int StepsOf(StepSequencer.DrumPattern p)
    {
        int bars = (p.bars <= 0) ? 1 : Mathf.Clamp(p.bars, 1, 8);
        return bars * STEPS_PER_BAR;
    }

    void Update()
    {
        if (!isPlaying) return;

        double now = AudioSettings.dspTime;

        // Lookahead scheduler: only the steps due within the window are queued, so Stop and Seek
        // cut cleanly.
        while (grooveIndex < grooves.Count && nextStepTime < now + lookahead)
        {
            StepSequencer.DrumPattern p = grooves[grooveIndex];
            ScheduleStep(p, grooveStep, nextStepTime);

            nextStepTime += stepInterval;
            grooveStep++;
            if (grooveStep >= StepsOf(p))
            {
                grooveIndex++;
                grooveStep = 0;
            }
        }

        // The last groove has ended once the time after its final step is reached.
        if (grooveIndex >= grooves.Count && now >= nextStepTime)
        {
            isPlaying = false;
            if (player == null) player = FindObjectOfType<Player>();
            if (player != null && !player.hasAudio) player.StopFromDrums();
        }
    }

    private void ScheduleStep(StepSequencer.DrumPattern p, int i, double t)
    {
        bool[][] rows =
        {
            p.bassDrum, p.snareDrum, p.hiHatDrum, p.rimShotDrum, p.openHiHatDrum,
            p.hiTomDrum, p.midTomDrum, p.floorTomDrum, p.splashCymbalDrum, p.rideCymbalDrum
        };

        for (int r = 0; r < rows.Length && r < drumRows.Length; r++)
        {
            bool[] arr = rows[r];
            if (drumRows[r] != null && arr != null && i < arr.Length && arr[i])
                drumRows[r].PlayScheduled(t);
        }
    }

    private void StopAllRows()
    {
        for (int r = 0; r < drumRows.Length; r++)
        {
            if (drumRows[r] != null) drumRows[r].StopNow();
        }
    }

    public void SyncDrumVolume(float volume)
    {
        for (int r = 0; r < drumRows.Length; r++)
        {
            if (drumRows[r] != null) drumRows[r].volume = volume;
        }
    }
    #endregion
}
