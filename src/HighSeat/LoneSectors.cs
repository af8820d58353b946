using System.Collections.Generic;
using UnityEngine;
using static ZDO;

namespace HighSeat;

// Each sector's objects, split into those the host keeps, those far away, and
// the collision footprints of the rest - cached, and rebuilt when the sector's
// membership changes or the cache is old.
internal static class LoneSectors
{
    // How long a cached split is trusted before it is rebuilt anyway.
    public const float RefreshSeconds = 10f;

    // Entries unused for this long are released.
    public const float ForgetSeconds = 60f;

    // The spawn veto only consults caches used this recently.
    private const float InUseSeconds = 0.5f;

    /// <summary>
    /// One entry per sector index. An entry is reused from Spare after release, and its lists are
    /// emptied.
    /// </summary>
    private sealed class Cache
    {
        public readonly List<ZDO> Kept = [], Far = [];   // this sector's members, by verdict
        public readonly List<Blocker> Blocks = [];       // the spawn veto's measurements
        public float BuiltAt;                            // when the lists were built
        public float UsedAt;                             // the last time they were needed
        public bool Dirty;                               // membership has changed since
    }

    // An object's footprint on the ground, measured once per rebuild.
    private struct Blocker { public float X, Z, RadiusSqr; }

    private static readonly Dictionary<uint, Cache> Caches = [];
    private static readonly Stack<Cache> Spare = [];     // their lists, reused
    private static readonly List<uint> Stale = [];

    // The world the caches were built for; a new world drops them all.
    private static ZDOMan _world = null;

    public static void MarkDirty(uint index)
    {
        if (Caches.TryGetValue(index, out Cache cache)) cache.Dirty = true;
    }

    // Adds the sector's kept objects and stamps the entry as used now.
    public static void AddNear(uint index, List<ZDO> near, float now)
    {
        // Current may rebuild the lists before they are copied out.
        Cache cache = Current(index, now);
        cache.UsedAt = now;
        near.AddRange(cache.Kept);
    }

    // True when the sector's cache was used at this very time.
    public static bool LoadedLone(uint index, float now)
    {
        // This is exact equality, so it holds only for a sector that AddNear stamped with this
        // same time value.
        return Caches.TryGetValue(index, out Cache cache) && cache.UsedAt == now;
    }

    public static void AddFar(uint index, List<ZDO> distant, float now)
    {
        distant.AddRange(Current(index, now).Far);
    }

    // The spawn veto: a point within an object's footprint.
    public static bool Blocks(uint index, Vector3 point, float now)
    {
        if (!Caches.TryGetValue(index, out Cache existing)) return false;
        // The veto never creates an entry, and it only reads sectors stamped within the last
        // InUseSeconds.
        if (now - existing.UsedAt > InUseSeconds) return false;   // nobody is asking
        // Current rebuilds first if membership changed or the lists are older than RefreshSeconds.
        foreach (Blocker b in Current(index, now).Blocks)
        {
            float dx = point.x - b.X, dz = point.z - b.Z;
            // Only horizontal distance counts, and a point exactly on the rim is blocked.
            if (dx * dx + dz * dz <= b.RadiusSqr) return true;
        }
        return false;
    }

    public static void Forget(float now)
    {
        foreach (KeyValuePair<uint, Cache> entry in Caches)
            if (now - entry.Value.UsedAt > ForgetSeconds) Stale.Add(entry.Key);
        foreach (uint index in Stale) Release(index);
        Stale.Clear();
    }

    private static Cache Current(uint index, float now)
    {
        // A different ZDOMan instance means a new world, so every entry goes back to Spare.
        if (_world != ZDOMan.instance) ForgetWorld();
        if (!Caches.TryGetValue(index, out Cache cache))
        {
            cache = Spare.Count > 0 ? Spare.Pop() : new Cache();
            // A new or reused entry starts dirty, so it is always built before first use.
            cache.Dirty = true;
            cache.UsedAt = now;
            Caches[index] = cache;
        }
        if (cache.Dirty || now - cache.BuiltAt > RefreshSeconds) Rebuild(index, cache, now);
        return cache;
    }

    private static void Rebuild(uint index, Cache cache, float now)
    {
        Clear(cache);
        cache.Dirty = false;
        cache.BuiltAt = now;

        // A sector with no objects has a null list and builds empty.
        List<ZDO> members = ZDOMan.instance.m_objectsBySector[index];
        if (members != null) foreach (ZDO zdo in members) Sort(zdo, cache);
    }

    private static void Sort(ZDO zdo, Cache cache)
    {
        // Kept objects go only into Kept. They are never far and never block spawns.
        if (LoneLoad.Keeps(zdo, out float footprint))
        {
            cache.Kept.Add(zdo);
            return;
        }
        // A far object can still add a footprint.
        if (zdo.Distant) cache.Far.Add(zdo);
        if (footprint > 0)
        {
            Vector3 at = zdo.GetPosition();
            cache.Blocks.Add(new Blocker { X = at.x, Z = at.z, RadiusSqr = footprint * footprint });
        }
    }

    private static void Release(uint index)
    {
        Cache cache = Caches[index];
        Caches.Remove(index);
        Clear(cache);
        Spare.Push(cache);
    }

    private static void ForgetWorld()
    {
        foreach (Cache cache in Caches.Values) { Clear(cache); Spare.Push(cache); }
        Caches.Clear();
        _world = ZDOMan.instance;
    }

    private static void Clear(Cache cache)
    {
        cache.Kept.Clear();
        cache.Far.Clear();
        cache.Blocks.Clear();
    }
}
