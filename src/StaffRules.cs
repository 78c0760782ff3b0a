using UnityEngine;

namespace Lorrato.RepoMoreStaffs;

/// <summary>
/// The plugin's rules. The settings are read unclamped, so their ranges are applied here; a value
/// that is not finite gives the setting's default.
/// </summary>
public static class StaffRules
{
    public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    public static float BeamDuration(float seconds) => Finite(seconds) ? Mathf.Clamp(seconds, 0.5f, 6f) : 2.2f;

    public static float BeamRange(float metres) => Finite(metres) ? Mathf.Clamp(metres, 5f, 30f) : 15f;

    /// <summary>
    /// Base damage times the scale clamped to 0.25 - 3, rounded: 25 at a scale of 2 gives 50.
    /// </summary>
    public static int ScaledDamage(int baseDamage, float scale) =>
        Mathf.RoundToInt(baseDamage * (Finite(scale) ? Mathf.Clamp(scale, 0.25f, 3f) : 1f));

    /// <summary>
    /// The source staff's value, or the fallback where the source has none, times the multiplier
    /// clamped to 0.5 - 3, rounded.
    /// </summary>
    public static int ScaledShopValue(int sourceValue, float multiplier, int fallback) =>
        Mathf.RoundToInt((sourceValue > 0 ? sourceValue : fallback) * (Finite(multiplier) ? Mathf.Clamp(multiplier, 0.5f, 3f) : 1.15f));

    public static string ItemName(StaffKind kind) => kind == StaffKind.ClownBeam ? "Item Staff Clown Beam" : "Item Staff " + kind;

    /// <summary>
    /// 0 when level, rising to 1 at the threshold and beyond. A NaN pitch stays NaN.
    /// </summary>
    public static float LookUpProgress(float pitch, float threshold) => Mathf.InverseLerp(0f, threshold, pitch);

    /// <summary>
    /// How far the aim turns from the staff's forward toward the holder's view; less while the
    /// player rotates the object.
    /// </summary>
    public static float AimBlendWeight(bool rotating) => rotating ? 0.35f : 0.85f;
}
