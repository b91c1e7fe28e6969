// Stand-in for the game's own classes (Assembly-CSharp) that the plug-in calls: plain, doing only
// what the plug-in and the example host need. The patched methods are kept from inlining, so the
// plug-in's Harmony postfixes run wherever they are called from.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameEntity : MonoBehaviour { }

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;
    public float health = 5f;
    public bool dead;
    public Vector3 pushed; // the sum of every AddForce
    public Collider ground; // what the feet last touched

    void Awake() => playerObject = this;

    // As the character controller does each frame: it touches what is under the feet.
    void Update()
    {
        if (!Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out var hit, 0.3f, -1, QueryTriggerInteraction.Ignore)) return;
        ground = hit.collider;
        gameObject.SendMessage(nameof(OnControllerColliderHit), new ControllerColliderHit { collider = hit.collider, point = hit.point, normal = hit.normal });
    }

    public void Damage(Damageable.DamageInfo info)
    {
        if (dead) return;
        health -= info.amount;
        dead = health <= 0;
    }

    public void AddForce(Vector3 force, string source) => pushed += force;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnControllerColliderHit(ControllerColliderHit hit) { }
}

public class Damageable
{
    public class DamageInfo
    {
        public float amount;
        public string type;
        public static DamageInfo CreateDamageInfo(float amount, string type) => new DamageInfo { amount = amount, type = type };
    }
}

public class M_Level : MonoBehaviour
{
    public Bounds localBounds; // set when the level is built

    public Bounds GetLocalBounds() => localBounds;

    // The box around every collider of the level, in the level's own space.
    public Bounds CalculateBounds()
    {
        var toLocal = transform.localToWorldMatrix.inverse;
        return Bounds.Around(GetComponentsInChildren<Collider>().Select(c => c.bounds)
            .SelectMany(b => Box.Corners(b.center, b.size)).Select(toLocal.MultiplyPoint3x4), Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn() { }
}

// The mass that rises from below.
public class DEN_DeathFloor : MonoBehaviour
{
    public float speed = 0.5f; // metres a second

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => transform.position += Vector3.up * speed * Time.deltaTime;
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public bool loading;
    public static bool IsLoading() => gMan != null && gMan.loading;
}

public class ObjectMaterial : MonoBehaviour
{
    public enum Surface { standard, metal, vent, carpet, water, sludge, acid, wood, flesh, dirt, ice, chain, metafungus, barnacle }
    public Surface type;
}

public class ENV_JumpPad : MonoBehaviour { }

public class Item_Object : MonoBehaviour { }
