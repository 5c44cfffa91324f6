/*
 * Records how long the app is used per scene and uploads the records to a telemetry endpoint. One
 * instance survives scene loads; each run gets a session file named from its start time and a
 * GUID, rewritten on scene changes, every heartbeat and at quit once at least 30 counted seconds
 * exist. Session files from earlier runs are joined one JSON object per line and posted as plain
 * text, and are deleted only after a 200 response, so failed uploads are retried on the next
 * heartbeat.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class UsageTracker : MonoBehaviour
{
    public static UsageTracker Instance;

    [Header("Server")]
    public string telemetryUrl = "https://telemetry.example/modules/telemetry_ingest.php";

    [Header("Snapshot")]
    public int heartbeatSeconds = 30;

    int totalVerifiedSeconds;

    string hwid;

    long sessionStartUnix;
    string sessionId;

    string firstScene;
    string currentScene;
    long currentSceneStartUnix;

    HashSet<string> scenesVisited = new HashSet<string>();
    Dictionary<string, int> sceneSeconds = new Dictionary<string, int>();

    float heartbeatTick;

    string sessionFilePath;
    string sessionFileName;

    bool flushing;

    void Awake()
    {
        // Any further instance destroys its own object, so the first tracker and its session stay
        // active.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        hwid = SystemInfo.deviceUniqueIdentifier;

        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    void Start()
    {
        // Flushing runs before the new session exists, so every session file found then belongs to
        // an earlier run.
        TryFlushOldSessions();
        StartNewSession();
    }

    void Update()
    {
        // Unscaled time keeps the heartbeat running while the game's time scale is zero.
        heartbeatTick += Time.unscaledDeltaTime;

        if (heartbeatTick >= heartbeatSeconds)
        {
            heartbeatTick = 0f;
            WriteSnapshotFile();
            TryFlushOldSessions();
        }
    }

    void OnDestroy()
    {
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
    }

    void OnApplicationQuit()
    {
        WriteSnapshotFile();
    }

    void OnActiveSceneChanged(Scene oldScene, Scene newScene)
    {
        // Closing before currentScene changes credits the time so far to the scene being left.
        CloseCurrentSceneTiming();

        currentScene = newScene.name;
        scenesVisited.Add(currentScene);

        currentSceneStartUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        WriteSnapshotFile();
    }

    /// <summary>
    /// The only way seconds reach the player and beats scenes, whose wall-clock time
    /// CloseCurrentSceneTiming never counts; with no current scene the seconds are dropped.
    /// </summary>
    public void AddRealTime(int seconds)
    {
        if (string.IsNullOrEmpty(currentScene))
            return;

        if (!sceneSeconds.ContainsKey(currentScene))
            sceneSeconds[currentScene] = 0;

        sceneSeconds[currentScene] += seconds;
        totalVerifiedSeconds += seconds;
    }


    void CloseCurrentSceneTiming()
    {
        if (string.IsNullOrEmpty(currentScene))
            return;

     
        // Case-insensitive; the clock is restarted so time spent here is not counted later either.
        if (currentScene.ToLower() == "player" || currentScene.ToLower() == "beats")
        {
            currentSceneStartUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return;
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int elapsed = (int)(now - currentSceneStartUnix);

        // Only gaps of 1 to 44 seconds count: a 30-second heartbeat adds 30, while a 300-second
        // gap, such as the app being suspended, adds nothing and just restarts the clock.
        if (elapsed > 0 && elapsed < 45)
        {
            if (!sceneSeconds.ContainsKey(currentScene))
                sceneSeconds[currentScene] = 0;

            sceneSeconds[currentScene] += elapsed;
            totalVerifiedSeconds += elapsed;
        }

        currentSceneStartUnix = now;
    }
    void StartNewSession()
    {
        sessionStartUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        sessionId = Guid.NewGuid().ToString("N");

        currentScene = SceneManager.GetActiveScene().name;
        firstScene = currentScene;

        scenesVisited.Clear();
        scenesVisited.Add(currentScene);

        sceneSeconds.Clear();

        currentSceneStartUnix = sessionStartUnix;

        // The GUID keeps two sessions started in the same second from sharing a file.
        sessionFileName = $"session_{sessionStartUnix}_{sessionId}.json";
        sessionFilePath = Path.Combine(Application.persistentDataPath, sessionFileName);

        WriteSnapshotFile();
    }
    int GetTotalVerifiedSeconds()
    {
        int total = 0;
        foreach (var kv in sceneSeconds)
            total += kv.Value;
        return total;
    }
    void WriteSnapshotFile()
    {
        CloseCurrentSceneTiming();

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        int total = GetTotalVerifiedSeconds();
        // Sessions under 30 counted seconds leave no file; after that, the same file is
        // overwritten with the latest totals.
        if (total < 30)
            return;

        var record = new SessionRecord
        {
            hwid = hwid,
            session_id = sessionId,

            start_unix = sessionStartUnix,
            end_unix = now,
            duration_seconds = total,

            first_scene = firstScene,
            last_scene = currentScene,

            scenes = new List<string>(scenesVisited),

            scene_seconds = BuildSceneSecondsPacked(),

            os = SystemInfo.operatingSystem,
            platform = Application.platform.ToString(),
            app_version = Application.version
        };

        try
        {
            // Write failures are ignored; the next heartbeat tries again.
            File.WriteAllText(sessionFilePath, JsonUtility.ToJson(record, false));
        }
        catch
        {
        }
    }

    string BuildSceneSecondsPacked()
    {
        StringBuilder sb = new StringBuilder();
        bool first = true;

        foreach (var kv in sceneSeconds)
        {
            if (!first) sb.Append("|");
            // Produces scene-seconds pairs joined by bars, for example settings-40|player-95.
            sb.Append(kv.Key).Append("-").Append(kv.Value);
            first = false;
        }

        return sb.ToString();
    }

    void TryFlushOldSessions()
    {
        // Prevents a second upload from starting while one is still in flight.
        if (flushing)
            return;

        string[] files = Directory.GetFiles(Application.persistentDataPath, "session_*.json");
        if (files == null || files.Length == 0)
            return;

        List<string> okFiles = new List<string>();

        foreach (var f in files)
        {
            // The live session's file is still being rewritten, so it is never uploaded.
            if (!string.IsNullOrEmpty(sessionFileName) && Path.GetFileName(f) == sessionFileName)
                continue;

            okFiles.Add(f);
        }

        if (okFiles.Count == 0)
            return;

        StartCoroutine(FlushCoroutine(okFiles));
    }

    IEnumerator FlushCoroutine(List<string> files)
    {
        flushing = true;

        StringBuilder sb = new StringBuilder();
        List<string> unreadFiles = new List<string>();

        foreach (var path in files)
        {
            try
            {
                string txt = File.ReadAllText(path);
                // Line breaks are removed so each file becomes one line of the payload.
                txt = txt.Replace("\r", "").Replace("\n", "").Trim();

                if (txt.Length == 0)
                    continue;

                sb.Append(txt).Append("\n");
            }
            catch
            {
                // Unreadable files are kept on disk; empty ones are not, and are deleted with the
                // rest after success.
                unreadFiles.Add(path);
            }
        }

        string payload = sb.ToString();

        if (string.IsNullOrWhiteSpace(payload))
        {
            flushing = false;
            yield break;
        }

        using UnityWebRequest req = new UnityWebRequest(telemetryUrl, "POST");
        req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "text/plain; charset=utf-8");

        yield return req.SendWebRequest();

        // Any other code or a network error keeps all files for a later retry.
        if (req.responseCode == 200)
        {
            foreach (var path in files)
            {
                if (unreadFiles.Contains(path))
                    continue;

                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
            }
        }

        flushing = false;
    }

    [Serializable]
    class SessionRecord
    {
        public string hwid;
        public string session_id;

        public string first_scene;
        public string last_scene;

        public string scene_seconds;

        public string os;
        public string platform;
        public string app_version;

        public long start_unix;
        public long end_unix;
        public int duration_seconds;

        public List<string> scenes;
    }
}
