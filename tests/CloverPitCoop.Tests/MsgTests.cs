/*
 * Checks the wire helpers. Msg.Begin writes the type byte first, big integers and poses
 * round-trip, ReadBig refuses a length prefix that is too large, and CleanName tidies names sent
 * by the partner.
 */
using System.IO;
using System.Numerics;
using CloverPitCoop;
using CloverPitCoop.Net;
using Xunit;

public class MsgTests
{
    [Fact]
    public void BigIntegersAndPosesSurviveTheWire()
    {
        var (ms, w) = Msg.Begin(MsgType.Status);
        w.WriteBig(BigInteger.Parse("-123456789012345678901234567890"));
        w.Write(new UnityEngine.Vector3(1.5f, -2f, 3f));
        w.Write(UnityEngine.Quaternion.Euler(0f, 90f, 0f));
        var r = new BinaryReader(new MemoryStream(ms.ToArray()));
        Assert.Equal((byte)MsgType.Status, r.ReadByte());
        Assert.Equal(BigInteger.Parse("-123456789012345678901234567890"), r.ReadBig());
        Assert.Equal(new UnityEngine.Vector3(1.5f, -2f, 3f), r.ReadVector3());
        Assert.Equal(UnityEngine.Quaternion.Euler(0f, 90f, 0f), r.ReadQuaternion());
    }

    [Fact]
    public void AnOversizedNumberIsRefused()
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // ReadBig reads a ushort length and then that many bytes. A length of 300 must throw
        // InvalidDataException rather than be read.
        w.Write((ushort)300);
        w.Write(new byte[300]);
        Assert.Throws<InvalidDataException>(() => new BinaryReader(new MemoryStream(ms.ToArray())).ReadBig());
    }

    [Fact]
    public void NamesFromThePartnerAreCleaned()
    {
        // Angle brackets and the newline are removed and the ends trimmed. A name left empty
        // becomes "Partner", and 300 characters are cut to 32.
        Assert.Equal("bBob/b", CoopSession.CleanName(" <b>Bob</b>\n "));
        Assert.Equal("Partner", CoopSession.CleanName("<>"));
        Assert.Equal(32, CoopSession.CleanName(new string('x', 300)).Length);
    }
}
