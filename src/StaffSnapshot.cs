using System.Collections.Generic;

namespace Lorrato.RepoMoreStaffs;

/// <summary>
/// Every staff's state at one moment of the host's scene.
/// </summary>
public sealed class StaffSnapshot
{
    public string Epoch { get; set; } = string.Empty;
    public int Sequence { get; set; }
    public double Time { get; set; }
    public string Scene { get; set; } = string.Empty;
    public float BeamDuration { get; set; }
    public float BeamRange { get; set; }
    public List<StaffInstanceState> Staffs { get; set; } = new();
}
