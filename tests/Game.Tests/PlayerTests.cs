/*
 * Opens a four-song playlist from the tracks scene and checks what the player does with each song:
 * buttons, lyrics, decoded clip lengths, transport and scrolling, saved song and user settings,
 * lyric editing, drum timing and panel layout. Tests address track buttons by clone index and read
 * sound start times from the printed "[audio]" lines, comparing them with the DSP clock rather
 * than with frames.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PlayerTests
{
    /// <summary>
    /// The clone index skips the missing song: 0 is Wav Song, 1 is Mp3 Song and 2 is Drum Song,
    /// matching the button list checked in the first test.
    /// </summary>
    const string Track = "Player/playlistContainer/playerTrack(Clone)#";
    /// <summary>
    /// Three stamps three seconds apart, each followed by one line of words, so the scroller finds
    /// three sections.
    /// </summary>
    const string Stamped = "[00:00] Intro\nla la\n[00:03] Verse\nsing sing\n[00:06] Chorus\noh oh\n";

    // Playlist "Gig": an 8 s .wav (stamped lyrics), a missing song, the 2 s .mp3, drums only (120 BPM, 2 + 1 bars).
    static HostRun Open(bool wavDrums = false)
    {
        // Ghost Song is listed but gets no folder, so it must be left out of the buttons; Drum
        // Song has drums and no audio file. With wavDrums the WAV song also gets the grooves,
        // which the seek and beat-bar tests need.
        var run = new HostRun(prepare: d =>
        {
            Wav(Song(d, "Wav Song", "wav song.wav"), 8);
            File.WriteAllText(Path.Combine(d, "Wav Song", "lyrics.txt"), Stamped);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "two-seconds.mp3"), Song(d, "Mp3 Song", "mp3 song.mp3"));
            File.WriteAllText(Path.Combine(d, "Mp3 Song", "words.txt"), "first\nsecond\nthird\n");
            Drums(d, "Drum Song");
            if (wavDrums) Drums(d, "Wav Song");
            File.WriteAllText(Song(d, "Playlists", "playlists.txt"), "[{\"playlist\":\"Gig\",\"plID\":1,\"time\":\"\"}]");
            File.WriteAllText(Path.Combine(d, "Playlists", "playlist-1.txt"),
                "[" + string.Join(",", new[] { "Wav Song", "Ghost Song", "Mp3 Song", "Drum Song" }.Select(s => "{\"Song\":\"" + s + "\",\"duration\":0}")) + "]");
        });
        // Presses the only playlist row's play button, then runs a tenth of a second of frames so
        // the player scene is loaded before the test reads it.
        run.Do("load tracks", "click PlaylistManager/playlistHolder/playlistRow(Clone)/playButton", "wait 0.1");
        return run;
    }

    /// <summary>
    /// Creates the folder and returns the path of a file inside it, so one expression can make the
    /// folder and then write or copy the file; it also builds the Playlists and drums folders.
    /// </summary>
    static string Song(string d, string song, string file)
    {
        Directory.CreateDirectory(Path.Combine(d, song));
        return Path.Combine(d, song, file);
    }

    /// <summary>
    /// Writes a 16-bit mono 8000 Hz PCM WAV of a sine tone: n is 8000 samples per second at 2 bytes
    /// each, so 8 s gives 64000 samples, 128000 data bytes and a RIFF size of 128036.
    /// </summary>
    static void Wav(string path, int seconds)
    {
        using var w = new BinaryWriter(File.Create(path));
        int n = 8000 * seconds;
        w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(n * 2);
        for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(i * 0.05) * 8000));
    }

    /// <summary>
    /// Writes a 120 BPM track of two grooves: g1 is two bars with bass on steps 0 and 4, and g2 is
    /// one bar with bass on steps 0 and 1. Each snare row has bars * 4 entries and is true where
    /// the index mod 4 is 2.
    /// </summary>
    static void Drums(string d, string song)
    {
        string Row(bool[] hits) => "[" + string.Join(",", hits.Select(h => h ? "true" : "false")) + "]";
        string Groove(int bars, bool[] bass) => "{\"bars\":" + bars + ",\"bassDrum\":" + Row(bass) + ",\"snareDrum\":"
            + Row(Enumerable.Range(0, bars * 4).Select(i => i % 4 == 2).ToArray()) + "}";
        File.WriteAllText(Song(d, Path.Combine(song, "drums"), "trackDrums.json"), "{\"bpm\":120,\"grooves\":[\"g1\",\"g2\"]}");
        File.WriteAllText(Path.Combine(d, song, "drums", "g1.json"), Groove(2, new[] { true, false, false, false, true, false, false, false }));
        File.WriteAllText(Path.Combine(d, song, "drums", "g2.json"), Groove(1, new[] { true, true, false, false }));
    }

    /// <summary>
    /// Keeps the lines starting with "[audio] who:" and parses the text after the last space as a
    /// double, giving each sound's time in print order.
    /// </summary>
    static double[] Hits(System.Collections.Generic.List<string> lines, string who) =>
        lines.Where(l => l.StartsWith("[audio] " + who + ":")).Select(l => double.Parse(l.Substring(l.LastIndexOf(' ') + 1))).ToArray();

    [Fact]
    public void OpeningAPlaylistMakesAButtonPerExistingSongAndPlayLoadsTheFirst()
    {
        using var run = Open();
        var p = run.Find<Player>();
        Assert.Equal("player", run.Scene);
        Assert.Equal("Gig", p.playlistTitle.text);
        Assert.Equal(new[] { "Wav Song", "Mp3 Song", "Drum Song" }, p.trackButtons.Select(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text));
        // Opening the playlist already writes default details for the MP3 song: speed 120, double
        // spacing on and full volume.
        Assert.Equal("[{\"Speed\":120,\"DoubleSpace\":\"True\",\"trackVolume\":1}]", File.ReadAllText(run.File("Mp3 Song", "SD", "SongDetails.txt")));
        Assert.DoesNotContain(run.Lines, l => l.Contains("Exception"));  // Start once threw at autoPlayCounterText
        run.Do("click Player/playPauseButton", "wait 0.3");
        Assert.Equal("Wav Song", p.songTitle.text);
    }

    [Fact]
    public void LoadingASongShowsItsLyricsAndDecodesItsAudioToTheRightLength()
    {
        using var run = Open();
        var p = run.Find<Player>();
        run.Do("click " + Track + "0", "wait 0.3");
        // The stamped lyrics come back with one leading and four trailing newlines. The WAV clip
        // is 8 s, mono and 8000 Hz, so the slider's maximum is 8.
        Assert.Equal("\n" + Stamped + "\n\n\n\n", p.lyricsDisplay.text);
        Assert.Equal(("Wav Song", "0:08", 8f, 1, 8000), (p.songTitle.text, p.clipTime.text, p.progressSlider.maxValue, p.audioPlayer.clip.channels, p.audioPlayer.clip.frequency));

        // Mp3 Song has no lyrics.txt, and its words.txt is what appears, padded in the same way.
        run.Do("click " + Track + "1", "wait 0.3");
        Assert.Equal("\nfirst\nsecond\nthird\n\n\n\n\n", p.lyricsDisplay.text);
        Assert.InRange(p.audioPlayer.clip.length, 2f, 2.1f);
        Assert.Equal("0:03", p.clipTime.text);

        run.Do("click " + Track + "2", "wait 0.3");
        Assert.Equal("Lyrics not available for this track.", p.lyricsDisplay.text);
    }

    [Fact]
    public void PlayPauseAndStopMoveTheClockAndScrollBySpeed()
    {
        using var run = Open();
        var p = run.Find<Player>();
        run.Do("click " + Track + "1", "wait 0.3");
        // The play click and the next 0.2 s must together print exactly one Player start time, and
        // it must lie within 0.2 s of the DSP clock.
        double start = Hits(run.Do("click Player/playPauseButton"), "Player").Concat(Hits(run.Do("wait 0.2"), "Player")).Single();
        Assert.InRange(start - AudioSettings.dspTime, -0.2, 0.2);
        run.Do("wait 0.6");
        Assert.True(p.audioPlayer.isPlaying);
        Assert.True(p.progressSlider.value > 0.3f);
        Assert.True(p.lyricsScrollRect.content.anchoredPosition.y > 5f);  // speed 120: 12 units a second
        run.Do("click Player/playPauseButton");
        float at = p.audioPlayer.time;
        run.Do("wait 0.3");
        // Pausing freezes the clip's time: 0.3 s later it is neither playing nor moved.
        Assert.Equal((false, at), (p.audioPlayer.isPlaying, p.audioPlayer.time));
        run.Do("click Player/stopButton");
        Assert.Equal((0f, 0f), (p.audioPlayer.time, p.progressSlider.value));
    }

    [Fact]
    public void StampedLyricsScrollToAndTintTheCurrentSection()
    {
        using var run = Open();
        var p = run.Find<Player>();
        var sc = run.Find<ScrollWithTimeStamps>();
        // After 1.5 s of play, the clock shows 0:01 and some vertex colour of the first text mesh
        // equals the highlight colour.
        run.Do("click " + Track + "0", "wait 1.2", "click Player/playPauseButton", "wait 1.5");
        Assert.Equal(3, sc.stamps.Count);
        Assert.False(sc.wantOldScroll);
        Assert.Equal("0:01", p.currentTime.text);
        float y = p.lyricsScrollRect.content.anchoredPosition.y;
        Assert.InRange(y, 100f, 200f);  // between the lines of the first two stamps
        var colors = sc.lyricsText.textInfo.meshInfo[0].colors32;
        Assert.Contains(colors, c => c.Equals(sc.highlightColor));
        run.Do("wait 2");
        // Two more seconds pass the second stamp at 0:03, so the content must have scrolled
        // further down.
        Assert.True(p.lyricsScrollRect.content.anchoredPosition.y > y);
    }

    [Fact]
    public void JumpingToAStampWithAFractionLandsOnThatStamp()
    {
        using var run = Open();
        // The file is rewritten after Open, and the next click reloads the track, so it reads the
        // fractional stamp.
        File.WriteAllText(run.File("Wav Song", "lyrics.txt"), Stamped.Replace("[00:03]", "[00:03.50]"));
        var sc = run.Find<ScrollWithTimeStamps>();
        run.Do("click " + Track + "0", "wait 1.2");
        run.Do("call ScrollWithTimeStamps.JumpToNearestStamp " + sc.stamps[1].time);
        // The stamp keeps its text 00:03.50, while the jump sets currentTime to the whole second
        // 3.
        Assert.Equal(("00:03.50", 3), (sc.stamps[1].time, sc.currentTime));
    }

    [Fact]
    public void ALyricsModuleWithoutAScrollerStartsAndPreviewsTheSettings()
    {
        using var run = new HostRun();
        // The tracks scene has no lyrics scroller, so adding the editor module there must not
        // throw; choosing font 1 previews the file system manager's font 1 at the default size 30.
        var lines = run.Do("load tracks", "add LyricsEditorModule", "choose LyricsEditorModule/fontDropdown 1");
        var text = run.Find<LyricsEditorModule>().lyricsDisplay.textComponent;
        Assert.DoesNotContain(lines, l => l.Contains("Exception"));
        Assert.Equal((30f, run.Find<FileSystemManager>().fonts[1]), (text.fontSize, text.font));
    }

    [Fact]
    public void NextTrackByButtonArrowAndHotkeyThenAutoNextAndAutoPlayToTheLast()
    {
        using var run = Open();
        var p = run.Find<Player>();
        // Next moves from index 0 to Mp3 Song, the right arrow then moves to Drum Song, and page
        // down at the last song only prints the end message.
        run.Do("click " + Track + "0", "wait 0.3", "click Player/nextTrackButton", "wait 0.3");
        Assert.Equal("Mp3 Song", p.songTitle.text);
        run.Do("key rightArrow", "wait 0.3");
        Assert.Equal("Drum Song", p.songTitle.text);
        Assert.Contains(run.Do("key pageDown"), l => l == "No more tracks available to play next.");

        run.Do("toggle Player/autoNextButton on", "toggle Player/autoPlayButton on", "toggle Player/highlightLyricsToggle on");
        var s = JsonUtility.FromJson<UserSettings>(File.ReadAllText(run.File("Playlists", "settings.json")));
        Assert.True(s.autoNext && s.autoPlay && s.autoScroll);
        // Space plays Mp3 Song; when it ends, auto next loads Drum Song and the counter shows 5,
        // and after the five-second count exactly one Player start is printed.
        run.Do("click " + Track + "1", "wait 0.3", "key space", "wait 1.5");
        Assert.Equal("Drum Song", p.songTitle.text);
        Assert.True(p.autoPlayCounter.activeSelf);
        Assert.Equal("5", p.autoPlayCounter.GetComponent<TMPro.TextMeshProUGUI>().text);
        var lines = run.Do("wait 5");
        Assert.Single(Hits(lines, "Player"));
        Assert.False(p.autoPlayCounter.activeSelf);
        // Drum Song is the last track, so its end stops autoplay instead of loading another song.
        Assert.Contains(run.Do("wait 2"), l => l == "Reached the last track. Stopping autoplay.");
        Assert.False(p.isPlaying);
    }

    [Fact]
    public void ScrollSpeedSpacingAndVolumesAreSaved()
    {
        using var run = Open();
        var p = run.Find<Player>();
        run.Do("click " + Track + "1", "wait 0.3", "click Player/scrollSpeedIncreaseButton");
        Assert.Equal("[{\"Speed\":121,\"DoubleSpace\":\"True\",\"trackVolume\":1}]", File.ReadAllText(run.File("Mp3 Song", "SD", "SongDetails.txt")));
        // Speed back to 120, spacing off and track volume 0.5 are in SongDetails.txt after the 2.1
        // s wait. Master volume reaches the audio listener and settings.json, and line spacing
        // drops to 0.
        run.Do("click Player/scrollSpeedDecreaseButton", "toggle Player/doubleSpacingToggle off",
            "slide Player/trackVolumeSlider 0.5", "slide Player/masterVolumeSlider 0.7", "wait 2.1");
        Assert.Equal("[{\"Speed\":120,\"DoubleSpace\":\"False\",\"trackVolume\":0.5}]", File.ReadAllText(run.File("Mp3 Song", "SD", "SongDetails.txt")));
        Assert.Equal((0.5f, 0.7f, 0f), (p.audioPlayer.volume, AudioListener.volume, p.lyricsDisplay.textComponent.lineSpacing));
        Assert.Equal(0.7f, JsonUtility.FromJson<UserSettings>(File.ReadAllText(run.File("Playlists", "settings.json"))).masterVolume);
    }

    [Fact]
    public void EditingLyricsPausesHidesTheControlsAndSavesTheText()
    {
        using var run = Open();
        var p = run.Find<Player>();
        run.Do("click " + Track + "0", "wait 0.3", "click Player/playPauseButton", "wait 0.5");
        p.editLyrics.isOn = true;  // the toggle is hidden while playing; its wired event still pauses
        run.Do("call Player.EditLyrics");
        Assert.False(p.audioPlayer.isPlaying);
        Assert.False(p.playControls.activeSelf);
        // Toggling edit off and calling EditLyrics again writes the typed text over the stamped
        // lyrics in the song's lyrics.txt.
        run.Do("type Player/lyricsScrollRect/Viewport/Content/lyricsDisplay new words", "toggle Player/editLyrics off", "call Player.EditLyrics");
        Assert.Equal("new words", File.ReadAllText(run.File("Wav Song", "lyrics.txt")));

        // Drum Song has no lyrics file, so saving its edit creates lyrics.txt in its folder.
        run.Do("click " + Track + "2", "wait 0.3", "toggle Player/editLyrics on", "call Player.EditLyrics",
            "type Player/lyricsScrollRect/Viewport/Content/lyricsDisplay drum words", "toggle Player/editLyrics off", "call Player.EditLyrics");
        Assert.Equal("drum words", File.ReadAllText(run.File("Drum Song", "lyrics.txt")));
    }

    [Fact]
    public void SongWithoutAudioShowsItsBpmAndPlaysTheDrumsInTime()
    {
        using var run = Open();
        var p = run.Find<Player>();
        run.Do("click " + Track + "2", "wait 0.3");
        Assert.True(p.BPMPanel.activeSelf);
        // Loading a song without audio shows the BPM panel and writes 125 before any input; typing
        // 100 and calling the change handler rewrites the file.
        Assert.Equal("125", File.ReadAllText(run.File("Drum Song", "BPM", "BPM.txt")));
        run.Do("type Player/BPMInputField 100", "call Player.OnBPMInputChanged");
        Assert.Equal("100", File.ReadAllText(run.File("Drum Song", "BPM", "BPM.txt")));
        Assert.Equal(3f, p.audioPlayer.clip.length);  // 3 bars at 120 BPM: 1.5 s, rounded up, and the second the end comes early

        var lines = run.Do("click Player/playPauseButton", "wait 3");
        // Drum times are taken relative to the single Player start and rounded to a millisecond to
        // absorb floating-point error.
        double start = Hits(lines, "Player").Single();
        // sixteenth steps of 0.125 s: bass on steps 0 and 4, snare on 2 and 6, then g2's bass on 8 and 9, snare on 10
        Assert.Equal(new[] { 0, 0.5, 1.0, 1.125 }, Hits(lines, "bassDrumObject").Select(t => Math.Round(t - start, 3)));
        Assert.Equal(new[] { 0.25, 0.75, 1.25 }, Hits(lines, "snareDrumObject").Select(t => Math.Round(t - start, 3)));
        Assert.Contains(lines, l => l == "Reached the last track. Stopping autoplay.");
        Assert.False(p.audioPlayer.isPlaying);
    }

    [Fact]
    public void SeekingWithTheSliderMovesAudioAndDrums()
    {
        using var run = Open(wavDrums: true);
        var p = run.Find<Player>();
        run.Do("click " + Track + "0", "wait 0.3", "click Player/playPauseButton", "wait 0.4");
        // The DSP clock read just before the seek is the reference for the first bass hit the seek
        // schedules.
        double now = AudioSettings.dspTime;
        var lines = run.Do("slide Player/progressSlider 1");  // the command then runs 0.1 s of frames
        Assert.InRange(p.audioPlayer.time, 1.05f, 1.15f);
        Assert.InRange(Hits(lines, "bassDrumObject").First() - now, -0.03, 0.03);  // g2 starts at 1 s

        // the drop on a drum song leaves the scene's own seek handler: a song without drums still seeks
        run.Do("click " + Track + "1", "wait 0.3", "click Player/playPauseButton", "wait 0.2", "slide Player/progressSlider 0.8");
        Assert.InRange(p.audioPlayer.time, 0.85f, 0.95f);
    }

    [Fact]
    public void ADrumTrackShorterThanTheAudioLetsTheSongPlayOnWithTheBeatBarMoving()
    {
        using var run = Open(wavDrums: true);
        var p = run.Find<Player>();
        run.Do("click " + Track + "0", "wait 0.3", "click Player/playPauseButton", "wait 3");  // the drums end at 1.5 s
        Assert.True(p.audioPlayer.isPlaying && p.isPlaying);
        // Five samples of the beat bar's x, 0.1 s apart, must differ even though the drums ended
        // well before.
        var xs = Enumerable.Range(0, 5).Select(_ => { run.Do("wait 0.1"); return p.beatBarImage.anchoredPosition.x; }).ToList();
        Assert.True(xs.Distinct().Count() > 1);
        // The total 6.3 s of play stays inside the 8 s WAV, so the same song is still playing.
        run.Do("wait 3");
        Assert.Equal("Wav Song", p.songTitle.text);
        Assert.True(p.audioPlayer.isPlaying);
    }

    [Fact]
    public void SettingsPanelShowsAndHidesAndTheLyricsPaneExpands()
    {
        using var run = Open();
        var p = run.Find<Player>();
        var panel = p.settingsPanel.GetComponent<CanvasGroup>();
        // The panel is shown and hidden through its CanvasGroup's alpha and interactable flag,
        // switching on each call.
        run.Do("call Player.ToggleSettingsPanel");
        Assert.Equal((1f, true), (panel.alpha, panel.interactable));
        run.Do("call Player.ToggleSettingsPanel");
        Assert.Equal((0f, false), (panel.alpha, panel.interactable));
        var pane = (RectTransform)p.lyricsScrollRect.transform;
        // Each expander click switches the lyrics pane's right offset, first to -153 and then back
        // to -482.
        run.Do("click Player/lyricsPaneExpander");
        Assert.Equal(-153f, pane.offsetMax.x);
        run.Do("click Player/lyricsPaneExpander");
        Assert.Equal(-482f, pane.offsetMax.x);
    }
}
