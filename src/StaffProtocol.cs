/*
 * Checks received snapshots against fixed limits and converts them to and from one flat byte
 * layout. Encode writes a magic number, the header fields, a staff count and each staff's fields
 * in a fixed order, little-endian as BinaryWriter always writes. Decode must read exactly that
 * order, so adding or moving a field means changing both methods together. Decode checks only
 * structure and gives null on any mismatch, while Valid checks values.
 */
using System;
using System.IO;
using UnityEngine;

namespace Lorrato.RepoMoreStaffs;

/// <summary>
/// What a received snapshot must satisfy, and the bytes StaffNetwork sends it as.
/// </summary>
public static class StaffProtocol
{
    /// <summary>
    /// Caps the list in both Decode and Valid. Each staff takes 46 bytes (three ints, eight floats,
    /// two bools), so a full list is 1472 bytes plus the header.
    /// </summary>
    public const int MaxStaffs = 32;
    /// <summary>
    /// How far a snapshot's time may lie from the receiver's clock, in seconds.
    /// </summary>
    public const double MaxClockSkew = 5.0;
    private const int Magic = 0x3153534D;

    /// <summary>
    /// Fails at the first broken rule. The negated range checks also reject NaN, because every
    /// comparison with NaN is false, and a NaN beam setting never equals itself. Skew example: Time
    /// 100 with now 106 differs by 6 and fails, while 104 passes. RemainingBeamTime is bounded by a
    /// fixed 10, not by BeamDuration.
    /// </summary>
    public static bool Valid(StaffSnapshot? snapshot, double now)
    {
        if (snapshot == null || string.IsNullOrEmpty(snapshot.Epoch) || snapshot.Sequence <= 0 ||
            double.IsNaN(snapshot.Time) || double.IsInfinity(snapshot.Time) || Math.Abs(snapshot.Time - now) > MaxClockSkew ||
            string.IsNullOrEmpty(snapshot.Scene) || snapshot.Staffs == null || snapshot.Staffs.Count > MaxStaffs ||
            StaffRules.BeamDuration(snapshot.BeamDuration) != snapshot.BeamDuration || StaffRules.BeamRange(snapshot.BeamRange) != snapshot.BeamRange)
        {
            return false;
        }
        foreach (StaffInstanceState state in snapshot.Staffs)
        {
            if (state == null || state.StaffId <= 0 || !Enum.IsDefined(typeof(StaffKind), state.Kind) ||
                !Enum.IsDefined(typeof(MoreStaffBase.StaffState), state.State) ||
                !(state.Battery >= 0f && state.Battery <= 100f) || !(state.RemainingBeamTime >= 0f && state.RemainingBeamTime <= 10f) ||
                !NativeAccess.Finite(new Vector3(state.OriginX, state.OriginY, state.OriginZ)) ||
                !NativeAccess.Finite(new Vector3(state.EndX, state.EndY, state.EndZ)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A null Staffs list or a null entry throws here. A null Epoch or Scene is written as empty,
    /// which Valid rejects. Disposing the writer before ToArray flushes it and closes the stream,
    /// and ToArray still works on a closed MemoryStream.
    /// </summary>
    public static byte[] Encode(StaffSnapshot snapshot)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream))
        {
            writer.Write(Magic);
            writer.Write(snapshot.Epoch ?? string.Empty);
            writer.Write(snapshot.Sequence);
            writer.Write(snapshot.Time);
            writer.Write(snapshot.Scene ?? string.Empty);
            writer.Write(snapshot.BeamDuration);
            writer.Write(snapshot.BeamRange);
            writer.Write(snapshot.Staffs.Count);
            foreach (StaffInstanceState state in snapshot.Staffs)
            {
                writer.Write(state.StaffId);
                writer.Write((int)state.Kind);
                writer.Write(state.State);
                writer.Write(state.Battery);
                writer.Write(state.Firing);
                writer.Write(state.RemainingBeamTime);
                writer.Write(state.OriginX);
                writer.Write(state.OriginY);
                writer.Write(state.OriginZ);
                writer.Write(state.EndX);
                writer.Write(state.EndY);
                writer.Write(state.EndZ);
                writer.Write(state.Hitting);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Reads bytes written by Encode. Anything else gives null.
    /// </summary>
    public static StaffSnapshot? Decode(byte[]? data)
    {
        if (data == null)
        {
            return null;
        }
        // A truncated buffer or a bad string length makes a read throw, and the catch turns that
        // into null.
        try
        {
            using BinaryReader reader = new(new MemoryStream(data));
            if (reader.ReadInt32() != Magic)
            {
                return null;
            }
            StaffSnapshot snapshot = new()
            {
                Epoch = reader.ReadString(),
                Sequence = reader.ReadInt32(),
                Time = reader.ReadDouble(),
                Scene = reader.ReadString(),
                BeamDuration = reader.ReadSingle(),
                BeamRange = reader.ReadSingle()
            };
            int count = reader.ReadInt32();
            // The count is bounded before the loop so a corrupt value cannot drive it. Zero gives
            // an empty list.
            if (count < 0 || count > MaxStaffs)
            {
                return null;
            }
            for (int i = 0; i < count; i++)
            {
                snapshot.Staffs.Add(new StaffInstanceState
                {
                    StaffId = reader.ReadInt32(),
                    Kind = (StaffKind)reader.ReadInt32(),
                    State = reader.ReadInt32(),
                    Battery = reader.ReadSingle(),
                    Firing = reader.ReadBoolean(),
                    RemainingBeamTime = reader.ReadSingle(),
                    OriginX = reader.ReadSingle(),
                    OriginY = reader.ReadSingle(),
                    OriginZ = reader.ReadSingle(),
                    EndX = reader.ReadSingle(),
                    EndY = reader.ReadSingle(),
                    EndZ = reader.ReadSingle(),
                    Hitting = reader.ReadBoolean()
                });
            }
            // Leftover bytes mean the layout did not match, so even one extra byte after the last
            // staff gives null.
            return reader.BaseStream.Position == data.Length ? snapshot : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
