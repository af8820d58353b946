/*
 * Two guarded entry points drive kept places, and each of them checks Ready first. AddStill hands
 * kept objects to the near list. While the work is paused, it moves every kept zone to Leaving.
 * KeepGround keeps the ground alive. When the setting is on, it also credits play time every ten
 * seconds, expires death spots and picks busy places again. While working, it rebuilds kept zones
 * and syncs their caches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeat;

// Entry points for kept places. Any failure stops them for the rest of the session.
internal static class KeptPlaces
{
	private const float TrackSeconds = 10f;

	private static ZDOMan _world;
	private static bool _broken;
	private static bool _rebuild;
	private static float _countedAt;

	public static bool Noticing => Ready() && Settings.KeptPlaces.Value;

	public static void AddStill(List<ZDO> near, HashSet<ZoneSystem.SectorIndex> visited)
	{
		try
		{
			if (!Ready()) return;
			// The pause lets go of all kept zones and flags a rebuild for when work resumes.
			if (!KeptCalm.Working())
			{
				KeptZones.LetGo();
				_rebuild = true;
			}
			KeptSectors.Add(near, visited);
		}
		catch (System.Exception e)
		{
			Fail(e);
		}
	}

	public static void KeepGround(ZoneSystem zones)
	{
		try
		{
			if (!Ready()) return;
			bool working = KeptCalm.Working();
			if (Settings.KeptPlaces.Value) Count(working);
			KeptGround.Keep(zones, working);
		}
		catch (System.Exception e)
		{
			Fail(e);
		}
	}

	public static void Changed() => _rebuild = true;

	private static bool Ready()
	{
		if (!ServerRun.Active || ZDOMan.instance == null || ZoneSystem.instance == null
			|| ZNetScene.instance == null)
			return false;
		// A different ZDOMan instance resets every part, which also clears a failure from the
		// previous one.
		if (_world != ZDOMan.instance) Reset(ZDOMan.instance);
		return !_broken;
	}

	private static void Count(bool working)
	{
		float now = Time.unscaledTime;
		bool due = now - _countedAt >= TrackSeconds;
		if (due)
		{
			// Credit is capped at 20 seconds, so a 45-second gap counts as 20.
			BusyPlaces.Credit(Mathf.Min(now - _countedAt, TrackSeconds * 2f));
			_countedAt = now;
			DeathSpots.Expire();
			BusyPlaces.Pick();
		}
		// Rebuilds happen only while working; until then _rebuild stays set by Changed or by a
		// pause.
		if (working && (due || _rebuild))
		{
			_rebuild = false;
			KeptZones.Rebuild();
			KeptSectors.Sync();
		}
	}

	private static void Reset(ZDOMan world)
	{
		_world = world;
		_broken = false;
		_rebuild = false;
		_countedAt = Time.unscaledTime;
		KeptCalm.Reset();
		BusyPlaces.Reset();
		DeathSpots.Reset();
		KeptZones.Reset();
		KeptSectors.Reset();
	}

	private static void Fail(System.Exception e)
	{
		_broken = true;
		Log.LogWarning(string.Format(
			"kept places stopped for this session, the game's own loading goes on: {0}", e));
	}
}
