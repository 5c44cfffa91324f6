/*
 * Tests the settings screen, the player panel's copies of the same controls and the stored account
 * code. Each test drives a HostRun with text commands, then reads back both the live UI objects
 * and settings.json in the data folder's Playlists directory. The persistence tests keep run.Data
 * from a first run and pass it to a second HostRun, so the second start reads what the first one
 * saved. The account test writes codes straight into the settings, then reloads the settings scene
 * to see how they are judged.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// Reads the raw saved text, so a test can check which keys the file holds rather than what
    /// LoadSettings makes of them.
    /// </summary>
    static string Json(HostRun run) => File.ReadAllText(run.File("Playlists", "settings.json"));

    /// <summary>
    /// The text of the label inside the account activation button; in the free-account state it is
    /// expected to read ACTIVATE ACCOUNT.
    /// </summary>
    static string ActivateLabel(HostRun run) =>
        run.Find<AccountSettings>().activationButton.GetComponentInChildren<TMP_Text>().text;

    [Fact]
    public void FirstStartShowsTheDefaultsAndAFreeAccount()
    {
        using var run = new HostRun();
        // The output of both show commands is joined into one string, so each control can be
        // matched by a single Contains whichever component printed it.
        string shown = string.Join("\n", run.Do("show SettingsLoader", "show FileSystemManager"));
        Assert.Contains("fontDropdown [dropdown] 0", shown);
        Assert.Contains("fontSizeSlider [slider] 30", shown);
        Assert.Contains("colorDropdown [dropdown] 0", shown);
        Assert.Contains("introCounterInput [input] \"5\"", shown);
        Assert.Contains("accountDisplay \"<color=red>FREE ACCOUNT 1 hour daily</color>\"", shown);
        Assert.Equal("free", run.Find<FileSystemManager>().accountType);
        Assert.Equal("ACTIVATE ACCOUNT", ActivateLabel(run));
    }

    [Fact]
    public void ControlsPreviewSaveAndComeBackOnANewStart()
    {
        string data;
        using (var run = new HostRun())
        {
            // Keeps the data folder path before the run is disposed, so the second HostRun can
            // start on the same saved files.
            data = run.Data;
            run.Do("choose SettingsLoader/fontDropdown 1", "slide SettingsLoader/fontSizeSlider 55",
                "choose SettingsLoader/colorDropdown 1", "type SettingsLoader/introCounterInput 3");
            var loader = run.Find<SettingsLoader>();
            Assert.Same(run.Find<FileSystemManager>().fonts[1], loader.fontSizeTxt.font);
            Assert.Equal(55f, loader.fontSizeTxt.fontSize);
            // Theme index 1 gives a white background behind black text, the same pair the player
            // panel test expects.
            Assert.Equal(Color.white, loader.fontBackgroundColour.color);
            Assert.Equal(Color.black, loader.fontSizeTxt.color);
            // Sent after the counter was typed as 3, so the tuple check below can show that 3 is
            // still stored.
            run.Do("type SettingsLoader/introCounterInput ");  // an empty field keeps the stored value
            var s = run.Find<FileSystemManager>().LoadSettings();
            // One tuple compares font index, size, theme and intro counter together, as
            // LoadSettings reads them back from disk.
            Assert.Equal((1, 55f, 1, 3), (s.FontIndex, s.FontSize, s.Theme, s.IntroCounter));
        }
        using (var again = new HostRun(data))
        {
            var loader = again.Find<SettingsLoader>();
            Assert.Same(again.Find<FileSystemManager>().fonts[1], loader.fontSizeTxt.font);
            // The counter is compared as the text "3", the form the restored input field shows.
            Assert.Equal((55f, Color.white, "3"), (loader.fontSizeTxt.fontSize, loader.fontBackgroundColour.color, loader.introCounterInput.text));
        }
    }

    [Fact]
    public void PlayerPanelControlsSaveAndTheLyricsFollow()
    {
        using var run = new HostRun();
        // The same four controls as on the settings screen, reached through the player scene, so
        // both panels must write the same settings.
        run.Do("load player", "choose Player/fontDropdown 1", "slide Player/fontSizeSlider 44",
            "choose Player/colorDropdown 1", "type Player/introCounterInput 3");
        var p = run.Find<Player>();
        var s = run.Find<FileSystemManager>().LoadSettings();
        Assert.Equal((1, 44f, 1, 3), (s.FontIndex, s.FontSize, s.Theme, s.IntroCounter));
        Assert.Same(run.Find<FileSystemManager>().fonts[1], p.lyricsDisplay.textComponent.font);
        Assert.Equal((44f, Color.black), (p.lyricsDisplay.textComponent.fontSize, p.lyricsDisplay.textComponent.color));
        // For theme 1, both the scroll view's Image and the font background turn white.
        Assert.Equal((Color.white, Color.white), (p.lyricsScrollRect.GetComponent<UnityEngine.UI.Image>().color, p.fontBackgroundColour.color));
        Assert.Equal("3", p.autoPlayCounter.GetComponent<TextMeshProUGUI>().text);  // the countdown's start
    }

    [Fact]
    public void PlayerChangesAreSavedAndSeenByANewRun()
    {
        string data;
        using (var run = new HostRun())
        {
            data = run.Data;
            Assert.DoesNotContain("accountSig", Json(run)); // PreLoader's file lacks it and still loads
            // Highlight is switched on and then off, so the saved autoScroll must hold the last
            // value, false; wait 3 lets three seconds of host time pass before the file is read.
            run.Do("load player", "toggle Player/autoNextButton on", "toggle Player/autoPlayButton on",
                "toggle Player/highlightLyricsToggle on", "toggle Player/highlightLyricsToggle off",
                "slide Player/masterVolumeSlider 0.4", "wait 3");
            var saved = run.Find<FileSystemManager>().LoadSettings();
            Assert.True(saved.autoNext);
            Assert.True(saved.autoPlay);
            Assert.False(saved.autoScroll);
            Assert.Equal(0.4f, saved.masterVolume);
        }
        using (var again = new HostRun(data))
        {
            again.Do("load player");
            var player = again.Find<Player>();
            Assert.True(player.autoNextButton.isOn);
            Assert.True(player.autoPlayButton.isOn);
            Assert.Equal(0.4f, player.masterVolumeSlider.value);
            // The check fails if either the toggle or the scroll component is still highlighting,
            // since the restored false must reach both.
            Assert.False(player.highlightLyricsToggle.isOn || again.Find<ScrollWithTimeStamps>().highlightCurrentSection);
        }
    }

    [Fact]
    public void StoredCodesThatBreakARuleAreFreeAccounts()
    {
        using var run = new HostRun();
        var fsm = run.Find<FileSystemManager>();
        string hwid = fsm.hwid;
        // Expiry times in Unix seconds, one 30 days ahead and one a day past; each plain code
        // joins a device id, a field, expiry seconds and a type with bars.
        long future = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        long past = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
        var cases = new[]
        {
            ($"{hwid}|c|{past}|PRO", "c2ln"),              // expired
            ($"other-device|c|{future}|PRO", "c2ln"),      // written for another device
            ($"{hwid}|c|{future}|PRO", "c2ln"),            // signature does not verify
            ($"{hwid}|{future}|PRO", "c2ln"),              // three fields
        };
        // Each case overwrites the stored code, saves, reloads the settings scene and expects the
        // free account display and label.
        foreach (var (plain, sig) in cases)
        {
            var settings = run.Find<FileSystemManager>().LoadSettings();
            settings.accountCode = fsm.Encrypt(plain);
            settings.accountSig = sig;
            run.Find<FileSystemManager>().SaveSettings(settings);
            run.Do("load settings");
            Assert.Equal("free", run.Find<FileSystemManager>().accountType);
            Assert.Equal("<color=red>FREE ACCOUNT 1 hour daily</color>", run.Find<FileSystemManager>().accountDisplay.text);
            Assert.Equal("ACTIVATE ACCOUNT", ActivateLabel(run));
            // The rejected code stays in the file unchanged, so loading it does not wipe it.
            Assert.Equal(settings.accountCode, run.Find<FileSystemManager>().LoadSettings().accountCode);
        }
    }
}
