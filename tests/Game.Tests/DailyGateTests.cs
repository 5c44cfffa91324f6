/*
 * Drives the free account's hour through three scenes. In the player, the playing track runs to
 * its end after the lock, then the next track and every control are blocked. The beats sequencer
 * stops at the lock and will not restart. The saved lock survives a restart until its date is no
 * longer today.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The free account's daily hour: the lock in "player" and "beats", and across restarts.
public class DailyGateTests
{
    /// <summary>
    /// Writes a silent 16-bit mono PCM WAV at 8000 Hz: a 44-byte header, then 2 bytes per sample,
    /// so 30 s gives 480000 data bytes and a RIFF size of 480036.
    /// </summary>
    static void Song(string data, string name, int seconds)
    {
        Directory.CreateDirectory(Path.Combine(data, name));
        int bytes = 8000 * 2 * seconds;
        using var w = new BinaryWriter(File.Create(Path.Combine(data, name, name + ".wav")));
        w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(bytes); w.Write(new byte[bytes]);
    }

    static bool Shown(HostRun run) => run.Find<Shroud>().gameObject.activeSelf;

    [Fact]
    public void PlayerLocksAfterAnHour()
    {
        using var run = new HostRun(prepare: d =>
        {
            Song(d, "SongA", 30);
            Song(d, "SongB", 30);
            Directory.CreateDirectory(Path.Combine(d, "Playlists"));
            File.WriteAllText(Path.Combine(d, "Playlists", "playlist-0.txt"), "[{\"Song\":\"SongA\"},{\"Song\":\"SongB\"}]");
        });
        // Time spent in the player scene counts toward the hour whether or not audio plays, as the
        // restart test's bare wait shows, so 3590 s of waiting puts the lock ten seconds into
        // SongA's thirty, with autoplay on.
        run.Do("load player", "wait 3590", "toggle Player/autoPlayButton on", "click Player/playPauseButton", "click Player/playPauseButton");
        var audio = run.Find<Player>().GetComponent<AudioSource>();
        Assert.True(audio.isPlaying);
        Assert.False(Shown(run));

        // Fifteen seconds later the hour has passed, but SongA still has time left and keeps
        // playing.
        run.Do("wait 15");
        Assert.True(DailyGate.Instance.IsDailyLocked);
        Assert.True(Shown(run));
        run.Do("click Player/playPauseButton", "key space", "key leftArrow", "wait 1");
        Assert.True(audio.isPlaying); // pausing is ignored too

        // SongA ends within the next 30 s; the gate then blocks the following track, stops audio
        // and switches autoplay off.
        Assert.Contains("Daily limit reached. Blocking next track.", run.Do("wait 30"));
        Assert.False(audio.isPlaying);
        Assert.False(run.Find<Player>().autoPlayButton.isOn);

        // After the block, no control may start audio or load anything, and the saved song name
        // stays on SongA.
        var after = run.Do("click Player/playPauseButton", "click Player/nextTrackButton", "key space", "key pageDown",
            "key leftArrow", "key rightArrow", "wait 3");
        Assert.DoesNotContain(after, l => l.StartsWith("[audio]") || l.Contains("loading"));
        Assert.False(audio.isPlaying);
        Assert.Equal("SongA", PlayerPrefs.GetString("SongName"));

        // The counted time reaches UsageTracker's session record.
        Assert.Contains(Directory.GetFiles(run.Data, "session_*.json"), f => File.ReadAllText(f).Contains("player-"));
    }

    [Fact]
    public void BeatsDrumsStopAtTheLockAndCannotStart()
    {
        using var run = new HostRun(prepare: d =>
        {
            string drums = Path.Combine(d, "SongA", "drums");
            Directory.CreateDirectory(drums);
            File.WriteAllText(Path.Combine(d, "playerprefs.json"), "{\"SongName\":\"SongA\"}");
            File.WriteAllText(Path.Combine(drums, "trackDrums.json"),
                "{\"bpm\":60,\"grooves\":[" + string.Join(",", Enumerable.Repeat("\"g1\"", 12)) + "]}");
            File.WriteAllText(Path.Combine(drums, "g1.json"),
                "{\"bassDrum\":[true,true,true,true,true,true,true,true],\"bars\":1,\"id\":\"g1\"}");
        });
        // The wait leaves five seconds before the lock, so the sequencer started here must log
        // some bass hits before its stop message and none after it.
        run.Do("load beats", "wait 3595");
        var lines = run.Do("call StepSequencer.TogglePlayPause", "wait 10");
        int stop = lines.IndexOf("StepSequencer: Daily lock hit. Stopping.");
        Assert.True(stop > 0);
        Assert.Contains(lines.Take(stop), l => l.StartsWith("[audio] bassDrumObject"));
        Assert.DoesNotContain(lines.Skip(stop), l => l.StartsWith("[audio]"));
        Assert.True(Shown(run));

        // Starting again at the lock only repeats the stop message, and the button label stays
        // PLAY.
        lines = run.Do("call StepSequencer.TogglePlayPause", "wait 2");
        Assert.Contains("StepSequencer: Daily lock hit. Stopping.", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("[audio]"));
        Assert.Equal("PLAY", run.Find<StepSequencer>().playPause.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
    }

    [Fact]
    public void LockLastsAcrossRestartAndEndsOnANewDay()
    {
        string data;
        // The first run reaches the hour and is disposed; the later runs reuse its data folder, so
        // they boot from the saved prefs.
        using (var run = new HostRun())
        {
            data = run.Data;
            run.Do("load player", "wait 3600");
            Assert.True(DailyGate.Instance.IsDailyLocked);
        }

        using (var run = new HostRun(data))
        {
            Assert.True(DailyGate.Instance.IsDailyLocked);
            run.Do("load player", "wait 1");
            Assert.True(Shown(run));
        }

        // Moving today's date in the saved prefs back one day makes the stored count a previous
        // day's, so the gate opens and five seconds in the player count from zero.
        string prefs = Path.Combine(data, "playerprefs.json");
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        File.WriteAllText(prefs, File.ReadAllText(prefs).Replace(today, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd")));
        using (var run = new HostRun(data))
        {
            Assert.False(DailyGate.Instance.IsDailyLocked);
            run.Do("load player", "wait 5");
            Assert.False(Shown(run));
            Assert.InRange(PlayerPrefs.GetInt("dailyGateSeconds"), 1, 5);
        }
    }
}
