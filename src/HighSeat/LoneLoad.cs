using System.Collections.Generic;
using UnityEngine;
using static ZDO;

namespace HighSeat;

// Which objects the host must keep treating as it always did, and how much
// ground the others cover with their collision. Decided once per prefab.
internal static class LoneLoad
{
    // The least horizontal radius given to anything whose collision blocks at all.
    private const float MinFootprint = 0.25f;

    // Areas that mark their surroundings: player bases and no-monster areas.
    private const EffectArea.Type Marks = EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;

    /// <summary>
    /// This is cached per prefab. The default value means not kept and no blocking collision.
    /// </summary>
    private struct Decision
    {
        public bool Keep;
        public float Radius;     // horizontal reach of its collision; 0 when none blocks
        public float Scale;      // its own prefab's, used when the object stores none
    }

    /// <summary>
    /// This is never cleared, so each prefab is decided only once for the life of the process.
    /// </summary>
    private static readonly Dictionary<int, Decision> Decisions = [];
    private static readonly List<Collider> Colliders = [];
    private static readonly List<EffectArea> Areas = [];
    private static int _blockMask;

    // True when the host owns the object or its prefab is always kept.
    //
    // `footprint` is its horizontal radius on the ground after scaling; zero for
    // anything kept or without blocking collision.
    public static bool Keeps(ZDO zdo, out float footprint)
    {
        footprint = 0;
        // An object the host owns is kept with a zero footprint, whatever its prefab.
        if (zdo.IsOwner()) return true;
        Decision d = Of(zdo.GetPrefab());
        if (d.Keep) return true;
        if (d.Radius <= 0) return false;

        // A stored vector scale wins. Otherwise the stored scalar is used, and failing that the
        // prefab's own scale. For example, a radius of 1.5 with a stored scale of (2, 1, 3) gives
        // 1.5 × 3 = 4.5.
        Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        footprint = d.Radius * (scale != Vector3.zero
            ? Mathf.Max(scale.x, scale.z)
            : zdo.GetFloat(ZDOVars.s_scaleScalarHash, d.Scale));
        return false;
    }

    private static Decision Of(int prefab)
    {
        if (!Decisions.TryGetValue(prefab, out Decision found))
        {
            found = Decide(prefab);
            Decisions[prefab] = found;
        }
        return found;
    }

    private static Decision Decide(int prefab)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        // An unknown prefab is cached as not kept and without a footprint.
        if (go == null) return new Decision();          // unknown prefab

        if (Kept(go)) return new Decision { Keep = true };

        Vector3 scale = go.transform.localScale;
        return new Decision { Radius = Radius(go), Scale = Mathf.Max(scale.x, scale.z) };
    }

    // Players, creatures, fish, spawners, terrain edits, locations, dungeons and
    // anything carrying a marking area.
    private static bool Kept(GameObject go)
    {
        if (go.GetComponent<Player>() != null) return true;
        if (go.GetComponent<BaseAI>() != null) return true;
        if (go.GetComponent<Fish>() != null) return true;

        if (go.CompareTag("spawned") || ServerRun.IsSpawner(go)) return true;
        if (go.GetComponent<TerrainComp>() != null) return true;
        if (go.GetComponent<TerrainModifier>() != null) return true;
        if (go.GetComponent<LocationProxy>() != null) return true;
        if (go.GetComponent<DungeonGenerator>() != null) return true;

        // Any prefab that marks its surroundings.
        go.GetComponentsInChildren(true, Areas);
        bool marks = false;
        // The type is a flags enum, so any area sharing a bit with PlayerBase or NoMonsters
        // counts.
        foreach (EffectArea a in Areas) marks |= (a.m_type & Marks) != 0;
        Areas.Clear();
        return marks;
    }

    // The horizontal reach of the prefab's own collision: the farthest corner of
    // any non-trigger collider on a blocking layer, measured in the root's frame.
    private static float Radius(GameObject go)
    {
        // The mask is looked up on first use and then reused.
        if (_blockMask == 0)
            _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

        go.GetComponentsInChildren(true, Colliders);
        // Combined with each collider's localToWorld, this maps collider-local points into the
        // root's frame. The root's own scale therefore stays out of Radius and is applied in Keeps
        // instead.
        Matrix4x4 inverse = go.transform.worldToLocalMatrix;
        float reach = 0;
        foreach (Collider c in Colliders)
        {
            Bounds box = LocalBox(c);
            // Triggers, colliders on other layers, and colliders of an unhandled type (whose box
            // is empty) add no reach.
            if (!c.isTrigger && (_blockMask & (1 << c.gameObject.layer)) != 0 && box.size != Vector3.zero)
                reach = Mathf.Max(reach, Reach(box, inverse * c.transform.localToWorldMatrix));
        }
        Colliders.Clear();

        // Any blocking collision gets at least MinFootprint. For example, a reach of 0.1 becomes
        // 0.25, while no reach stays 0.
        return reach > 0 ? Mathf.Max(reach, MinFootprint) : 0;
    }

    // The largest distance on the ground from the root's origin to any of the
    // box's eight corners; height is ignored.
    private static float Reach(Bounds box, Matrix4x4 toRoot)
    {
        float reach2 = 0;
        for (int c = 0; c < 8; c++)
        {
            // The three low bits of c choose the sign on each axis, which gives all eight corners.
            var sign = new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1);
            Vector3 p = toRoot.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents, sign));
            // Squared distances are compared, and a single square root is taken at the end.
            reach2 = Mathf.Max(reach2, p.x * p.x + p.z * p.z);
        }
        return Mathf.Sqrt(reach2);
    }

    // The collider's bounds in its own frame; empty for anything unknown.
    private static Bounds LocalBox(Collider collider)
    {
        switch (collider)
        {
            case BoxCollider b: return new Bounds(b.center, b.size);
            case SphereCollider s: return new Bounds(s.center, Vector3.one * (2 * s.radius));
            case CapsuleCollider c:
            {
                var size = Vector3.one * (2 * c.radius);
                // Along its axis a capsule spans its height, but never less than its diameter. For
                // example, radius 0.5 and height 0.6 gives 1.0.
                size[c.direction] = Mathf.Max(c.height, 2 * c.radius);
                return new Bounds(c.center, size);
            }
            // Mesh bounds are in the mesh's own space, which is the collider's frame.
            case MeshCollider m when m.sharedMesh != null: return m.sharedMesh.bounds;
            default: return new Bounds(Vector3.zero, Vector3.zero);
        }
    }
}
