using UnityEngine;

namespace Lorrato.RepoMoreStaffs;

public static class StaffVisuals
{
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    public static Color MainColor(StaffKind kind) => kind == StaffKind.ClownBeam ? new Color(1f, 0f, 0f, 1f) : Color.white;

    /// <summary>
    /// Gives the cloned template the clown look: a copy of the crystal material glowing in the main
    /// colour, set on the crystal renderer and returned (null without a crystal material), the prop
    /// light's colour and the particles' start colour. Parts handed in as null are skipped.
    /// </summary>
    public static Material? ApplyClownBeamLook(GameObject staff, Material? crystal, Renderer? crystalRenderer, PropLight? propLight,
        ParticleSystem? sparkle, ParticleSystem? loaded, ParticleSystem? charge, Transform? projectileSpawn, Transform? screenArrow)
    {
        Color main = MainColor(StaffKind.ClownBeam);
        Material? material = null;
        if (crystal != null)
        {
            material = new Material(crystal);
            material.SetColor(EmissionColorId, main);
            if (crystalRenderer != null)
            {
                crystalRenderer.material = material;
            }
        }

        Light? light = propLight != null ? NativeAccess.PropLightComponent(propLight) : null;
        if (light != null)
        {
            light.color = main;
        }

        foreach (ParticleSystem? particles in new[] { sparkle, loaded, charge })
        {
            if (particles != null)
            {
                ParticleSystem.MainModule module = particles.main;
                module.startColor = main;
            }
        }
        return material;
    }
}
