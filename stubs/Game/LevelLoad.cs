// Stand-in for the game's level load: a level file, one thing a line, builds levels (an M_Level
// root with its parts), and each level is spawned as the game spawns it.
//   level NAME X Y Z                  starts a level at X Y Z
//   box NAME X Y Z SX SY SZ [words]   a part SX by SY by SZ metres centred at X Y Z in the level,
//     a box collider with a renderer; words: rot=RX,RY,RZ kind=K mat=NAME queue=Q mesh moving
//     body pad in=PART
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class LevelLoad
{
    // Builds the levels and calls each one's OnSpawn.
    public static List<M_Level> Spawn(IEnumerable<(int number, string text)> lines, Action<string> report)
    {
        var levels = Build(lines, report);
        foreach (var level in levels) level.OnSpawn();
        return levels;
    }

    // Builds the levels without spawning them. A line that can't be read is reported with its
    // number and skipped.
    public static List<M_Level> Build(IEnumerable<(int number, string text)> lines, Action<string> report)
    {
        var levels = new List<M_Level>();
        var parts = new Dictionary<string, Transform>();
        foreach (var (number, text) in lines)
        {
            var w = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (w[0] == "level")
                {
                    var position = Vec(w[2], w[3], w[4]);
                    var level = new GameObject(w[1]).AddComponent<M_Level>();
                    level.transform.position = position;
                    levels.Add(level);
                    parts.Clear();
                }
                else if (w[0] == "box" && levels.Count > 0) parts[w[1]] = Part(levels.Last().transform, parts, w);
                else throw new FormatException();
            }
            catch (Exception) { report($"line {number}: can't read \"{text}\", skipped"); }
        }
        foreach (var level in levels) level.localBounds = level.CalculateBounds();
        return levels;
    }

    // The mass, SX by SZ metres, with a renderer and a material of its own.
    public static DEN_DeathFloor Mass(Vector3 position, float sizeX, float sizeZ)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Mass";
        go.transform.position = position;
        go.transform.localScale = new Vector3(sizeX, 1f, sizeZ);
        go.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Mass" };
        return go.AddComponent<DEN_DeathFloor>();
    }

    static Transform Part(Transform level, Dictionary<string, Transform> parts, string[] w)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            var t = go.transform;
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            var material = new Material(Shader.Find("Standard")) { name = w[1] };
            go.name = w[1];
            t.SetParent(level, false);
            t.localPosition = Vec(w[2], w[3], w[4]);
            t.localScale = Vec(w[5], w[6], w[7]);
            Transform under = null;
            bool readable = false;
            foreach (var word in w.Skip(8))
            {
                var kv = word.Split('=');
                string v = kv.Length > 1 ? kv[1] : null;
                switch (kv[0])
                {
                    case "rot": var r = v.Split(','); t.localRotation = Quaternion.Euler(F(r[0]), F(r[1]), F(r[2])); break;
                    case "kind": go.AddComponent<ObjectMaterial>().type = (ObjectMaterial.Surface)Enum.Parse(typeof(ObjectMaterial.Surface), v); break;
                    case "mat": material.name = v; break;
                    case "queue": material.renderQueue = int.Parse(v); break;
                    case "mesh":
                        Object.Destroy(go.GetComponent<BoxCollider>());
                        go.AddComponent<MeshCollider>().sharedMesh = mesh;
                        readable = true;
                        break;
                    case "moving": go.AddComponent<Animator>(); break;
                    case "body": go.AddComponent<Rigidbody>(); break;
                    case "pad": go.AddComponent<ENV_JumpPad>(); break;
                    case "in": under = parts[v]; break;
                    default: throw new FormatException(word);
                }
            }
            go.GetComponent<Renderer>().sharedMaterial = material;
            // The game's meshes can't be read by scripts; one marked "mesh" can.
            if (!readable) mesh.UploadMeshData(true);
            if (under != null) t.SetParent(under, true);
            return t;
        }
        catch (Exception) { Object.Destroy(go); throw; }
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static Vector3 Vec(string x, string y, string z) => new Vector3(F(x), F(y), F(z));
}
