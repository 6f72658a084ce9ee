using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using CloverPitCoop;
using UnityEngine;

/// <summary>The game with the mod loaded, as the start runs it: one per test process.</summary>
static class Game
{
    public static string ConfigDir { get; private set; }
    public static readonly List<string> Log = new List<string>();
    static bool _started;

    public static void Start()
    {
        if (_started) return;
        _started = true;
        BepInEx.Logging.ManualLogSource.LineLogged += (level, line) => { lock (Log) Log.Add(level + ": " + line); };
        ConfigDir = Directory.CreateTempSubdirectory("coop-test").FullName;
        Paths.ConfigPath = ConfigDir;
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
        StandInGame.StartRun();
        Frames(4);
    }

    public static CoopSession Session => CoopSession.Instance;

    /// <summary>A fresh run, with the room built for it.</summary>
    public static GameplayData NewRun()
    {
        Start();
        StandInGame.StartRun();
        Frames(4);
        return GameplayData.Instance;
    }

    /// <summary>The next run, through the game's step between runs: a frame passes with no run.</summary>
    public static GameplayData NextRun()
    {
        StandInGame.EndRun();
        Frames(1);
        return NewRun();
    }

    public static void Frames(int n, float dt = 1f / 60f)
    {
        for (int i = 0; i < n; i++)
        {
            Steamworks.SteamClient.RunCallbacks();
            EngineLoop.RunFrame(dt);
        }
    }

    /// <summary>Runs frames until the condition holds or the seconds (real time) pass.</summary>
    public static bool RunUntil(Func<bool> done, float seconds = 5f, Action eachFrame = null)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            eachFrame?.Invoke();
            if (done()) return true;
            Frames(1);
            Thread.Sleep(2);
        }
        return done();
    }

    public static bool Logged(string part) { lock (Log) return Log.Exists(l => l.Contains(part)); }
    public static void ClearLog() { lock (Log) Log.Clear(); }
}
