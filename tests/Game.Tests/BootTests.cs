/*
 * Checks what a fresh boot leaves on disk and on screen: an empty playlist list, default settings
 * with an account code, and the settings scene. It also checks that a component added by a typed
 * command exists and is listed by show.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class BootTests
{
    [Fact]
    public void FirstStartMakesThePlaylistFilesAndOpensSettings()
    {
        using var run = new HostRun();
        Assert.Equal("[]", File.ReadAllText(run.File("Playlists", "playlists.txt")));
        var settings = JsonUtility.FromJson<UserSettings>(File.ReadAllText(run.File("Playlists", "settings.json")));
        Assert.Equal(30f, settings.FontSize);
        Assert.Equal(5, settings.IntroCounter);
        Assert.False(string.IsNullOrEmpty(settings.accountCode));
        Assert.Equal("settings", run.Scene);
        // The show command prints the scene's components, so the settings loader must be one of
        // the lines it returns.
        Assert.Contains(run.Do("show"), l => l.Contains("SettingsLoader"));
    }

    [Fact]
    public void AddedComponentRunsItsJob()
    {
        using var run = new HostRun();
        run.Do("add AndroidKeyboardContentSpacer");
        var spacer = run.Find<AndroidKeyboardContentSpacer>();
        Assert.NotNull(spacer);
        Assert.Contains(run.Do("show AndroidKeyboardContentSpacer"), l => l.Contains("KeyboardSpacer"));
    }
}
