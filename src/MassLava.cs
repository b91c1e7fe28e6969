using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FloorIsLava;

/// <summary>
/// Gives the rising mass the lava texture, one tile every MassTileMeters of its world size.
/// </summary>
internal static class MassLava
{
    // The renderers of each mass that Start painted.
    private static readonly Dictionary<DEN_DeathFloor, Renderer[]> painted = new Dictionary<DEN_DeathFloor, Renderer[]>();

    // Called once the mass starts, only while Enabled and LavaMass are on.
    internal static void Start(DEN_DeathFloor mass)
    {
        // A destroyed mass gets no more Updates, so its entry is dropped here.
        foreach (DEN_DeathFloor gone in painted.Keys.Where(m => m == null).ToList()) painted.Remove(gone);
        Renderer[] renderers = mass.GetComponentsInChildren<Renderer>();
        // Each renderer's own material, so the game's shared one stays as it is.
        foreach (Renderer r in renderers) LavaTexture.Paint(r.material);
        painted[mass] = renderers;
        Fit(renderers);
    }

    // Called every frame for every mass: the tiling follows the mass as it moves or grows.
    internal static void Update(DEN_DeathFloor mass)
    {
        if (painted.TryGetValue(mass, out Renderer[] renderers)) Fit(renderers);
    }

    private static void Fit(Renderer[] renderers)
    {
        // The 0.1 floor keeps the divide finite on a zero or negative setting, as for the floors.
        float tile = Mathf.Max(0.1f, FloorIsLavaPlugin.MassTileMeters.Value);
        foreach (Renderer r in renderers)
        {
            if (r == null) continue;
            Vector3 size = r.bounds.size;
            r.material.mainTextureScale = new Vector2(size.x / tile, size.z / tile);
        }
    }
}
