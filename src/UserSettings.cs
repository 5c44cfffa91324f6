using System;

/// <summary>
/// The user's settings as stored in Playlists/settings.json. The fields are those PreLoader's
/// FirstUserSettings writes at first run, plus the server's signature over accountCode.
/// </summary>
[Serializable]
public class UserSettings
{
    public int FontIndex;
    public float FontSize;
    public int Theme;
    public int IntroCounter;
    public bool autoPlay;
    public bool autoNext;
    public float masterVolume;
    public bool autoScroll;
    public string accountCode;
    public string accountSig;
}
