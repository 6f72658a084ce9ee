/*
 * Puts Steam lobbies and P2P packets behind ITransport. Host creates a two-player lobby and learns
 * its partner from the member-joined event; Join enters a lobby and takes its owner as partner.
 * Both sides then exchange reliable packets on a main and a bulk channel. The partner's SteamId
 * gates everything: sessions are accepted only from lobby members, Poll keeps only the partner's
 * packets, and Send does nothing without a partner. A banned joiner makes the host start a fresh
 * lobby, a leaving partner is cleared, and Dispose unhooks the static Steam events.
 */
using Steamworks;
using Steamworks.Data;
using System;
using System.Linq;

namespace CloverPitCoop.Net;

/// <summary>
/// SteamTransport — Steam lobby plus Steam P2P networking (Facepunch.Steamworks).
///
/// Connection model:
///   HOST: creates a two-player lobby (friends-only or private, per config),
///         tagged with the mod version, and can open the Steam invite overlay.
///   JOINER: joins that lobby (e.g. from an invite); the lobby owner is the partner.
///
/// Packets are sent reliably; channel 0 carries regular traffic, channel 1 bulk data.
/// </summary>
internal sealed class SteamTransport : ITransport, IDisposable
{
    // --- Steamworks constants ------------------------------------------------

    /// <summary>Main gameplay channel.</summary>
    private const int ChannelMain = 0;
    /// <summary>Bulk channel.</summary>
    private const int ChannelBulk = 1;

    // --- Lobby key ------------------------------------------------------------

    /// <summary>
    /// Lobby data key holding the host's mod version. A joiner whose version
    /// differs gets a warning.
    /// </summary>
    public const string LobbyKey = "cpcoop";

    // --- State ----------------------------------------------------------------

    private Lobby?  _lobby;             // null until a lobby is created or joined
    /// <summary>
    /// Left at default, which is invalid, whenever there is no partner; it is reset on leave, drop
    /// and lobby reset.
    /// </summary>
    private SteamId _partner;           // SteamId of the remote player
    /// <summary>
    /// Cleared together with the partner, so IsConnected turns false on a disconnect.
    /// </summary>
    private bool    _helloSeen;         // true once any packet arrives from partner
    private string  _status;            // override returned by Status property

    // --- ITransport -----------------------------------------------------------

    public bool IsHost { get; }

    /// <summary>
    /// Needs both a partner and a received packet; a valid partner alone only means the lobby side
    /// has matched.
    /// </summary>
    public bool IsConnected => _partner.IsValid && _helloSeen;

    public string Status => _status;

    /// <summary>
    /// Uses the same steam:-prefixed form that BanList is queried with.
    /// </summary>
    public string PartnerId =>
        _partner.IsValid ? $"steam:{_partner.Value}" : "";

    public event Action PartnerFound;

    /// <summary>True once a lobby has been created or joined.</summary>
    public bool HasLobby => _lobby.HasValue;

    /// <summary>Who joined the host's lobby (empty until someone does).</summary>
    public string PartnerName { get; private set; } = "Partner";

    /// <summary>
    /// The status shown once CreateLobby succeeds; ResetLobby replaces it with its own message.
    /// </summary>
    private string _readyStatus = "Lobby ready. Invite a friend.";

    // --- Construction ---------------------------------------------------------

    /// <summary>Private — created through the static Host/Join helpers.</summary>
    private SteamTransport(bool host)
    {
        IsHost = host;

        // These handlers sit on static Steam events, so an instance keeps receiving events until
        // Dispose detaches them.
        SteamNetworking.OnP2PSessionRequest += OnSessionRequest;

        // The host learns of a joiner from the lobby itself.
        SteamMatchmaking.OnLobbyMemberJoined += OnMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave += OnMemberLeft;
        SteamMatchmaking.OnLobbyMemberDisconnected += OnMemberLeft;
    }

    // --- Static factory -------------------------------------------------------

    /// <summary>True only when the Steam client is running.</summary>
    public static bool SteamAvailable
    {
        // Any exception during the check counts as Steam not being available.
        get { try { return SteamClient.IsValid; } catch { return false; } }
    }

    /// <summary>Creates a SteamTransport in "host" mode and kicks off async lobby creation.</summary>
    public static SteamTransport Host()
    {
        var t = new SteamTransport(host: true)
        {
            _status = "Creating Steam lobby...",
        };
        // CreateLobby is async void, so Host returns at once and Status reports progress until the
        // lobby exists.
        t.CreateLobby();
        return t;
    }

    /// <summary>
    /// Creates a SteamTransport in "joiner" mode.  Call with the Lobby object
    /// obtained from a Steam friend invite callback (or the friends list overlay).
    /// </summary>
    public static SteamTransport Join(Lobby lobby)
    {
        var t = new SteamTransport(host: false)
        {
            _status = "Joining Steam lobby...",
        };
        t.JoinLobby(lobby);
        return t;
    }

    // --- Lobby lifecycle (host side) ------------------------------------------

    /// <summary>
    /// Creates a two-player lobby (friends-only or private) on the Steam backend.
    /// </summary>
    private async void CreateLobby()
    {
        try
        {
            // 2 is the member limit: the host plus one partner.
            Lobby? newLobby = await SteamMatchmaking.CreateLobbyAsync(2);

            if (!newLobby.HasValue)
            {
                _status = "Could not create a Steam lobby.";
                return;
            }

            var lobby = newLobby.Value;

            if (Plugin.Cfg.connection.steamLobbyFriendsOnly)
                lobby.SetFriendsOnly();
            else
                lobby.SetPrivate();

            // The lobby is fully set up before _lobby is assigned, so HasLobby and InviteOverlay
            // never see a half-made lobby.
            lobby.SetJoinable(true);

            // Embed the mod version so the joiner can compare.
            lobby.SetData(LobbyKey, Plugin.Version);

            _lobby = lobby;
            _status = _readyStatus;
        }
        catch (Exception ex)
        {
            // Failures end up only as status text, and _lobby stays unset.
            _status = $"Lobby error: {ex.Message}";
        }
    }

    /// <summary>
    /// Joins an existing Steam lobby. A host with another mod version only
    /// produces a warning.
    /// </summary>
    private async void JoinLobby(Lobby lobby)
    {
        try
        {
            // On any result other than Success, _lobby stays null.
            RoomEnter result = await lobby.Join();
            if (result != RoomEnter.Success)
            {
                _status = $"Could not join: {result}";
                return;
            }

            _lobby = lobby;

            string version = lobby.GetData(LobbyKey);
            // A missing tag is accepted. A different version only warns, and joining carries on.
            if (!string.IsNullOrEmpty(version) && version != Plugin.Version)
            {
                _status = $"Warning: host has mod {version}, you have {Plugin.Version}.";
            }

            // The lobby's owner is the partner.
            var owner = lobby.Owner;
            // The owner becomes partner before any packet arrives; IsConnected still waits for
            // Poll to see the first one.
            _partner = owner.Id;
            PartnerName = CoopSession.CleanName(owner.Name);
            // Lets Steam relay the P2P traffic when no direct link is made.
            SteamNetworking.AllowP2PPacketRelay(true);
            _status = $"Joined {PartnerName}'s lobby. Connecting...";
            PartnerFound?.Invoke();
        }
        catch (Exception ex)
        {
            _status = $"Join error: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens the Steam overlay's game-invite dialog so the host can pick a friend.
    /// </summary>
    public void InviteOverlay()
    {
        if (_lobby.HasValue)
            SteamFriends.OpenGameInviteOverlay(_lobby.Value.Id);
    }

    // --- Lobby event handlers -------------------------------------------------

    private void OnMemberJoined(Lobby lobby, Friend friend)
    {
        // Only the host reacts, and only for its current lobby; events from other lobbies and its
        // own join are ignored.
        if (!IsHost || !_lobby.HasValue || lobby.Id != _lobby.Value.Id) return;
        if (friend.Id == SteamClient.SteamId) return;
        // A banned joiner is never made partner. The whole lobby is left and recreated, so the old
        // lobby no longer leads to this host.
        if (BanList.IsBanned($"steam:{friend.Id.Value}"))
        {
            // The host hasn't heard of them yet: answer before accepting any
            // packets.
            Plugin.Log.LogInfo("Steam: banned player tried to join; making a new lobby.");
            ResetLobby("A banned player tried to join. New lobby ready: invite again.");
            return;
        }

        // Any earlier partner is overwritten; the two-member limit leaves room for only one other
        // member.
        _partner = friend.Id;
        PartnerName = CoopSession.CleanName(friend.Name);
        SteamNetworking.AllowP2PPacketRelay(true);
        _status = $"{PartnerName} joined. Connecting...";
        PartnerFound?.Invoke();
    }

    private void OnMemberLeft(Lobby lobby, Friend friend)
    {
        if (!_lobby.HasValue || lobby.Id != _lobby.Value.Id) return;
        // Only the current partner leaving matters. After a reset, events from the old lobby are
        // dropped by the id check above.
        if (friend.Id != _partner) return;
        _status = $"{PartnerName} left.";
        _helloSeen = false;
        _partner = default;
    }

    private void OnSessionRequest(SteamId id)
    {
        // Accept only members of our lobby, and never a banned player.
        if (BanList.IsBanned($"steam:{id.Value}")) return;
        // Until a lobby exists, every session request is ignored.
        if (_lobby.HasValue && _lobby.Value.Members.Any(m => m.Id == id))
            SteamNetworking.AcceptP2PSessionWithUser(id);
    }

    // --- Packet I/O -----------------------------------------------------------

    /// <summary>Reads all pending Steam P2P packets on both channels.</summary>
    public void Poll(Action<byte[]> onMessage)
    {
        // Channel 0 is drained before channel 1 on each call, so main traffic waiting in the same
        // poll is handed over first.
        for (int ch = ChannelMain; ch <= ChannelBulk; ch++)
        {
            while (SteamNetworking.IsP2PPacketAvailable(ch))
            {
                var packet = SteamNetworking.ReadP2PPacket(ch);
                // A null read ends this channel's loop for this poll.
                if (packet == null) break;

                // Only process packets from our known partner.
                if (packet.Value.SteamId != _partner) continue;
                // The check uses PartnerId, so it also covers a partner who was banned after
                // joining.
                if (BanList.IsBanned(PartnerId)) continue; // drains into the void
                // The first packet from the partner is what makes IsConnected true.
                if (!_helloSeen)
                {
                    _helloSeen = true;
                    _status = $"Connected to {PartnerName}";
                }
                // The data is passed on as received; the callback does all parsing.
                onMessage(packet.Value.Data);
            }
        }
    }

    /// <summary>
    /// Sends data reliably to the partner: bulk data on the bulk channel,
    /// everything else on the main channel.
    /// </summary>
    public void Send(byte[] message, bool bulk = false)
    {
        // Without a partner, messages are dropped silently rather than queued.
        if (!_partner.IsValid) return;
        SteamNetworking.SendP2PPacket(_partner, message, message.Length,
            bulk ? ChannelBulk : ChannelMain, P2PSend.Reliable);
    }

    // --- Disconnect management -----------------------------------------------

    /// <summary>
    /// Disconnects and, for the host, immediately starts a fresh lobby: a
    /// kicked player must not be able to rejoin the same one.
    /// </summary>
    public void DropPartner()
    {
        // Close the P2P session with the partner first.
        if (_partner.IsValid)
        {
            SteamNetworking.CloseP2PSessionWithUser(_partner);
        }

        _partner = default;
        _helloSeen = false;

        // The host goes straight into a fresh lobby; a joiner leaves and keeps no lobby, so it has
        // to Join again.
        if (IsHost) ResetLobby("Lobby ready. Invite a friend.");
        else
        {
            _lobby?.Leave();
            _lobby = null;
            _status = "Left the lobby.";
        }
    }

    /// <summary>Closes the partner's session and the lobby, then opens a new one.</summary>
    private void ResetLobby(string readyStatus)
    {
        // The old lobby is left before CreateLobby runs, and _lobby stays null until the new one
        // exists, so InviteOverlay does nothing in between.
        if (_partner.IsValid)
            SteamNetworking.CloseP2PSessionWithUser(_partner);
        _partner = default;
        _helloSeen = false;
        _lobby?.Leave();
        _lobby = null;
        _readyStatus = readyStatus;
        _status = "Making a new lobby...";
        CreateLobby();
    }

    public void Dispose()
    {
        // Detaches the same handlers the constructor added. The lobby is left, but no new one is
        // created.
        SteamNetworking.OnP2PSessionRequest -= OnSessionRequest;
        SteamMatchmaking.OnLobbyMemberJoined -= OnMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= OnMemberLeft;
        SteamMatchmaking.OnLobbyMemberDisconnected -= OnMemberLeft;

        if (_partner.IsValid)
            SteamNetworking.CloseP2PSessionWithUser(_partner);

        _lobby?.Leave();
    }
}
