namespace HighSeat;

// Keeps the ground of kept and leaving zones from timing out, and while working
// loads at most one generated kept zone that is not loaded yet.
internal static class KeptGround
{
	private const int BuildTries = 3;

	public static void Keep(ZoneSystem zones, bool build)
	{
		int tries = build ? BuildTries : 0;
		foreach (var zone in KeptZones.Kept)
		{
			// A loaded zone only has its timeout reset. Building tries up to three generated
			// zones, stopping at the first that PokeLocalZone reports.
			if (Poke(zones, zone) || tries == 0 || !zones.IsZoneGenerated(zone)) continue;
			tries--;
			if (zones.PokeLocalZone(zone)) tries = 0;
		}
		foreach (var zone in KeptZones.Leaving) Poke(zones, zone);
	}

	private static bool Poke(ZoneSystem zones, Vector2s zone)
	{
		if (!zones.m_zones.TryGetValue(zone, out ZoneSystem.ZoneData data)) return false;
		// A zero m_ttl keeps the zone from timing out.
		data.m_ttl = 0f;
		return true;
	}
}
