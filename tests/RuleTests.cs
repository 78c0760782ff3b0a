/*
 * Checks the pure rule and protocol code without a hosted game: StaffRules clamping and fallbacks,
 * the checks in StaffProtocol.Valid, and the Encode/Decode round trip. Snapshot builds one valid
 * snapshot with a single firing staff, and every fault case starts from a fresh copy of it.
 */
using System;
using System.Linq;
using Xunit;

namespace Lorrato.RepoMoreStaffs.Tests;

public class RuleTests
{
    [Fact]
    public void StaffRules_ClampTheSettingsAndFallBackOnNonFiniteValues()
    {
        // Each setting is clamped to its range, and a non-finite value falls back. Duration is
        // held to 0.5–6 s with a fallback of 2.2; range is held to 5–30 with a fallback of 15.
        Assert.Equal(new[] { 0.5f, 6f, 2.2f }, new[] { 0.1f, 60f, float.NaN }.Select(StaffRules.BeamDuration));
        Assert.Equal(new[] { 5f, 30f, 15f }, new[] { 1f, 100f, float.PositiveInfinity }.Select(StaffRules.BeamRange));
        // Damage 25 scaled by 2 gives 50. Very low and very high scales are held at 6 and 75, and
        // NaN leaves 25.
        Assert.Equal(new[] { 50, 6, 75, 25 }, new[] { 2f, 0f, 10f, float.NaN }.Select(scale => StaffRules.ScaledDamage(25, scale)));
        // 8000 at 1.15 gives 9200. The multipliers 0.1 and 10 are held, giving 4000 and 24000, and
        // a non-finite multiplier acts as 1.15. A base of 0 or below falls back to 9500: 0 with
        // multiplier 1 gives 9500, and -5 with multiplier 2 (integer 5/5 plus 1) gives 19000.
        Assert.Equal(new[] { 9200, 4000, 24000, 9200 }, new[] { 1.15f, 0.1f, 10f, float.NegativeInfinity }.Select(m => StaffRules.ScaledShopValue(8000, m, 9500)));
        Assert.Equal(new[] { 9500, 19000 }, new[] { 0, -5 }.Select(value => StaffRules.ScaledShopValue(value, 1f + Math.Abs(value) / 5, 9500)));
        // A pitch of -25 is halfway to the -50 threshold and gives 0.5. A pitch of -80 is past the
        // threshold and is held at 1, and a positive pitch gives 0. NaN passes through as NaN.
        Assert.Equal(new[] { 0f, 0.5f, 1f }, new[] { 10f, -25f, -80f }.Select(pitch => StaffRules.LookUpProgress(pitch, -50f)));
        Assert.True(float.IsNaN(StaffRules.LookUpProgress(float.NaN, -50f)));
    }

    private static StaffSnapshot Snapshot() => new()
    {
        Epoch = "e",
        Sequence = 1,
        Time = 100.0,
        Scene = "Level",
        BeamDuration = 2.2f,
        BeamRange = 15f,
        Staffs =
        {
            new StaffInstanceState
            {
                StaffId = 7, Kind = StaffKind.ClownBeam, State = (int)MoreStaffBase.StaffState.ActiveSpell, Battery = 75f, Firing = true,
                RemainingBeamTime = 1.5f, OriginX = 1f, OriginY = 2f, OriginZ = 3f, EndX = 4f, EndY = 5f, EndZ = 6f, Hitting = true
            }
        }
    };

    [Fact]
    public void Valid_AcceptsAWellFormedSnapshotAndRefusesEachFault()
    {
        // Valid takes the receiver's current time: a snapshot stamped 100 passes at 102, but one
        // stamped 90 fails at 100.
        Assert.True(StaffProtocol.Valid(Snapshot(), 102.0));
        Assert.False(StaffProtocol.Valid(null, 100.0));
        // Thirty-two more copies make 33 staffs, which is too many. Battery above 100, a beam time
        // of -1 or 11, and a non-finite coordinate each fail.
        Action<StaffSnapshot>[] faults =
        {
            s => s.Epoch = "", s => s.Sequence = 0, s => s.Time = double.NaN, s => s.Time = 90.0, s => s.Scene = "",
            s => s.BeamDuration = 7f, s => s.BeamRange = float.NaN, s => s.Staffs.AddRange(Snapshot().Staffs.SelectMany(x => Enumerable.Repeat(x, 32))),
            s => s.Staffs[0] = null, s => s.Staffs[0].StaffId = 0, s => s.Staffs[0].Kind = (StaffKind)9, s => s.Staffs[0].State = 99,
            s => s.Staffs[0].Battery = 101f, s => s.Staffs[0].Battery = float.NaN, s => s.Staffs[0].RemainingBeamTime = -1f,
            s => s.Staffs[0].RemainingBeamTime = 11f, s => s.Staffs[0].OriginY = float.PositiveInfinity, s => s.Staffs[0].EndZ = float.NaN
        };
        foreach (Action<StaffSnapshot> fault in faults)
        {
            // Each fault is applied to a fresh snapshot, so only one check fails at a time.
            StaffSnapshot snapshot = Snapshot();
            fault(snapshot);
            Assert.False(StaffProtocol.Valid(snapshot, 100.0));
        }
    }

    [Fact]
    public void Encoding_ReadsBackEqualAndGivesNullForOtherBytes()
    {
        // Every field must survive the round trip. Null, three stray bytes, a buffer short by one
        // byte and a buffer with one extra byte all decode to null, so the length must be exact.
        byte[] data = StaffProtocol.Encode(Snapshot());
        Assert.Equivalent(Snapshot(), StaffProtocol.Decode(data), strict: true);
        Assert.Null(StaffProtocol.Decode(null));
        Assert.Null(StaffProtocol.Decode(new byte[] { 1, 2, 3 }));
        Assert.Null(StaffProtocol.Decode(data.Take(data.Length - 1).ToArray()));
        Assert.Null(StaffProtocol.Decode(data.Append((byte)0).ToArray()));
    }
}
