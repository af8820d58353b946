/*
 * Holds the zones to keep loaded and the zones on their way out. Rebuild fills Kept from death
 * spots and from the 3x3 block around each busy place. Zones that drop out of Kept join Leaving,
 * and leaving zones that are kept again are taken back. KeptSectors releases Leaving one zone per
 * pass from the front.
 */
using System.Collections.Generic;

namespace HighSeat;

// The zones kept loaded: each recent death spot, and each busy place with the zones
// around it. Zones no longer kept leave one at a time.
internal static class KeptZones
{
	public const int PlaceRadius = 1;

	public static readonly List<Vector2s> Kept = new();
	public static readonly List<Vector2s> Leaving = new();
	private static readonly HashSet<Vector2s> KeptSet = new();
	private static readonly List<Vector2s> Was = new();

	public static bool Holds(Vector2s zone) => KeptSet.Contains(zone) || Leaving.Contains(zone);

	public static void Reset()
	{
		Kept.Clear();
		KeptSet.Clear();
		Leaving.Clear();
	}

	public static void Rebuild()
	{
		Was.Clear();
		Was.AddRange(Kept);
		Kept.Clear();
		KeptSet.Clear();
		for (int i = 0; i < DeathSpots.Count; i++) Keep(DeathSpots.ZoneAt(i));
		foreach (var place in BusyPlaces.Places) KeepAround(place);
		foreach (var zone in Was)
			if (!KeptSet.Contains(zone)) Leaving.Add(zone);
		Was.Clear();
		StopLeaving();
	}

	private static void KeepAround(Vector2s center)
	{
		Keep(center);
		for (int dy = -PlaceRadius; dy <= PlaceRadius; dy++)
			for (int dx = -PlaceRadius; dx <= PlaceRadius; dx++)
				Keep(new Vector2s(center.x + dx, center.y + dy));
	}

	private static void Keep(Vector2s zone)
	{
		// Zones whose sector index is 0 are skipped; KeptSet stops duplicates, so overlapping
		// blocks add each zone once.
		if (ZoneSystem.SectorToIndex(zone).Sector != 0u && KeptSet.Add(zone)) Kept.Add(zone);
	}

	private static void StopLeaving()
	{
		for (int i = Leaving.Count - 1; i >= 0; i--)
			if (KeptSet.Contains(Leaving[i])) Leaving.RemoveAt(i);
	}

	public static void LetGo()
	{
		// Zones are appended in reverse, so after any zones already leaving, the last kept zone is
		// released first.
		for (int i = Kept.Count - 1; i >= 0; i--) Leaving.Add(Kept[i]);
		Kept.Clear();
		KeptSet.Clear();
	}

	public static bool ReleaseFirst(out Vector2s zone)
	{
		if (Leaving.Count == 0)
		{
			zone = default;
			return false;
		}
		zone = Leaving[0];
		Leaving.RemoveAt(0);
		return true;
	}
}
