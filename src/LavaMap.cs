/*
 * Surveys one level for floor that should count as lava. Scan runs as a Unity coroutine. It casts
 * rays straight down through a grid over the level's world bounds and drops hits that are too
 * steep, able to move, cramped overhead or see-through. The remaining hits are stored as Samples
 * per column, and Scan then calls BuildPatches to flood-fill them into Patches and Judge to mark
 * samples and patches as lava by width and area. Per-collider facts come from Info and StillReason
 * and are cached in static dictionaries keyed by instance id, so every LavaMap shares them.
 * IsLava, Report, Ceilings, LavaSpots and TopRejects read columns and patches, so they need a
 * completed scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FloorIsLava
{
    // A level's standable surfaces, sampled on a grid and judged as lava or not.
    internal class LavaMap
    {
        /// <summary>
        /// The level being surveyed; Scan ends early whenever it compares equal to null, which for
        /// a Unity object includes having been destroyed.
        /// </summary>
        public readonly M_Level level;
        /// <summary>
        /// World-space box around the level, set by Scan from WorldBounds; Column and CellCentre
        /// measure the grid from its min corner in x and z.
        /// </summary>
        public Bounds bounds;
        /// <summary>
        /// Grid cell edge in metres; each sample stands for step * step square metres in every area
        /// figure.
        /// </summary>
        public float step;
        /// <summary>
        /// Grid size in cells; a column's index is z * nx + x.
        /// </summary>
        public int nx, nz;
        /// <summary>
        /// Accepted surfaces per grid column, in the order the downward rays hit them, so top to
        /// bottom; null where nothing was kept, and never more than 40 entries.
        /// </summary>
        public List<Sample>[] columns;
        /// <summary>
        /// Filled by BuildPatches; a patch's id equals its index here, which patches[s.patch]
        /// lookups rely on.
        /// </summary>
        public readonly List<Patch> patches = new List<Patch>();
        /// <summary>
        /// Counted once per column in Scan, even when every hit in it was rejected; Judge divides
        /// by it for cover.
        /// </summary>
        public int footprint;                       // cells with any hit on the level
        /// <summary>
        /// Lowest accepted sample height, from which patch heights are measured; stays
        /// float.MaxValue if nothing was accepted.
        /// </summary>
        public float bottom;

        // mat is that mesh's own material; kind is the level's
        // material for what the floor physically is.
        public struct Sample
        {
            public float y;
            /// <summary>
            /// Angle from vertical in degrees, from acos of the normal's y: a flat floor gives 0, a
            /// normal.y of 0.5 gives 60.
            /// </summary>
            public float slope;
            public Vector3 normal;
            public Collider col;
            public string mat;
            public string kind;
            public bool solid;
            /// <summary>
            /// Set by Judge; a mover stays lava even when its patch is not, anything else only when
            /// its patch is lava.
            /// </summary>
            public bool lava;
            public bool mover;
            /// <summary>
            /// Index into patches, -1 until BuildPatches assigns it.
            /// </summary>
            public int patch;
        }

        /// <summary>
        /// Running totals for one flood-filled group of samples; Mark adds to the counts and sums,
        /// and Judge fills in area, cover, height, lava and why.
        /// </summary>
        public class Patch
        {
            public int id;
            public int cells;
            public float area;
            public float yMin, yMax, ySum;
            public float slopeSum;
            public int lavaCells;            // cells that passed the width test
            public float cover;              // area / footprint, informational
            public float height;             // ySum average over bottom
            public bool lava;
            /// <summary>
            /// Empty for lava, "narrow " when no cell passed the width test, otherwise "small ";
            /// Report trims the trailing space.
            /// </summary>
            public string why = "";
            /// <summary>
            /// Cell count per "kind mat" key; reports show the key with the most cells.
            /// </summary>
            public Dictionary<string, int> mats = new Dictionary<string, int>();
        }

        // What a collider is, cached by instance id for the level's whole life.
        static readonly Dictionary<int, ColInfo> infos = new Dictionary<int, ColInfo>();

        // Why a collider cannot be trusted to stay still, or null, cached by instance id.
        static readonly Dictionary<int, string> stillCache = new Dictionary<int, string>();

        // The scan yields once this much time has gone by in one frame.
        public static float Budget = 3f; // ms of physics per frame

        /// <summary>
        /// Per-collider facts computed once by Info; for a collider outside any M_Level only level
        /// is set, and it is null.
        /// </summary>
        class ColInfo
        {
            public M_Level level;
            public string still;          // why it cannot move, or null
            public string kind;           // the level's material for what it is
            public string mat;            // its mesh's first material
            public string clear;          // see-through reason, or null
            public string label;          // " | name | mat q2000 standard", or empty
            public int queue;             // render queue of the material, 2000 is opaque
            public bool multi;            // mesh has more than one material
            public bool mover;            // moves but can carry lava
        }

        // The material of the surface. Where the collider is a readable mesh with
        // several materials, the material of the triangle hit is used and 'multi' is
        // handed back.
        public static string MaterialOf(Collider c, int triangle, out int queue, out bool multi)
        {
            // Defaults of queue 2000 and no multi, kept when no renderer or material is found.
            queue = 2000;
            multi = false;
            // The renderer may sit on the collider, above it or below it, and is looked for in
            // that order.
            var r = c.GetComponent<Renderer>() ?? c.GetComponentInParent<Renderer>() ?? c.GetComponentInChildren<Renderer>();
            if (r == null) return "(none)";
            var ms = r.sharedMaterials;
            if (ms == null || ms.Length == 0) return "(none)";
            var use = ms[0];
            // Per-triangle lookup needs the collider mesh's data readable on the CPU; otherwise
            // the first material stands for the whole mesh and multi stays false.
            if (ms.Length > 1 && c is MeshCollider mc && mc.sharedMesh != null && mc.sharedMesh.isReadable)
            {
                multi = true;
                if (triangle >= 0)
                {
                    var mesh = mc.sharedMesh;
                    // triangleIndex counts triangles, so triangle * 3 is its first entry in the
                    // index buffer; submeshes are walked adding up index counts until the entry
                    // falls inside one. Submeshes of 300 and 600 indices put triangle 150 (entry
                    // 450) in the second, so ms[1] is used; an entry past all of them keeps ms[0].
                    int vi = triangle * 3, start = 0;
                    for (int s = 0; s < mesh.subMeshCount && s < ms.Length; s++)
                    {
                        int n = (int)mesh.GetIndexCount(s);
                        if (vi < start + n) { use = ms[s]; break; }
                        start += n;
                    }
                }
            }
            // A null slot in the materials array gives the same "(none)" as having no renderer.
            if (use == null) return "(none)";
            queue = use.renderQueue;
            string tex = use.HasProperty("_MainTex") && use.mainTexture != null ? use.mainTexture.name : "";
            // The key joins material name and main texture name in lower case, with an empty
            // texture part when there is none.
            return (use.name + "|" + tex).ToLowerInvariant();
        }

        // What the level says the kind of floor is, independent of how it renders.
        public static string Kind(Collider c)
        {
            // Taken from the nearest ObjectMaterial on the collider or above it, and "standard"
            // when there is none.
            var om = c.GetComponentInParent<ObjectMaterial>();
            return om == null ? "standard" : om.type.ToString();
        }

        public static string MaterialName(RaycastHit hit, out int queue)
        {
            // Passes the hit's triangle so a multi-material mesh resolves to the submesh actually
            // struck.
            return MaterialOf(hit.collider, hit.triangleIndex, out queue, out _);
        }

        static ColInfo Info(Collider c)
        {
            // Cache entries are keyed by instance id, and the whole cache is cleared once it holds
            // more than 200000 of them.
            int id = c.GetInstanceID();
            if (infos.TryGetValue(id, out var i)) return i;
            if (infos.Count > 200000) infos.Clear();      // a night of scene reloads

            // A collider outside any M_Level is cached with level null, so Scan steps past it
            // without using it.
            i = new ColInfo { level = c.GetComponentInParent<M_Level>() };
            if (i.level != null)
            {
                i.still = StillReason(c, i.level.transform);
                i.kind = Kind(c);
                // With triangle -1 this is the first material; Scan looks again per hit when multi
                // is set.
                i.mat = MaterialOf(c, -1, out i.queue, out i.multi);
                i.clear = FloorIsLavaPlugin.SeeThrough(i.mat, i.kind, i.queue);
                i.label = " | " + c.name + " | " + i.mat + " q" + i.queue + " " + i.kind;
                // A mover is a collider that can move, so still is set, and may still carry lava,
                // and only while MovingLava is on. The setting is read once per collider, so later
                // changes don't reach cached entries.
                i.mover = i.still != null && FloorIsLavaPlugin.MovingLava.Value && CanCarryLava(c, i);

                // A trampoline is never lava and never carries it.
                if (Bouncy(c)) { i.still = "trampoline"; i.mover = false; }
            }
            // Cached even when level is null, so repeated hits on foreign colliders cost one
            // lookup.
            infos[id] = i;
            return i;
        }

        // Whether a moving surface may still carry lava: not a free rigidbody, not
        // something without a material, not a bouncy pad, not an item or the player,
        // and not a small creature.
        static bool CanCarryLava(Collider c, ColInfo i)
        {
            // A rigidbody driven by physics is rejected; a kinematic one may carry lava.
            if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) return false;
            if (i.mat == "(none)" || Bouncy(c)) return false;
            if (c.GetComponentInParent<Item_Object>() != null || c.GetComponentInParent<ENT_Player>() != null) return false;
            var ge = c.GetComponentInParent<GameEntity>();
            var size = c.bounds.size;
            // Any GameEntity counts as a creature and may carry lava only if its collider's bounds
            // span at least BigCreature in x or z: 5 m by 1 m passes, 3 m by 3 m does not.
            return ge == null || Mathf.Max(size.x, size.z) >= BigCreature;
        }

        const float BigCreature = 4f;

        /// <summary>
        /// In Scan, a gap overhead shorter than this is not tested as crawlspace or duct, and the
        /// surface is kept.
        /// </summary>
        const float CrouchHeight = 0.75f;

        static bool Bouncy(Collider c)
        {
            // A jump pad on the collider, a parent or a child, or "trampoline" anywhere in its
            // name in any case, makes it bouncy.
            return c.GetComponentInParent<ENV_JumpPad>() != null || c.GetComponentInChildren<ENV_JumpPad>() != null
                || c.name.IndexOf("trampoline", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool Harmless(Type t)
        {
            // Scripts in UnityEngine or TMPro namespaces, types named Bakery* or CL_Handhold*, and
            // names in the HarmlessScripts list don't make a collider count as moving.
            string ns = t.Namespace ?? "";
            return ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro") || t.Name.StartsWith("Bakery")
                || t.Name.StartsWith("CL_Handhold") || FloorIsLavaPlugin.HarmlessScripts.Contains(t.Name);
        }

        public static string StillReason(Collider c, Transform root)
        {
            // Any attached rigidbody, kinematic or not, gives "Rigidbody"; this check runs before
            // the cache and its answer is not cached.
            if (c.attachedRigidbody != null) return "Rigidbody";
            int id = c.GetInstanceID();
            // The cache is keyed by collider alone, so the root passed on the first call decides
            // later answers for that collider too.
            if (stillCache.TryGetValue(id, out var cached)) return cached;
            string reason = null;
            // up to the level's root and no further.
            for (var t = c.transform; t != null && t != root && reason == null; t = t.parent)
                foreach (var b in t.GetComponents<Component>())
                {
                    if (b == null) continue;
                    // Animators, legacy Animation, joints and any MonoBehaviour that isn't
                    // Harmless mark the collider as able to move, and the type name becomes the
                    // reason. The loop stops before the root, so components on the level's own
                    // root transform are never checked.
                    if (b is Animator || b is Animation || b is Joint)
                        reason = b.GetType().Name;
                    else if (b is MonoBehaviour mb && !Harmless(mb.GetType()))
                        reason = mb.GetType().Name;
                    // This break leaves only the component loop; the outer loop's reason == null
                    // test ends the climb.
                    if (reason != null) break;
                }
            // A null result is cached too, meaning nothing found suggests the collider moves.
            return stillCache[id] = reason;
        }

        public string TopRejects(int n)
        {
            // Each rejected hit is counted once, so its count times step squared estimates the
            // rejected area; the n largest reasons come first.
            return string.Join("\n", rejected.OrderByDescending(kv => kv.Value).Take(n)
                .Select(kv => string.Format("    not lava {0:F0} m2: {1}", kv.Value * step * step, kv.Key)));
        }

        public string Ceilings()
        {
            var sb = new StringBuilder();
            // For each lava patch, a ray goes up to 6 m from just above each lava sample, and a
            // miss counts as 99 m.
            foreach (var p in patches.Where(p => p.lava))
            {
                var over = new List<float>();
                string who = "", under = "";
                for (int i = 0; i < columns.Length; i++)
                {
                    if (columns[i] == null) continue;
                    foreach (var s in columns[i]) if (s.patch == p.id && s.lava)
                    {
                        var c = CellCentre(i); c.y = s.y;
                        // who is the first lava sample's collider; under ends as the name of the
                        // last collider found overhead.
                        if (Physics.Raycast(c + Vector3.up * 0.05f, Vector3.up, out var up, 6f, -1, QueryTriggerInteraction.Ignore))
                        { over.Add(up.distance + 0.05f); under = up.collider.name; } else over.Add(99f);
                        if (who == "" && s.col != null) who = s.col.name;
                    }
                }
                over.Sort();
                // After sorting, index Count / 2 is the middle, or the upper middle for an even
                // count (4 distances pick index 2). A patch is listed only when this is under 6 m,
                // so at least half its lava has something overhead.
                float med = over.Count > 0 ? over[over.Count / 2] : 99f;
                if (med < 6f) sb.AppendLine(string.Format("  CEILING {0:F2} m over {1:F0} m2 lava on {2} (under {3}), {4}",
                    med, p.lavaCells * step * step, who, under, p.mats.OrderByDescending(kv => kv.Value).First().Key));
            }
            return sb.ToString();
        }

        // For the largest lava patches, the lava sample nearest the patch's centre and
        // the collider it lies on.
        public List<string> LavaSpots(int n)
        {
            // The n patches with the most lava samples, not the largest area.
            var best = patches.Where(p => p.lava).OrderByDescending(p => p.lavaCells).Take(n).ToList();
            var lines = new List<string>();
            foreach (var p in best)
            {
                // First pass: the mean position of the patch's lava samples, each at its cell
                // centre and sample height.
                Vector3 sum = Vector3.zero; int count = 0;
                for (int i = 0; i < columns.Length; i++)
                {
                    if (columns[i] == null) continue;
                    foreach (var s in columns[i])
                        if (s.lava && s.patch == p.id) { var c = CellCentre(i); c.y = s.y; sum += c; count++; }
                }
                // Max(1, count) keeps the division defined when no sample matched. The second pass
                // picks the lava sample nearest that mean, so the spot lies on floor even when the
                // mean falls in a gap, such as inside a ring-shaped patch.
                var mean = sum / Mathf.Max(1, count); var nearest = mean; string who = ""; float bestSq = float.MaxValue;
                for (int i = 0; i < columns.Length; i++)
                {
                    if (columns[i] == null) continue;
                    foreach (var s in columns[i])
                    {
                        if (!s.lava || s.patch != p.id) continue;
                        var c = CellCentre(i); c.y = s.y;
                        if ((c - mean).sqrMagnitude < bestSq) { bestSq = (c - mean).sqrMagnitude; nearest = c; who = s.col != null ? s.col.name : "?"; }
                    }
                }
                // Each line reads x;y;z;lava area in m2;collider name.
                lines.Add(string.Format("{0:F2};{1:F2};{2:F2};{3:F0};{4}", nearest.x, nearest.y, nearest.z, p.lavaCells * step * step, who));
            }
            return lines;
        }

        // The survey of the level: its grid, its n largest patches and why each is or isn't lava,
        // what never became floor, the ceilings over lava and where the largest lava lies.
        public string Report(int n)
        {
            float cell = step * step;
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Survey of {0}: cell {1:F2} m, grid {2} x {3}, footprint {4:F0} m2, scan {5} ms",
                level != null ? level.name : "?", step, nx, nz, footprint * cell, ms));
            // The n patches with the largest area, lava or not, each with its cause, lava area,
            // mean height over bottom and most common "kind mat" key.
            foreach (var p in patches.OrderByDescending(p => p.area).Take(n))
                sb.AppendLine(string.Format("  patch {0} {1}: {2:F0} m2, lava {3:F0} m2, {4:F1} m up, cover {5:P0}, {6}",
                    p.id, p.lava ? "lava" : p.why.Trim(), p.area, p.lavaCells * cell, p.height, p.cover,
                    p.mats.OrderByDescending(kv => kv.Value).First().Key));
            if (rejected.Count > 0) sb.AppendLine(TopRejects(n));
            // Tallies per reason across all rejected hits, in the dictionaries' own order.
            sb.AppendLine("  still: " + string.Join(", ", stillRejects.Select(kv => kv.Key + " " + kv.Value))
                + "; see-through: " + string.Join(", ", seeThrough.Select(kv => kv.Key + " " + kv.Value)));
            sb.Append(Ceilings());
            foreach (var s in LavaSpots(n)) sb.AppendLine("  lava at " + s);
            return sb.ToString().TrimEnd();
        }

        public static bool Detail;

        public static string[] Watch;

        public readonly Dictionary<string, int> stillRejects = new Dictionary<string, int>();
        public readonly Dictionary<string, int> seeThrough = new Dictionary<string, int>();
        public readonly Dictionary<string, int> rejected = new Dictionary<string, int>();
        public long ms;                  // the level's geometry pass

        public LavaMap(M_Level l) { level = l; }

        static Bounds WorldBounds(M_Level l)
        {
            // A missing level yields an empty box at the origin.
            if (l == null) return default;
            var b = l.GetLocalBounds();
            // CalculateBounds is used when the stored local bounds are nearly empty, with a
            // diagonal under 1 m.
            if (b.size.sqrMagnitude < 1f) b = l.CalculateBounds();
            var m = l.transform.localToWorldMatrix;
            var w = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            // All 8 corners of the local box are moved into world space and wrapped, so a rotated
            // or scaled level is covered. Each bit of i picks the minus or plus side of one axis:
            // i = 5 gives (+x, -y, +z).
            for (int i = 0; i < 8; i++)
                w.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return w;
        }

        public int Column(Vector3 p)
        {
            // Floor division by step, and -1 outside the grid in x or z; with min.x 10 and step
            // 0.5, x 11.2 falls in grid column 2.
            int x = Mathf.FloorToInt((p.x - bounds.min.x) / step);
            int z = Mathf.FloorToInt((p.z - bounds.min.z) / step);
            return x < 0 || z < 0 || x >= nx || z >= nz ? -1 : z * nx + x;
        }

        public Vector3 CellCentre(int c)
        {
            // Returns y 0; callers set the height themselves.
            return new Vector3(bounds.min.x + (c % nx + 0.5f) * step, 0, bounds.min.z + (c / nx + 0.5f) * step);
        }

        public bool IsLava(Vector3 p)
        {
            // A lava sample in the point's column within 0.4 m above or below counts; points
            // outside the grid or over a column with no samples are not lava.
            int c = Column(p);
            if (c < 0 || columns[c] == null) return false;
            foreach (var s in columns[c])
                if (s.lava && Mathf.Abs(s.y - p.y) < 0.4f) return true;
            return false;
        }

        // Casts rays down every column of the level's footprint, keeping the surfaces
        // a player could stand on, then groups them into patches and judges them.
        public IEnumerator Scan()
        {
            // Total time, paused while the coroutine waits between frames, so ms counts only the
            // work done here.
            var watch = Stopwatch.StartNew();
            if (level == null) yield break;
            // Pending transform changes are pushed into the physics scene first, so the rays see
            // the level where it stands now.
            Physics.SyncTransforms();
            bounds = WorldBounds(level);
            // The cell size rides the footprint's area, so a large level costs about
            // as many columns as a small one.
            float area = bounds.size.x * bounds.size.z;
            // Cells are at least 0.5 m and sized for roughly 60000 columns: 100 by 100 m stays at
            // 0.5 m (40000 columns), while 400 by 300 m gives about 1.41 m and 283 by 213 columns.
            step = Mathf.Max(0.5f, Mathf.Sqrt(area / 60000f));
            nx = Mathf.Max(1, Mathf.CeilToInt(bounds.size.x / step));
            nz = Mathf.Max(1, Mathf.CeilToInt(bounds.size.z / step));
            columns = new List<Sample>[nx * nz];

            float minUp = FloorIsLavaPlugin.MinUp;
            // Rays start 1 m above the bounds and end 1 m below them.
            float top = bounds.max.y + 1f, depth = bounds.size.y + 2f;
            bottom = float.MaxValue;
            // The global backface setting is saved, turned off for each column's rays and restored
            // after the column.
            bool backfaces = Physics.queriesHitBackfaces;
            var frame = Stopwatch.StartNew();
            for (int i = 0; i < columns.Length; i++)
            {
                // The level can be destroyed while the coroutine waits; the scan then ends without
                // building patches.
                if (level == null) yield break;
                var p = CellCentre(i);
                p.y = top;
                bool hitAny = false;
                Physics.queriesHitBackfaces = false;

                // Keep asking below whatever was found.
                for (int iter = 0; iter < 40; iter++)
                {
                    // ry is minus the distance left to the bottom of the cast range; at or past
                    // it, or on a miss, the column is done.
                    float ry = top - depth - p.y;
                    if (ry >= 0 || !Physics.Raycast(p, Vector3.down, out var hit, -ry, -1, QueryTriggerInteraction.Ignore)) break;
                    // The next ray starts 2 mm below this hit, so the same surface isn't hit
                    // again; foreign colliders are passed through the same way.
                    p = hit.point + Vector3.down * 0.002f;

                    var inf = Info(hit.collider);
                    // Only this level's colliders count toward the footprint and samples.
                    if (inf.level != level) continue;
                    hitAny = true;
                    // Too steep to stand on: normal.y under MinUp; a MinUp of 0.7 would keep
                    // slopes up to about 45.6 degrees.
                    if (hit.normal.y < minUp) continue;
                    // Something that can move is rejected unless it may carry lava, with the
                    // reason tallied for the report.
                    if (inf.still != null && !inf.mover)
                    {
                        Count(stillRejects, inf.still);
                        Count(rejected, "still:" + inf.still + inf.label);
                        continue;
                    }

                    // Too little room overhead, or a narrow duct, is not a floor.
                    float roof = Mathf.Max(FloorIsLavaPlugin.CrawlHeadroom.Value, FloorIsLavaPlugin.DuctHeight.Value);
                    // One upward ray, as long as the larger of the two heights, serves both tests.
                    // If the first thing above is nearer than CrouchHeight, has a rigidbody or
                    // belongs to the player, no roof test applies.
                    if (roof > 0 && Physics.Raycast(hit.point + Vector3.up * 0.05f, Vector3.up, out var over, roof - 0.05f, -1, QueryTriggerInteraction.Ignore)
                        && over.distance + 0.05f >= CrouchHeight
                        && over.collider.attachedRigidbody == null
                        && over.collider.GetComponentInParent<ENT_Player>() == null)
                    {
                        float room = over.distance + 0.05f;
                        // Under CrawlHeadroom is a crawlspace outright; under DuctHeight is a duct
                        // only if Narrow finds walls close on both sides, probed halfway up the
                        // gap but at most 1 m, so a 1.6 m gap probes at 0.8 m.
                        string space = room < FloorIsLavaPlugin.CrawlHeadroom.Value ? "crawlspace"
                            : room < FloorIsLavaPlugin.DuctHeight.Value && Narrow(hit.point + Vector3.up * Mathf.Min(1f, room * .5f)) ? "duct" : null;
                        if (space != null)
                        {
                            Count(stillRejects, space);
                            // Room is rounded down to 0.2 m steps so similar gaps share one reason
                            // key: 1.37 m shows as 1.2.
                            Count(rejected, string.Format("{0} under {1} at {2:F1} m", space, over.collider.name, Mathf.Floor(room * 5f) / 5f) + inf.label);
                            continue;
                        }
                    }

                    string mat = inf.mat, kind = inf.kind, whyClear = inf.clear;
                    // Multi-material meshes are looked up again for the triangle hit, and
                    // see-through is judged on that material.
                    if (inf.multi)
                    {
                        mat = MaterialOf(hit.collider, hit.triangleIndex, out int queue, out _);
                        whyClear = FloorIsLavaPlugin.SeeThrough(mat, kind, queue);
                    }
                    if (whyClear != null)
                    {
                        Count(seeThrough, whyClear);
                        Count(rejected, "clear:" + whyClear + inf.label);
                        continue;
                    }
                    (columns[i] ??= new List<Sample>()).Add(new Sample
                    {
                        y = hit.point.y, normal = hit.normal,
                        slope = Mathf.Acos(Mathf.Clamp01(hit.normal.y)) * Mathf.Rad2Deg,
                        col = hit.collider, mat = mat, kind = kind,
                        solid = true, mover = inf.mover, patch = -1
                    });
                    // bottom tracks accepted samples only, not rejected hits.
                    bottom = Mathf.Min(bottom, hit.point.y);
                }
                Physics.queriesHitBackfaces = backfaces;
                // A column joins the footprint when any ray hit this level, even if every hit was
                // rejected.
                if (hitAny) footprint++;
                // Past Budget in this frame, the coroutine yields a frame; the check runs only
                // between columns, so one column's rays can overrun it.
                if (frame.Elapsed.TotalMilliseconds > Budget)
                {
                    watch.Stop();
                    yield return null;
                    watch.Start();
                    frame.Restart();
                }
            }
            // Both need every column filled first, and Judge needs patch ids from BuildPatches.
            BuildPatches();
            Judge();
            ms = watch.ElapsedMilliseconds;
        }

        // Flood fill: neighbouring samples whose heights differ by no more than the
        // steepest walkable slope allows belong to one patch.
        void BuildPatches()
        {
            // The largest height step between neighbouring cells that a walkable slope allows,
            // plus 0.1 m: with step 0.5 and MaxSlope 45, neighbours within 0.6 m join.
            float reach = step * Mathf.Tan(FloorIsLavaPlugin.MaxSlope.Value * Mathf.Deg2Rad) + 0.1f;
            // An explicit stack of (column, sample index) pairs does the fill without recursion.
            var open = new Stack<(int, int)>();
            for (int c = 0; c < columns.Length; c++)
            {
                if (columns[c] == null) continue;
                for (int k = 0; k < columns[c].Count; k++)
                {
                    // Already taken by an earlier fill.
                    if (columns[c][k].patch >= 0) continue;
                    var patch = new Patch { id = patches.Count, yMin = float.MaxValue, yMax = float.MinValue };
                    patches.Add(patch);
                    // Samples are marked before being pushed, so none is queued twice.
                    Mark(c, k, patch);
                    open.Push((c, k));
                    while (open.Count > 0)
                    {
                        var (col, idx) = open.Pop();
                        float y = columns[col][idx].y;
                        int x = col % nx, z = col / nx;
                        // Four neighbours in x and z; several samples of one neighbour column may
                        // join, and samples in the same column join only through neighbours.
                        for (int d = 0; d < 4; d++)
                        {
                            int qx = x + (d == 0 ? 1 : d == 1 ? -1 : 0);
                            int qz = z + (d == 2 ? 1 : d == 3 ? -1 : 0);
                            if (qx < 0 || qz < 0 || qx >= nx || qz >= nz) continue;
                            int n = qz * nx + qx;
                            var list = columns[n];
                            if (list == null) continue;
                            for (int t = 0; t < list.Count; t++)
                                if (list[t].patch < 0 && Mathf.Abs(list[t].y - y) <= reach)
                                {
                                    Mark(n, t, patch);
                                    open.Push((n, t));
                                }
                        }
                    }
                }
            }
        }

        void Mark(int c, int i, Patch p)
        {
            // Sample is a struct, so it is copied, changed and written back; changing s alone
            // would not reach the list.
            var s = columns[c][i];
            s.patch = p.id;
            columns[c][i] = s;
            p.cells++;
            p.ySum += s.y;
            p.slopeSum += s.slope;
            p.yMin = Mathf.Min(p.yMin, s.y);
            p.yMax = Mathf.Max(p.yMax, s.y);
            string key = s.kind + " " + s.mat;
            p.mats.TryGetValue(key, out int n);
            p.mats[key] = n + 1;
        }

        /// <summary>
        /// Directions tested by Narrow: x, z and both diagonals, each also cast in reverse.
        /// </summary>
        static readonly Vector3[] Sides = { Vector3.right, Vector3.forward,
            (Vector3.right + Vector3.forward).normalized, (Vector3.right - Vector3.forward).normalized };

        // Whether walls close in on both sides along any of the four directions.
        static bool Narrow(Vector3 at)
        {
            // Walls must lie within DuctWidth on both sides along one direction and together be
            // nearer than it: width 1.2 with hits at 0.5 and 0.6 sums to 1.1, so narrow.
            float width = FloorIsLavaPlugin.DuctWidth.Value;
            foreach (var d in Sides)
                if (Physics.Raycast(at, d, out var a, width, -1, QueryTriggerInteraction.Ignore)
                    && Physics.Raycast(at, -d, out var b, width, -1, QueryTriggerInteraction.Ignore)
                    && a.distance + b.distance < width)
                    return true;
            return false;
        }

        // The index of the sample in column (x, z) that belongs to the patch, or -1.
        int Find(int x, int z, int patch)
        {
            // Returns the first matching sample; a later sample of the same patch in that column
            // is not found.
            if (x < 0 || z < 0 || x >= nx || z >= nz) return -1;
            var list = columns[z * nx + x];
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
                if (list[i].patch == patch) return i;
            return -1;
        }

        /// <summary>
        /// Packs column and sample index into one key with 8 bits for the index, which holds
        /// because a column gets at most 40 samples.
        /// </summary>
        static long Key(int c, int i) { return (long)c << 8 | i; }

        // A sample is lava where a square of the minimum width that holds it lies
        // wholly on its patch, or where it moves and can carry lava; a patch is lava
        // when that area reaches the minimum.
        void Judge()
        {
            float cell = step * step;
            // At least one cell, so cover never divides by zero.
            float foot = Mathf.Max(1, footprint) * cell;
            // Half-width in cells of the tested square, so 2r + 1 cells reach MinWidth. MinWidth 2
            // with step 0.5 gives r = ceil(1.5) = 2, a 5 by 5 square; with step 1.41, r = 1, a 3
            // by 3.
            int r = Mathf.Max(0, Mathf.CeilToInt((FloorIsLavaPlugin.MinWidth.Value / step - 1f) / 2f));
            // Keys of samples whose whole square lies on their own patch.
            var wide = new HashSet<long>();
            for (int i = 0; i < columns.Length; i++)
            {
                if (columns[i] == null) continue;
                int x = i % nx, z = i / nx;
                for (int k = 0; k < columns[i].Count; k++)
                {
                    int patch = columns[i][k].patch;
                    bool fits = true;
                    for (int dz = -r; dz <= r && fits; dz++)
                        for (int dx = -r; dx <= r && fits; dx++)
                            if (Find(x + dx, z + dz, patch) < 0) fits = false;
                    if (fits) wide.Add(Key(i, k));
                }
            }
            // Second pass: a sample is lava when some sample of its patch within r cells is in
            // wide, so it lies inside a fitting square. Strips narrower than the square drop out
            // while the edges of wide areas stay.
            for (int i = 0; i < columns.Length; i++)
            {
                if (columns[i] == null) continue;
                int x = i % nx, z = i / nx;
                for (int k = 0; k < columns[i].Count; k++)
                {
                    var s = columns[i][k];
                    for (int dz = -r; dz <= r && !s.lava; dz++)
                        for (int dx = -r; dx <= r && !s.lava; dx++)
                        {
                            // Find gives the first sample of the patch in that column, and only
                            // that one is checked against wide.
                            int f = Find(x + dx, z + dz, s.patch);
                            if (f >= 0 && wide.Contains(Key((z + dz) * nx + x + dx, f))) s.lava = true;
                        }
                    // Movers that may carry lava are lava whatever their width.
                    if (s.mover) s.lava = true;
                    columns[i][k] = s;
                    // lavaCells includes movers.
                    if (s.lava) patches[s.patch].lavaCells++;
                }
            }
            float minArea = FloorIsLavaPlugin.MinArea.Value;
            foreach (var p in patches)
            {
                p.area = p.cells * cell;
                p.cover = p.area / foot;
                // Mean height over the lowest accepted sample; cells is at least 1 since Mark
                // counts a patch's first sample.
                p.height = p.ySum / p.cells - bottom;
                // The lava area, not the whole patch area, must reach MinArea.
                p.lava = p.lavaCells * cell >= minArea;
                p.why = p.lavaCells == 0 ? "narrow " : p.lava ? "" : "small ";
            }
            // Last pass: samples of failed patches lose their lava mark, except movers.
            for (int i = 0; i < columns.Length; i++)
            {
                if (columns[i] == null) continue;
                for (int k = 0; k < columns[i].Count; k++)
                {
                    var s = columns[i][k];
                    if (s.lava && !s.mover && !patches[s.patch].lava)
                    {
                        s.lava = false;
                        columns[i][k] = s;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one to the tally for k, starting from 0 when it is absent.
        /// </summary>
        static void Count(Dictionary<string, int> d, string k) { d.TryGetValue(k, out int v); d[k] = v + 1; }
    }
}
