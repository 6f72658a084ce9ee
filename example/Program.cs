// The start: does the host program's part for one player. It plays BepInEx (the config folder,
// the plug-in on a GameObject) and the game (a run: the stand-in room loaded afresh), then runs
// frames until told to quit. Each line typed is input for the next frame: a key name (F6,
// DownArrow, Return, Escape, F7, F8, ...) is pressed, "click X Y" clicks the mouse at that screen
// point (1920x1080, from the bottom left), other text is typed; "show" prints the visible UI texts,
// "run" ends the run and starts the next one, "quit" ends. Two of these, with two config folders,
// are two players.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

string configDir = Path.GetFullPath(args.Length > 0 ? args[0] : "player1");
Directory.CreateDirectory(configDir);
BepInEx.Paths.ConfigPath = configDir;

var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<CloverPitCoop.Plugin>();
StandInGame.StartRun();

var lines = new ConcurrentQueue<string>();
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Enqueue(l); lines.Enqueue("quit"); }) { IsBackground = true }.Start();
Console.WriteLine($"Player with settings in {configDir}. Type a key name (F6, DownArrow, Return, Escape, F7, F8...), text to type, 'show', 'run' or 'quit'.");

var clock = Stopwatch.StartNew();
double last = 0;
bool between = false;
while (true)
{
    // The next run starts once a frame has passed between runs.
    if (between) { between = false; StandInGame.StartRun(); }
    // One line a frame, so each line is the input of its own frame.
    if (Time.frameCount > 2 && lines.TryDequeue(out var line))
    {
        string cmd = line.Trim();
        if (cmd == "quit") return;
        var click = Regex.Match(cmd, @"^click (\d+) (\d+)$");
        if (cmd == "show") Show();
        else if (cmd == "run") { StandInGame.EndRun(); between = true; }
        else if (click.Success) Input.Click(new Vector3(int.Parse(click.Groups[1].Value), int.Parse(click.Groups[2].Value), 0f));
        else if (Enum.TryParse(cmd, true, out KeyCode key) && !int.TryParse(cmd, out _))
        {
            Input.Press(key);
            if (key == KeyCode.Backspace) Input.Type("\b");
        }
        else Input.Type(line);
    }
    Steamworks.SteamClient.RunCallbacks();
    double now = clock.Elapsed.TotalSeconds;
    EngineLoop.RunFrame((float)(now - last));
    last = now;
    Thread.Sleep(30);
}

static void Show()
{
    var ui = GameObject.Find("CloverPitCoop.UI");
    if (ui == null) { Console.WriteLine("(no co-op UI yet)"); return; }
    foreach (var t in ui.GetComponentsInChildren<TMPro.TMP_Text>())
        if (t.enabled && t.text.Length > 0)
            Console.WriteLine($"[{t.name}] " + Regex.Replace(t.text, "<[^>]*>", "").Replace("\n", "\n         "));
}
