using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace FloorIsLava;

/// <summary>
/// Puts a lava skin on the upward-facing floors of every level as it spawns.
/// </summary>
internal class LavaSurfaces : MonoBehaviour
{
    private const float Lift = 0.02f; // 2 cm above the floor

    // ------------------------------------------------------------------ capture

    // Postfix on the level's spawn: queues the level together with the frame it arrived in.
    internal static void SpawnPostfix(M_Level __instance)
    {
        // Records the frame so Update leaves the level alone until a later frame.
        queue.Add((__instance, Time.frameCount));
    }

    private static readonly List<(M_Level level, int frame)> queue = new List<(M_Level, int)>();
    internal static readonly Dictionary<M_Level, LavaMap> Maps = new Dictionary<M_Level, LavaMap>();
    internal static readonly HashSet<int> Movers = new HashSet<int>(); // ids of moving colliders that carry lava
    private static readonly Dictionary<int, M_Level> levelOf = new Dictionary<int, M_Level>();

    private readonly HashSet<int> done = new HashSet<int>();
    private bool busy;
    private float nextScan;
    internal static int Levels, Skins, Triangles, Quads;

    private void Awake()
    {
        // A new scene makes the safety-net scan run on the next Update.
        SceneManager.sceneLoaded += (s, m) => { nextScan = 0f; };
    }

    // ------------------------------------------------------------------ work

    // True while a frame may spend longer on the work: with no player, for the level the player is on, and while loading.
    internal static bool Rush => ENT_Player.playerObject == null || nearYou || Loading();

    private static bool Loading()
    {
        // A failing check counts as loading, so the work gets the large budget.
        try { return CL_GameManager.gMan != null && CL_GameManager.IsLoading(); } catch (Exception) { return true; }
    }

    // Whether the player is within 60 m of this level's bounds.
    private static bool nearYou;
    private static bool Near(M_Level l)
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p == null || l == null) return false;
        Bounds b = l.GetLocalBounds();
        b.Expand(60f);
        return b.Contains(l.transform.InverseTransformPoint(p.transform.position));
    }

    private void Update()
    {
        LavaTexture.Tick();
        LavaMap.Budget = Rush ? 200f : 3f; // milliseconds of work allowed per frame

        // Only one level is covered at a time. Cover sets busy and CoverSteps clears it.
        if (!FloorIsLavaPlugin.Enabled.Value || busy) return;

        // Work that is still wanted, and the nearest thing to you that is ready right now.
        int pick = -1;
        for (int i = 0; i < queue.Count; i++)
        {
            var q = queue[i];
            M_Level l = q.level;
            int frame = q.frame;
            // Unity's null check also catches destroyed levels. done holds instance ids, so each
            // level is covered once.
            if (l == null || done.Contains(l.GetInstanceID()))
            {
                // Steps back so the entry shifted into this slot is not skipped.
                queue.RemoveAt(i--);
                continue;
            }
            if (frame >= Time.frameCount || !l.gameObject.activeInHierarchy) continue; // wait at least one frame after queueing
            if (pick < 0) pick = i;
            // The first ready entry is the fallback, and a level near the player overrides it.
            if (Near(l)) { pick = i; break; } // the level you are on comes before every level ahead of you
        }
        if (pick >= 0)
        {
            M_Level l = queue[pick].level;
            queue.RemoveAt(pick);
            // Marked done before starting, so a level whose cover fails is not queued again.
            done.Add(l.GetInstanceID());
            StartCoroutine(Cover(l));
            return;
        }

        // One safety net for anything the spawn hook failed to queue, rather than a crawl over every collider every frame.
        if (Time.unscaledTime < nextScan) return;
        // Uses unscaled time, so the scan keeps running while the game is paused.
        nextScan = Time.unscaledTime + 2f;
        M_Level[] all = FindObjectsByType<M_Level>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            M_Level l = all[i];
            if (!done.Contains(l.GetInstanceID()) && !queue.Exists(q => q.level == l))
                queue.Add((l, Time.frameCount - 1));
        }
    }

    internal static LavaMap MapOf(Collider c)
    {
        int id = c.GetInstanceID();
        // Caches the lookup per collider, null results included, so colliders outside any level
        // are not searched again.
        if (!levelOf.TryGetValue(id, out M_Level l)) levelOf[id] = l = c.GetComponentInParent<M_Level>();
        return l != null && Maps.TryGetValue(l, out LavaMap m) ? m : null;
    }

    /// <summary>
    /// Calling an iterator method runs none of its body, so busy is set here before the first step.
    /// The finally in CoverSteps clears it.
    /// </summary>
    private IEnumerator Cover(M_Level level)
    {
        busy = true;
        try { return CoverSteps(level); }
        catch (Exception) { busy = false; nearYou = false; throw; }
    }

    private IEnumerator CoverSteps(M_Level level)
    {
        try
        {
            // Held for the whole cover, so Rush and the budget follow this level.
            nearYou = Near(level);
            LavaMap.Budget = Rush ? 200f : 3f;

            float started = Time.realtimeSinceStartup;
            LavaMap map = new LavaMap(level);
            // Unity runs a yielded IEnumerator as a nested coroutine and resumes here when the
            // scan ends.
            yield return map.Scan();
            // The level can be destroyed while the scan spans frames.
            if (level != null)
            {
                // Drop the maps of levels that have since been destroyed.
                List<M_Level> dead = new List<M_Level>();
                // Keys are gathered first because the dictionary cannot change while it is being
                // enumerated.
                foreach (M_Level l in Maps.Keys) if (l == null) dead.Add(l);
                foreach (M_Level l in dead) Maps.Remove(l);
                Maps[level] = map;

                // The counters are running totals over all levels. These snapshots give this
                // level's share.
                int t0 = Triangles, s0 = Skins, q0 = Quads;
                yield return Skin(map);
                // Skinning also spans frames, so the level is checked again before it is counted.
                if (level == null) yield break;
                Levels++;
                FloorIsLavaPlugin.Log.LogInfo($"Lava on {level.name}: {map.patches.FindAll(p => p.lava).Count} floor patches, " +
                    $"{Skins - s0} skins, {Triangles - t0} triangles, {Quads - q0} squares, scan {map.ms} ms, " +
                    $"ready {Time.realtimeSinceStartup - started:F2} s after it was queued{(Rush ? " (loading)" : "")}");
                if (FloorIsLavaPlugin.Survey.Value) FloorIsLavaPlugin.Log.LogInfo(map.Report(25));
                else if (map.rejected.Count > 0) FloorIsLavaPlugin.Log.LogInfo(map.TopRejects(6));
            }
        }
        finally { busy = false; nearYou = false; }
    }

    // Scans a level without skinning it and adds its map to the list.
    internal static IEnumerator SurveyLevel(M_Level level, List<LavaMap> into)
    {
        LavaMap map = new LavaMap(level);
        yield return map.Scan();
        into.Add(map);
    }

    private IEnumerator Skin(LavaMap map)
    {
        // Meshes are skinned across several frames, within the per-frame budget.
        HashSet<MeshRenderer> meshes = new HashSet<MeshRenderer>();
        List<(Vector3 c, Vector3 n)> quads = new List<(Vector3 c, Vector3 n)>();
        Dictionary<Transform, List<(Vector3, Vector3)>> moving = new Dictionary<Transform, List<(Vector3, Vector3)>>();
        for (int i = 0; i < map.columns.Length; i++)
        {
            if (map.columns[i] == null) continue;
            foreach (LavaMap.Sample s in map.columns[i])
            {
                if (!s.lava || s.col == null) continue;
                if (s.mover) Movers.Add(s.col.GetInstanceID());
                MeshRenderer r = s.col.GetComponent<MeshRenderer>();
                MeshFilter f = r != null ? r.GetComponent<MeshFilter>() : null;
                // Vertices can be read only from a readable mesh. Every other floor gets one
                // square per cell.
                if (r != null && r.enabled && f != null && f.sharedMesh != null && f.sharedMesh.isReadable) meshes.Add(r);
                else
                {
                    Vector3 c = map.CellCentre(i);
                    c.y = s.y;
                    if (!s.mover) quads.Add((c, s.normal));
                    else { if (!moving.TryGetValue(s.col.transform, out List<(Vector3, Vector3)> l)) moving[s.col.transform] = l = new List<(Vector3, Vector3)>(); l.Add((c, s.normal)); }
                }
            }
        }

        Stopwatch frame = Stopwatch.StartNew();
        foreach (MeshRenderer r in meshes)
        {
            if (r == null) continue;
            try { FromMesh(map, r); }
            catch (Exception ex) { FloorIsLavaPlugin.Log.LogWarning($"skin {r.name}: {ex.Message}"); }
            // Checked after each mesh, so one large mesh can still overrun the budget.
            if (frame.Elapsed.TotalMilliseconds > LavaMap.Budget) { yield return null; frame.Restart(); }
        }

        // Floors without a readable, visible mesh get one square per cell; squares on a moving floor
        // are parented to that floor so they move with it.
        if (quads.Count > 0 && map.level != null) FromCells(map, map.level.transform, quads);
        foreach (KeyValuePair<Transform, List<(Vector3, Vector3)>> m in moving)
            if (m.Key != null) FromCells(map, m.Key, m.Value);
    }

    // ------------------------------------------------------------------ skinning

    private void FromMesh(LavaMap map, MeshRenderer r)
    {
        Mesh m = r.GetComponent<MeshFilter>().sharedMesh;
        Matrix4x4 ltw = r.transform.localToWorldMatrix;
        // The inverse transpose keeps normals perpendicular under non-uniform scale.
        Matrix4x4 nrm = ltw.inverse.transpose;
        // This is the smallest upward normal component still counted as floor. 45 degrees gives
        // about 0.707.
        float minUp = FloorIsLavaPlugin.MinUp;

        Vector3[] local = m.vertices;
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();

        for (int sub = 0; sub < m.subMeshCount; sub++)
        {
            if (m.GetTopology(sub) != MeshTopology.Triangles) continue; // decorative lines and the like carry no surface
            int[] idx = m.GetTriangles(sub);
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                Vector3 a = local[idx[i]], b = local[idx[i + 1]], c = local[idx[i + 2]];
                Vector3 wn = nrm.MultiplyVector(Vector3.Cross(b - a, c - a));
                // The length check drops zero-area triangles before they are normalised.
                if (wn.sqrMagnitude < 1e-12f || wn.normalized.y < minUp) continue; // walls and steep slopes are not covered

                Vector3 wa = ltw.MultiplyPoint3x4(a), wb = ltw.MultiplyPoint3x4(b), wc = ltw.MultiplyPoint3x4(c);
                // Splitting happens in world space, so the step is measured in world units.
                Split(map, wa, wb, wc, verts, tris, 0);
            }
        }
        if (tris.Count == 0) return;

        MakeSkin(r.transform, r.gameObject.layer, verts, tris); Triangles += tris.Count / 3;
    }

    // Split until no edge is longer than the step, then keep each piece whose centre is lava.
    private static void Split(LavaMap map, Vector3 a, Vector3 b, Vector3 c, List<Vector3> verts, List<int> tris, int depth)
    {
        float e1 = (b - a).sqrMagnitude, e2 = (c - b).sqrMagnitude, e3 = (a - c).sqrMagnitude;
        // The depth cap limits one triangle to at most 2^16 pieces.
        if (Mathf.Max(e1, Mathf.Max(e2, e3)) > map.step * map.step && depth < 16)
        {
            if (e1 >= e2 && e1 >= e3) { Vector3 m = (a + b) * 0.5f; Split(map, a, m, c, verts, tris, depth + 1); Split(map, m, b, c, verts, tris, depth + 1); }
            else if (e2 >= e3) { Vector3 m = (b + c) * 0.5f; Split(map, a, b, m, verts, tris, depth + 1); Split(map, a, m, c, verts, tris, depth + 1); }
            else { Vector3 m = (c + a) * 0.5f; Split(map, a, b, m, verts, tris, depth + 1); Split(map, m, b, c, verts, tris, depth + 1); }
            return;
        }
        // A piece is kept or dropped whole, by the map's answer at its centre.
        if (!map.IsLava((a + b + c) / 3f)) return;
        int i = verts.Count;
        verts.Add(a); verts.Add(b); verts.Add(c);
        tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
    }

    // One square per cell centre, tilted to the plane of the sampled normal.
    private void FromCells(LavaMap map, Transform parent, List<(Vector3 c, Vector3 n)> centres)
    {
        float h = map.step * 0.5f;
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        foreach (var (p, n) in centres)
        {
            int i = verts.Count;
            // Each corner's height comes from the plane through p. The 0.3 floor keeps steep
            // normals from throwing corners far up or down, and a straight-up normal gives a level
            // square.
            float ny = Mathf.Max(0.3f, n.y);
            Vector3 Corner(float dx, float dz) => p + new Vector3(dx, -(n.x * dx + n.z * dz) / ny, dz);
            verts.Add(Corner(-h, -h)); verts.Add(Corner(-h, h)); verts.Add(Corner(h, h)); verts.Add(Corner(h, -h));
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
        }
        MakeSkin(parent, parent.gameObject.layer, verts, tris);
        Quads += centres.Count;
    }

    private void MakeSkin(Transform parent, int layer, List<Vector3> verts, List<int> tris)
    {
        // The 0.1 floor keeps the UV divide below finite on a zero or negative setting.
        float tile = Mathf.Max(0.1f, FloorIsLavaPlugin.TileMeters.Value);
        Vector3[] pos = new Vector3[verts.Count];
        Vector2[] uv = new Vector2[verts.Count];
        Color32[] col = new Color32[verts.Count];
        for (int i = 0; i < verts.Count; i++)
        {
            // Above the floor, so nothing z-fights.
            pos[i] = parent.InverseTransformPoint(verts[i] + Vector3.up * Lift);
            // UVs come from world x and z at build time. Neighbouring skins line up, and a skin on
            // a moving floor carries its pattern with it.
            uv[i] = new Vector2(verts[i].x / tile, verts[i].z / tile);
            col[i] = new Color32(255, 255, 255, 255);
        }

        Mesh mesh = new Mesh { name = "FloorIsLava_Skin" };
        // 16-bit indices cannot address more than 65535 vertices, so larger skins switch to
        // 32-bit.
        if (pos.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = pos;
        mesh.uv = uv;
        mesh.colors32 = col;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        GameObject go = new GameObject("FloorIsLava_Skin") { layer = layer };
        // false keeps the positions as built, since pos is already in the parent's space.
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = LavaTexture.Material;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.lightProbeUsage = LightProbeUsage.Off;
        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;

        Skins++;
    }
}
