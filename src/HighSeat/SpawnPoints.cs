using HarmonyLib;
using UnityEngine;

namespace HighSeat;

// On the host, spawn spots that lie within an object's footprint are refused.
[HarmonyPatch]
internal static class SpawnPoints
{
    // Every spot the wild spawn search accepts.
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood))]
    [HarmonyPostfix]
    private static void WildSpot(ref bool __result, ref Vector3 spawnPoint)
    {
        // This only turns an accepted spot into a refusal and never accepts one the game refused.
        if (__result && ServerRun.Active && Blocked(spawnPoint)) __result = false;
    }

    // Spawn areas that place on the ground only.
    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.FindSpawnPoint))]
    [HarmonyPostfix]
    private static void NestSpot(SpawnArea __instance, ref bool __result, ref Vector3 point)
    {
        // Spawn areas that may place off the ground are left alone.
        if (__result && __instance.m_onGroundOnly && ServerRun.Active && Blocked(point)) __result = false;
    }

    private static bool Blocked(Vector3 point)
    {
        // The spot's own sector and its eight neighbours, since a footprint can
        // reach across a sector boundary.
        Vector2s zone = ZoneSystem.GetZone(point);
        float now = Time.time;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                // Sector index 0 is passed over, as it is when marking in FullSectors.
                uint index = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dy).Sector;
                if (index != 0 && LoneSectors.Blocks(index, point, now)) return true;
            }
        return false;
    }
}
