/*
 * Exercises the host's account sign-in panel and its session telemetry against a separate
 * web-service process. Server picks a free loopback port and sets UNITY_URL_REDIRECT so that the
 * accounts and telemetry base URLs both point at that port. It can also launch Servers.dll there
 * through dotnet and keeps its stdout lines for assertions. Tests create the Server before the
 * HostRun, so the variable is already set when the host starts; with start false only the redirect
 * is set, and nothing listens on the port. Server.Dispose kills the process, deletes its telemetry
 * file and clears the variable, and the last test reuses one data folder across two host runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

public class AccountServiceTests
{
    const string Panel = "AccountSettings/loginPanel/";

    // The web-service stand-in as a process on a free loopback port; the host's redirect points at it.
    sealed class Server : IDisposable
    {
        public readonly int Port = HostRun.FreePort();
        /// <summary>
        /// A GUID in the name gives each server its own telemetry output file, which Dispose
        /// deletes.
        /// </summary>
        public readonly string TelemetryFile = Path.Combine(Path.GetTempPath(), "telemetry-" + Guid.NewGuid().ToString("N") + ".jsonl");
        public readonly List<string> Lines = new List<string>();
        readonly Process process;

        public Server(bool start = true)
        {
            // The redirect is set even when start is false, so the host's requests reach a port
            // with nothing listening; the connection-error and offline-session tests rely on this.
            Redirect(Port);
            if (!start) return;
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Servers.dll"), "--port", Port.ToString(), "--telemetry-file", TelemetryFile })
                info.ArgumentList.Add(a);
            process = Process.Start(info);
            // Output arrives on another thread, so lines are added under the same lock that
            // WaitFor and the tests take.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Assert.True(WaitFor("listening"), "server did not start");
        }

        public bool WaitFor(string text)
        {
            // 200 polls 50 ms apart give up after about 10 seconds.
            for (int i = 0; i < 200; i++)
            {
                lock (Lines) if (Lines.Any(l => l.Contains(text))) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        static void Redirect(int port) => Environment.SetEnvironmentVariable("UNITY_URL_REDIRECT",
            $"https://accounts.example=http://127.0.0.1:{port},https://telemetry.example=http://127.0.0.1:{port}");

        public void Dispose()
        {
            // process is null when start was false; WaitForExit follows Kill so the process has
            // ended before its telemetry file is deleted.
            if (process != null && !process.HasExited) process.Kill();
            process?.WaitForExit();
            process?.Dispose();
            File.Delete(TelemetryFile);
            Environment.SetEnvironmentVariable("UNITY_URL_REDIRECT", null);
        }
    }

    static string Message(HostRun run) => run.Find<AccountSettings>().message.text;

    [Fact]
    public void PanelOpensAndClosesAndEmptyFieldsSendNothing()
    {
        using var server = new Server();
        using var run = new HostRun();
        var account = run.Find<AccountSettings>();
        run.Do("click AccountSettings/activationButton");
        Assert.True(account.loginPanel.activeSelf);
        run.Do("type " + Panel + "emailInput a@b.c", "click " + Panel + "signInButton");
        Assert.Equal("Please enter your email and password.", Message(run));
        // An email of only a space counts as empty, as the repeated message shows.
        run.Do("type " + Panel + "emailInput  ", "type " + Panel + "passwordInput secret", "click " + Panel + "signInButton");
        Assert.Equal("Please enter your email and password.", Message(run));
        run.Do("click " + Panel + "cancelButton");
        Assert.False(account.loginPanel.activeSelf);
        Assert.Equal("", Message(run));
        lock (server.Lines) Assert.DoesNotContain(server.Lines, l => l.Contains("POST"));
    }

    [Fact]
    public void SignInIsRefusedByTheStandInAndTheAccountStaysFree()
    {
        using var server = new Server();
        using var run = new HostRun();
        string before = File.ReadAllText(run.File("Playlists", "settings.json"));
        var fsm = run.Find<FileSystemManager>();
        run.Do("click AccountSettings/activationButton", "type " + Panel + "emailInput a@b.c",
            "type " + Panel + "passwordInput secret", "click " + Panel + "signInButton", "wait 0.1");
        // The server logs the request with the password masked and the hwid taken from
        // FileSystemManager.
        Assert.True(server.WaitFor("POST /V3Validation.php email=a@b.c password=*** hwid=" + fsm.hwid));
        Assert.Equal("This licence server is a local stand-in: it validates no accounts.", Message(run));
        Assert.True(run.Find<AccountSettings>().loginPanel.activeSelf);
        Assert.Equal(before, File.ReadAllText(run.File("Playlists", "settings.json")));
        Assert.Equal("free", fsm.accountType);
    }

    [Fact]
    public void SignInWithTheStandInDownIsAConnectionError()
    {
        using var down = new Server(start: false);
        using var run = new HostRun();
        var lines = run.Do("click AccountSettings/activationButton", "type " + Panel + "emailInput a@b.c",
            "type " + Panel + "passwordInput secret", "click " + Panel + "signInButton", "wait 0.1");
        Assert.Contains("LOGIN HTTP result=ConnectionError", lines);
        Assert.Equal("Connection error. Please try again.", Message(run));
    }

    [Fact]
    public void LinksArePrinted()
    {
        using var run = new HostRun();
        var lines = run.Do("click AccountSettings/activationButton", "click " + Panel + "newAccountButton", "call AccountSettings.OpenPrivacyPolicy", "call AccountSettings.OpenEULA");
        Assert.Equal(new[] { "[open-url] https://accounts.example/login.php", "[open-url] https://accounts.example/legal/Privacy",
            "[open-url] https://accounts.example/legal/EULA" }, lines.Where(l => l.StartsWith("[open-url]")));
    }

    [Fact]
    public void SessionFilesAreKeptWhileTheIngestIsDownAndFlushedWhenItAnswers()
    {
        string data;
        string[] sessions;
        using (new Server(start: false))
        using (var run = new HostRun(prepare: d => File.WriteAllText(Path.Combine(d, "session_1700000000_old1.json"), "{\"session_id\":\"old1\"}\n")))
        {
            data = run.Data;
            // After 31 s in the player scene, the new session file holds a scene_seconds entry
            // beginning with player-3, which is checked below.
            run.Do("load player", "wait 31", "load settings");
            sessions = Directory.GetFiles(data, "session_*.json").Select(Path.GetFileName).ToArray();
            Assert.Contains("session_1700000000_old1.json", sessions);
            // The prepared old session and this run's own one both stay on disk while uploads
            // fail.
            Assert.Equal(2, sessions.Length);
        }
        string own = File.ReadAllText(Path.Combine(data, sessions.Single(s => !s.Contains("old1"))));
        Assert.Contains("\"scene_seconds\":\"player-3", own);

        // A second run on the same data folder with the server up sends both stored sessions, one
        // line each, and removes their files.
        using var server = new Server();
        using (new HostRun(data))
        {
            Assert.Empty(Directory.GetFiles(data, "session_*.json"));
            var lines = File.ReadAllLines(server.TelemetryFile);
            Assert.Equal(2, lines.Length);
            Assert.Contains("{\"session_id\":\"old1\"}", lines);
            Assert.Contains(own, lines);
        }
    }
}
