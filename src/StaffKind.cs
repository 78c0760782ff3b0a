namespace Lorrato.RepoMoreStaffs;

/// <summary>
/// The staff kinds. StaffAssets registers one item for each value.
/// </summary>
public enum StaffKind
{
    ClownBeam
}
