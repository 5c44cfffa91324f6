using System;

/// <summary>
/// The user's settings as stored in Playlists/settings.json: the fields PreLoader's FirstUserSettings
/// writes at first run, plus the server's signature over accountCode.
/// </summary>
[Serializable]
public class UserSettings : FirstUserSettings
{
    public string accountSig;
}
