using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static Player;

/// <summary>
/// Reads/writes &lt;songFolder&gt;/drums/trackDrums.json.
///
/// JSON shape:
/// {
///   "bpm": 120,
///   "durationSeconds": 300,
///   "grooves": ["x---x---x---x---","x-xx-xx-x-xx-xx-","....","...."]
/// }
/// </summary>
public static class TrackDrumsIO
{
    /// <summary>
    /// Creates drums/ as a side effect, so even a read leaves the folder behind.
    /// </summary>
    public static string GetDrumsPath(string songFolderPath)
    {
        string drumsDir = Path.Combine(songFolderPath, "drums");
        if (!Directory.Exists(drumsDir))
            Directory.CreateDirectory(drumsDir);
        
        return Path.Combine(drumsDir, "trackDrums.json");
    }

    // ── Read ────────────────────────────────────────────────────────────
    /// <summary>
    /// Loads the drums data for the given song folder, creating the drums folder if needed.
    /// If the file is missing or unreadable, writes and returns default data (120 BPM, 5 min duration).
    /// </summary>
    public static TrackDrumsData LoadOrCreate(string songFolderPath)
    {
        string path = GetDrumsPath(songFolderPath);
        // A missing file is written with defaults at once, so later loads take the parse path.
        if (!File.Exists(path))
        {
            // return default
            var d = new TrackDrumsData();
            d.bpm = 120;
            d.durationSeconds = 300;
            d.grooves = new List<string>();
            // write a blank one so the file exists next time
            File.WriteAllText(path, JsonUtility.ToJson(d, true));
            return d;
        }

        try
        {
            string j = File.ReadAllText(path);
            var d = JsonUtility.FromJson<TrackDrumsData>(j);
            if (d == null) d = new TrackDrumsData();
            // Non-positive values fall back to defaults before clamping, so bpm 0 becomes 120, not
            // 30; bpm 500 clamps to 300.
            if (d.bpm <= 0)            d.bpm = 120;
            if (d.durationSeconds <= 0) d.durationSeconds = 300;
            if (d.grooves == null)     d.grooves = new List<string>();
            // Clamp to sensible ranges
            d.bpm            = Mathf.Clamp(d.bpm, 30, 300);
            d.durationSeconds = Mathf.Clamp(d.durationSeconds, 1, 3600);
            return d;
        }
        catch
        {
            var d = new TrackDrumsData();
            d.bpm = 120;
            d.durationSeconds = 300;
            d.grooves = new List<string>();
            File.WriteAllText(path, JsonUtility.ToJson(d, true));
            return d;
        }
    }

    // ── Write ───────────────────────────────────────────────────────────
    public static void Save(string songFolderPath, TrackDrumsData data)
    {
        if (data == null) return;
        // Clamps the caller's object in place, so after Save data.bpm holds the stored value, e.g.
        // 20 becomes 30.
        data.bpm            = Mathf.Clamp(data.bpm, 30, 300);
        data.durationSeconds = Mathf.Clamp(data.durationSeconds, 1, 3600);
        if (data.grooves == null) data.grooves = new List<string>();

        string path = GetDrumsPath(songFolderPath);
        string j    = JsonUtility.ToJson(data, true);
        File.WriteAllText(path, j);
    }
}
