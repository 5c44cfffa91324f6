/*
 * Tests the beats screen: editing drum grooves in StepSequencer's grid, arranging them on a song
 * lane, playing them, and storing them under the song's drums folder. Open writes a song folder
 * with lyrics, groove files and an optional trackDrums.json before the host starts, then loads the
 * track list and opens the drums editor for the row. Tests drive the screen with commands and read
 * state back through Seq, Tiles and LaneIds, the saved track through Track, and playback through
 * Hits. Hits turns "[audio] row time" lines into times so that step spacing can be checked. At 60
 * BPM a bar lasts 1 s and a step 0.25 s, and at 120 BPM half that; the last test calls
 * TrackDrumsIO directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class BeatsTests
{
    /// <summary>
    /// SS prefixes StepSequencer controls, Lib names a library tile and Lane the song lane; a "#n"
    /// suffix picks the nth object of that name, counting from zero.
    /// </summary>
    const string SS = "StepSequencer/", Lib = "StepSequencer/listingHolder/DrumPattern(Clone)", Lane = "StepSequencer/timelineScroll/Viewport/ThisSongsBeats";

    /// <summary>A song "Song" with lyrics, grooves "id:bars:row" (one hit on the row's first step) and, when given, its trackDrums.json.</summary>
    static HostRun Open(string track, params string[] grooves)
    {
        // The prepare callback runs on the data folder before the host starts, so the files exist
        // when the track list loads.
        var run = new HostRun(null, d =>
        {
            string drums = Path.Combine(d, "Song", "drums");
            Directory.CreateDirectory(drums);
            File.WriteAllText(Path.Combine(d, "Song", "lyrics.txt"), "[00:00] Hello\nworld");
            foreach (string[] g in grooves.Select(g => g.Split(':')))
                File.WriteAllText(Path.Combine(drums, g[0] + ".json"),
                    "{\"id\":\"" + g[0] + "\",\"displayName\":\"N" + g[0] + "\",\"bars\":" + g[1] + ",\"colourHex\":\"#00FF00\",\"" + g[2] + "\":[true]}");
            // Passing null leaves the track file out, so opening the editor has to create it.
            if (track != null) File.WriteAllText(Path.Combine(drums, "trackDrums.json"), track);
        });
        // Opens the drums editor of the song's row and waits half a second for it to load.
        run.Do("load tracks", "click PlaylistManager/trackListHolder/trackRow(Clone)/drums", "wait 0.5");
        return run;
    }

    static StepSequencer Seq(HostRun run) => run.Find<StepSequencer>();
    static IEnumerable<DrumPatternUI> Tiles(Transform t) => t.GetComponentsInChildren<DrumPatternUI>();
    static List<string> LaneIds(HostRun run) => Tiles(Seq(run).songLaneRoot).Select(u => u.data.id).ToList();
    static Player.TrackDrumsData Track(HostRun run) => JsonUtility.FromJson<Player.TrackDrumsData>(File.ReadAllText(run.File("Song", "drums", "trackDrums.json")));
    static string Text(HostRun run, string path) => Commands.Find(path).GetComponent<TMPro.TMP_Text>().text;
    /// <summary>
    /// The time is the last space-separated token, parsed with the invariant culture so a decimal
    /// point reads the same on every machine.
    /// </summary>
    static List<double> Hits(List<string> lines, string row) => lines.Where(l => l.StartsWith("[audio] " + row))
        .Select(l => double.Parse(l.Substring(l.LastIndexOf(' ') + 1), CultureInfo.InvariantCulture)).ToList();

    [Fact]
    public void OpeningMakesTheTrackFileThenShowsLaneLibraryAndLyrics()
    {
        using var run = Open(null, "g1:1:bassDrum", "g2:3:snareDrum");
        // A newly made track file has 120 BPM and no grooves.
        Assert.Equal(("beats", 120, 0), (run.Scene, Track(run).bpm, Track(run).grooves.Count));
        Assert.Equal(new[] { "Ng2", "Ng1" }, Tiles(Seq(run).listingHolder).Select(u => u.data.displayName));
        Assert.Contains("Hello\nworld", run.Find<LyricsEditorModule>().lyricsDisplay.text);

        // Rewriting the file and reloading the scene shows the lane built from it.
        File.WriteAllText(run.File("Song", "drums", "trackDrums.json"), "{\"bpm\":60,\"grooves\":[\"g2\",\"g1\"]}");
        run.Do("load beats", "wait 0.5");
        Assert.Equal("60", Seq(run).bpm.text);
        Assert.Equal(new[] { "g2", "g1" }, LaneIds(run));
        // g2's 3 bars plus g1's 1 bar at 60 BPM, 1 s each, give 4 s.
        Assert.Equal("Total Time: 0:04", Text(run, SS + "durationText"));
        // The second lane tile starts after g2's 3 bars, at 3 s.
        Assert.Equal("0:03", Text(run, Lane + "/DrumPattern(Clone)#1/grooveNumber"));
    }

    [Fact]
    public void EditingAGroovePaintsCellsHidesBarsSavesBpmAndPlaysHitsAtTheStepTimes()
    {
        using var run = Open(null);
        // The drag paints only the three cells it passes, the first, second and fifth hi-hat
        // steps, which the next check reads.
        run.Do("click " + SS + "bassDrumObject/step (1)/Toggle (1)", "click " + SS + "snareDrumObject/step (1)/Toggle (3)",
            "drag " + SS + "hiHatObject/step (1)/Toggle (1) " + SS + "hiHatObject/step (1)/Toggle (2) " + SS + "hiHatObject/step (2)/Toggle (5)");
        var seq = Seq(run);
        Assert.Equal(new[] { true, true, false, false, true }, seq.hiHatDrum.Take(5).Select(t => t.isOn));
        run.Do("click " + SS + "rideCymbalObject/step (3)/Toggle (9)");  // all eight bars play on first open
        var first = run.Do("call StepSequencer.PlayStop", "wait 1.2", "call StepSequencer.PlayStop");
        // Toggle (9) is eight steps after the bass hit on Toggle (1); at the default 120 BPM a
        // step is 0.125 s, so the two hits lie 8 × 0.125 = 1.0 s apart.
        Assert.Equal(1.0, Hits(first, "rideCymbalObject")[0] - Hits(first, "bassDrumObject")[0], 3);
        // One bar leaves the second bar's cell group faded to alpha 0.
        run.Do("slide " + SS + "barsField 1");
        Assert.Equal(new[] { 1f, 0f }, seq.bassDrumList.Take(2).Select(g => g.GetComponent<CanvasGroup>().alpha));

        // ChangeBPM writes the BPM into trackDrums.json.
        run.Do("call StepSequencer/BPMStep.set_value 60", "call StepSequencer.ChangeBPM", "wait 0.3");
        Assert.Equal(60, Track(run).bpm);

        var lines = run.Do("call StepSequencer.PlayStop", "wait 2", "call StepSequencer.PlayStop");
        var bass = Hits(lines, "bassDrumObject");
        Assert.Equal(1.0, bass[1] - bass[0], 3);   // the 1-bar loop: 4 steps of 0.25 s at 60 BPM
        // The snare on Toggle (3) comes two steps of 0.25 s after the bass hit.
        Assert.Equal(0.5, Hits(lines, "snareDrumObject")[0] - bass[0], 3);
        Assert.All(Hits(lines, "hiHatObject"), t => Assert.Contains(Math.Round((t - bass[0]) % 1.0, 3), new[] { 0.0, 0.25 }));   // step 5 is past the bar
        // After stopping, a further second brings no bass hits.
        Assert.Empty(Hits(run.Do("wait 1"), "bassDrumObject"));
    }

    [Fact]
    public void NewSaveSaveAgainDuplicateLoadAndColour()
    {
        using var run = Open(null);
        run.Do("call StepSequencer.NewPattern", "type " + SS + "patternName Rock", "click " + SS + "bassDrumObject/step (1)/Toggle (2)",
            "click " + SS + "colourPickerButton");
        Assert.True(Commands.Find(SS + "colourPicker").activeSelf);
        // The first save writes a new file with the chosen colour and closes the picker.
        Assert.Contains(run.Do("call StepSequencer.SetColour #FF0000", "call StepSequencer.SavePattern"), l => l.StartsWith("Saved new pattern 'Rock'"));
        Assert.False(Seq(run).colourPicker.activeSelf);
        // A second save updates the same pattern instead of adding a file, as the single match
        // below shows.
        Assert.Contains(run.Do("call StepSequencer.SavePattern"), l => l.StartsWith("Updated pattern 'Rock'"));
        // The local function re-reads the folder on each call, matching saved pattern files by the
        // "2*.json" mask.
        string[] files() => Directory.GetFiles(run.File("Song", "drums"), "2*.json");
        Assert.Contains("#FF0000", File.ReadAllText(files().Single()));

        // Duplicating writes a second file and loads the copy, named with " (Copy)".
        run.Do("call StepSequencer.DuplicatePattern", "wait 0.2");
        Assert.Equal(2, files().Length);
        Assert.Equal("Rock (Copy)", Seq(run).patternName.text);
        var names = Tiles(Seq(run).listingHolder).Select(u => u.data.displayName).ToList();
        // Names are sorted before comparing, so the library order is not assumed; the click below
        // looks up Rock's index for the same reason.
        Assert.Equal(new[] { "Rock", "Rock (Copy)" }, names.OrderBy(n => n));

        run.Do("call StepSequencer.NewPattern");
        // NewPattern clears the grid, and clicking Rock's tile loads its cell back.
        Assert.False(Seq(run).bassDrum[1].isOn);
        run.Do("click " + Lib + "#" + names.IndexOf("Rock"));
        Assert.True(Seq(run).bassDrum[1].isOn);
        Assert.Equal("Rock", Seq(run).patternName.text);
    }

    [Fact]
    public void ArrangingTheLaneRenumbersAndSavesTheTrackInLaneOrder()
    {
        using var run = Open(null, "g1:1:bassDrum", "g2:2:snareDrum");
        // Tiles dropped into the lane are clones of library clones, which gives the doubled
        // suffix.
        string copy = Lane + "/DrumPattern(Clone)(Clone)";
        // Two drops on the lane and one on the first lane tile give g1 g1 g2, so a drop onto a
        // tile does not simply append.
        run.Do("drag " + Lib + "#1 " + Lane, "drag " + Lib + "#0 " + Lane, "drag " + Lib + "#1 " + copy + "#0");
        Assert.Equal(new[] { "g1", "g1", "g2" }, LaneIds(run));
        // Dropping a lane tile on the lane moves it to the end, and dropping it on the library
        // removes it: g1 g1 g2 becomes g1 g2 g1, then g2 g1.
        run.Do("drag " + copy + "#0 " + Lane, "drag " + copy + "#0 " + SS + "listingHolder");
        Assert.Equal(new[] { "g2", "g1" }, LaneIds(run));
        // At 120 BPM a bar is 0.5 s, so g1 starts after g2's 2 bars, at 1 s.
        Assert.Equal(new[] { "0:00", "0:01" }, Tiles(Seq(run).songLaneRoot).Select(u => u.grooveNumber.text));
        Assert.Equal("Total Time: 0:02", Text(run, SS + "durationText"));   // 3 bars at 120 BPM

        run.Do("call StepSequencer.SaveTimeline");
        Assert.Equal(new[] { "g2", "g1" }, Track(run).grooves);
        // The 1.5 s of three bars at 120 BPM is saved as 2.
        Assert.Equal(2, Track(run).durationSeconds);
    }

    [Fact]
    public void PlayingTheSongGoesThroughTheLanePulsesPausesMovesAndStopsAtTheEnd()
    {
        // Three one-bar grooves at 60 BPM, so each lasts 1 s and the whole song 3 s.
        using var run = Open("{\"bpm\":60,\"grooves\":[\"g1\",\"g2\",\"g1\"]}", "g1:1:bassDrum", "g2:1:snareDrum");
        var seq = Seq(run);
        var tiles = Tiles(seq.songLaneRoot).ToArray();
        int from = run.Lines.Count;
        run.Do("call StepSequencer.TogglePlayPause");
        var colours = new List<Color>();
        // Frames are stepped directly here so that the first tile's colour is sampled on every
        // one.
        for (int i = 0; i < 60; i++) { Engine.Step(); colours.Add(tiles[0].laneBg.color); }
        Assert.Contains(colours, c => c != Color.green);   // pulses towards the playing colour on the beat
        run.Do("call StepSequencer.TogglePlayPause");
        Assert.True(seq.IsPausedSongMode());
        Assert.Equal(Color.orange, tiles[1].laneBg.color);   // the paused tile

        // While paused, clicking a lane tile sets the index to resume from.
        run.Do("click " + Lane + "/DrumPattern(Clone)#2");
        Assert.Equal(2, seq.GetPausedLaneIndex());
        run.Do("click " + Lane + "/DrumPattern(Clone)#0", "call StepSequencer.TogglePlayPause");
        Assert.False(seq.isPaused);
        // Four seconds is longer than the 3 s lane, so play runs past the last groove.
        run.Do("wait 4");
        Assert.False(seq.isSongPlaying);   // the end of the last groove stops the song
        var lines = run.Lines.Skip(from).ToList();
        var bass = Hits(lines, "bassDrumObject");
        Assert.Equal(1.0, Hits(lines, "snareDrumObject")[0] - bass[0], 3);   // g2 after g1, one bar (1 s) later
        Assert.Equal(2.0, bass[2] - bass[1], 3);   // resumed from the first tile: g1, g2, then g1 again

        // Clicking a tile during play jumps to it.
        run.Do("call StepSequencer.TogglePlayPause", "wait 0.5", "click " + Lane + "/DrumPattern(Clone)#1");
        Assert.Equal(1, seq.songIndex);
        run.Do("call StepSequencer.StopSong");
        Assert.False(seq.isSongPlaying);
        // Stopping returns every tile to green.
        Assert.All(tiles, t => Assert.Equal(Color.green, t.laneBg.color));
        run.Do("call StepSequencer.ResetSong");
        Assert.Equal(0, seq.songIndex);
        // After ResetSong nothing keeps playing.
        Assert.Empty(Hits(run.Do("wait 2"), "bassDrumObject"));
    }

    [Fact]
    public void DeletingAGrooveIsRefusedOnTheLaneElseItsFileGoesAtSave()
    {
        using var run = Open("{\"grooves\":[\"g1\"]}", "g1:1:bassDrum", "g2:1:snareDrum");
        // g1 is on the lane, so deleting it is refused with this line.
        Assert.Contains("Groove 'Ng1' is on the lane and cannot be deleted.", run.Do("click " + Lib + "#1/deleteButton"));
        // Deleting g2 removes its tile at once, but its file stays until the timeline is saved.
        run.Do("click " + Lib + "#0/deleteButton");
        Assert.Equal(new[] { "g1" }, Tiles(Seq(run).listingHolder).Select(u => u.data.id));
        Func<string, bool> has = id => File.Exists(run.File("Song", "drums", id + ".json"));
        Assert.True(has("g2"));
        run.Do("call StepSequencer.SaveTimeline");
        Assert.Equal((false, true), (has("g2"), has("g1")));
    }

    [Fact]
    public void ZoomResizesLaneTilesAndIsKept()
    {
        using var run = Open("{\"grooves\":[\"g1\",\"g2\"]}", "g1:1:bassDrum", "g2:3:snareDrum");
        // The widths keep the 1:3 ratio of the grooves' bars, and the zoom is stored under
        // SetTLZoom and restored after a reload.
        run.Do("slide ResizeTimeline/zoomSlider 2", "call ResizeTimeline.SetZoom");
        float[] widths() => Tiles(Seq(run).songLaneRoot).Select(u => ((RectTransform)u.transform).sizeDelta.x).ToArray();
        Assert.Equal(new[] { 80f, 240f }, widths());
        Assert.Equal(2f, PlayerPrefs.GetFloat("SetTLZoom"));
        run.Do("load beats", "wait 0.5");
        Assert.Equal(2f, run.Find<ResizeTimeline>().zoomSlider.value);
        Assert.Equal(new[] { 80f, 240f }, widths());
    }

    [Fact]
    public void LyricsPanelShowsEditsAndSavesSongDetailsAndSettings()
    {
        using var run = Open(null);
        var group = Seq(run).lyricsPanel.GetComponent<CanvasGroup>();
        run.Do("call StepSequencer.HideLyrics");
        Assert.Equal(0f, group.alpha);
        run.Do("call StepSequencer.ShowLyrics", "click LyricsEditorModule/editToggle");
        Assert.Equal(1f, group.alpha);
        Assert.True(run.Find<LyricsEditorModule>().lyricsDisplay.interactable);
        // "@" stands for the LyricsEditorModule/ prefix and is expanded before the commands run.
        run.Do(new[] { "type @lyricsScrollRect/Viewport/Content/lyricsDisplay [00:00] New words", "toggle @saveLyricsToggle on",
            "click @scrollSpeedIncreaseButton", "click @scrollSpeedIncreaseButton", "click @scrollSpeedDecreaseButton", "toggle @doubleSpacingToggle off",
            "choose @fontDropdown 1", "slide @fontSizeSlider 44", "choose @themeDropdown 1", "toggle @autoScrollToggle off", "call LyricsEditorModule.SaveLyricsNow" }
            .Select(c => c.Replace("@", "LyricsEditorModule/")).ToArray());
        Assert.Equal("[00:00] New words", File.ReadAllText(run.File("Song", "lyrics.txt")));
        // Two increases and one decrease leave Speed at 121; double spacing, now off, is stored as
        // the string False.
        Assert.Equal("[{\"Speed\":121,\"DoubleSpace\":\"False\",\"trackVolume\":1}]", File.ReadAllText(run.File("Song", "SD", "SongDetails.txt")));
        var s = JsonUtility.FromJson<UserSettings>(File.ReadAllText(run.File("Playlists", "settings.json")));
        Assert.Equal((1, 44f, 1, false), (s.FontIndex, s.FontSize, s.Theme, s.autoScroll));
    }

    [Fact]
    public void SequenceLibraryListsDataDrumsAndLoadsOneIntoTheGrid()
    {
        using var run = Open(null);
        // This drums folder sits at the data root, apart from the song's own.
        Directory.CreateDirectory(run.File("drums"));
        File.WriteAllText(run.File("drums", "a1.json"), "{\"displayName\":\"Shuffle\",\"bpm\":90,\"bars\":2,\"bassDrum\":[false,true]}");
        run.Do("call SequenceLibrary.RefreshLibrary");
        Assert.Equal("Shuffle (2 bars)", Text(run, "SequenceLibrary/listingHolder/listItem(Clone)/Text (TMP)"));
        run.Do("click SequenceLibrary/listingHolder/listItem(Clone)");
        var seq = Seq(run);
        // The loaded pattern's 2 bars set the bars field, and its second bass step is on.
        Assert.Equal(("90", 2f, "Shuffle", true, false), (seq.bpm.text, seq.barsField.value, seq.patternName.text, seq.bassDrum[1].isOn, seq.bassDrum[0].isOn));
        Assert.Equal(new[] { 1f, 1f, 0f }, seq.bassDrumList.Take(3).Select(g => g.GetComponent<CanvasGroup>().alpha));  // bars 3-8 hidden
    }

    [Fact]
    public void TrackDrumsIOGivesDefaultsForMissingOrBadFilesAndClamps()
    {
        // The temp path is fresh, so LoadOrCreate starts with no folder and writes the defaults:
        // 120 BPM, 300 s and no grooves.
        string song = Path.Combine(Path.GetTempPath(), "trackio-" + Guid.NewGuid().ToString("N"));
        var d = TrackDrumsIO.LoadOrCreate(song);
        string f = Path.Combine(song, "drums", "trackDrums.json");
        Assert.Equal((120, 300, 0, true), (d.bpm, d.durationSeconds, d.grooves.Count, File.Exists(f)));
        // Unreadable JSON falls back to 120 BPM.
        File.WriteAllText(f, "{not json");
        Assert.Equal(120, TrackDrumsIO.LoadOrCreate(song).bpm);
        File.WriteAllText(f, "{\"bpm\":500,\"durationSeconds\":-4}");
        // 500 BPM comes back as 300, and a duration of -4 also as 300.
        Assert.Equal((300, 300), (TrackDrumsIO.LoadOrCreate(song).bpm, TrackDrumsIO.LoadOrCreate(song).durationSeconds));
        // Saved out of range, 20 BPM and 9000 s load back as 30 and 3600, and null grooves as an
        // empty list.
        TrackDrumsIO.Save(song, new Player.TrackDrumsData { bpm = 20, durationSeconds = 9000, grooves = null });
        var back = TrackDrumsIO.LoadOrCreate(song);
        Assert.Equal((30, 3600, 0), (back.bpm, back.durationSeconds, back.grooves.Count));
        // Removes the temp song folder.
        Directory.Delete(song, true);
    }
}
