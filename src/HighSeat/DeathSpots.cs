/*
 * Records tombstones as they wake and keeps the zones of up to ten deaths from the last ten
 * minutes, newest first. Each new spot asks KeptPlaces for a rebuild. Expire, called on each count
 * by KeptPlaces, drops spots that are too old or whose object no longer exists.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace HighSeat;

// The zones of the most recent tombstones, newest first, kept for ten minutes of game time.
[HarmonyPatch(typeof(TombStone), "Awake")]
internal static class DeathSpots
{
	private const int KeepMinutes = 10;
	private const int MaxSpots = 10;
	private const long KeepTicks = KeepMinutes * 60L * System.TimeSpan.TicksPerSecond;

	private static readonly List<Spot> Spots = new();
	private static bool _warned;

	public static int Count => Spots.Count;

	public static Vector2s ZoneAt(int index) => Spots[index].Zone;

	public static void Reset() => Spots.Clear();

	private static void Postfix(TombStone __instance)
	{
		try
		{
			Notice(__instance.m_nview);
		}
		catch (System.Exception e)
		{
			// Only the first failure is logged; later ones are dropped silently.
			if (_warned) return;
			_warned = true;
			Log.LogWarning(string.Format("kept places: a tombstone was not noticed: {0}", e));
		}
	}

	private static void Notice(ZNetView nview)
	{
		ZDO zdo = nview != null ? nview.GetZDO() : null;
		// A tombstone already held is not added again when it wakes a second time.
		if (zdo == null || !KeptPlaces.Noticing || Has(zdo.m_uid)) return;
		long died = zdo.GetLong(ZDOVars.s_timeOfDeath, 0L);
		// A time of death of 0 means none was stored; a death older than KeepTicks is already
		// expired.
		if (died == 0L || ZNet.instance.GetTime().Ticks - died > KeepTicks) return;
		Insert(new Spot { Tomb = zdo.m_uid, Zone = zdo.GetSector(), Died = died });
		KeptPlaces.Changed();
	}

	private static bool Has(ZDOID tomb)
	{
		foreach (var spot in Spots)
			if (spot.Tomb == tomb) return true;
		return false;
	}

	private static void Insert(Spot spot)
	{
		int index = 0;
		while (index < Spots.Count && Spots[index].Died >= spot.Died) index++;
		Spots.Insert(index, spot);
		if (Spots.Count > MaxSpots) Spots.RemoveAt(Spots.Count - 1);
	}

	public static void Expire()
	{
		long now = ZNet.instance.GetTime().Ticks;
		for (int i = Spots.Count - 1; i >= 0; i--)
		{
			if (now - Spots[i].Died > KeepTicks || ZDOMan.instance.GetZDO(Spots[i].Tomb) == null)
				Spots.RemoveAt(i);
		}
	}

	private struct Spot
	{
		public ZDOID Tomb;
		public Vector2s Zone;
		public long Died;
	}
}
