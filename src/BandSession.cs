/*
 * Holds the shared song state for a band session. The server sets title, lyrics, layout settings,
 * playback state and time through the Server methods, Mirror replicates each SyncVar, and each
 * hook pushes the new value into a BandSlavePlayer if one is loaded. The object survives scene
 * loads and is reachable through a static instance. On a pure client, starting loads the join
 * scene and stopping loads BandMode, while on the host it records its own IPv4 address instead.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Net;
using System.Net.Sockets;

public class BandSession : NetworkBehaviour
{
    public string ipaddress;
    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened session.
    /// </summary>
    public static BandSession instance;

    /// <summary>
    /// playlistID has no hook, so clients get the value but nothing is pushed to the player.
    /// </summary>
    [SyncVar] public int playlistID;

    [SyncVar(hook = nameof(OnSongTitleChanged))]
    public string currentSongTitle = "";

    [SyncVar(hook = nameof(OnLyricsChanged))]
    public string currentLyrics = "";

    [SyncVar(hook = nameof(OnPlayingChanged))]
    public bool isPlaying;

    [SyncVar(hook = nameof(OnTimeChanged))]
    public float currentTime;

    [SyncVar(hook = nameof(OnDoubleSpaceChanged))]
    public bool doubleSpace;

    [SyncVar(hook = nameof(OnScrollSpeedChanged))]
    public float scrollSpeed = 10f;

    [SyncVar(hook = nameof(OnFontSizeChanged))]
    public float fontSize = 40f;

    [SyncVar(hook = nameof(OnThemeChanged))]
    public int theme;

    /// <summary>
    /// True only on the host, between client start and stop.
    /// </summary>
    public bool isThisServer;

    private void Awake()
    {
        instance = this;
        // Keeps the session alive across the scene loads in OnStartClient and OnStopClient.
        DontDestroyOnLoad(gameObject);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // NetworkServer.active is false only on a pure client, so the host stays on its current
        // scene.
        if (!NetworkServer.active)
        {
            SceneManager.LoadScene("BandJoinSetup");
        }

        if (isServer)
        {
            isThisServer = true;
            ipaddress = GetLocalIPAddress();
        }
    }
    public override void OnStopClient()
    {
        base.OnStopClient();

        if (!NetworkServer.active)
        {
            SceneManager.LoadScene("BandMode");
        }

        if (isServer)
        {
            isThisServer = false;
        }
    }

    string GetLocalIPAddress()
    {
        IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

        foreach (IPAddress ip in host.AddressList)
        {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }

        return "Not Found";
    }

    private void OnSongTitleChanged(string oldValue, string newValue)
    {
        // The lookup runs on every change. When no BandSlavePlayer is loaded, the value is still
        // stored but is not shown until a later change fires the hook again.
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetSongTitle(newValue);
    }

    private void OnLyricsChanged(string oldValue, string newValue)
    {
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetLyrics(newValue);
    }

    private void OnPlayingChanged(bool oldValue, bool newValue)
    {
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetPlaying(newValue);
    }

    private void OnTimeChanged(float oldValue, float newValue)
    {
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetTime(newValue);
    }

    private void OnDoubleSpaceChanged(bool oldValue, bool newValue)
    {
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetDoubleSpace(newValue);
    }

    private void OnScrollSpeedChanged(float oldValue, float newValue)
    {
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetScrollSpeed(newValue);
    }

    private void OnFontSizeChanged(float oldValue, float newValue)
    {
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetFontSize(newValue);
    }

    private void OnThemeChanged(int oldValue, int newValue)
    {
        BandSlavePlayer slave = FindObjectOfType<BandSlavePlayer>();
        if (slave != null) slave.SetTheme(newValue);
    }

    [Server]
    public void SetSongData(int newPlaylistID, string newSongTitle, string newLyrics, bool newDoubleSpace, float newScrollSpeed, float newFontSize, int newTheme)
    {
        playlistID = newPlaylistID;
        currentSongTitle = newSongTitle;
        currentLyrics = newLyrics;
        doubleSpace = newDoubleSpace;
        this.scrollSpeed = newScrollSpeed;
        this.fontSize = newFontSize;
        theme = newTheme;

        // A new song always starts stopped at time 0, whatever the previous song's state was.
        currentTime = 0;
        isPlaying = false;
    }

    [Server]
    public void SetPlaying(bool newIsPlaying, float newTime)
    {
        isPlaying = newIsPlaying;
        // Setting the time in the same call as the flag lets a pause or resume carry its position.
        // For example, SetPlaying(false, 42.5f) leaves isPlaying false and currentTime at 42.5.
        SetCurrentTime(newTime);
    }

    [Server]
    public void SetCurrentTime(float newCurrentTime)
    {
        currentTime = newCurrentTime;
    }
}
