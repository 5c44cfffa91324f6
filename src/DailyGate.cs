using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The free account's daily hour. While the active scene is "player" or "beats" real time is
/// counted a second at a time: each second goes to UsageTracker and, for a free account, to
/// today's total, which is kept with its date in PlayerPrefs. A free account is locked for the
/// rest of the day once the total reaches the limit; a paid account is never locked.
/// </summary>
public class DailyGate : MonoBehaviour
{
    public static DailyGate Instance;

    private const int DailyLimitSeconds = 3600;
    private const string SecondsKey = "dailyGateSeconds";
    private const string DateKey = "dailyGateDate";

    // Free until told otherwise.
    public bool isFreeAccount { get; private set; } = true;
    public Shroud shroud;

    private string today;
    private int todaySeconds;
    private float tick;

    public bool IsDailyLocked
    {
        get { return isFreeAccount && todaySeconds >= DailyLimitSeconds; }
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        LoadToday();
    }

    private void Update()
    {
        LoadToday();

        string scene = SceneManager.GetActiveScene().name;
        if (scene == "player" || scene == "beats")
        {
            tick += Time.unscaledDeltaTime;
            while (tick >= 1f)
            {
                tick -= 1f;
                CountSecond();
            }
        }

        UpdateShroud();
    }

    public void SetAccountIsFree(bool isFree)
    {
        isFreeAccount = isFree;
        UpdateShroud();
    }

    /// <summary>
    /// Reads today's total, starting it from zero when the stored date is older than today (dates
    /// are yyyy-MM-dd, so they compare as text).
    /// </summary>
    private void LoadToday()
    {
        string now = DateTime.Now.ToString("yyyy-MM-dd");
        if (now == today)
            return;

        today = now;
        if (string.CompareOrdinal(PlayerPrefs.GetString(DateKey, ""), today) < 0)
        {
            PlayerPrefs.SetString(DateKey, today);
            PlayerPrefs.SetInt(SecondsKey, 0);
        }

        todaySeconds = PlayerPrefs.GetInt(SecondsKey, 0);
    }

    private void CountSecond()
    {
        if (UsageTracker.Instance != null)
            UsageTracker.Instance.AddRealTime(1);

        if (isFreeAccount)
        {
            todaySeconds++;
            PlayerPrefs.SetInt(SecondsKey, todaySeconds);
        }
    }

    private void UpdateShroud()
    {
        if (shroud != null && shroud.gameObject.activeSelf != IsDailyLocked)
            shroud.gameObject.SetActive(IsDailyLocked);
    }
}
