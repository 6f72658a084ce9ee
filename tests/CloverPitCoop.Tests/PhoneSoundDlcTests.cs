/*
 * Checks three synced features. For the phone, pick histories go out as PhoneHistory messages: a
 * ushort count, then int ids. Opening the phone shows the partner's picks, while SaveSnapshot and
 * the run keep our own list. For sound, one played sound crosses as a Sound message, and 30 echoed
 * copies play only up to maxSoundsPerSecond, shifted to the partner's half. For DLC, the
 * forced-off switch hides owned DLC until the panel turns it off and a new run starts.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CloverPitCoop;
using CloverPitCoop.Net;
using Panik;
using UnityEngine;
using Xunit;

public class PhoneSoundDlcTests
{
    [Fact]
    public void ThePartnersPhoneShowsTheirPicksWhileOursAreWhatGetsSaved()
    {
        var run = Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        var ours = new List<AbilityScript.Identifier> { AbilityScript.Identifier.ExtraRound };
        // Status each frame keeps the partner in a run. The first history is discarded, so the
        // second reflects the assigned list.
        Assert.True(Game.RunUntil(() => p.Has(MsgType.PhoneHistory), 5f, () => p.Status()));
        p.Forget();
        run.phoneAbilitiesPickHistory = ours;
        Assert.True(Game.RunUntil(() => p.Has(MsgType.PhoneHistory), 5f, () => p.Status()));
        var sent = p.Last(MsgType.PhoneHistory);
        Assert.Equal(1, sent.ReadUInt16());
        Assert.Equal((int)AbilityScript.Identifier.ExtraRound, sent.ReadInt32());
        p.Send(MsgType.PhoneHistory, w => { w.Write((ushort)2); w.Write((int)AbilityScript.Identifier.Reroll); w.Write((int)AbilityScript.Identifier.LuckUp); });
        Game.Frames(3);

        var phone = RoomLayout.CopyOf(ToyPhoneScript.instance.transform);
        var cam = CameraGame.firstInstance.myCamera.transform;
        // Places the camera 1 up and 2 back, looking at the phone, so E reaches it.
        cam.position = phone.position + new Vector3(0f, 1f, -2f);
        cam.LookAt(phone.position);
        Cursor.visible = false;
        try
        {
            // E is pressed each frame until the partner's list, still on its way, opens the phone.
            Assert.True(Game.RunUntil(ToyPhoneUIScript.IsEnabled, 5f, () => { if (!ToyPhoneUIScript.IsEnabled()) Input.Press(KeyCode.E); }));
            Assert.Equal(new[] { AbilityScript.Identifier.Reroll, AbilityScript.Identifier.LuckUp }, ToyPhoneUIScript.instance.shownPicks);
            Assert.Contains("Bob's voicemail (2 picked).", Game.Session.Toasts);
            // The phone shows the partner's picks, yet saving returns our list, and the same
            // instance remains after hanging up.
            Assert.Equal(ours, run.SaveSnapshot());
            ToyPhoneUIScript.instance.HangUp();
            Game.Frames(2);
            Assert.Same(ours, run.phoneAbilitiesPickHistory);
        }
        finally { Cursor.visible = true; ToyPhoneUIScript.instance.HangUp(); }
    }

    [Fact]
    public void SoundsCrossToThePartnersHalfWithinTheBudget()
    {
        Game.NewRun();
        using var p = PartnerPeer.LinkToHost("Bob");
        p.Status();
        Game.RunUntil(() => Game.Session.Partner.InRun);
        Sound.Play3D("SoundRedButton", new Vector3(1f, 3f, 3f), 10f, 1f, 1f, AudioRolloffMode.Linear);
        Assert.True(Game.RunUntil(() => p.Has(MsgType.Sound)));
        Assert.Equal("SoundRedButton", p.Last(MsgType.Sound).ReadString());

        Sound.Played.Clear();
        // Our own Sound message is sent back 30 times, as if the partner had played it.
        var ours = p.Got.FindLast(m => m[0] == (byte)MsgType.Sound);
        p.Forget();
        for (int i = 0; i < 30; i++) p.T.Send(ours);
        // The result is ignored. Two extra frames then confirm that no sounds beyond the budget
        // play.
        Game.RunUntil(() => Sound.Played.Count >= Plugin.Cfg.sync.maxSoundsPerSecond, 3f);
        Game.Frames(2);
        Assert.Equal(Plugin.Cfg.sync.maxSoundsPerSecond, Sound.Played.Count);
        var played = Sound.Played[0];
        // The x position moves by PartnerShiftFor of the original position, landing past SeamX.
        Assert.Equal(1f + RoomLayout.PartnerShiftFor(new Vector3(1f, 3f, 3f)), played.position.x, 3);
        Assert.True(played.position.x > RoomLayout.SeamX);
        Assert.Equal(Plugin.Cfg.sync.partnerSoundVolume, played.vol, 3);
        // Received sounds are not sent back again.
        Assert.False(p.Has(MsgType.Sound));
    }

    [Fact]
    public void ForcedOffDlcIsNotOwnedAndScoresAreNeverUploaded()
    {
        Game.NewRun();
        // Makes the platform report the DLC as owned. The finally block resets it.
        PlatformAPI.dlcOwnedForTests = true;
        try
        {
            Assert.True(Plugin.Cfg.rules.forceDisableDlc);
            Assert.True(Dlc.LocalOwns);
            // While forced off, the platform reports no DLC even though Dlc.LocalOwns is true.
            Assert.False(PlatformAPI.instance.OwnsDlc1_UnholyFusion());
            Assert.False(Dlc.LocalActive);

            PanelTests.Key(KeyCode.F6);
            PanelTests.Select("DLC: forced off");
            PanelTests.Key(KeyCode.Return);
            Assert.Contains(PanelTests.Visible(), t => t.StartsWith("> DLC: on for owners"));
            PanelTests.Key(KeyCode.Escape);
            Assert.Contains("\"forceDisableDlc\": false", File.ReadAllText(Path.Combine(Game.ConfigDir, "CloverPitCoop.json")));
            // Turning the switch off is saved at once, but ownership stays hidden until the next
            // run.
            Assert.False(PlatformAPI.instance.OwnsDlc1_UnholyFusion());
            Game.NextRun();
            Assert.True(StandInGame.DlcContentInRoom);
            Assert.True(Dlc.LocalActive);

            // Without ownership, the next run has no DLC content even with the switch on.
            PlatformAPI.dlcOwnedForTests = false;
            Game.NextRun();
            Assert.False(StandInGame.DlcContentInRoom);
        }
        finally
        {
            PlatformAPI.dlcOwnedForTests = false;
            // Restores the switch and starts a run, so later tests begin forced off.
            Plugin.Cfg.SaveForceDisableDlc(true);
            Game.NextRun();
        }
        // The highscore upload attempt returns false, and nothing is marked as uploaded.
        Assert.False(PlatformAPI.instance.Leaderboards_PlayerHighcoreSet_Try(1000));
        Assert.False(PlatformAPI.leaderboardUploaded);
    }
}
