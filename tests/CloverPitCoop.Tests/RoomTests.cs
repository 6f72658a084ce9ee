/*
 * Checks that every run start rebuilds the partner's mirrored half of the room under "Room". It
 * also checks that configured furniture positions are applied, and that the F8 and F7 debug keys
 * dump the room and re-apply the layout.
 */
using CloverPitCoop;
using UnityEngine;
using Xunit;

public class RoomTests
{
    [Fact]
    public void EachRunBuildsThePartnerHalfAndPlacesTheFurniture()
    {
        Game.Start();
        // BuildId counts rebuilds, so one run start must raise it by exactly one.
        int builds = RoomLayout.BuildId;
        StandInGame.StartRun();
        Game.Frames(4);
        Assert.Equal(builds + 1, RoomLayout.BuildId);
        var half = RoomLayout.PartnerHalf;
        Assert.NotNull(half);
        Assert.Equal("Room", half.transform.parent.name);
        Assert.Equal(Plugin.Cfg.layout.atm.position, GameObject.Find("Room/ATM").transform.position);
        // The desk's copy stands across the seam at x = 4, mirrored from ours.
        var desk = GameObject.Find("Room/SLOT TABLE/Desk").transform;
        var copy = RoomLayout.CopyOf(desk);
        Assert.True(copy.IsChildOf(half.transform));
        // With the seam at 4, a desk at x = 1.5 has its copy at 8 - 1.5 = 6.5. The comparison is
        // to 3 decimal places.
        Assert.Equal(8f - desk.position.x, copy.position.x, 3);
    }

    [Fact]
    public void DebugKeysDumpTheRoomAndReapplyTheLayout()
    {
        Game.Start();
        Game.ClearLog();
        Input.Press(KeyCode.F8);
        Game.Frames(1);
        Assert.True(Game.Logged("=== Co-op room dump"));
        var atm = GameObject.Find("Room/ATM").transform;
        // The ATM is moved away so that the F7 re-apply has something to put back.
        atm.position = Vector3.zero;
        Input.Press(KeyCode.F7);
        Game.Frames(1);
        Assert.True(Game.Logged("layout re-applied"));
        Assert.Equal(Plugin.Cfg.layout.atm.position, atm.position);
    }
}
