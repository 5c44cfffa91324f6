// The host: the stand-in for Unity's player. It boots the first scene, runs the frame loop and takes
// the typed commands of DESIGN.md ("The host's commands") from standard input or a script file.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        string data = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH"), script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else if (args[i] == "--script" && i + 1 < args.Length) script = args[++i];
            else if (args[i] == "--realtime") Engine.Realtime = true;
            else { Console.Error.WriteLine("unknown option: " + args[i]); return 2; }
        }
        if (string.IsNullOrEmpty(data))
        {
            Console.Error.WriteLine("usage: host --data DIR [--script FILE] [--realtime] (or set UNITY_PERSISTENT_DATA_PATH)");
            return 2;
        }
        Directory.CreateDirectory(data);
        Engine.Reset(Path.GetFullPath(data));
        Scenes.Register();
        SceneManager.activeSceneChanged += (from, to) => Engine.Output("[scene] " + to.name);
        Engine.Boot("preloader");
        Commands.Frames();

        TextReader input = script != null ? new StreamReader(script) : Console.In;
        BlockingCollection<string> lines = null;
        if (Engine.Realtime && script == null)
        {
            // Frames go on at the wall clock's pace while the next line is awaited.
            lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = input.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        }
        while (true)
        {
            string line;
            if (lines == null) line = input.ReadLine();
            else if (!lines.TryTake(out line)) { if (lines.IsCompleted) line = null; else { Engine.Step(); continue; } }
            if (line == null || !Commands.Run(line) || Engine.QuitRequested) break;
        }
        Engine.Quit();
        return 0;
    }
}
