/*
 * Drives band mode end to end with two processes: this test process, whose frames are stepped
 * through HostRun and Until, and a Peer running Host.dll in real time with commands fed on stdin.
 * Run opens a HostRun, sets NetworkManager.Port and loads the BandMode scene. Peer receives the
 * same port through MIRROR_PORT and gets its own fresh data folder. Cross-process checks poll with
 * Until, either on the peer's printed lines through Saw or on this process's scene and components.
 * Single-process tests just run commands and read the SelectBandMode fields, and each test takes
 * its own free port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mirror;
using UnityEngine;
using Xunit;

// Band mode over loopback: the networking stand-in's client is static, so one process is the host or a
// member; the other side is a second host process (--realtime, commands on stdin) on the same free port.
public class BandTests
{
    /// <summary>
    /// The member's join steps, in order: open the member panel, type the loopback address, press
    /// connect.
    /// </summary>
    const string Join = "click SelectBandMode/joinBandButton";
    const string TypeIp = "type SelectBandMode/bandMemberPanel/ipAddressInput 127.0.0.1";
    const string Connect = "click SelectBandMode/bandMemberPanel/connectButton";

    /// <summary>Runs this process's frames at about the wall clock's pace until done holds (at most 20 s).</summary>
    static void Until(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            // Fails the test once 20 seconds of wall time have passed without done holding.
            Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
            // One frame of this process per pass, with a 20 ms sleep, leaves the peer and the
            // sockets time to act between frames.
            Engine.Step();
            Thread.Sleep(20);
        }
    }

    /// <summary>A second host process on the port; its printed lines are kept; killed on dispose.</summary>
    sealed class Peer : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Peer(int port)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Each peer gets a fresh temp data folder named with a GUID, apart from this process's
            // files.
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--realtime", "--data",
                Path.Combine(Path.GetTempPath(), "bandpeer-" + Guid.NewGuid().ToString("N")) })
                info.ArgumentList.Add(a);
            // The peer takes its port from MIRROR_PORT, which must match the NetworkManager.Port
            // that Run sets here.
            info.Environment["MIRROR_PORT"] = port.ToString();
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public void Do(params string[] commands)
        {
            // Flushing after writing sends the commands now instead of leaving them in the stdin
            // buffer.
            foreach (string c in commands) process.StandardInput.WriteLine(c);
            process.StandardInput.Flush();
        }

        public int Saw(string text)
        {
            // Returns a count rather than a flag, so tests can wait for a line to appear a given
            // number of times.
            lock (lines) return lines.Count(l => l.Contains(text));
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes of the peer.
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }

    static HostRun Run(int port)
    {
        var run = new HostRun();
        // The port is a static set before BandMode loads, so hosting and joining in this process
        // use it.
        NetworkManager.Port = port;
        run.Do("load BandMode");
        return run;
    }

    [Fact]
    public void HostingShowsTheAddressAndStoppingBringsTheButtonsBack()
    {
        using var run = Run(HostRun.FreePort());
        run.Do("click SelectBandMode/hostBandButton");
        var mode = run.Find<SelectBandMode>();
        Assert.Equal("Band Host Running", mode.statusText.text);
        // Only the shape of the address is checked, since the address depends on the machine.
        Assert.Matches(@"^IP Address: \d+\.\d+\.\d+\.\d+$", mode.ipText.text);
        Assert.True(NetworkServer.active && BandSession.instance.isServer);

        run.Do("click SelectBandMode/hostingPanel/stopHostButton");
        Assert.Equal("Band Host Stopped", mode.statusText.text);
        Assert.False(NetworkServer.active || mode.hostingPanel.activeSelf);
        Assert.True(mode.hostBandButton.interactable && mode.joinBandButton.interactable);

        // A second host and stop cycle must end in the same state as the first.
        run.Do("click SelectBandMode/hostBandButton", "click SelectBandMode/hostingPanel/stopHostButton");  // a second time
        Assert.Equal("Band Host Stopped", mode.statusText.text);
        Assert.False(NetworkServer.active);
    }

    [Fact]
    public void ReenteringBandModeWhileHostingShowsTheHostingPanel()
    {
        using var run = Run(HostRun.FreePort());
        // Leaving for settings and coming back while the server runs must bring back the hosting
        // panel, not the choice buttons.
        run.Do("click SelectBandMode/hostBandButton", "load settings", "load BandMode");
        var mode = run.Find<SelectBandMode>();
        Assert.True(mode.hostingPanel.activeSelf);
        Assert.Equal("Band Host Running", mode.statusText.text);
        Assert.StartsWith("IP Address: ", mode.ipText.text);
    }

    [Fact]
    public void JoinNeedsAnAddressFailsWithNoHostAndCancelClearsThePanel()
    {
        using var run = Run(HostRun.FreePort());
        var mode = run.Find<SelectBandMode>();
        run.Do(Join, Connect);
        Assert.Equal("Enter the host IP address.", mode.statusText.text);

        run.Do(TypeIp, Connect);
        // Nothing listens on the fresh port, so the connect attempt ends in the disconnect
        // callback; five more seconds pass before the status and buttons are read.
        Until(() => run.Lines.Contains("OnClientDisconnect fired"));
        run.Do("wait 5");
        Assert.Equal("Disconnected or failed to connect. Please check IP address", mode.statusText.text);
        Assert.True(mode.connectButton.interactable && mode.cancelJoinButton.interactable && mode.hostBandButton.interactable);

        run.Do("click SelectBandMode/bandMemberPanel/cancelJoinButton");
        Assert.Equal("", mode.ipAddressInput.text);
        Assert.False(mode.bandMemberPanel.activeSelf);
    }

    [Fact]
    public void JoiningAHostShowsTheSessionsSong()
    {
        int port = HostRun.FreePort();
        using var run = Run(port);
        using var host = new Peer(port);
        // The peer hosts and sets the song; the member then expects title Intro, lyrics [00:01]One
        // and font size 64 from it.
        host.Do("load BandMode", "click SelectBandMode/hostBandButton",
            "call BandSession(Clone).SetSongData 1 Intro [00:01]One true 20 64 1", "show SelectBandMode/statusText");
        Until(() => host.Saw("Band Host Running") > 0);

        run.Do(Join, TypeIp, Connect);
        // Reaching BandJoinSetup with a BandSession instance present means the member has
        // connected and received the session.
        Until(() => run.Scene == "BandJoinSetup" && BandSession.instance != null);
        run.Do("wait 0.1");
        var slave = run.Find<BandSlavePlayer>();
        Assert.Equal("Intro", slave.songTitle.text);
        Assert.Equal("[00:01]One", slave.showLyrics.text);
        Assert.Equal(15f, slave.showLyrics.lineSpacing);
        Assert.Equal(64f, slave.showLyrics.fontSize);
        Assert.Equal((Color)slave.scroller.darkTextColor, slave.showLyrics.color);
        Assert.Equal(Color.white, slave.lyricsBackground.color);
    }

    [Fact]
    public void MembersFollowTheHostsSongAndLeaveWhenItStops()
    {
        int port = HostRun.FreePort();
        using var run = Run(port);
        using var host = new Peer(port);
        host.Do("load BandMode", "click SelectBandMode/hostBandButton");
        Until(() => host.Saw("OnClientConnect fired") > 0);
        run.Do(Join, TypeIp, Connect);
        Until(() => run.Scene == "BandJoinSetup" && BandSession.instance != null);
        run.Do("wait 0.1");
        host.Do("call BandSession(Clone).SetSongData 2 Verse [00:02]Two false 10 40 0",
            "call BandSession(Clone).SetPlaying true 5");
        Until(() => run.Find<BandSlavePlayer>().scroller.isRunning);
        var slave = run.Find<BandSlavePlayer>();
        Assert.Equal("Verse", slave.songTitle.text);
        Assert.Equal("[00:02]Two", slave.showLyrics.text);
        // The member's playback time is expected between 6 and 8 against the 5 sent, leaving room
        // for the time until its scroller runs.
        Assert.InRange(slave.scroller.currentTime, 6, 8);

        host.Do("click SelectBandMode/hostingPanel/stopHostButton");
        // Stopping the host sends the member back to the BandMode scene.
        Until(() => run.Scene == "BandMode");
    }

    [Fact]
    public void BandMessagesReachTheHostAndEveryMember()
    {
        int port = HostRun.FreePort();
        using var run = Run(port);
        // Here this process hosts and the peer is the member.
        run.Do("click SelectBandMode/hostBandButton", "add BandTestUI");
        using var member = new Peer(port);
        member.Do("load BandMode", Join, TypeIp, Connect);
        Until(() => member.Saw("[scene] BandJoinSetup") > 0);

        member.Do("add BandTestUI", "type BandTestUI/messageInput hello-band", "click BandTestUI/sendButton");
        // The member's message shows in the host's UI and in the member's own log.
        Until(() => run.Find<BandTestUI>().messageOutput.text == "hello-band");
        Until(() => member.Saw("Band message changed: hello-band") > 0);

        run.Do("type BandTestUI/messageInput from-host", "click BandTestUI/sendButton");
        // The host's own log line is there at once, with no polling.
        Assert.Contains("Band message changed: from-host", run.Lines);
        Until(() => member.Saw("Band message changed: from-host") > 0);
    }

    [Fact]
    public void SetupScreensStartStopConnectAndGoBack()
    {
        int port = HostRun.FreePort();
        using var run = Run(port);
        run.Do("add BandMessageUI", "click BandMessageUI/sendButton", "add BandHostSetup", "click BandHostSetup/startHostButton");
        // With no host started yet, sending reports that no session exists.
        Assert.Equal("BandSession not found", run.Find<BandMessageUI>().messageOutput.text);
        var setup = run.Find<BandHostSetup>();
        Assert.Equal("Band Host Running", setup.statusText.text);
        Assert.False(setup.startHostButton.interactable);

        using var member = new Peer(port);
        member.Do("load BandMode", "add BandJoinSetup", "type BandJoinSetup/ipAddressInput 127.0.0.1",
            "click BandJoinSetup/connectButton", "wait 0.5", "show BandJoinSetup/statusText", "click BandJoinSetup/backButton");
        // The member prints BandMode twice: once when it is loaded and again after the back
        // button.
        Until(() => member.Saw("Connected to Band Host") > 0 && member.Saw("[scene] BandMode") == 2);

        run.Do("click BandHostSetup/stopHostButton");
        Assert.Equal("Band Host Stopped", setup.statusText.text);
        Assert.True(setup.startHostButton.interactable);
        Assert.False(NetworkServer.active);
    }
}
