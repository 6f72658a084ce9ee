/*
 * Checks how the mod's JSON config is loaded, saved and overridden. TempFile gives each test a
 * file in a fresh temp directory. The last test instead edits the plugin's own file in
 * Game.ConfigDir while frames run, and restores it in finally. Host settings set through
 * SetHostShared replace the rules in memory only, and the file keeps its own values.
 */
using System.IO;
using CloverPitCoop;
using CloverPitCoop.Net;
using UnityEngine;
using Xunit;

public class ConfigTests
{
    /// <summary>
    /// Each call makes a new subdirectory, so tests never share a file. Passing null leaves no file
    /// on disk.
    /// </summary>
    static string TempFile(string text)
    {
        // Needed so the plugin's logging exists before Game.Logged is checked. Start does its work
        // only once per process.
        Game.Start();
        string path = Path.Combine(Directory.CreateTempSubdirectory("coop-cfg").FullName, "CloverPitCoop.json");
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void CommentsAreSkippedAndADeletedKeyKeepsItsDefault()
    {
        // The text mixes line and block comments and omits startingResourcesMultiplier and the
        // whole connection section. Omitted keys must come back as their defaults.
        string path = TempFile("// my settings\n{\n  /* harder debts */ \"rules\": { \"debtMultiplier\": 5 }, // five\n  \"ui\": { \"menuKey\": \"Insert\" }\n}\n");
        var c = CoopConfig.Load(path);
        Assert.Equal(5, c.rules.debtMultiplier);
        Assert.Equal(2, c.rules.startingResourcesMultiplier);
        Assert.Equal(KeyCode.Insert, CoopConfig.Key(c.ui.menuKey, KeyCode.F6));
        Assert.Equal(27777, c.connection.directPort);
        // Load writes the file back, with the omitted key restored and the edited value kept.
        string written = File.ReadAllText(path);
        Assert.Contains("\"startingResourcesMultiplier\": 2", written);
        Assert.Contains("\"debtMultiplier\": 5", written);
    }

    [Fact]
    public void AnUnreadableFileIsLeftAsItIsAndTheDefaultsAreUsed()
    {
        // The text is cut short and its multiplier is a string. Load falls back to all defaults
        // and leaves the file untouched, so the user's text survives.
        string path = TempFile("{ \"rules\": { \"debtMultiplier\": \"lots\" ");
        // Clearing first means the check at the end sees only this Load's message.
        Game.ClearLog();
        var c = CoopConfig.Load(path);
        Assert.Equal(2, c.rules.debtMultiplier);
        Assert.Equal("{ \"rules\": { \"debtMultiplier\": \"lots\" ", File.ReadAllText(path));
        Assert.True(Game.Logged("Config: could not read"));
    }

    [Fact]
    public void OutOfRangeValuesAreClampedAndOldDefaultsMigrated()
    {
        // Every value here is out of range or empty: the port, the blank address, a 70-character
        // password, the timeout, the screen size, yaw, scale and the seam gap.
        string path = TempFile(@"{
            ""connection"": { ""directPort"": 70000, ""directJoinAddress"": "" "", ""directPassword"": """ + new string('p', 70) + @""" },
            ""sync"": { ""partnerTimeoutSeconds"": 1, ""screenMaxSize"": 9000 },
            ""avatar"": { ""color"": { ""r"": 0.25, ""g"": 0.45, ""b"": 0.62, ""a"": 1 }, ""style"": ""skull"" },
            ""layout"": { ""wc"": { ""position"": { ""x"": 3, ""y"": 0, ""z"": -6 }, ""yaw"": 90, ""scale"": 9 }, ""wcSeamGap"": 7 }
        }");
        var c = CoopConfig.Load(path);
        // Expected results: the port is clamped to 65535, a blank address is replaced, the
        // password is cut to 64 characters, the timeout is raised to 3 and the screen size is cut
        // to 1024.
        Assert.Equal(65535, c.connection.directPort);
        Assert.Equal("127.0.0.1", c.connection.directJoinAddress);
        Assert.Equal(64, c.connection.directPassword.Length);
        Assert.Equal(3f, c.sync.partnerTimeoutSeconds);
        Assert.Equal(1024, c.sync.screenMaxSize);
        Assert.Equal(new AvatarSettings().color, c.avatar.color);
        Assert.Equal("capsule", c.avatar.style);
        Assert.Equal(0f, c.layout.wc.yaw);
        Assert.Equal(1f, c.layout.wc.scale);
        Assert.Equal(3f, c.layout.wcSeamGap);
        Assert.Contains("\"directPort\": 65535", File.ReadAllText(path));
    }

    [Fact]
    public void PanelEditsAreWrittenButTheHostsRulesNeverAre()
    {
        string path = TempFile(null);
        var c = CoopConfig.Load(path);
        int changes = 0;
        c.Changed += () => changes++;
        // A port of 0 is stored as 1. The two saves together raise Changed only once.
        c.SaveConnection("192.0.2.7", 0, "pw");
        c.SaveForceDisableDlc(false);
        string written = File.ReadAllText(path);
        Assert.Contains("\"directJoinAddress\": \"192.0.2.7\"", written);
        Assert.Contains("\"directPort\": 1", written);
        Assert.Contains("\"directPassword\": \"pw\"", written);
        Assert.Contains("\"forceDisableDlc\": false", written);
        Assert.Equal(1, changes);

        var host = new SharedSettings();
        host.rules.debtMultiplier = 9;
        // Sending identical host settings twice raises Changed just once more, giving a total of
        // 2.
        c.SetHostShared(ConfigJson.Write(host, false));
        c.SetHostShared(ConfigJson.Write(host, false));
        Assert.Equal(2, changes);
        Assert.Equal(9, c.rules.debtMultiplier);
        Assert.True(c.UsingHostSettings);
        // Reloading the file keeps the host's 9 in force and does not rewrite the file.
        c.ReloadFile();
        Assert.Equal(9, c.rules.debtMultiplier);
        Assert.Equal(written, File.ReadAllText(path));
        // Null drops the host settings, so the file's value of 2 returns.
        c.SetHostShared(null);
        Assert.Equal(2, c.rules.debtMultiplier);
    }

    [Fact]
    public void SavingTheFileWhileRunningReloadsItAndTheHostResendsItsRules()
    {
        using var p = PartnerPeer.LinkToHost("Bob");
        string path = Path.Combine(Game.ConfigDir, "CloverPitCoop.json");
        string before = File.ReadAllText(path);
        try
        {
            // Drops the Settings message sent while linking, so the later check sees only the
            // resend.
            p.Forget();
            // Both replacements depend on the writer's exact indentation. If that format changes,
            // Replace matches nothing and the waits below time out.
            File.WriteAllText(path, before.Replace("\"debtMultiplier\": 2", "\"debtMultiplier\": 4")
                                          .Replace("\"atm\": {\n            \"position\": {\n                \"x\": 4,", "\"atm\": {\n            \"position\": {\n                \"x\": 3.5,"));
            Assert.True(Game.RunUntil(() => Plugin.Cfg.rules.debtMultiplier == 4));
            Assert.Equal(3.5f, GameObject.Find("Room/ATM").transform.position.x, 3);
            Assert.True(Game.RunUntil(() => p.Has(MsgType.Settings)));
            // The sent rules are compact JSON, with no space after the colon, unlike the file.
            Assert.Contains("\"debtMultiplier\":4", p.Last(MsgType.Settings).ReadString());
        }
        finally
        {
            // Restores the file and waits for the reload, so later tests see a multiplier of 2
            // again.
            File.WriteAllText(path, before);
            Game.RunUntil(() => Plugin.Cfg.rules.debtMultiplier == 2);
        }
    }
}
