/*
 * Lazily builds one looping set of 16 procedural 256×256 lava textures and an unlit material that
 * shows them. The first use of Material or Paint calls Make, which bakes every frame up front
 * through Build. After that, Tick swaps the texture on our material and on every painted material
 * whenever the time-based frame index changes. Build combines tileable Worley cell edges with
 * layered value noise, so each frame wraps without a seam, and animates by turning a per-pixel
 * direction field once around a circle, so the last frame flows back into the first.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FloorIsLava;

internal static class LavaTexture
{
    private const int N = 256; // texture size
    private const int Frames = 16; // frames in one loop of the animation
    private const int Cells = 5; // Worley cells per side (tileable), so the pattern has no seam
    private const float FrameSeconds = 0.2f; // 16 frames over 3.2 s
    /// <summary>
    /// Starts at -1 so the first Tick after Make always assigns a frame.
    /// </summary>
    private static int shown = -1;
    private static Texture2D[] frames;
    private static Material material;
    private static readonly List<Material> painted = new List<Material>();

    public static Material Material
    {
        get
        {
            if (material == null) Make();
            return material;
        }
    }

    // Switches every lava material to the current frame, once per frame change.
    public static void Tick()
    {
        if (material == null || frames == null) return;
        // For example, Time.time 3.5 s gives 3.5 / 0.2 = 17.5, truncated to 17, and 17 % 16 =
        // frame 1.
        int f = (int)(Time.time / FrameSeconds) % Frames;
        if (f == shown) return;
        shown = f;
        material.mainTexture = frames[f];
        // Destroyed Unity materials compare equal to null, so they are dropped before the loop
        // touches them.
        painted.RemoveAll(m => m == null);
        foreach (Material m in painted) m.mainTexture = frames[f];
    }

    // Gives another material the lava texture and keeps it animated along with ours.
    public static void Paint(Material m)
    {
        if (m == null) return;
        if (material == null) Make();
        // Uses the same index formula as Tick, so a newly painted material matches the frame on
        // show; shown is left alone, so the next change still updates it.
        m.mainTexture = frames[(int)(Time.time / FrameSeconds) % Frames];
        if (!painted.Contains(m)) painted.Add(m);
    }

    // ------------------------------------------------------------------ texture

    private static float[][] grids = new float[128][];

    private static float Smooth(float t) => t * t * (3f - 2f * t);
    private static float Frac(float x) => x - Mathf.Floor(x);

    // Deterministic tileable value noise, smoothly interpolated. No GetPixel; manual filtering.
    private static float Value(float u, float v, int p, int seed)
    {
        if (grids[seed] == null)
        {
            System.Random r = new System.Random(seed * 7919 + p);
            grids[seed] = new float[p * p];
            for (int i = 0; i < grids[seed].Length; i++) grids[seed][i] = (float)r.NextDouble();
        }
        // Frac keeps u in [0,1), so x lies in [0,p); the modulo guards the case where rounding
        // makes x reach p.
        float x = Frac(u) * p, y = Frac(v) * p;
        int x0 = (int)x, y0 = (int)y;
        float fx = Smooth(x - x0), fy = Smooth(y - y0);
        x0 %= p; y0 %= p;
        // Wrapping x1 and y1 makes the noise tile: with p = 4 and u = 0.9, x = 3.6, x0 = 3 and x1
        // = 0, so the last column blends into the first.
        int x1 = (x0 + 1) % p, y1 = (y0 + 1) % p;
        float a = grids[seed][y0 * p + x0], b = grids[seed][y0 * p + x1];
        float c = grids[seed][y1 * p + x0], d = grids[seed][y1 * p + x1];
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    private static float Fbm(float u, float v, int basePeriod, int octaves, int seed)
    {
        // Each octave doubles the period and halves the weight; dividing by the summed weights
        // (0.875 for three octaves) keeps the result in [0,1].
        float sum = 0f, amp = 0.5f, total = 0f;
        for (int i = 0; i < octaves; i++)
        {
            sum += amp * Value(u, v, basePeriod << i, seed + i);
            total += amp;
            amp *= 0.5f;
        }
        return sum / total;
    }

    private static readonly float[] StopT = { 0f, 0.25f, 0.5f, 0.75f, 1f };
    private static readonly Color[] StopC =
    {
        new Color(0.05f, 0.01f, 0f),    // cooled crust
        new Color(0.55f, 0.05f, 0f),    // dark red
        new Color(1f, 0.32f, 0.02f),    // orange
        new Color(1f, 0.68f, 0.1f),     // yellow
        new Color(1f, 0.95f, 0.65f),    // hottest seam centres
    };

    private static Color Ramp(float t)
    {
        // Piecewise linear between the stops: t = 0.6 lies 0.4 of the way from orange to yellow.
        for (int i = 1; i < StopT.Length; i++)
            if (t <= StopT[i]) return Color.Lerp(StopC[i - 1], StopC[i], (t - StopT[i - 1]) / (StopT[i] - StopT[i - 1]));
        return StopC[4];
    }

    private static Texture2D[] Build()
    {
        // The fixed seed gives the same cell points, and so the same texture, on every run.
        System.Random rnd = new System.Random(7);
        Vector2[] pts = new Vector2[Cells * Cells];
        for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble());

        float[] hot = new float[N * N], crust = new float[N * N], burst = new float[N * N];
        float[] drx = new float[N * N], dry = new float[N * N], hue = new float[N * N], heat = new float[N * N];

        for (int yy = 0; yy < N; yy++)
            for (int xx = 0; xx < N; xx++)
            {
                int i = yy * N + xx;
                float u = (xx + 0.5f) / N, v = (yy + 0.5f) / N;
                // Small tileable domain warp, so the cell edges wander.
                float uu = Frac(u + 0.06f * (Fbm(u, v, 4, 3, 11) - 0.5f));
                float vv = Frac(v + 0.06f * (Fbm(u, v, 4, 3, 23) - 0.5f));

                float d1 = 9f, d2 = 9f;
                // Running from -1 to Cells visits the wrapped neighbouring copies of every cell,
                // so points across the seam count. The +Cells modulo maps the index back into pts.
                for (int cj = -1; cj <= Cells; cj++)
                    for (int ci = -1; ci <= Cells; ci++)
                    {
                        Vector2 p = pts[(cj + Cells) % Cells * Cells + (ci + Cells) % Cells];
                        float dx = uu - (ci + p.x) / Cells;
                        float dy = vv - (cj + p.y) / Cells;
                        float d = Mathf.Sqrt(dx * dx + dy * dy) * Cells;
                        // Keeps the nearest and second-nearest distances, in cell units.
                        if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                    }

                // d2 - d1 is zero on the border between two cells, so hot seams follow cell
                // borders; the seam width varies with noise from 0.06 to 0.28.
                float edge = d2 - d1;
                float width = 0.06f + 0.22f * Mathf.Pow(Fbm(u, v, 8, 2, 31), 1.5f);
                float mask = Mathf.Clamp01(0.35f + 1.1f * Fbm(u, v, 4, 3, 91));
                hot[i] = Mathf.Pow(Mathf.Clamp01(1f - edge / width), 1.3f) * mask;
                burst[i] = Mathf.Pow(Mathf.Clamp01(1f - edge / 0.55f), 2.5f) * mask;

                heat[i] = Mathf.Clamp01((Fbm(u, v, 4, 3, 61) - 0.55f) * 4f);
                drx[i] = Fbm(u, v, 4, 3, 71) - 0.5f;
                dry[i] = Fbm(u, v, 4, 3, 83) - 0.5f;
                crust[i] = 0.04f + 0.1f * Mathf.Pow(Fbm(u, v, 16, 4, 41), 1.5f) + 0.05f * Fbm(u, v, 4, 2, 51);
            }

        Texture2D[] outFrames = new Texture2D[Frames];
        Color32[] px = new Color32[N * N];
        for (int f = 0; f < Frames; f++)
        {
            // The phase makes one full turn over the 16 frames, so (tr, ti) for a 17th frame would
            // equal frame 0 and the loop has no jump.
            float phase = 2f * Mathf.PI * f / Frames;
            float tr = Mathf.Cos(phase) * 1.6f, ti = Mathf.Sin(phase) * 1.6f;

            for (int i = 0; i < px.Length; i++)
            {
                float dir = Mathf.Clamp01(0.5f + drx[i] * tr + dry[i] * ti);
                float t = Mathf.Clamp01(hot[i] * (0.7f + 0.4f * dir) + burst[i] * 0.45f * (0.5f + 0.7f * dir) + heat[i] * 0.22f * dir);
                Color c = Ramp(t);

                // crust colour where cool, ramp colour where hot
                float sheen = Mathf.Clamp01(t * 1.4f);
                Color sheenTint = new Color(crust[i], crust[i] * 0.82f, crust[i] * 0.72f);
                // The extra 0.15 of ramp colour adds glow and can push channels past 1; the
                // conversion to Color32 clamps them.
                Color col = sheenTint * (1f - sheen) + c * sheen + c * 0.15f;
                col.a = 1f;
                px[i] = col;
            }
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, true)
            {
                name = "FloorIsLava_" + f,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 4,
            };
            tex.SetPixels32(px);
            // Builds the mipmaps, then drops the CPU-side pixel copy, which leaves the texture
            // unreadable from script.
            tex.Apply(true, true);
            outFrames[f] = tex;
        }
        return outFrames;
    }

    private static void Make()
    {
        Stopwatch w = Stopwatch.StartNew();
        frames = Build();
        // Unlit so engine lighting doesn't wash it out; the texture already bakes its own glow.
        Shader shader = Shader.Find("Unlit/Texture");
        // If Unlit/Texture is not found, Sprites/Default is used instead; with it, the queue is
        // set to 2450, after the default opaque queue of 2000.
        if (shader == null) shader = Shader.Find("Sprites/Default");
        material = new Material(shader) { name = "FloorIsLava", mainTexture = frames[0] };
        if (shader.name == "Sprites/Default") material.renderQueue = 2450;
        FloorIsLavaPlugin.Log.LogInfo($"Lava texture made in {w.ElapsedMilliseconds} ms, shader {shader.name}");
    }
}
