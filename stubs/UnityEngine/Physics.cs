// Stand-in for Unity's physics: colliders and a real ray test against the world-space triangles
// of every box and mesh collider on an active object. Nothing moves by itself.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public int triangleIndex;
    }

    // What the character controller reports when it touches a collider.
    public class ControllerColliderHit
    {
        public Collider collider;
        public Vector3 point, normal;
    }

    public class Rigidbody : Component { public bool isKinematic; }
    public class Animator : Behaviour { }
    public class Animation : Behaviour { }
    public class Joint : Component { }

    public abstract class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // Each triangle in world space; its front face's normal is Cross(b - a, c - a).
        internal abstract IEnumerable<(Vector3 a, Vector3 b, Vector3 c)> Triangles();

        public Bounds bounds => Bounds.Around(Triangles().SelectMany(t => new[] { t.a, t.b, t.c }), transform.position);

        internal IEnumerable<(Vector3, Vector3, Vector3)> World(Vector3[] v, IEnumerable<int> idx)
        {
            var m = transform.localToWorldMatrix;
            var w = v.Select(m.MultiplyPoint3x4).ToArray();
            var i = idx.ToArray();
            for (int k = 0; k + 2 < i.Length; k += 3) yield return (w[i[k]], w[i[k + 1]], w[i[k + 2]]);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        internal override IEnumerable<(Vector3 a, Vector3 b, Vector3 c)> Triangles() => World(Box.Corners(center, size), Box.Faces);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override IEnumerable<(Vector3 a, Vector3 b, Vector3 c)> Triangles()
            => sharedMesh == null ? Enumerable.Empty<(Vector3, Vector3, Vector3)>() : World(sharedMesh.verts, sharedMesh.AllTriangles());
    }

    // The 8 corners of a box and its 12 outward triangles.
    internal static class Box
    {
        internal static readonly int[] Faces =
        {
            2, 6, 7, 2, 7, 3,  0, 1, 5, 0, 5, 4,  1, 3, 7, 1, 7, 5,
            0, 4, 6, 0, 6, 2,  4, 5, 7, 4, 7, 6,  0, 2, 3, 0, 3, 1,
        };

        internal static Vector3[] Corners(Vector3 center, Vector3 size)
            => Enumerable.Range(0, 8).Select(i => center + Vector3.Scale(size * 0.5f,
                new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))).ToArray();
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces;
        public static void SyncTransforms() { }

        // The nearest triangle that the ray meets within maxDistance. A face seen from behind is
        // hit only with queriesHitBackfaces. The layer mask and triggers are not modelled.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hit = new RaycastHit { distance = maxDistance };
            var d = direction.normalized;
            foreach (var col in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                int index = 0;
                foreach (var (a, b, c) in col.Triangles())
                {
                    if (Meets(origin, d, a, b, c, out float t, out Vector3 n) && t <= hit.distance)
                        hit = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = col,
                            triangleIndex = col is MeshCollider ? index : -1 };
                    index++;
                }
            }
            return hit.collider != null;
        }

        // Möller-Trumbore; the normal faces the ray.
        static bool Meets(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t, out Vector3 n)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a;
            n = Vector3.Cross(e1, e2).normalized;
            bool back = Vector3.Dot(d, n) > 0;
            if (back) { if (!queriesHitBackfaces) return false; n = -n; }
            var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-9f) return false;
            var s = o - a;
            float u = Vector3.Dot(s, p) / det;
            if (u < 0 || u > 1) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) / det;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, q) / det;
            return t >= 0;
        }
    }
}
