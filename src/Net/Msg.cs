/*
 * Frames each message as a MsgType byte followed by BinaryWriter fields, and adds extensions for
 * big integers, vectors and quaternions. Each Read mirrors its Write in field order, so sender and
 * receiver must use the same sequence.
 */
using System.IO;
using UnityEngine;
using BigInteger = System.Numerics.BigInteger;

namespace CloverPitCoop.Net;

/// <summary>The on-wire vocabulary of both transports.</summary>
internal static class Msg
{
    public static (MemoryStream ms, BinaryWriter w) Begin(MsgType t)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((byte)t);
        return (ms, w);
    }

    /// <summary>
    /// Writes a 16-bit byte count and then the two's-complement bytes; for example, 300 gives count
    /// 2 and bytes 2C 01.
    /// </summary>
    public static void WriteBig(this BinaryWriter w, BigInteger v)
    {
        var raw = v.ToByteArray(); // little-endian
        w.Write((ushort)raw.Length);
        w.Write(raw);
    }

    public static BigInteger ReadBig(this BinaryReader r)
    {
        int n = r.ReadUInt16();
        // Counts above 256 bytes are refused, so a length field can never make the reader take
        // more than 256 bytes.
        if (n > 256) throw new InvalidDataException("number too large");
        return new BigInteger(r.ReadBytes(n));
    }

    public static void Write(this BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    public static Vector3 ReadVector3(this BinaryReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    public static void Write(this BinaryWriter w, Quaternion q)
    {
        w.Write(q.x);
        w.Write(q.y);
        w.Write(q.z);
        w.Write(q.w);
    }

    public static Quaternion ReadQuaternion(this BinaryReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
