/*
 * Covers plugin start-up in two ways. Inside this process, loading the game writes a JSON config
 * with the default menu key. It also patches the gameplay start method under the plugin's Harmony
 * id and creates a session object that carries the co-op UI. A separate example process, given a
 * config with enabled set to false, must report that co-op is disabled and print none of the load,
 * room or UI names.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using CloverPitCoop;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadingWritesTheDefaultsPatchesTheGameAndMakesTheSession()
    {
        Game.Start();
        string file = Path.Combine(Game.ConfigDir, "CloverPitCoop.json");
        Assert.Contains("\"menuKey\": \"F6\"", File.ReadAllText(file));
        var start = AccessTools.Method(typeof(GameplayMaster), "Start");
        // GetPatchInfo lists the Harmony owner ids of all patches on the method, and the plugin's
        // Guid must be one of them.
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(start).Owners);
        Assert.NotNull(Game.Session);
        Assert.NotNull(Game.Session.GetComponent<CoopUI>());
    }

    [Fact]
    public void DisabledInTheConfigNothingIsPatched()
    {
        // A fresh temporary directory keeps this config apart from the one the in-process start
        // writes.
        string dir = Directory.CreateTempSubdirectory("coop-off").FullName;
        File.WriteAllText(Path.Combine(dir, "CloverPitCoop.json"), "{ \"general\": { \"enabled\": false } }");
        string exe = Path.Combine(Path.GetDirectoryName(typeof(PluginTests).Assembly.Location), "CloverPitCoop.Example.dll");
        // The example runs in its own dotnet process with the config directory as argument, so its
        // patching cannot touch this process, and its stdin and stdout are redirected to drive and
        // read it.
        var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{exe}\" \"{dir}\"") { RedirectStandardInput = true, RedirectStandardOutput = true });
        // F6 is the default menu key, and quit ends the program so that ReadToEnd returns.
        p.StandardInput.WriteLine("F6");
        p.StandardInput.WriteLine("quit");
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(20000));
        Assert.Contains("Co-op disabled in config.", output);
        Assert.DoesNotContain("loaded", output);
        Assert.DoesNotContain("RoomLayout", output);
        Assert.DoesNotContain("CoopUI", output);
    }
}
