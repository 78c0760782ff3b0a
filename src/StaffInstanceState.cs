/*
 * Holds one staff's synced state as flat numbers and flags, which StaffProtocol writes and reads
 * field by field in a fixed order and range-checks before use.
 */
namespace Lorrato.RepoMoreStaffs;

/// <summary>
/// One staff's state as the host sends it.
/// </summary>
public sealed class StaffInstanceState
{
    public int StaffId { get; set; }
    public StaffKind Kind { get; set; }
    public int State { get; set; }
    public float Battery { get; set; }
    public bool Firing { get; set; }
    public float RemainingBeamTime { get; set; }
    public float OriginX { get; set; }
    public float OriginY { get; set; }
    public float OriginZ { get; set; }
    public float EndX { get; set; }
    public float EndY { get; set; }
    public float EndZ { get; set; }
    public bool Hitting { get; set; }
}
