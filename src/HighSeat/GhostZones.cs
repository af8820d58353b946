using HarmonyLib;
using UnityEngine;

namespace HighSeat;

// While a server run is active, at most one ghost zone is made per call: the centre
// zone first, then the others within the simulation distance.
[HarmonyPatch(typeof(ZoneSystem), "CreateGhostZones")]
internal static class GhostZones
{
	private static bool Prefix(ZoneSystem __instance, Vector3 refPoint, ref bool __result)
	{
		if (!ServerRun.Active) return true;
		__result = Generate(__instance, ZoneSystem.GetZone(refPoint));
		// Returning false skips the game's method. The result says whether a zone was made in this
		// call.
		return false;
	}

	private static bool Generate(ZoneSystem zones, Vector2s centre)
	{
		// If the centre is already generated or cannot be made yet, the scan still tries the
		// others.
		if (!zones.IsZoneGenerated(centre) && Make(zones, centre)) return true;
		int radius = zones.m_simulationDistance.TotalSimulationDistance;
		for (int y = centre.y - radius; y <= centre.y + radius; y++)
		{
			for (int x = centre.x - radius; x <= centre.x + radius; x++)
			{
				var zone = new Vector2s(x, y);
				if (zones.IsZoneGenerated(zone)) continue;
				// Classic mode takes the whole square; otherwise only zones ZonesWithinRadius
				// accepts.
				if ((zones.m_simulationDistance.IsClassic
						|| zones.ZonesWithinRadius(centre, zone, radius, true))
					&& Make(zones, zone))
					return true;
			}
		}
		return false;
	}

	private static bool Make(ZoneSystem zones, Vector2s zone)
	{
		if (!TerrainAsks.MayMake(zone)
			|| !zones.SpawnZone(zone, ZoneSystem.SpawnMode.Ghost, out GameObject _))
			return false;
		// Counted only after the spawn succeeded.
		TerrainAsks.Made();
		return true;
	}
}
