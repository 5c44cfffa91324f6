// Test helper: boots the host in this process on a fresh data folder and runs its typed commands,
// keeping every printed line so a test can read what a user would have seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class HostRun : IDisposable
{
    public readonly string Data;
    public readonly List<string> Lines = new List<string>();

    public HostRun(string data = null, Action<string> prepare = null)
    {
        Data = data ?? Path.Combine(Path.GetTempPath(), "hosttest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Data);
        prepare?.Invoke(Data);
        Engine.Output = l => { lock (Lines) Lines.Add(l); };
        Engine.Reset(Data);
        Scenes.Register();
        SceneManager.activeSceneChanged += (from, to) => Engine.Output("[scene] " + to.name);
        Engine.Boot("preloader");
        Commands.Frames();
    }

    /// <summary>Runs typed commands; returns the lines they printed.</summary>
    public List<string> Do(params string[] commands)
    {
        int from = Lines.Count;
        foreach (string c in commands) Commands.Run(c);
        lock (Lines) return Lines.Skip(from).ToList();
    }

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public string Scene => SceneManager.GetActiveScene().name;
    public string File(params string[] parts) => Path.Combine(new[] { Data }.Concat(parts).ToArray());
    public T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>(true);

    public void Dispose()
    {
        Engine.Quit();
        Engine.Reset(Data);
        Engine.Output = Console.WriteLine;
    }
}
