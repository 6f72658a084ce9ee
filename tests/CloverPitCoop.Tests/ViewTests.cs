/*
 * Checks what the partner's half shows. An avatar follows the partner camera pose, mirrored across
 * the seam, in every avatar style. Screen frames keep streaming after the charms arrive, and a
 * change in frame size frees the old read-back texture. Streamed frames are drawn on the copied
 * screen when screens are not rebuilt, and charms and the memory card are copied onto the
 * partner's store and deck box. With no partner, the half shows an untouched look.
 */
using System.Linq;
using CloverPitCoop;
using CloverPitCoop.Net;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class ViewTests
{
    static Color Pixel(RenderTexture rt)
    {
        // ReadPixels reads from the active render texture, so the previous active one is restored
        // afterwards.
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        var t = new Texture2D(1, 1);
        t.ReadPixels(new Rect(rt.width / 2, rt.height / 2, 1, 1), 0, 0);
        RenderTexture.active = prev;
        return t.GetPixel(0, 0);
    }

    /// <summary>The partner's charms, once copies are in it.</summary>
    static Transform Holder() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
        .FirstOrDefault(t => t.name == "Coop Partner Charms" && t.GetComponentsInChildren<MeshRenderer>().Length > 0);

    /// <summary>
    /// Material slot 1 of the slot machine carries the screen's render texture as _MainTex.
    /// </summary>
    static RenderTexture OurScreen() => (RenderTexture)SlotMachineScript.instance.meshRendererSlotMachine.sharedMaterials[1].GetTexture("_MainTex");

    [Fact]
    public void TheAvatarFollowsThePartnersCameraInEveryStyle()
    {
        Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        string style = Plugin.Cfg.avatar.style;
        try
        {
            foreach (var s in new[] { "capsule", "block", "skeleton", "suit" })
            {
                Plugin.Cfg.avatar.style = s;
                Game.NewRun();
                p.Send(MsgType.Status, w =>
                {
                    // A raw Status message whose last two fields are the partner's camera position
                    // and rotation.
                    w.Write(true); w.Write(3); w.Write(0L); w.WriteBig(100); w.Write(false); w.Write(false); w.Write(2);
                    w.Write(new Vector3(1f, 5f, 2f)); w.Write(Quaternion.Euler(10f, 30f, 0f));
                });
                Game.RunUntil(() => GameObject.Find("Coop Partner Avatar") != null);
                // 120 frames give the avatar time to settle on the pose.
                Game.Frames(120);
                var avatar = GameObject.Find("Coop Partner Avatar");
                Assert.NotNull(avatar);
                // Partner x = 1 is mirrored to 8 - 1 = 7, while y and z are kept.
                Assert.True((avatar.transform.position - new Vector3(7f, 5f, 2f)).magnitude < 0.05f, s + " at " + avatar.transform.position);
                // A yaw of 30 is mirrored to -30, which reads as 330.
                Assert.Equal(330f, avatar.transform.eulerAngles.y, 0);
                Assert.Equal("Bob", avatar.GetComponentInChildren<TMPro.TextMeshPro>(true).text);
                // Only the skeleton style has a "Skeleton" child.
                Assert.Equal(s == "skeleton", avatar.transform.Find("Skeleton") != null);
            }
        }
        finally { Plugin.Cfg.avatar.style = style; }
    }

    [Fact]
    public void ScreensKeepStreamingAfterTheCharmsArrive()
    {
        Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        p.Status();
        Assert.True(Game.RunUntil(() => p.Has(MsgType.Charms), 10f, () => p.Status()));
        // The charms are echoed back so that their copies exist before the test checks that frames
        // still arrive.
        Assert.True(p.Echo(MsgType.Charms));
        Assert.True(Game.RunUntil(() => GameObject.Find("Coop Partner Charms") != null, 5f, () => p.Status()));
        p.Forget();
        Assert.True(Game.RunUntil(() => p.Has(MsgType.ScreenFrame), 5f, () => p.Status()));
        Assert.Equal("SlotScreen", p.Last(MsgType.ScreenFrame).ReadString());

        // A new frame size frees the read-back texture of the old size.
        var first = AccessTools.FieldRefAccess<PartnerView, Texture2D>("_readback")(Game.Session.GetComponent<PartnerView>());
        Assert.False(first == null);
        Plugin.Cfg.sync.screenMaxSize = 64;
        try
        {
            p.Forget();
            Assert.True(Game.RunUntil(() => p.Has(MsgType.ScreenFrame), 5f, () => p.Status()));
            Game.Frames(1);
            // Unity's overloaded equality reports a destroyed object as null, so the old texture
            // has been freed.
            Assert.True(first == null);
        }
        finally { Plugin.Cfg.sync.screenMaxSize = 512; }
    }

    [Fact]
    public void WithoutRebuiltScreensTheStreamedFramesShowOnTheCopy()
    {
        Game.Start();
        // With screen rebuilding off, the copied screen shows the streamed frames, and the finally
        // block turns it back on.
        Plugin.Cfg.sync.rebuildPartnerScreen = false;
        try
        {
            Game.NewRun();
            // Their half takes its idle look before the partner links, as in a run already going.
            Game.Frames(90);
            using var p = PartnerPeer.LinkToHost("Bob");
            var ours = OurScreen();
            var prev = RenderTexture.active;
            RenderTexture.active = ours;
            // Our screen is cleared to red, so a red pixel on the copy can only come from an
            // echoed frame.
            GL.Clear(true, true, Color.red);
            RenderTexture.active = prev;
            Assert.True(Game.RunUntil(() => p.Has(MsgType.ScreenFrame), 10f, () => p.Status()));
            var copy = VisualCopy.PartnerScreens[ours];
            // Before the echo, the copy is not yet red.
            Assert.True(Pixel(copy).r < 0.1f);
            p.Echo(MsgType.ScreenFrame);
            Assert.True(Game.RunUntil(() => Pixel(copy).r > 0.8f));
            Assert.True(Pixel(copy).g < 0.2f);
            var machine = RoomLayout.CopyOf(SlotMachineScript.instance.meshRendererSlotMachine.transform).GetComponent<Renderer>();
            // The copied machine's material must use the streamed texture as its screen.
            Assert.Contains(machine.sharedMaterials, m => m.GetTexture("_MainTex") == copy);
        }
        finally { Plugin.Cfg.sync.rebuildPartnerScreen = true; Game.NewRun(); }
    }

    [Fact]
    public void ThePartnersCharmsShowOnTheirHalfAndUnknownOnesAsQuestionMarks()
    {
        Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        Assert.True(Game.RunUntil(() => p.Has(MsgType.Charms), 10f, () => p.Status()));
        // With LuckyCat's object destroyed, its echoed entry shows as the question-mark mesh, and
        // exactly one such mesh is expected.
        Object.DestroyImmediate(PowerupScript.GetPowerup_Quick(PowerupScript.Identifier.LuckyCat).gameObject);
        p.Echo(MsgType.Charms);
        Transform holder = null;
        Assert.True(Game.RunUntil(() => (holder = Holder()) != null, 5f, () => p.Status()));
        var store = GameObject.Find("Room/Store/Store Table Holder").transform;
        var copies = holder.GetComponentsInChildren<MeshRenderer>().Select(r => r.transform.position).ToList();
        // One charm copy sits 0.5 left of and 0.6 above the copied store table holder.
        Assert.Contains(copies, c => (c - (RoomLayout.CopyOf(store).position + new Vector3(-0.5f, 0.6f, 0f))).magnitude < 0.01f);
        Assert.Single(holder.GetComponentsInChildren<MeshFilter>(), f => f.sharedMesh == QuestionMark.Mesh);
    }

    [Fact]
    public void ThePartnersMemoryCardIsCopiedOntoTheirDeckBox()
    {
        Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        var holder = DeckBoxScript.instance.summonedCardHolder;
        CardScript.PoolSpawn(RunModifierScript.Identifier.card_03, 1f, holder);
        // Foil level 2 is stored for card_03 so that the Card message carries it after the id.
        Panik.Data.game.foilLevels[RunModifierScript.Identifier.card_03] = 2;
        Assert.True(Game.RunUntil(() => p.Last(MsgType.Card)?.ReadString() == "card_03", 10f, () => p.Status()));
        var card = p.Last(MsgType.Card);
        card.ReadString();
        Assert.Equal(2, card.ReadInt32());
        p.Echo(MsgType.Card);
        Assert.True(Game.RunUntil(() => GameObject.Find("Coop Partner Card") != null, 5f, () => p.Status()));
        var copy = GameObject.Find("Coop Partner Card");
        Assert.True(copy.transform.IsChildOf(RoomLayout.CopyOf(holder)));
        // Foil level 2 appears on the copy as a _FoilLevel1 value of 1, and a later level of 0 as
        // 0.
        Assert.Equal(1f, copy.GetComponentInChildren<Renderer>().sharedMaterial.GetFloat("_FoilLevel1"));

        p.Send(MsgType.Card, w => { w.Write("card_03"); w.Write(0); });
        Assert.True(Game.RunUntil(() => GameObject.Find("Coop Partner Card")?.GetComponentInChildren<Renderer>().sharedMaterial.GetFloat("_FoilLevel1") == 0f, 5f, () => p.Status()));
        Game.Frames(2);
        // The update reuses the copy rather than adding a second card, so the holder copy keeps
        // one child.
        Assert.Equal(1, RoomLayout.CopyOf(holder).childCount);
    }

    [Fact]
    public void WithNoPartnerTheirHalfLooksFresh()
    {
        Game.Start();
        Game.Session.Disconnect();
        Game.NewRun();
        // After 90 frames with no partner, the half shows the poster title key, an alarm count of
        // 0 / 7, the red button's off material and a giant number of "00".
        Game.Frames(90);
        var poster = GameObject.Find("Room/Poster Symbols/Text").transform;
        var copy = RoomLayout.CopyOf(poster).GetComponent<TMPro.TMP_Text>();
        Assert.Contains("SYMBOLS_POSTER_TITLE", copy.text);
        Assert.True(copy.enabled);
        var alarm = RoomLayout.CopyOf(((Component)ItemOrganizerScript.instance.alarmText).transform).GetComponent<TMPro.TMP_Text>();
        Assert.EndsWith(": 0 / 7", alarm.text);
        var button = RoomLayout.CopyOf(RedButtonScript.instance.buttonRenderer.transform).GetComponent<Renderer>();
        Assert.Same(RedButtonScript.instance.buttonMaterial_Off, button.sharedMaterial);
        var number = RoomLayout.CopyOf(GameObject.Find("Room/STATIC/Decorazioni Muro/Giant Number").transform);
        Assert.Equal("00", number.GetComponent<TMPro.TMP_Text>().text);
    }
}
