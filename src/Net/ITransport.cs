/*
 * What CoopSession needs of a link to the partner, whichever way it was made (Steam or direct TCP).
 */
using System;

namespace CloverPitCoop.Net;

internal interface ITransport : IDisposable
{
    bool IsHost { get; }
    /// <summary>A partner is on the other end and messages flow.</summary>
    bool IsConnected { get; }
    /// <summary>What is happening, in words for the player.</summary>
    string Status { get; }
    /// <summary>The partner's id in the form BanList is asked with; empty without a partner.</summary>
    string PartnerId { get; }
    string PartnerName { get; }
    /// <summary>Hands each whole message received since the last call to onMessage, on the caller's thread.</summary>
    void Poll(Action<byte[]> onMessage);
    void Send(byte[] message, bool bulk = false);
    /// <summary>Lets the partner go; a host keeps listening for the next one.</summary>
    void DropPartner();
}
