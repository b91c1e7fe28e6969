/*
 * Hit callbacks record when the player last touched lava, in static state that the per-frame
 * Update reads. A burn happens only when there was a touch within 0.15 s, the spawn grace period
 * has ended, and the tick interval has passed. Each burn deals heat damage and can push the player
 * upward.
 */
using UnityEngine;
using static FloorIsLava.FloorIsLavaPlugin;

namespace FloorIsLava
{
    // Every moment the player's controller hits something underneath, the
    // collider's surface map says whether it's lava; while lava, hop and hurt.
    internal class LavaBurn : MonoBehaviour
    {
        internal static int Burns;
        static float nextBurn;
        ENT_Player player;
        float spawnTime;
        // Set every hit. A burn also needs LastTouch recent.
        internal static float LastTouch = -10f;
        internal static string LastHit = "";

        public static void HitPostfix(ENT_Player __instance, ControllerColliderHit hit)
        {
            if (!Enabled.Value || hit.collider == null) return;
            // Normals below 0.5 (steeper than 60 degrees) are ignored whatever MaxSlope is set to.
            if (hit.normal.y < .5f) return;
            var map = LavaSurfaces.MapOf(hit.collider);
            // A mover counts as lava only if the hit normal is within the walkable slope. Mapped
            // colliders leave that judgement to their own map.
            bool lava = (map != null && map.IsLava(hit.point))
                || (hit.normal.y >= MinUp && LavaSurfaces.Movers.Contains(hit.collider.GetInstanceID()));
            LastHit = hit.collider.name + (lava ? " (lava)" : " (safe)");
            if (lava) LastTouch = Time.time;
        }

        void Update()
        {
            var p = ENT_Player.playerObject;
            // A new player object resets the spawn time, so every respawn gets a fresh grace
            // period.
            if (p != player) { player = p; spawnTime = Time.time; }
            if (p == null || p.dead || !Enabled.Value) return;
            if (Time.time - LastTouch > .15f) return;
            if (Time.time - spawnTime < GraceSeconds.Value) return;
            if (Time.time < nextBurn) return;
            // A floor of 0.05 s keeps a zero or negative TickSeconds from burning every frame.
            nextBurn = Time.time + Mathf.Max(.05f, TickSeconds.Value);
            Burns++;
            p.Damage(Damageable.DamageInfo.CreateDamageInfo(Damage.Value, "heat"));
            var h = Hop.Value;
            // The dead check skips the push when this burn was fatal. With Hop 4, the force is 4 ×
            // 10 / 175, about 0.23.
            if (h > 0 && !p.dead) p.AddForce(Vector3.up * h * 10f / 175f, "");
        }
    }
}
