/*
 * Keeps one persistent co-op link between two players. A single hidden object, created once, holds
 * the current transport and polls it every frame, then routes each incoming message by its leading
 * type byte to the matching sync component or rule handler. A link counts as live only after a
 * Hello is accepted; until then only Hello and join denials are processed. After that, a periodic
 * Status both shares state and serves as a heartbeat whose absence unlinks the partner. Hosting,
 * joining, kicking, banning and DLC denials all reset shared partner state, queued actions and
 * borrowed host rules through Disconnect or Unlink.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BigInteger = System.Numerics.BigInteger;
using CloverPitCoop.Net;
using UnityEngine;

namespace CloverPitCoop;

/// <summary>
/// Singleton component: the static Instance is set only by Create, and other modules reach the
/// session through it.
/// </summary>
internal class CoopSession : MonoBehaviour
{
    public static CoopSession? Instance { get; private set; }

    public ITransport? Transport { get; private set; }
    /// <summary>
    /// Set only when HandleUnsafe accepts a Hello, and cleared by Unlink or Disconnect. It is what
    /// separates a raw transport connection from a linked partner.
    /// </summary>
    public bool HelloReceived { get; private set; }
    /// <summary>
    /// Remove-by-kind. Sent to the peer so they understand why, and on a ban the
    /// already-connected link is dropped right away (the pre-connect deny alone
    /// would only bite them on the NEXT Steam invite).
    /// </summary>
    public enum RemoveKind
    {
        Kick,
        BanSession,
        BanPermanent
    }

    /// <summary>
    /// Static gate for other modules: false whenever there is no session, no connected transport,
    /// or no accepted Hello yet.
    /// </summary>
    public static bool Active => Instance != null && Instance.IsLinked;
    public static bool IsHost => Instance?.Transport?.IsHost == true;
    public bool IsLinked => Transport != null && Transport.IsConnected && HelloReceived;
    /// <summary>
    /// Replaced with a fresh object on every unlink, so any reference taken earlier keeps the
    /// previous partner's values.
    /// </summary>
    public PartnerState Partner { get; private set; } = new();

    /// <summary>Both you and your partner have a run in progress this instant.</summary>
    public bool BothInRun => IsLinked && LocalInRun && Partner.InRun
                             && Time.unscaledTime - Partner.LastStatusTime < 10;

    /// <summary>You have a run in progress right now.</summary>
    public static bool LocalInRun => GameplayMaster.instance != null && GameplayData.Instance != null;

    public bool PartnerDied;

    /// <summary>True while applying a partner's copy, so nothing here sends the same thing back.</summary>
    public static bool ApplyingRemote;

    /// <summary>
    /// Unscaled-time deadlines: the next Hello retry, the next Status send, and when the toast list
    /// stops showing.
    /// </summary>
    private float _nextHello, _nextStatus, _toastUntil;
    private bool _steamHooked;
    private float _nextSteamHookTry;
    /// <summary>
    /// Actions waiting for a safe moment; anyPhase marks ones that may run even when GameRules
    /// reports an unsafe phase. Defer caps the list at 64.
    /// </summary>
    private readonly List<(Action act, bool anyPhase)> _deferred = new();
    /// <summary>
    /// Makes the version-mismatch toast appear once per connection; only Disconnect resets it,
    /// Unlink does not.
    /// </summary>
    private bool _versionWarned;
    private readonly List<string> _toasts = new();
    /// <summary>
    /// Times of the last DLC denial and last relink, started far in the past so the first of each
    /// passes its three-second throttle.
    /// </summary>
    private float _lastDeny = -999f, _lastRelink = -999f;

    /// <summary>
    /// Reason code written first in a JoinDenied payload; any other code is shown to the joiner as
    /// a plain refusal.
    /// </summary>
    public const byte JoinDeniedDlcCard = 1;

    /// <summary>
    /// A second call returns at once. The object survives scene loads and is hidden, and every sync
    /// component is attached to it, so they all share its lifetime.
    /// </summary>
    public static void Create()
    {
        if (Instance != null) return;

        var go = new GameObject("CloverPitCoop.Session");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        Instance = go.AddComponent<CoopSession>();
        // Later config changes reach a linked partner through OnConfigChanged, but only when this
        // side is host.
        Plugin.Cfg.Changed += Instance.OnConfigChanged;

        go.AddComponent<CoopUI>();
        go.AddComponent<SharedEconomy>();
        go.AddComponent<PartnerView>();
        go.AddComponent<StationSync>();
        go.AddComponent<SlotScreenSync>();
        go.AddComponent<RunSync>();
        go.AddComponent<PartnerPhone>();
    }

    /// <summary>
    /// Hooks Steam invites once Steam is available, trying again every two seconds until then.
    /// </summary>
    private void TryHookSteam()
    {
        // Runs every frame from Update; this return limits attempts to one per two seconds and
        // stops them for good once hooked.
        if (_steamHooked || Time.unscaledTime < _nextSteamHookTry) return;
        _nextSteamHookTry = Time.unscaledTime + 2f;
        try
        {
            // Returning here leaves _steamHooked false, so another attempt follows two seconds
            // later.
            if (!SteamTransport.SteamAvailable) return; 
            Steamworks.SteamFriends.OnGameLobbyJoinRequested += OnSteamJoinRequested;
            _steamHooked = true;
            Plugin.Log.LogInfo("Co-op: Steam invites hooked.");
        }
        catch (Exception e)
        {
            // A thrown hook also counts as done, so a failing Steam setup is logged once instead
            // of every two seconds.
            _steamHooked = true;
            Plugin.Log.LogWarning($"Steam join hook unavailable: {e.Message}");
        }
    }

    /// <summary>
    /// Tears down any existing link first. SayHello fires when the Steam transport reports a
    /// partner, and Update keeps resending Hello every second until one is accepted.
    /// </summary>
    public void HostSteam()
    {
        Disconnect();
        var steam = SteamTransport.Host();
        steam.PartnerFound += SayHello;
        Transport = steam;
    }

    /// <summary>
    /// Does nothing unless the current transport is a Steam one.
    /// </summary>
    public void InviteSteamFriend() => (Transport as SteamTransport)?.InviteOverlay();

    private void OnSteamJoinRequested(Steamworks.Data.Lobby lobby, Steamworks.SteamId friend)
    {
        // Both the requesting friend and the lobby owner are checked, using ban-list keys made of
        // "steam:" plus the numeric id.
        if (BanList.IsBanned("steam:" + friend.Value) || BanList.IsBanned("steam:" + lobby.Owner.Id.Value))
        {
            Toast("That player is on your ban list.");
            return;
        }
        Plugin.Log.LogInfo($"Steam: join requested for lobby {lobby.Id}");
        Disconnect();
        var steam = SteamTransport.Join(lobby);
        steam.PartnerFound += SayHello;
        Transport = steam;
    }

    /// <summary>
    /// Remove whoever's connected. A ban lives in the local ban list and takes
    /// effect on the next connection attempt; for a session ban that list is
    /// cleared when that session ends.
    /// </summary>
    public void RemovePartner(RemoveKind kind)
    {
        // The steps run in this order: record the ban, send the Kick message with its reason text,
        // reset the local link, and half a second later drop the partner at transport level so the
        // message can leave first.
        if (Transport == null) return;
        string pid = Transport.PartnerId, pname = Partner.Name;
        if (kind != RemoveKind.Kick)
        {
            if (kind == RemoveKind.BanSession) BanList.BanSession(pid);
            else BanList.BanPermanent(pid, pname);
            // With no partner id, the toast reports that this amounted only to a kick.
            if (string.IsNullOrEmpty(pid)) Toast("Couldn't tell who they are, so only kicked them.");
        }
        var (ms, bw) = Msg.Begin(MsgType.Kick);
        bw.Write(kind == RemoveKind.Kick ? "kicked" : kind == RemoveKind.BanSession ? "banned for this session" : "banned");
        Send(ms);
        // Captured before a joiner's Transport is nulled below, so DropSoon still acts on the
        // right object.
        var t = Transport;
        // Unlink runs only for a linked partner; a connection that never sent a Hello is just
        // dropped.
        if (HelloReceived) Unlink(kind == RemoveKind.Kick ? $"Kicked {pname}." : $"Banned {pname}" + (kind == RemoveKind.BanPermanent ? "." : " for this session."));
        StartCoroutine(DropSoon(t));
        /* the host keeps listening, the joiner lets go */
        if (!t.IsHost) Transport = null;
    }

    /// <summary>Let the kick message leave, catching a bad transport rather than the whole mod.</summary>
    private IEnumerator DropSoon(ITransport? t)
    {
        // Uses unscaled time, so the half-second wait also passes while the game is paused or
        // slowed.
        float until = Time.unscaledTime + 0.5f;
        while (Time.unscaledTime < until) yield return null;
        try
        {
            // A host keeps its transport and only drops the partner, while a joiner disposes the
            // whole transport.
            if (t!.IsHost) t.DropPartner();
            else t.Dispose();
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Dropping partner: " + ex.Message); }
    }

    /// <summary>Turn away a joiner whose DLC card the host doesn't own.</summary>
    public void DenyForDlc(string who, RunModifierScript.Identifier card)
    {
        if (Transport == null || !IsHost) return;
        // Repeated Hellos from one joiner would each trigger a denial; this allows at most one per
        // three seconds. For example, a denial at 10.0 s blocks one at 12.5 s, while one at 13.1 s
        // goes out.
        if (Time.unscaledTime - _lastDeny < 3f) return;
        _lastDeny = Time.unscaledTime;
        var (ms, bw) = Msg.Begin(MsgType.JoinDenied);
        // Payload is the reason code, then the card identifier as text, which the joiner parses
        // back in the JoinDenied case.
        bw.Write(JoinDeniedDlcCard);
        bw.Write(card.ToString());
        Send(ms);
        string why = who + " can't join: your memory card \"" + Dlc.CardLabel(card)
            + "\" is from the Unholy Fusion DLC, and they don't own it.";
        if (HelloReceived) Unlink(why); else Toast(why);
        /* Hold the connection open long enough for the denial to arrive first. */
        StartCoroutine(DropSoon(Transport));
    }

    /// <summary>
    /// Both direct modes pass the configured direct password. No PartnerFound hook is added here,
    /// so the first Hello comes from Update's retry once the transport reports connected.
    /// </summary>
    public void HostDirect(int port)
    {
        Disconnect();
        Transport = TcpTransport.Host(port, Plugin.Cfg.connection.directPassword);
    }

    public void JoinDirect(string ip, int port)
    {
        Disconnect();
        Transport = TcpTransport.Join(ip, port, Plugin.Cfg.connection.directPassword);
    }

    /// <summary>
    /// Resets the partner side but keeps the transport, so a host can go on listening.
    /// </summary>
    private void Unlink(string why)
    {
        HelloReceived = false;
        PartnerDied = false;
        GameRules.ResetDoor();
        _deferred.Clear();
        Partner = new PartnerState();
        Plugin.Cfg.SetHostShared(null); // back to your own rules and layout
        Toast(why);
    }

    /// <summary>
    /// Full teardown: disposes the transport (logging instead of throwing on failure) and resets
    /// everything Unlink does, plus the version warning. Every host and join method starts with it,
    /// so only one transport exists at a time.
    /// </summary>
    public void Disconnect()
    {
        if (Transport != null)
        {
            try { Transport.Dispose(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Disconnect: " + ex.Message); }
        }
        Transport = null;
        HelloReceived = false;
        Plugin.Cfg?.SetHostShared(null);
        PartnerDied = false;
        GameRules.ResetDoor();
        _deferred.Clear();
        Partner = new PartnerState();
        _versionWarned = false;
    }

    private void Update()
    {
        // Order each frame: Steam hook retry, receive, Hello retry, liveness check, Status send,
        // then at most one deferred action.
        TryHookSteam();
        if (Transport == null) return;

        // Poll hands each received message to Handle; a transport failure is logged and the frame
        // carries on.
        try { Transport.Poll(Handle); }
        catch (Exception e) { Plugin.Log.LogError("Receive error: " + e); }
        // A message may have ended the link (a Kick or a denial on a joiner).
        if (Transport == null) return;

        float now = Time.unscaledTime;
        // Steam transports get Hellos even before reporting connected; other transports get them
        // only once connected.
        if (!HelloReceived && now >= _nextHello && (Transport.IsConnected || Transport is SteamTransport))
        {
            _nextHello = now + 1f;
            SayHello();
        }

        /* Decide whether the link is alive. */
        if (HelloReceived)
        {
            // Silence counts only once a status time has been recorded, and accepting a Hello
            // records one. A partner whose Status stops for longer than the configured timeout is
            // therefore unlinked even while the transport still looks connected.
            bool wentSilent = Partner.LastStatusTime > 0 &&
                              now - Partner.LastStatusTime > Plugin.Cfg.sync.partnerTimeoutSeconds;
            if (!Transport.IsConnected || wentSilent)
                Unlink(Transport.IsConnected ? $"{Partner.Name} stopped responding." : $"{Partner.Name} disconnected.");
        }

        if (IsLinked && now >= _nextStatus)
        {
            // The interval is the inverse of the configured rate: at 4 per second, the next Status
            // is due 0.25 s later.
            _nextStatus = now + 1f / Plugin.Cfg.sync.statusPerSecond;
            SendStatus();
        }

        RunDeferred();
    }

    /// <summary>
    /// Queue an action to retry once the game is in a state where applying it is safe.
    /// </summary>
    public void Defer(Action a, bool anyPhase = false)
    {
        // Once 64 actions are queued, the new action is discarded and the older ones stay.
        if (_deferred.Count >= 64)
        {
            Plugin.Log.LogWarning("Co-op: too many queued partner actions, dropping one.");
            return;
        }
        _deferred.Add((a, anyPhase));
    }

    private void RunDeferred()
    {
        // Nothing runs outside a run; queued actions wait until LocalInRun is true.
        if (_deferred.Count == 0 || !LocalInRun) return;
        bool safe = GameRules.IsSafeToApplyRemote();
        // At most one action runs per frame. The first eligible entry is removed before it runs,
        // so one that throws is dropped, not retried. In an unsafe phase only anyPhase entries
        // qualify: with [A normal, B anyPhase], B runs and A waits.
        for (int i = 0; i < _deferred.Count; i++)
        {
            if (!safe && !_deferred[i].anyPhase) continue;
            var a = _deferred[i].act;
            _deferred.RemoveAt(i);
            try { a(); } catch (Exception e) { Plugin.Log.LogError("Applying partner action failed: " + e); }
            return;
        }
    }

    public void Toast(string text)
    {
        // Only the newest maxToasts messages are kept, and each new toast restarts the display
        // timer for the whole list.
        _toasts.Add(text);
        while (_toasts.Count > Plugin.Cfg.ui.maxToasts) _toasts.RemoveAt(0);
        _toastUntil = Time.unscaledTime + Plugin.Cfg.ui.toastSeconds;
        Plugin.Log.LogInfo($"[toast] {text}");
    }

    /// <summary>
    /// After the timer runs out the list reads as empty, though its strings stay until newer toasts
    /// push them out.
    /// </summary>
    public IReadOnlyList<string> Toasts => Time.unscaledTime < _toastUntil ? _toasts : Array.Empty<string>();

    /* ---- helpers for other modules ---- */

    public void Send(MemoryStream ms, bool bulk = false)
    {
        // Does nothing without a transport. The stream's full contents are sent, and failures are
        // logged, not thrown.
        if (Transport == null) return;
        try { Transport.Send(ms.ToArray(), bulk); }
        catch (Exception e) { Plugin.Log.LogWarning("Send failed: " + e.Message); }
    }

    /// <summary>
    /// Host: push the shared rules to the partner now.
    /// </summary>
    public void SendSettings()
    {
        // The receiver applies the JSON only when it is not host, and ignores strings longer than
        // 65536 characters.
        if (!IsHost || !IsLinked) return;
        var (ms, bw) = Msg.Begin(MsgType.Settings);
        bw.Write(Plugin.Cfg.SharedJson());
        Send(ms);
    }

    private void OnConfigChanged()
    {
        if (IsHost && IsLinked) SendSettings();
    }

    /// <summary>
    /// Introduce yourself along with your mod version and whether you own the DLC.
    /// </summary>
    private void SayHello()
    {
        // The field order (name, version string, DLC flag) must match the reads in the Hello case,
        // which stops before the DLC flag on a version mismatch.
        var (ms, bw) = Msg.Begin(MsgType.Hello);
        bw.Write(LocalName());
        bw.Write(Plugin.Version);
        bw.Write(Dlc.LocalOwns);
        Send(ms);
    }

    /// <summary>
    /// Your Steam persona name, or the system user name when Steam isn't available.
    /// </summary>
    private static string LocalName()
    {
        // Any exception from Steam falls through to the operating-system user name.
        try { if (SteamTransport.SteamAvailable) return Steamworks.SteamClient.Name; }
        catch { }
        return Environment.UserName;
    }

    private void SendStatus()
    {
        // The field order must match the Status case exactly: in-run flag, rounds left, debt
        // index, debt, door key, ready-to-die, phase, then camera position and rotation. Outside a
        // run the numbers are zero and the phase is -1.
        var (ms, bw) = Msg.Begin(MsgType.Status);

        /* Everything below reads game objects Unity can destroy between frames,
         * so each value falls back to a default when its source is missing. */
        bool inRun = LocalInRun;
        bw.Write(inRun);
        bw.Write(inRun ? GameplayData.RoundsLeftToDeadline() : 0);
        bw.Write(inRun ? GameplayData.DebtIndexGet() : 0L);
        Msg.WriteBig(bw, inRun ? GameplayData.DebtGet() : BigInteger.Zero);
        bw.Write(inRun && GameRules.LocalHasDoorKey());
        bw.Write(inRun && GameRules.LocalReadyToDie);
        bw.Write(inRun ? (int)GameplayMaster.GetGamePhase() : -1);

        /* Send the camera pose even mid-run. */
        var cam = Panik.CameraGame.firstInstance != null
            ? Panik.CameraGame.firstInstance.myCamera : Camera.main;
        // Falls back to Camera.main when the game camera is absent, and to the origin with
        // identity rotation when neither exists.
        Msg.Write(bw, cam != null ? cam.transform.position : Vector3.zero);
        Msg.Write(bw, cam != null ? cam.transform.rotation : Quaternion.identity);

        Send(ms);
    }

    private void Handle(byte[] data)
    {
        /* A corrupted or hostile message must never be able to take down the game. */
        // Messages still queued behind one that ended the link (a Kick or a denial) belong to a
        // transport that is gone.
        if (Transport == null) return;
        try { HandleUnsafe(data); }
        catch (Exception e) { Plugin.Log.LogWarning("Co-op: bad message from partner skipped: " + e.Message); }
    }

    /// <summary>
    /// Whatever arrived, reduced to something safe to show. Control characters
    /// would break the HUD, and rich-text tags have no business inside the
    /// game's own UI.
    /// </summary>
    public static string CleanName(string? n)
    {
        // Null, empty, or a name that cleans down to nothing all become "Partner", which the
        // JoinDenied case treats as having no usable name.
        if (string.IsNullOrEmpty(n)) return "Partner";
        if (n.Length > 256) n = n.Substring(0, 256);
        var sb = new System.Text.StringBuilder(n.Length);
        // Example: " <b>Bob</b>\n " drops the four angle brackets, turns the newline into a space
        // and is trimmed, giving "bBob/b".
        foreach (char c in n)
            sb.Append(c == '<' || c == '>' ? '\0' : (char.IsControl(c) ? ' ' : c));
        n = sb.ToString().Replace("\0", "").Trim();
        // Input is cut to 256 characters before cleaning and the result to 32 after, so a huge
        // string costs bounded work.
        return n.Length > 32 ? n.Substring(0, 32) : (n.Length == 0 ? "Partner" : n);
    }

    private static bool Finite(Vector3 v)
        => !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
             || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z));

    private void HandleUnsafe(byte[] data)
    {
        // Every message starts with a MsgType byte, and the rest is read by whoever owns that
        // type. A message shorter than expected throws, and Handle's catch skips it.
        if (data == null || data.Length == 0) return;
        using var br = new BinaryReader(new MemoryStream(data));
        var type = (MsgType)br.ReadByte();

        /* Until the partner has introduced themselves with a Hello, every message
         * but a join denial is ignored. */
        if (!HelloReceived && type != MsgType.Hello && type != MsgType.JoinDenied) return;

        switch (type)
        {
            case MsgType.Hello:
                {
                    /* Name and version are read first so a mismatched version can
                     * be reported. */
                    string name = CleanName(br.ReadString());
                    string ver = br.ReadString();

                    /* Version verdict first, before any DLC check, so a mismatch
                     * isn't reported as a DLC problem. */
                    if (ver != Plugin.Version && Plugin.Cfg.sync.requireSameModVersion)
                    {
                        // Every mismatched Hello is rejected, but the toast appears only once.
                        // With requireSameModVersion off, any version string is accepted.
                        if (!_versionWarned)
                        {
                            _versionWarned = true;
                            Toast($"{name} has co-op mod {CleanName(ver)}, you have {Plugin.Version}. Both players need the same version.");
                        }
                        return;
                    }

                    bool theirHasDlc = br.ReadBoolean();

                    /* Steam lobbies: the transport already knows who is on the other
                     * end, so trust that over the name in the hello. */
                    if (Transport is SteamTransport && !string.IsNullOrEmpty(Transport.PartnerName))
                        name = Transport.PartnerName;

                    // The host refuses a joiner without the DLC only when HostDlcCard reports a
                    // DLC card in the host's run.
                    if (IsHost && !theirHasDlc && GameRules.HostDlcCard(out var dlcCard))
                    {
                        DenyForDlc(name, dlcCard);
                        return;
                    }

                    Partner.HasDlc = theirHasDlc;
                    Partner.Name = name;
                    Partner.ModVersion = CleanName(ver);

                    /* A repeated Hello must not re-run the whole linking and
                     * state-sync step for a partner that is already here. */
                    bool firstTime = !HelloReceived;
                    // A repeat Hello within three seconds of the last link refreshes the partner
                    // fields and stops here, which also ends the bounce of both sides answering
                    // each other's Hello. Later repeats re-run the OnLinked calls, but the
                    // connected toast and the StationRequest go out only the first time.
                    if (!firstTime && Time.unscaledTime - _lastRelink < 3f) return;
                    HelloReceived = true;
                    _lastRelink = Time.unscaledTime;

                    /* Count them as alive the moment the introduction succeeds, so
                     * the timeout check applies even before their first Status. */
                    Partner.LastStatusTime = Time.unscaledTime;

                    /* Answer with our own Hello so the partner learns our name and
                     * DLC ownership too. */
                    SayHello();

                    if (firstTime) Toast($"{Partner.Name} connected.");
                    // The host resends its rules on every accepted Hello, not only the first.
                    if (IsHost) SendSettings();

                    SharedEconomy.Instance?.OnLinked();
                    GameRules.OnLinked();
                    PartnerView.Instance?.OnLinked();
                    StationSync.Instance?.OnLinked();
                    PartnerPhone.Instance?.OnLinked();
                    // Asks the partner to resend all station state, answered by the StationRequest
                    // case below.
                    if (firstTime) Send(Msg.Begin(MsgType.StationRequest).Item1);
                    break;
                }

            case MsgType.Status:
                {
                    // Read field by field in the order SendStatus wrote them. The arrival time
                    // feeds both the timeout check in Update and the ten-second window in
                    // BothInRun.
                    Partner.InRun = br.ReadBoolean();
                    Partner.RoundsLeft = br.ReadInt32();
                    Partner.DebtIndex = br.ReadInt64();
                    Partner.Debt = Msg.ReadBig(br);
                    Partner.HasDoorKey = br.ReadBoolean();
                    Partner.ReadyToDie = br.ReadBoolean();
                    Partner.Phase = br.ReadInt32();
                    Vector3 pos = Msg.ReadVector3(br);
                    Quaternion rot = Msg.ReadQuaternion(br);

                    /* A non-finite camera pose is dropped; the rest of the status still counts. */
                    if (Finite(pos) && Finite(new Vector3(rot.x, rot.y, rot.z)) && !float.IsNaN(rot.w))
                    {
                        Partner.CamPos = pos;
                        Partner.CamRot = rot;
                    }
                    Partner.LastStatusTime = Time.unscaledTime;
                    break;
                }

            // These cases hand over the reader, already past the type byte, to the code that owns
            // the payload; handlers reached through Instance skip the message when that instance
            // is absent.
            case MsgType.EconomyDelta:
                SharedEconomy.Instance?.ReceiveDelta(br);
                break;

            case MsgType.EconomySnapshot:
                SharedEconomy.Instance?.ReceiveSnapshot(br);
                break;

            case MsgType.GameOver:
                GameRules.ReceiveGameOver();
                break;

            case MsgType.SkeletonPiece:
                GameRules.ReceiveSkeletonPiece(br);
                break;

            case MsgType.MemoryCard:
                GameRules.ReceiveMemoryCard(br);
                break;

            case MsgType.Charms:
                PartnerView.Instance?.ReceiveCharms(br);
                break;

            case MsgType.Card:
                PartnerView.Instance?.ReceiveCard(br);
                break;

            case MsgType.ScreenFrame:
                PartnerView.Instance?.ReceiveScreen(br);
                break;

            case MsgType.StationState:
                StationSync.Instance?.Receive(br);
                break;

            case MsgType.ScreenSymbols:
                SlotScreenSync.Instance?.Receive(br);
                break;

            case MsgType.RunState:
                RunSync.Instance?.Receive(br);
                break;

            case MsgType.ScreenEffect:
                SlotScreenSync.Instance?.ReceiveEffect(br);
                break;

            case MsgType.PhoneHistory:
                PartnerPhone.Instance?.Receive(br);
                break;

            case MsgType.StationRequest:
                StationSync.Instance?.ResendAll();
                break;

            case MsgType.DoorReady:
                GameRules.ReceiveDoorReady(br);
                break;

            case MsgType.Sound:
                PartnerSounds.Receive(br);
                break;

            case MsgType.Kick:
                {
                    // On the host, a Kick from the partner is treated as them leaving: the host
                    // unlinks and drops them but keeps listening. On a joiner it ends the whole
                    // connection and shows the sanitized reason.
                    string reason = CleanName(br.ReadString());
                    // Read before Disconnect replaces Partner, so the toast still has the host's
                    // name.
                    string pname = Partner.Name;
                    if (IsHost)
                    {
                        /* Whoever was linked might not be whoever connects next. */
                        if (HelloReceived) Unlink(pname + " left the game.");
                        Transport!.DropPartner();
                    }
                    else
                    {
                        Disconnect();
                        Toast($"{pname} removed you from the game ({reason}).");
                    }
                    break;
                }

            case MsgType.JoinDenied:
                {
                    // Only joiners act on a denial; a host ignores it.
                    if (IsHost) break;
                    byte whyCode = br.ReadByte();
                    string detail = br.ReadString();
                    // Uses the linked partner's name, else the transport's partner name; when
                    // neither gives a usable name the message says "the host".
                    string host = HelloReceived ? Partner.Name : CleanName(Transport?.PartnerName);
                    if (host == "Partner") host = "the host";
                    string why;
                    if (whyCode == JoinDeniedDlcCard)
                    {
                        // A card name that fails to parse or is not a DLC card is shown
                        // generically instead of being echoed back.
                        bool known = GameRules.TryParseId(detail, out RunModifierScript.Identifier card)
                                     && Dlc.IsDlcCard(card);
                        why = "they're playing the memory card " + (known ? "\"" + Dlc.CardLabel(card) + "\"" : "a DLC card")
                            + " from the Unholy Fusion DLC, and you don't own the DLC.";
                    }
                    else why = "they turned you away.";
                    Disconnect();
                    Toast($"Can't join {host}: {why}");
                    break;
                }

            case MsgType.Settings:
                {
                    string j = br.ReadString();
                    if (IsHost) break; // the partner has no business sending us settings
                    if (j.Length > 65536) break;
                    // The toast shows only when switching from your own rules; later settings from
                    // the host apply silently.
                    bool first = !Plugin.Cfg.UsingHostSettings;
                    Plugin.Cfg.SetHostShared(j);
                    if (first) Toast($"Playing by {Partner.Name}'s rules and layout.");
                    break;
                }

            default:
                Plugin.Log.LogWarning($"Unknown message {type}");
                break;
        }
    }

    /// <summary>
    /// Destroying the session object also disposes the transport.
    /// </summary>
    private void OnDestroy() => Disconnect();
}
