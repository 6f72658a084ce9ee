/*
 * Checks that the local station's live state reaches the partner's copy of the room. The test peer
 * echoes StationState back, so the session applies its own state to the mirrored half. Active
 * flags, sprites, particle emission and newly created clone children all carry over, and the slot
 * reels and pooled screen effects are mirrored through ScreenSymbols and ScreenEffect messages.
 */
using System.Linq;
using CloverPitCoop;
using CloverPitCoop.Net;
using UnityEngine;
using Xunit;

public class StationTests
{
    /// <summary>
    /// Path to the slot machine's screen canvas, whose children stand in for spawned coins.
    /// </summary>
    static Transform Canvas() => GameObject.Find("Room/SLOT TABLE/SlotMachine/Screen Rig/Screen Canvas").transform;

    static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        // SetParent with worldPositionStays false keeps the new child's local transform at its
        // defaults.
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    [Fact]
    public void OurStationIsMirroredOnThePartnersCopyIncludingNewClones()
    {
        Game.Start();
        StandInGame.StartRun();
        // A "Coin" child and a cleared glow sprite are set before the half is built, so the copy
        // starts from them.
        Child(Canvas(), "Coin");
        var glow = GameObject.Find("Room/Telephone/Light Glow").GetComponent<SpriteRenderer>();
        var lit = glow.sprite;
        glow.sprite = null;
        Game.Frames(4);
        using var p = PartnerPeer.LinkToHost("Bob");
        // The condition is always false, so the loop runs the full second, echoing every
        // StationState and resending status on each poll.
        Game.RunUntil(() => { p.EchoAll(MsgType.StationState); return false; }, 1f, () => p.Status());

        GameObject.Find("Room/Terminal").SetActive(false);
        glow.sprite = lit;
        var particles = GameObject.Find("Room/SLOT TABLE/SlotMachine/Particle System").GetComponent<ParticleSystem>();
        particles.Play();
        // Three new clones, the first two of them hidden, must reappear on the copy in the same
        // order with the same active flags.
        var clones = Enumerable.Range(0, 3).Select(i => Child(Canvas(), "Coin(Clone)")).ToArray();
        clones[0].gameObject.SetActive(false);
        clones[1].gameObject.SetActive(false);
        Game.RunUntil(() => { p.EchoAll(MsgType.StationState); return false; }, 1.5f, () => p.Status());

        // The Terminal copy is reached through the TrashBin copy's parent, which is the partner's
        // room root.
        Assert.False(RoomLayout.CopyOf(GameObject.Find("Room/TrashBin").transform).parent.Find("Terminal").gameObject.activeSelf);
        Assert.Equal("Light Glow", RoomLayout.CopyOf(glow.transform).GetComponent<SpriteRenderer>().sprite?.name);
        Assert.True(RoomLayout.CopyOf(particles.transform).GetComponent<ParticleSystem>().isEmitting);
        var copy = RoomLayout.CopyOf(Canvas());
        var made = Enumerable.Range(0, copy.childCount).Select(copy.GetChild).Where(t => t.name == "Coin(Clone)").ToArray();
        Assert.Equal(3, made.Length);
        Assert.Equal(new[] { false, false, true }, made.Select(t => t.gameObject.activeSelf));
    }

    [Fact]
    public void OurReelsAndScreenEffectsAreMirroredOnThePartnersScreen()
    {
        Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        Assert.True(Game.RunUntil(() => p.Has(MsgType.ScreenSymbols), 5f, () => p.Status()));
        p.Echo(MsgType.ScreenSymbols);
        var col = RoomLayout.CopyOf(SlotMachineScript.instance.columnsRectTr[2]);
        // Column 2's copy must gain three symbol renderers once the echoed symbols are applied.
        Assert.True(Game.RunUntil(() => col.GetComponentsInChildren<SkinnedMeshRenderer>().Length == 3, 5f, () => p.Status()));
        // Sorting by descending local y lists the symbols from top to bottom.
        Assert.Equal(new[] { "Symbol Clover", "Symbol Bell", "Symbol Diamond" },
            col.GetComponentsInChildren<SkinnedMeshRenderer>().OrderByDescending(r => r.transform.parent.localPosition.y).Select(r => r.sharedMaterial.name));

        var screenCam = SlotMachineScript.instance.GetComponentInChildren<Camera>();
        // The pooled coin effect is spawned 4 units in front of the screen camera, and this is
        // what makes the session send ScreenEffect.
        Panik.Spawn.FromPool("Effect Coins", screenCam.transform.position + new Vector3(0f, 0f, 4f), null);
        Assert.True(Game.RunUntil(() => p.Has(MsgType.ScreenEffect)));
        p.Echo(MsgType.ScreenEffect);
        Assert.True(Game.RunUntil(() => GameObject.Find("Partner Effect Coins") != null));
        var fx = GameObject.Find("Partner Effect Coins");
        Assert.True(fx.transform.IsChildOf(RoomLayout.PartnerHalf.transform));
        Assert.True(fx.GetComponentInChildren<ParticleSystem>().isPlaying);
    }
}
