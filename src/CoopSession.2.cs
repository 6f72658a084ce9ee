/*
 * Runs the co-op link from one hidden, persistent object. It owns the transport, polls it every
 * frame, trades Hello and Status messages, and routes every other incoming message to the economy,
 * partner view, station and rule code. Each HostSteam, JoinDirect, HostDirect and Steam invite
 * path calls Disconnect before opening a new transport. A link counts as live only after the
 * partner's Hello is accepted. Unlink resets per-partner state but keeps the transport. Disconnect
 * also disposes the transport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using CloverPitCoop.Net;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace CloverPitCoop
{
    /// <summary>
    /// Lives on a DontDestroyOnLoad object created by Create, so one session survives scene
    /// changes.
    /// </summary>
    internal class CoopSession : MonoBehaviour
    {
        /// <summary>
        /// Set only by Create, which refuses to run twice.
        /// </summary>
        public static CoopSession Instance { get; private set; }
        public ITransport Transport { get; private set; }
        public PartnerState Partner { get; private set; } = new PartnerState();
        /// <summary>
        /// Set when an acceptable Hello is handled and cleared by Unlink and Disconnect. IsLinked
        /// and the timeout check both depend on it.
        /// </summary>
        public bool HelloReceived { get; private set; }
        public bool PartnerDied;
        public static bool ApplyingRemote;

        /// <summary>
        /// Partner actions waiting for a safe moment. anyPhase lets an entry run even when
        /// GameRules reports it unsafe. Defer caps the queue at 64, and Unlink and Disconnect empty
        /// it.
        /// </summary>
        private readonly List<(Action act, bool anyPhase)> _deferred = new List<(Action act, bool anyPhase)>();
        private readonly List<string> _toasts = new List<string>();
        /// <summary>
        /// All timers use unscaledTime, so a paused or slowed game timescale does not stall hellos,
        /// status or toasts.
        /// </summary>
        private float _nextHello, _nextStatus, _toastUntil;
        /// <summary>
        /// The large negative start leaves the 3-second repeat-Hello window open from the very
        /// first link.
        /// </summary>
        private float _lastRelink = -999f;
        private bool _steamHooked;
        private float _nextSteamHookTry;

        public static bool Active => Instance != null && Instance.IsLinked;
        public static bool IsHost => Instance?.Transport?.IsHost == true;
        public bool IsLinked => Transport != null && Transport.IsConnected && HelloReceived;

        /// <summary>
        /// The partner's InRun flag counts only if a Status arrived within 10 seconds. For example,
        /// a last status at 100 s and now at 111 s gives false even while still linked.
        /// </summary>
        public bool BothInRun => IsLinked && LocalInRun && Partner.InRun
            && Time.unscaledTime - Partner.LastStatusTime < 10f;
        public static bool LocalInRun => GameplayMaster.instance != null
            && GameplayData.Instance != null;

        /// <summary>
        /// The session, UI, economy, view and station components share one object and therefore one
        /// lifetime. The config hook pushes settings to the client whenever they change.
        /// </summary>
        public static void Create()
        {
            if (Instance != null) return;
            var go = new GameObject("CloverPitCoop.Session");
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy and out of scene saves.
            go.hideFlags = HideFlags.HideAndDontSave;
            Instance = go.AddComponent<CoopSession>();
            Plugin.Cfg.Changed += Instance.OnConfigChanged;
            go.AddComponent<CoopUI>();
            go.AddComponent<SharedEconomy>();
            go.AddComponent<PartnerView>();
            go.AddComponent<StationSync>();
        }

        // ---------- connecting ----------
        private void TryHookSteam()
        {
            // Throttled to one attempt every 2 seconds. _steamHooked stops attempts after success
            // or after an exception.
            if (_steamHooked || Time.unscaledTime < _nextSteamHookTry) return;
            _nextSteamHookTry = Time.unscaledTime + 2f;
            try
            {
                if (!SteamTransport.SteamAvailable) return;   // keep retrying until Steam is up
                Steamworks.SteamFriends.OnGameLobbyJoinRequested += OnSteamJoinRequested;
                _steamHooked = true;
                Plugin.Log.LogInfo("Co-op: Steam invites hooked.");
            }
            catch (Exception ex)
            {
                _steamHooked = true;   // don't spam forever
                Plugin.Log.LogWarning("Steam join hook unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// PartnerFound sends a Hello at once instead of waiting for Update's one-second retry.
        /// </summary>
        public void HostSteam()
        {
            Disconnect();
            var st = SteamTransport.Host();
            st.PartnerFound += SayHello;
            Transport = st;
        }

        /// <summary>
        /// Does nothing when the current transport is not Steam.
        /// </summary>
        public void InviteSteamFriend()
        {
            (Transport as SteamTransport)?.InviteOverlay();
        }

        /// <summary>
        /// Both the inviting friend and the lobby owner are checked, using ban keys prefixed with
        /// "steam:". A banned match leaves the current connection untouched.
        /// </summary>
        private void OnSteamJoinRequested(Steamworks.Data.Lobby lobby, Steamworks.SteamId friend)
        {
            if (BanList.IsBanned("steam:" + friend.Value.ToString())
                || BanList.IsBanned("steam:" + lobby.Owner.Id.Value.ToString()))
            {
                Toast("That player is on your ban list.");
                return;
            }
            Plugin.Log.LogInfo($"Steam: join requested for lobby {lobby.Id}");
            Disconnect();
            var st = SteamTransport.Join(lobby);
            st.PartnerFound += SayHello;
            Transport = st;
        }

        public enum RemoveKind { Kick, BanSession, BanPermanent }

        /// <summary>Host: remove / ban the current partner. Tells them first.</summary>
        public void RemovePartner(RemoveKind kind)
        {
            // Without a transport there is no partner to tell or remove.
            if (Transport == null) return;
            string id = Transport.PartnerId;
            string name = Partner.Name;

            if (kind == RemoveKind.BanSession) BanList.BanSession(id);
            if (kind == RemoveKind.BanPermanent) BanList.BanPermanent(id, name);
            // The ban calls above still run with whatever id was returned. The toast only tells
            // the user that identification failed.
            if (kind != RemoveKind.Kick && string.IsNullOrEmpty(id))
                Toast("Couldn't tell who they are, so only kicked them.");

            // The Kick message carries just a reason string. The receiving side strips it with
            // CleanName before showing it.
            var (ms, bw) = Msg.Begin(MsgType.Kick);
            bw.Write(kind == RemoveKind.BanSession ? "banned for this session"
                   : kind == RemoveKind.Kick ? "kicked" : "banned");
            Send(ms);

            // Kept because Transport may be set to null below, or replaced by a later connection,
            // before DropSoon runs.
            var oldT = Transport;
            // Only a linked partner gets the toast and state reset. A peer that never sent Hello
            // is just dropped.
            if (HelloReceived)
                Unlink(kind == RemoveKind.Kick ? $"Kicked {name}."
                    : $"Banned {name}{(kind == RemoveKind.BanPermanent ? "." : " for this session.")}");
            StartCoroutine(DropSoon(oldT));

            // A client gives up their server; the host keeps listening for someone else.
            if (!oldT.IsHost) Transport = null;
        }

        private IEnumerator DropSoon(ITransport t)
        {
            float until = Time.unscaledTime + 0.5f;       // let the kick message get out
            while (Time.unscaledTime < until) yield return null;
            // A host drops only the partner and keeps listening. A client disposes its whole
            // transport.
            try { if (t.IsHost) t.DropPartner(); else t.Dispose(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Dropping partner: " + ex.Message); }
        }

        /// <summary>
        /// No PartnerFound hook here, so the Hello comes from Update's retry once the TCP link
        /// reports connected.
        /// </summary>
        public void HostDirect(int port)
        {
            Disconnect();
            Transport = TcpTransport.Host(port);
        }

        public void JoinDirect(string ip, int port)
        {
            Disconnect();
            Transport = TcpTransport.Join(ip, port);
        }

        /// <summary>
        /// Clears everything tied to the old partner, including queued actions so none of them run
        /// later, but leaves Transport alive so a host can accept someone new.
        /// </summary>
        private void Unlink(string why)
        {
            HelloReceived = false;
            PartnerDied = false;
            GameRules.ResetDoor();
            _deferred.Clear();
            Partner = new PartnerState();
            // Drops any settings received from a host.
            Plugin.Cfg.SetHostShared(null);
            Toast(why);
        }

        /// <summary>
        /// Unlike Unlink, this also resets _versionWarned, so the next connection can warn about a
        /// version mismatch again.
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

        // ---------- pump ----------
        private void Update()
        {
            TryHookSteam();                             // SteamAPI can start late
            if (Transport == null) return;
            // Poll hands each received message to Handle. A failure is logged and the rest of the
            // frame still runs.
            try { Transport.Poll(Handle); }
            catch (Exception ex) { Plugin.Log.LogError("Receive error: " + ex); }
            // A Kick or a denial may have ended the link during the poll.
            if (Transport == null) return;

            float now = Time.unscaledTime;

            // introduce ourselves until the partner answers
            if (!HelloReceived && now >= _nextHello && (Transport.IsConnected || Transport is SteamTransport))
            {
                // Retries every second until a Hello comes back. Steam transports are tried even
                // before they report connected.
                _nextHello = now + 1f;
                SayHello();
            }

            // partner gone?
            if (HelloReceived
                && (!Transport.IsConnected || (Partner.LastStatusTime > 0
                    && now - Partner.LastStatusTime > Plugin.Cfg.sync.partnerTimeoutSeconds)))
            {
                // An open connection with stale status means a timeout. For example, with a 10 s
                // limit, a last status at 50 s and now at 61 s, the message is "stopped
                // responding". A closed connection gives "disconnected".
                Unlink(Transport.IsConnected ? Partner.Name + " stopped responding."
                                             : Partner.Name + " disconnected.");
            }

            if (IsLinked && now >= _nextStatus)
            {
                // For example, 4 statuses per second schedules the next send 0.25 s later.
                _nextStatus = now + 1f / Plugin.Cfg.sync.statusPerSecond;
                SendStatus();
            }

            // Reached only while a transport exists, so deferred actions wait while disconnected.
            RunDeferred();
        }

        // ---------- deferral ----------
        /// <summary>Run <paramref name="a"/> the moment it is safe to touch the local player's run.</summary>
        public void Defer(Action a, bool anyPhase = false)
        {
            // When the queue is full, the new action is discarded and older ones are kept.
            if (_deferred.Count >= 64)
            {
                Plugin.Log.LogWarning("Co-op: too many queued partner actions, dropping one.");
                return;
            }
            _deferred.Add((a, anyPhase));
        }

        private void RunDeferred()
        {
            // Nothing is applied outside a run, whatever anyPhase says.
            if (_deferred.Count == 0 || !LocalInRun) return;
            // Safety is checked once per frame. Phase-bound entries are skipped when unsafe, so an
            // anyPhase entry behind them can run first.
            bool safe = GameRules.IsSafeToApplyRemote();
            for (int i = 0; i < _deferred.Count; i++)
            {
                if (!safe && !_deferred[i].anyPhase) continue;
                var d = _deferred[i];
                // Removed before running, so an action that throws is not retried every frame.
                _deferred.RemoveAt(i);
                try { d.act(); }
                catch (Exception ex) { Plugin.Log.LogError("Applying partner action failed: " + ex); }
                return;     // one per frame
            }
        }

        // ---------- toasts ----------
        public void Toast(string text)
        {
            // The oldest toasts are trimmed first, down to maxToasts. Every new toast restarts the
            // display window for the whole list.
            _toasts.Add(text);
            while (_toasts.Count > Plugin.Cfg.ui.maxToasts) _toasts.RemoveAt(0);
            _toastUntil = Time.unscaledTime + Plugin.Cfg.ui.toastSeconds;
            Plugin.Log.LogInfo("[toast] " + text);
        }
        /// <summary>
        /// After the window ends the list is hidden, not cleared, so older toasts show again
        /// alongside the next new one.
        /// </summary>
        public IReadOnlyList<string> Toasts =>
            Time.unscaledTime < _toastUntil ? (IReadOnlyList<string>)_toasts : Array.Empty<string>();

        // ---------- sending ----------
        public void Send(MemoryStream ms, bool bulk = false)
        {
            if (Transport == null) return;
            // ToArray copies the whole stream contents whatever its Position. With no transport
            // the message is silently dropped.
            try { Transport.Send(ms.ToArray(), bulk); }
            catch (Exception ex) { Plugin.Log.LogWarning("Send failed: " + ex.Message); }
        }

        public void SendSettings()
        {
            // Only a linked host pushes settings. Clients apply them in the Settings case.
            if (!IsHost || !IsLinked) return;
            var (ms, bw) = Msg.Begin(MsgType.Settings);
            bw.Write(Plugin.Cfg.SharedJson());
            Send(ms);
        }

        private void OnConfigChanged()
        {
            if (IsHost && IsLinked) SendSettings();
        }

        private void SayHello()
        {
            // The version literal must match the one compared in the Hello handler.
            var (ms, bw) = Msg.Begin(MsgType.Hello);
            bw.Write(LocalName());
            bw.Write("0.9.3");
            Send(ms);
        }

        private static string LocalName()
        {
            // Uses the Steam name when Steam is up, otherwise the OS user name. Steam errors fall
            // through to the OS name.
            try { if (SteamTransport.SteamAvailable) return Steamworks.SteamClient.Name; } catch { }
            return Environment.UserName;
        }

        private void SendStatus()
        {
            // The field order must match the Status case exactly: bool, int, long, big integer,
            // bool, bool, int, position, rotation.
            var (ms, bw) = Msg.Begin(MsgType.Status);
            bool inRun = LocalInRun;
            bw.Write(inRun);
            // Outside a run, zeros, false values and phase -1 are sent so the message layout never
            // changes.
            bw.Write(inRun ? GameplayData.RoundsLeftToDeadline() : 0);
            bw.Write(inRun ? (long)GameplayData.DebtIndexGet() : 0L);
            Msg.WriteBig(bw, inRun ? GameplayData.DebtGet() : BigInteger.Zero);
            bw.Write(inRun && GameRules.LocalHasDoorKey());
            bw.Write(inRun && GameRules.LocalReadyToDie);
            bw.Write(inRun ? (int)GameplayMaster.GetGamePhase() : -1);
            // where our camera is, so the partner can draw it
            var cam = Panik.CameraGame.firstInstance != null
                ? Panik.CameraGame.firstInstance.myCamera : Camera.main;
            // Zero position and identity rotation are sent when no camera exists.
            Msg.Write(bw, cam != null ? cam.transform.position : Vector3.zero);
            Msg.Write(bw, cam != null ? cam.transform.rotation : Quaternion.identity);
            Send(ms);
        }

        // ---------- receive ----------
        private void Handle(byte[] data)
        {
            // Any read past the end of a short message lands here. Fields read before the failure
            // stay applied, so a Status cut after InRun still updates InRun. Messages queued behind
            // one that ended the link are skipped.
            if (Transport == null) return;
            try { HandleUnsafe(data); }
            catch (Exception ex) { Plugin.Log.LogWarning("Co-op: bad message from partner skipped: " + ex.Message); }
        }

        /// <summary>Partner-chosen text goes into Unity text fields: drop tags, newlines, excess length.</summary>
        public static string CleanName(string n)
        {
            // For example, "<b>Bob</b>\n" becomes "bBob/b". Names are cut to 32 characters, and
            // empty results become "Partner".
            if (string.IsNullOrEmpty(n)) return "Partner";
            n = n.Replace("<", "").Replace(">", "").Replace("\n", " ").Trim();
            if (n.Length > 32) n = n.Substring(0, 32);
            return n.Length == 0 ? "Partner" : n;
        }

        /// <summary>
        /// False if any component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        private void HandleUnsafe(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            using var br = new BinaryReader(new MemoryStream(data));
            // The first byte is always the message type. The rest is type-specific payload.
            var type = (MsgType)br.ReadByte();

            switch (type)
            {
                case MsgType.Hello:
                {
                    string name = CleanName(br.ReadString());
                    string ver = br.ReadString();
                    // A mismatch blocks only when requireSameModVersion is on. Returning leaves
                    // HelloReceived false, so hellos keep going out while the toast appears once
                    // per connection.
                    if (ver != "0.9.3" && Plugin.Cfg.sync.requireSameModVersion)
                    {
                        if (!_versionWarned)
                        {
                            _versionWarned = true;
                            Toast(name + " has co-op mod " + CleanName(ver)
                                + ", you have 0.9.3. Both players need the same version.");
                        }
                        return;
                    }
                    Partner.Name = name;
                    Partner.ModVersion = ver;
                    // Name and version are stored even for a repeat Hello that the next line
                    // ignores.
                    bool first = !HelloReceived;
                    // Some transports retransmit this; don't wipe state in a loop.
                    if (!first && Time.unscaledTime - _lastRelink < 3f) return;
                    HelloReceived = true;
                    _lastRelink = Time.unscaledTime;
                    // Starts the timeout clock from the moment of linking.
                    Partner.LastStatusTime = Time.unscaledTime;
                    // Answers with our own Hello so the partner links too.
                    SayHello();
                    if (first) Toast(Partner.Name + " connected.");
                    if (IsHost) SendSettings();
                    SharedEconomy.Instance?.OnLinked();
                    GameRules.OnLinked();
                    PartnerView.Instance?.OnLinked();
                    StationSync.Instance?.OnLinked();
                    break;
                }
                case MsgType.Status:
                {
                    // Reads in the same order SendStatus writes.
                    Partner.InRun = br.ReadBoolean();
                    Partner.RoundsLeft = br.ReadInt32();
                    Partner.DebtIndex = br.ReadInt64();
                    Partner.Debt = Msg.ReadBig(br);
                    Partner.HasDoorKey = br.ReadBoolean();
                    Partner.ReadyToDie = br.ReadBoolean();
                    Partner.Phase = br.ReadInt32();
                    var cp = Msg.ReadVector3(br);
                    var cr = Msg.ReadQuaternion(br);
                    // A bad camera pose keeps the previous one, while the other fields and
                    // LastStatusTime still update. Rotation w is checked for NaN only.
                    if (Finite(cp) && Finite(new Vector3(cr.x, cr.y, cr.z)) && !float.IsNaN(cr.w))
                    { Partner.CamPos = cp; Partner.CamRot = cr; }
                    Partner.LastStatusTime = Time.unscaledTime;
                    break;
                }
                // Each payload is parsed by its handler. A handler whose instance is missing skips
                // the message without reading it.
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
                case MsgType.StationRequest:
                    // This message has no payload. It asks this side to resend all of its station
                    // state.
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
                    string reason = CleanName(br.ReadString());
                    // Captured first because Disconnect below replaces Partner with a new state.
                    string who = Partner.Name;
                    // For a host, an incoming Kick means the guest left: unlink and drop them but
                    // keep listening. A client disconnects fully and shows the reason.
                    if (IsHost)
                    {
                        // our old guest left voluntarily
                        if (HelloReceived) Unlink(who + " left the game.");
                        Transport.DropPartner();
                    }
                    else
                    {
                        Disconnect();
                        Toast(who + " removed you from the game (" + reason + ").");
                    }
                    break;
                }
                case MsgType.Settings:
                {
                    string json = br.ReadString();
                    if (!IsHost)
                    {
                        // Oversized settings are ignored. A host never applies incoming settings
                        // at all.
                        if (json.Length > 65536) break;
                        // The toast appears only when switching from local to host settings, not
                        // on every later update.
                        bool wasMine = !Plugin.Cfg.UsingHostSettings;
                        Plugin.Cfg.SetHostShared(json);
                        if (wasMine) Toast("Playing by " + Partner.Name + "'s rules and layout.");
                    }
                    break;
                }
                default:
                    Plugin.Log.LogWarning("Unknown message " + type);
                    break;
            }
        }

        /// <summary>
        /// Set once a version warning has been shown. Cleared only by Disconnect, so Unlink does
        /// not re-enable the warning.
        /// </summary>
        private bool _versionWarned;

        /// <summary>
        /// Destroying the object disposes the transport and resets all partner state.
        /// </summary>
        private void OnDestroy() => Disconnect();
    }
}
