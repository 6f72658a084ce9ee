/*
 * Drives the co-op panel with simulated keys and reads what it shows. Visible gathers the enabled,
 * non-empty texts under the UI object. Key presses one key and runs a frame so the panel handles
 * it. Select walks down to a labelled row, because the panel keeps its selection between openings.
 * The tests check that an open panel withholds input from the game, that kicking needs two clicks,
 * and that the status line follows the link.
 */
using System.Linq;
using CloverPitCoop;
using Panik;
using UnityEngine;
using Xunit;

public class PanelTests
{
    internal static string[] Visible() =>
        GameObject.Find("CloverPitCoop.UI").GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.enabled && t.text.Length > 0).Select(t => t.text).ToArray();

    internal static void Key(KeyCode k) { Input.Press(k); Game.Frames(1); }

    /// <summary>Moves down to the row whose label starts so; the panel keeps its selection between openings.</summary>
    internal static void Select(string label)
    {
        // The 20-step cap keeps the loop finite when the label never shows; the caller's assert
        // then fails.
        for (int i = 0; i < 20 && !Visible().Any(t => t.StartsWith("> " + label)); i++) Key(KeyCode.DownArrow);
    }

    [Fact]
    public void F6OpensThePanelWhichTakesKeysAndTypingWhileTheGameGetsNone()
    {
        Game.Start();
        Game.Session.Disconnect();
        Key(KeyCode.F6);
        Select("Host with Steam");
        Assert.Contains("> Host with Steam", Visible());
        Input.Press(KeyCode.E);
        // While the panel is open, E does not reach the game's controls. After Escape it does
        // again.
        Assert.False(Controls.ActionButton_PressedGet(0, Controls.InputAction.Interact, true));

        Key(KeyCode.DownArrow);
        Key(KeyCode.DownArrow);
        // Two characters typed and then two backspaces must leave the address as it was. The "5"
        // added next is saved when Escape closes the panel.
        Input.Type("0x");
        Game.Frames(1);
        Input.Type("\b\b");
        Game.Frames(1);
        Assert.Contains(Visible(), t => t.StartsWith("> Direct IP:   127.0.0.1") && !t.Contains("127.0.0.10"));
        Input.Type("5");
        Game.Frames(1);
        Key(KeyCode.Escape);
        Assert.DoesNotContain(Visible(), t => t.Contains("Direct IP"));
        Assert.Equal("127.0.0.15", Plugin.Cfg.connection.directJoinAddress);
        Input.Press(KeyCode.E);
        Assert.True(Controls.ActionButton_PressedGet(0, Controls.InputAction.Interact, true));
        // Restores the saved address for later tests.
        Plugin.Cfg.SaveConnection("127.0.0.1", Plugin.Cfg.connection.directPort, "");
    }

    [Fact]
    public void ThePlayersPageKicksOnlyOnTheSecondClick()
    {
        using var p = PartnerPeer.LinkToHost("Bob");
        Key(KeyCode.F6);
        Select("Players");
        Key(KeyCode.Return);
        Assert.Contains(Visible(), t => t.Contains("Partner:  Bob"));
        Key(KeyCode.DownArrow);
        // The first Return only arms the kick, and the link survives until the second.
        Key(KeyCode.Return);
        Assert.Contains("> Kick: click again to confirm", Visible());
        Assert.True(Game.Session.IsLinked);
        Key(KeyCode.Return);
        Assert.False(Game.Session.IsLinked);
        Assert.Contains(Visible(), t => t.Contains("Kicked Bob."));
        Key(KeyCode.Escape);
        Key(KeyCode.F6);
        Assert.DoesNotContain(Visible(), t => t.Contains("Close"));
    }

    [Fact]
    public void TheStatusLineFollowsTheLink()
    {
        Game.Start();
        Game.Session.Disconnect();
        Game.Frames(1);
        Assert.Contains("<color=#888>CO-OP  not connected (F6)</color>", Visible());
        using var p = PartnerPeer.LinkToHost("Bob");
        // The partner's Status message feeds the rounds-left count and the key marker on the
        // status line.
        p.Status(roundsLeft: 5, key: true);
        Game.RunUntil(() => Game.Session.Partner.RoundsLeft == 5);
        Game.Frames(1);
        Assert.Contains("<color=#7CD957>CO-OP</color>  with Bob  |  their rounds left: 5  |  has key", Visible());
    }
}
