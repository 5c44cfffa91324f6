/*
 * Tests the track library screens against a data folder that Library fills before loading the
 * tracks scene: song folders, a drums folder and playlist files in Playlists. Rows are addressed
 * by command paths built from the Row and List prefixes plus an index, so index 0 is the first
 * cloned row in its holder. Results are checked both on disk, through run.File, and in the live
 * scene, through FindObjectsOfType. Zip builds temporary archives for the import tests, which
 * delete them after the run.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class TracksTests
{
    /// <summary>
    /// Prefixes for the cloned track and playlist rows; a test appends the row index and a child
    /// name, as in Row + "0/editButton".
    /// </summary>
    const string Row = "PlaylistManager/trackListHolder/trackRow(Clone)#", List = "PlaylistManager/playlistHolder/playlistRow(Clone)#";

    // Songs Alpha (wav, lyrics) and Beta (empty), playlists Gig (1: Alpha) and Road (4: Alpha, "Alpha 2"), a drums folder.
    static HostRun Library()
    {
        // The prepare callback gets the data folder path, so these files are in place before the
        // tracks scene is loaded.
        var run = new HostRun(prepare: d =>
        {
            foreach (string f in new[] { "Alpha", "Beta", "drums", "Playlists" }) Directory.CreateDirectory(Path.Combine(d, f));
            File.WriteAllText(Path.Combine(d, "Alpha", "take.wav"), "RIFF");
            File.WriteAllText(Path.Combine(d, "Alpha", "lyrics.txt"), "Verse one");
            // Playlist ids 1 and 4 are not consecutive, and playlist 4 names a song, Alpha 2, that
            // has no folder.
            File.WriteAllText(Path.Combine(d, "Playlists", "playlists.txt"), "[{\"playlist\":\"Gig\",\"plID\":1,\"time\":\"0\"},{\"playlist\":\"Road\",\"plID\":4,\"time\":\"0\"}]");
            File.WriteAllText(Path.Combine(d, "Playlists", "playlist-1.txt"), "[{\"Song\":\"Alpha\",\"Speed\":1.0}]");
            File.WriteAllText(Path.Combine(d, "Playlists", "playlist-4.txt"), "[{\"Song\":\"Alpha\",\"Speed\":1.0},{\"Song\":\"Alpha 2\",\"Speed\":1.0}]");
        });
        run.Do("load tracks");
        return run;
    }

    /// <summary>
    /// Finds the track rows present at call time, so calling it after a reload sees the new rows.
    /// </summary>
    static TrackListingManager[] Tracks() => Object.FindObjectsOfType<TrackListingManager>();
    /// <summary>
    /// Maps each object to a label, drops objects whose label converts to false under Unity's null
    /// check, and returns the texts.
    /// </summary>
    static string[] Names<T>(System.Func<T, TMP_Text> label) where T : Object =>
        Object.FindObjectsOfType<T>().Select(label).Where(t => t).Select(t => t.text).ToArray();

    static string Zip(params (string path, string text)[] entries)
    {
        // A fresh GUID name in the temp folder keeps archives from different tests apart.
        string zip = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var e in entries)
                using (var w = new StreamWriter(z.CreateEntry(e.path).Open())) w.Write(e.text);
        return zip;
    }

    [Fact]
    public void ListShowsSongRowsWithReplaceOrDrumsAndPlaylistRows()
    {
        using var run = Library();
        var rows = Tracks();
        Assert.Equal(new[] { "Alpha", "Beta" }, rows.Select(r => r.trackName.text));
        // Alpha holds audio, so its row offers replace and hides drums; Beta is an empty folder
        // and shows drums instead.
        Assert.True(rows[0].replaceTrackButton.gameObject.activeSelf && !rows[0].drums.gameObject.activeSelf);
        Assert.True(!rows[1].replaceTrackButton.gameObject.activeSelf && rows[1].drums.gameObject.activeSelf);
        Assert.Equal(new[] { "Gig", "Road" }, Names<PlayListItem>(p => p.playlistNameTxt));
    }

    [Fact]
    public void RenameMovesTheFolderAndPlaylistsAndCancelRestores()
    {
        using var run = Library();
        // The typed Al/pha*Rock_ 1 is kept as AlphaRock_ 1: the slash and star are removed, while
        // letters, the underscore, the space and the digit stay.
        run.Do("click " + Row + "0/editButton", "type " + Row + "0/inputField Al/pha*Rock_ 1");
        Assert.Equal("AlphaRock_ 1", Tracks()[0].inputField.text);
        run.Do("click " + Row + "0/saveButton");
        Assert.True(File.Exists(run.File("AlphaRock_ 1", "lyrics.txt")) && !Directory.Exists(run.File("Alpha")));
        // Only the exact Alpha entry in playlist 4 is renamed; Alpha 2 keeps its name.
        Assert.Equal("[{\"Song\":\"AlphaRock_ 1\",\"Speed\":1.0},{\"Song\":\"Alpha 2\",\"Speed\":1.0}]", File.ReadAllText(run.File("Playlists", "playlist-4.txt")));

        // Cancelling after typing restores both the label and the field to the saved name.
        run.Do("click " + Row + "0/editButton", "type " + Row + "0/inputField Other", "click " + Row + "0/cancelEditButton");
        Assert.Equal("AlphaRock_ 1", Tracks()[0].trackName.text);
        Assert.Equal("AlphaRock_ 1", Tracks()[0].inputField.text);
    }

    [Fact]
    public void RenameToATakenOrEmptyNameIsRefused()
    {
        using var run = Library();
        // Beta is the name of another folder and a single space is blank; after both attempts,
        // nothing on disk or in the playlists has moved.
        foreach (string name in new[] { "Beta", " " })
            run.Do("click " + Row + "0/editButton", "type " + Row + "0/inputField " + name, "click " + Row + "0/saveButton");
        Assert.Equal("Alpha", Tracks()[0].trackName.text);
        Assert.True(File.Exists(run.File("Alpha", "take.wav")) && Directory.Exists(run.File("Beta")));
        Assert.Contains("\"Alpha\"", File.ReadAllText(run.File("Playlists", "playlist-1.txt")));
    }

    [Fact]
    public void DeleteRemovesTheFolderAndTheRow()
    {
        using var run = Library();
        run.Do("click " + Row + "0/deleteButton");
        Assert.False(Directory.Exists(run.File("Alpha")));
        Assert.Equal(new[] { "Beta" }, Tracks().Select(r => r.trackName.text));
    }

    [Fact]
    public void ReplaceSwapsTheAudioForThePickedFileUnderACleanName()
    {
        using var run = Library();
        string picked = Path.Combine(run.Data, "new_song (1).mp3");
        File.WriteAllText(picked, "ID3");
        // With nothing picked the button only logs a message; the second click comes after the
        // pick command.
        Assert.Contains("No file selected.", run.Do("click " + Row + "0/replaceTrackButton"));
        run.Do("pick " + picked, "click " + Row + "0/replaceTrackButton");
        // The picked new_song (1).mp3 arrives as new song  1 .mp3, because the underscore and both
        // brackets become spaces, giving the double space; take.wav is gone and lyrics.txt
        // remains.
        Assert.Equal(new[] { "lyrics.txt", "new song  1 .mp3" }, Directory.GetFiles(run.File("Alpha")).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void LyricsEditorSavesToTheSongItOpenedAndCancelKeepsTheFile()
    {
        using var run = Library();
        var ed = run.Find<LyricsEditor>();
        // EditFile on row 0 opens the editor with Alpha's lyrics; Cancel hides the editor and
        // leaves the file as it was.
        run.Do("call " + Row + "0.EditFile");
        Assert.Equal("Verse one", ed.lyricsInputField.text);
        Assert.Equal("Edit lyrics for: Alpha", ed.trackName.text);
        run.Do("type LyricsEditor/lyricsInputField changed", "call LyricsEditor.Cancel");
        Assert.False(ed.gameObject.activeSelf);
        Assert.Equal("Verse one", File.ReadAllText(run.File("Alpha", "lyrics.txt")));

        run.Do("call " + Row + "1.EditFile");
        // Beta has no lyrics.txt, so the editor shows placeholder text, and saving creates the
        // file in Beta only.
        Assert.Equal("Add your lyrics here.", ed.lyricsInputField.text);
        run.Do("type LyricsEditor/lyricsInputField Hello", "call LyricsEditor.SaveLyrics");
        Assert.Equal("Hello", File.ReadAllText(run.File("Beta", "lyrics.txt")));
        Assert.Equal("Verse one", File.ReadAllText(run.File("Alpha", "lyrics.txt")));
    }

    [Fact]
    public void BoldItalicAndColourWrapTheSelection()
    {
        using var run = Library();
        run.Do("call " + Row + "0.EditFile", "type LyricsEditor/lyricsInputField one two six");
        var f = run.Find<LyricsEditor>().lyricsInputField;
        // The selections run right to left so that earlier tags do not shift later offsets: six is
        // 8..11 and two is 4..7, while one is given reversed as anchor 3, focus 0 and must still
        // wrap characters 0..3.
        foreach (var (from, to, button) in new[] { (8, 11, "colorButton"), (4, 7, "italicButton"), (3, 0, "boldButton") })
        {
            f.selectionAnchorPosition = from;
            f.selectionFocusPosition = to;
            run.Do("click LyricsEditor/" + button);
        }
        Assert.Equal("<b>one</b> <i>two</i> <color=#FF0000>six</color>", f.text);
    }

    [Fact]
    public void ImportAddsSongsAndPlaylistsThenReloads()
    {
        using var run = Library();
        // Alpha already exists, so the imported copy becomes Alpha 2; the padded folder name and
        // its playlist entry are trimmed to Padded.
        string zip = Zip(("Tracks Go In Here/Alpha/take.wav", "RIFF"), ("Tracks Go In Here/ Padded /lyrics.txt", "pad"),
            ("DO NOT REMOVE - Playlists/playlists.txt", "[{\"playlist\":\"Tour\",\"plID\":3,\"time\":\"0\"}]"),
            ("DO NOT REMOVE - Playlists/playlist-3.txt", "[{\"Song\":\" Padded \",\"Speed\":1.0},{\"Song\":\"Alpha\",\"Speed\":1.0}]"));
        // The reload of the tracks scene shows up in the output lines within the one-second wait.
        var lines = run.Do("pick " + zip, "call AudioImporter.StartImportProcess", "wait 1");
        File.Delete(zip);

        Assert.Contains("[scene] tracks", lines);
        Assert.True(File.Exists(run.File("Alpha 2", "take.wav")) && File.Exists(run.File("Padded", "lyrics.txt")));
        // No import_ working folder is left in the data folder after the import.
        Assert.Empty(Directory.GetDirectories(run.Data, "import_*"));
        // The imported Tour playlist gets the prefix (C) and id 5, one above the highest existing
        // id 4, and its songs are mapped to their new folder names in playlist-5.txt.
        Assert.Contains("{\"playlist\":\"(C) Tour\",\"plID\":5,\"time\":\"0\"}", File.ReadAllText(run.File("Playlists", "playlists.txt")));
        Assert.Equal("[{\"Song\":\"Padded\",\"Speed\":1.0},{\"Song\":\"Alpha 2\",\"Speed\":1.0}]", File.ReadAllText(run.File("Playlists", "playlist-5.txt")));
        Assert.Equal(new[] { "Alpha", "Alpha 2", "Beta", "Padded" }, Tracks().Select(r => r.trackName.text));
        Assert.Contains("(C) Tour", Names<PlayListItem>(p => p.playlistNameTxt));
    }

    [Fact]
    public void ImportRefusesAZipWithoutTheTwoFolders()
    {
        using var run = Library();
        // The archive has neither required top folder; the log names the playlists folder as the
        // missing one.
        string zip = Zip(("songs/Gamma/lyrics.txt", "x"));
        var lines = run.Do("pick " + zip, "call AudioImporter.StartImportProcess", "wait 1");
        File.Delete(zip);
        Assert.Contains("[error] Missing 'DO NOT REMOVE - Playlists' folder in the extracted ZIP.", lines);
        Assert.Contains("[error] Invalid structure. Import process stopped.", lines);
        Assert.DoesNotContain("[scene] tracks", lines);
        // Names are sorted ordinally, so the capitalized folders come before drums; no Gamma or
        // import folder was added.
        Assert.Equal(new[] { "Alpha", "Beta", "Playlists", "drums" }, Directory.GetDirectories(run.Data).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal));
    }

    [Fact]
    public void PlaylistRenameCancelAndDelete()
    {
        using var run = Library();
        // The name with quotes and a backslash checks that playlists.txt is written with JSON
        // escaping; the second row's edit is cancelled, so Road stays.
        run.Do("click " + List + "0/editButton", "type " + List + "0/playlistNameField Live \"Set\" A\\B", "click " + List + "0/saveButton",
            "click " + List + "1/editButton", "type " + List + "1/playlistNameField Nope", "click " + List + "1/cancelButton");
        Assert.Equal(new[] { "Live \"Set\" A\\B", "Road" }, Names<PlayListItem>(p => p.playlistNameTxt));
        Assert.StartsWith("[{\"playlist\":\"Live \\\"Set\\\" A\\\\B\",\"plID\":1", File.ReadAllText(run.File("Playlists", "playlists.txt")));

        run.Do("click " + List + "1/deleteButton");
        // Deleting Road removes both its song file and its entry, leaving only the renamed
        // playlist.
        Assert.False(File.Exists(run.File("Playlists", "playlist-4.txt")));
        Assert.Equal("[{\"playlist\":\"Live \\\"Set\\\" A\\\\B\",\"plID\":1,\"time\":\"0\"}\r]", File.ReadAllText(run.File("Playlists", "playlists.txt")));
        Assert.Equal(new[] { "Live \"Set\" A\\B" }, Names<PlayListItem>(p => p.playlistNameTxt));
    }

    [Fact]
    public void PlaylistViewShowsItsSongsAndPlayOpensThePlayer()
    {
        using var run = Library();
        run.Do("click " + List + "1/viewButton");
        var pm = run.Find<PlaylistManager>();
        Assert.Equal("Road", pm.playlistTitle.text);
        // Each song of the viewed playlist is shown on its own line ending in a newline.
        Assert.Equal("Alpha\nAlpha 2\n", pm.playlistSongs.text);

        Assert.Contains("[scene] player", run.Do("click " + List + "1/playButton"));
        // Play leaves the playlist's id and title in PlayerPrefs, where the test reads them after
        // the scene switch.
        Assert.Equal(4, PlayerPrefs.GetInt("playlistID"));
        Assert.Equal("Road", PlayerPrefs.GetString("playlistTitle"));
    }

    [Fact]
    public void InWhichPlaylistsListsThemOrSaysNone()
    {
        using var run = Library();
        var popup = run.Find<PresentList>();
        run.Do("call " + Row + "0.getList");
        Assert.True(popup.gameObject.activeSelf);
        // Alpha is in both Gig and Road, and each playlist is listed as a bullet under the bold
        // song name.
        Assert.Equal("<b>Alpha:</b> \n• Gig \n• Road \n", popup.listText.text);
        run.Do("call PresentList.ClosePanel", "call " + Row + "1.getList");
        // A song in no playlist gets a plain sentence instead of a list.
        Assert.Equal("Beta\n is not in any list", popup.listText.text);
    }

    [Fact]
    public void LyricsSearchOpensUrlsPastesAndClears()
    {
        using var run = Library();
        var lf = run.Find<LyricsFinder>();
        // Without an artist and a track, the search only sets a message and opens nothing.
        run.Do("call LyricsFinder.OpenGeniusSearch");
        Assert.Equal("Enter artist and track.", lf.response.text);
        var lines = run.Do("type LyricsFinder/artist The Band", "type LyricsFinder/track Song & Dance",
            "call LyricsFinder.OpenGeniusSearch", "call LyricsFinder.OpenUGSearch");
        // In the query, spaces become + and the ampersand becomes %26.
        Assert.Contains("[open-url] https://lrclib.net/search/The+Band+Song+%26+Dance", lines);
        Assert.Contains("[open-url] https://www.ultimate-guitar.com/search.php?search_type=title&value=The+Band+Song+%26+Dance", lines);

        run.Do("call LyricsFinder.PasteLyrics");
        Assert.Equal("Clipboard is empty. Copy lyrics first.", lf.response.text);
        // Pasting fills the lyrics editor's field; ClearInputs then empties only the artist and
        // track fields.
        run.Do("clipboard la la la", "call LyricsFinder.PasteLyrics", "call LyricsFinder.ClearInputs");
        Assert.Equal("la la la", run.Find<LyricsEditor>().lyricsInputField.text);
        Assert.Equal("", lf.artist.text + lf.track.text);
    }

    [Fact]
    public void ExportSelectionFollowsTheRowToggles()
    {
        using var run = Library();
        // Row 0 is toggled, then row 1, then row 0 again, leaving only Beta selected, since each
        // AddRemove follows the toggle's current state.
        foreach (string r in new[] { "0", "1", "0" }) run.Do("click " + Row + r + "/thisToggle", "call " + Row + r + ".AddRemove");
        Assert.Equal(new[] { "Beta" }, run.Find<AudioExporter>().selectedTrackFolderNames);
    }

    [Fact]
    public void ImportManagerMovesFoldersUnderCleanUniqueNames()
    {
        using var run = Library();
        // src holds the dropped folders, and temp already has a My Song folder, so the import must
        // choose another name.
        string src = run.File("drop"), temp = run.File("import_t");
        Directory.CreateDirectory(Path.Combine(src, "My Song!"));
        File.WriteAllText(Path.Combine(src, "My Song!", "take_1 (a).wav"), "RIFF");
        Directory.CreateDirectory(Path.Combine(src, "!!!"));
        Directory.CreateDirectory(Path.Combine(temp, "My Song"));
        run.Do("add ImportManager", "call ImportManager.ProcessImportedFiles " + src + " " + temp);
        Assert.Empty(Directory.GetDirectories(src));
        // My Song! loses its mark and, since My Song is taken, becomes My Song 2; take_1 (a).wav
        // becomes take1 a.wav; the all-marks name !!! falls back to Track.
        Assert.True(File.Exists(Path.Combine(temp, "My Song 2", "take1 a.wav")) && Directory.Exists(Path.Combine(temp, "Track")));
        // Only entries inside temp are renamed; no sibling folder named temp 2 is made.
        Assert.False(Directory.Exists(temp + " 2"));
    }
}
