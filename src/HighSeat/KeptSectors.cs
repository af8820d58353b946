/*
 * Adds the cached still objects of held zones to the game's near list and marks their sectors as
 * visited. Each Add call covers the kept zones and all leaving zones but the first, releases that
 * first zone's cache, then refreshes one stale cache. Sync, run right after KeptZones.Rebuild,
 * gives each kept zone a cache and recycles caches of zones no longer held. Sector objects are
 * pooled in Spare. Created objects are added whenever their zone is. Uncreated ones come only from
 * kept zones, up to 10 per pass on a dedicated server and 3 otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeat;

// The still objects of kept zones, cached per zone and handed to the game's list of
// nearby objects. Objects not yet created are added only a few per pass.
internal static class KeptSectors
{
	private const float RefreshSeconds = 4f;
	private const int NewPerPass = 10;
	private const int NewPerPassHosted = 3;
	private const int MaxObjects = 40000;

	private static readonly Dictionary<Vector2s, Sector> Cache = new();
	private static readonly Stack<Sector> Spare = new();
	private static readonly List<Vector2s> Unused = new();
	private static readonly List<ZDO> Found = new();
	private static readonly HashSet<ZoneSystem.SectorIndex> FoundIn = new();
	private static int _cursor;
	private static int _budget;
	private static int _held;

	public static void Reset()
	{
		Cache.Clear();
		Spare.Clear();
		_cursor = 0;
	}

	public static void Add(List<ZDO> near, HashSet<ZoneSystem.SectorIndex> visited)
	{
		_budget = ZNet.instance.IsDedicated() ? NewPerPass : NewPerPassHosted;
		_held = 0;
		foreach (var zone in KeptZones.Kept) AddZone(near, visited, zone, true);
		var leaving = KeptZones.Leaving;
		// The first leaving zone is released below.
		for (int i = 1; i < leaving.Count; i++) AddZone(near, visited, leaving[i], false);
		if (KeptZones.ReleaseFirst(out Vector2s released)) Recycle(released);
		RefreshOne();
	}

	private static void AddZone(List<ZDO> near, HashSet<ZoneSystem.SectorIndex> visited,
		Vector2s zone, bool create)
	{
		// A zone adds nothing without a cache or while it is not loaded in ZoneSystem.
		if (!Cache.TryGetValue(zone, out Sector sector)
			|| !ZoneSystem.instance.m_zones.ContainsKey(zone))
			return;
		var index = ZoneSystem.SectorToIndex(zone);
		// The game gathered this sector itself; marking the cache Taken makes its next use refresh
		// it, and RefreshOne skips it.
		if (visited.Contains(index))
		{
			sector.Taken = true;
			return;
		}
		// A cache that was never filled has Refreshed at negative infinity and is filled now.
		if (sector.Taken || float.IsNegativeInfinity(sector.Refreshed)) Refresh(zone, sector);
		// The cap skips whole zones: with 39990 held, a zone of 20 objects is skipped, but a later
		// zone of 10 still fits.
		if (_held + sector.Zdos.Count > MaxObjects) return;
		visited.Add(index);
		_held += sector.Zdos.Count;
		AddObjects(near, sector, index, create);
	}

	private static void AddObjects(List<ZDO> near, Sector sector, ZoneSystem.SectorIndex index,
		bool create)
	{
		var zdos = sector.Zdos;
		var ids = sector.Ids;
		for (int i = 0; i < zdos.Count; i++)
		{
			ZDO zdo = zdos[i];
			// If the ZDO no longer carries the id it had when cached, it is skipped until the next
			// refresh.
			if (zdo.m_uid != ids[i]) continue;
			// Uncreated objects are handed over only for kept zones, only when they lie in this
			// sector, and only while the pass budget lasts.
			if (zdo.Created)
			{
				near.Add(zdo);
			}
			else if (create && _budget > 0 && zdo.GetSectorIndex() == index)
			{
				near.Add(zdo);
				_budget--;
			}
		}
	}

	private static void Refresh(Vector2s zone, Sector sector)
	{
		Found.Clear();
		FoundIn.Clear();
		ZDOMan.instance.FindObjects(zone, Found, FoundIn);
		sector.Zdos.Clear();
		sector.Ids.Clear();
		foreach (var zdo in Found)
		{
			// Only persistent objects of still prefabs are cached.
			if (!zdo.Persistent || !StillKinds.Is(zdo)) continue;
			sector.Zdos.Add(zdo);
			sector.Ids.Add(zdo.m_uid);
		}
		Found.Clear();
		sector.Refreshed = Time.unscaledTime;
		sector.Taken = false;
	}

	// Refreshes the next kept zone, in turn, whose cache is old enough.
	private static void RefreshOne()
	{
		var kept = KeptZones.Kept;
		float now = Time.unscaledTime;
		for (int i = 0; i < kept.Count; i++)
		{
			// The cursor advances before use and wraps, so kept zones take turns across calls. At
			// most one cache is refreshed per call, and an empty list skips the loop.
			_cursor = (_cursor + 1) % kept.Count;
			Vector2s zone = kept[_cursor];
			if (Cache.TryGetValue(zone, out Sector sector) && !sector.Taken
				&& now - sector.Refreshed >= RefreshSeconds)
			{
				Refresh(zone, sector);
				return;
			}
		}
	}

	public static void Sync()
	{
		foreach (var zone in KeptZones.Kept)
			if (!Cache.ContainsKey(zone))
				Cache[zone] = Spare.Count > 0 ? Spare.Pop() : new Sector();
		Unused.Clear();
		foreach (var zone in Cache.Keys)
			if (!KeptZones.Holds(zone)) Unused.Add(zone);
		foreach (var zone in Unused) Recycle(zone);
		Unused.Clear();
	}

	private static void Recycle(Vector2s zone)
	{
		if (!Cache.TryGetValue(zone, out Sector sector)) return;
		Cache.Remove(zone);
		sector.Zdos.Clear();
		sector.Ids.Clear();
		sector.Refreshed = float.NegativeInfinity;
		sector.Taken = false;
		Spare.Push(sector);
	}

	private sealed class Sector
	{
		public bool Taken;
		public readonly List<ZDO> Zdos = new();
		public readonly List<ZDOID> Ids = new();
		public float Refreshed = float.NegativeInfinity;
	}
}
